/*
 * Returns catalogue rows for up to twenty exact medicine names, keeping only those with stock and
 * a positive selling price, in the order the caller asked for them. Access is checked on entry and
 * checked again after the repository call, using a copy of the actor taken at entry, so access
 * lost during the await stops the result. Repository output is accepted only when every row names
 * a requested medicine exactly once. A row for any other name, or a repeated row, fails the whole
 * call rather than being dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PharmacyManagement.Application
{
    public sealed class FrequentMedicineSuggestionService
    {
        private readonly IFrequentMedicineSuggestionRepository repository;
        private readonly Func<OperationActor, bool> canRead;

        public FrequentMedicineSuggestionService(IFrequentMedicineSuggestionRepository repository,
            Func<OperationActor, bool> canRead = null)
        {
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
            // Without a delegate every actor is refused, so the service needs an explicit rule
            // before anyone can use it.
            this.canRead = canRead ?? (_ => false);
        }

        private void Require(OperationActor actor)
        {
            if (actor == null || string.IsNullOrWhiteSpace(actor.UserName) ||
                string.IsNullOrWhiteSpace(actor.UserRole) || !canRead(actor))
                throw new UnauthorizedAccessException("Current medicine search access is required.");
        }

        public async Task<System.Collections.Generic.IReadOnlyList<MedicineSearchItem>> ReadNamedAsync(
            System.Collections.Generic.IReadOnlyList<string> canonicalNames, OperationActor actor,
            System.Threading.CancellationToken token)
        {
            Require(actor);
            token.ThrowIfCancellationRequested();
            // The later checks use this copy, so changes the caller makes to its actor object
            // during the await do not affect them.
            var capturedActor = new OperationActor { UserName = actor.UserName, UserRole = actor.UserRole };
            // A null list or more than twenty names is rejected, but an empty list is allowed
            // through.
            if (canonicalNames == null || canonicalNames.Count > 20) throw new ArgumentException("Provide at most20 canonical names.");
            var names = canonicalNames.ToArray();
            // Duplicates are compared ordinally, so "Aspirin" and "aspirin" count as two different
            // names and both are allowed.
            if (names.Any(x => string.IsNullOrWhiteSpace(x) || x.Length > 200) ||
                names.Distinct(StringComparer.Ordinal).Count() != names.Length)
                throw new ArgumentException("Canonical medicine names must be valid and unique.");
            // An empty list skips the repository, but the access check still runs before the empty
            // result is returned.
            if (names.Length == 0)
            {
                Require(capturedActor);
                return new System.Collections.Generic.List<MedicineSearchItem>().AsReadOnly();
            }
            System.Collections.Generic.IReadOnlyList<MedicineSearchItem> rows;
            try { rows = await repository.ReadNamedAsync(System.Array.AsReadOnly(names), token).ConfigureAwait(false); }
            catch { token.ThrowIfCancellationRequested(); Require(capturedActor); throw; }
            token.ThrowIfCancellationRequested();
            Require(capturedActor);
            if (rows == null || rows.Count > 20) throw new System.InvalidOperationException("Invalid named medicine result size.");
            var result = new System.Collections.Generic.Dictionary<string, MedicineSearchItem>(StringComparer.Ordinal);
            foreach (var row in rows)
            {
                if (row == null || !names.Contains(row.MedName, StringComparer.Ordinal) || result.ContainsKey(row.MedName))
                    throw new System.InvalidOperationException("Named medicine results do not match the requested catalogue identities.");
                // A new item is built from each accepted row, so the caller never holds the row
                // objects the repository returned.
                result.Add(row.MedName, new MedicineSearchItem { MedName = row.MedName, Barcode = row.Barcode,
                    CompName = row.CompName, MedQty = row.MedQty, Sprice = row.Sprice, ExpDate = row.ExpDate });
            }
            // Requested names with no row are left out without error. Example: asking for A, B and
            // C, with rows B (quantity 5, price 2) and A (quantity 0), returns only B.
            return names.Where(name => result.ContainsKey(name) && result[name].MedQty > 0 && result[name].Sprice > 0)
                .Select(name => result[name]).ToList().AsReadOnly();
        }
    }
}
