/*
 * Loads account, cost-center and currency options for a journal editor as one snapshot. The
 * snapshot constructor rejects null lists or rows, checks each currency's fields, requires exactly
 * one system currency, and copies all three lists. The service authorizes a copy of the actor
 * before and after the repository call and rejects a null result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Application
{
    public sealed class JournalCurrencyLookupRow
    {
        public JournalCurrencyLookupRow(int id, string code, string symbol, bool system)
        { Id = id; Code = code; Symbol = symbol; IsSystem = system; }
        public int Id { get; }
        public string Code { get; }
        public string Symbol { get; }
        public bool IsSystem { get; }
    }

    public sealed class JournalEditorLookupSnapshot
    {
        public JournalEditorLookupSnapshot(IReadOnlyList<AccountLookupRow> accounts,
            IReadOnlyList<CostCenterLookupRow> centers,
            IReadOnlyList<JournalCurrencyLookupRow> currencies)
        {
            // Missing lists or null rows raise an InvalidOperationException, while bad currency
            // data raises a separate exception type that a caller can handle on its own.
            if (accounts == null || centers == null || currencies == null
                || accounts.Any(r => r == null) || centers.Any(r => r == null)
                || currencies.Any(r => r == null))
                throw new InvalidOperationException("لم ترجع قراءة خيارات القيد بيانات مكتملة.");
            // A currency id must be positive and its trimmed code must be 1 to 10 characters. Its
            // trimmed symbol may be at most 20 characters, with null counted as empty. Two
            // currencies marked as system, or none, also fail.
            if (currencies.Any(r => r.Id <= 0 || String.IsNullOrWhiteSpace(r.Code)
                || r.Code.Trim().Length > 10 || (r.Symbol ?? String.Empty).Trim().Length > 20)
                || currencies.Count(r => r.IsSystem) != 1)
                throw new CurrencySnapshotUnavailableException();
            Accounts = new List<AccountLookupRow>(accounts).AsReadOnly();
            CostCenters = new List<CostCenterLookupRow>(centers).AsReadOnly();
            Currencies = new List<JournalCurrencyLookupRow>(currencies).AsReadOnly();
            // Single cannot fail here because the count check above allows exactly one system
            // currency.
            SystemCurrency = Currencies.Single(r => r.IsSystem);
        }
        public IReadOnlyList<AccountLookupRow> Accounts { get; }
        public IReadOnlyList<CostCenterLookupRow> CostCenters { get; }
        public IReadOnlyList<JournalCurrencyLookupRow> Currencies { get; }
        public JournalCurrencyLookupRow SystemCurrency { get; }
    }

    public sealed class JournalEditorLookupReadService : IJournalEditorLookupReadService
    {
        private readonly IJournalEditorLookupReadRepository repository;
        private readonly Func<OperationActor, bool> canRead;

        public JournalEditorLookupReadService(IJournalEditorLookupReadRepository repository,
            Func<OperationActor, bool> canRead)
        {
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
            this.canRead = canRead ?? throw new ArgumentNullException(nameof(canRead));
        }

        private void Authorize(OperationActor actor)
        {
            if (actor == null || String.IsNullOrWhiteSpace(actor.UserName) ||
                String.IsNullOrWhiteSpace(actor.UserRole) || !canRead(actor))
                throw new UnauthorizedAccessException("لا تملك صلاحية قراءة خيارات القيد.");
        }

        public async Task<JournalEditorLookupSnapshot> LoadAsync(OperationActor actor, CancellationToken cancellationToken)
        {
            // The null-conditional copy turns a null actor into one with null fields, so Authorize
            // raises the access error rather than a NullReferenceException.
            var current = new OperationActor { UserName = actor?.UserName, UserRole = actor?.UserRole };
            Authorize(current);
            cancellationToken.ThrowIfCancellationRequested();
            var result = await repository.LoadAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            Authorize(current);
            // Only a null result is rejected here; the snapshot type checked its own contents when
            // it was constructed.
            return result ?? throw new InvalidOperationException("لم ترجع خيارات القيد بيانات صالحة.");
        }
    }
}
