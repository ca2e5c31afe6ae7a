/*
 * Turns the stored system currency into a validated display snapshot, and also offers simpler
 * lookups with fallbacks. The async path checks the caller's permission before and after the
 * repository fetch. It then hands the record to CurrencyDisplaySnapshot, whose constructor rejects
 * any record that is not a usable system currency. The synchronous display path instead swallows
 * failures and falls back to fixed text.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Application
{
    public sealed class CurrencyRecord
    {
        public int CurrencyId { get; set; }
        public string CountryNameAr { get; set; }
        public string CurrencyNameAr { get; set; }
        public string CurrencyCode { get; set; }
        public string CurrencySymbol { get; set; }
        public bool IsSystemCurrency { get; set; }
    }

    public sealed class CurrencySnapshotUnavailableException : InvalidOperationException
    {
        public CurrencySnapshotUnavailableException() : base("عملة النظام غير محددة أو غير صالحة. راجع إعدادات العملات.") { }
    }

    public sealed class CurrencyDisplaySnapshot
    {
        public int CurrencyId { get; }
        public string CurrencyCode { get; }
        public string CurrencySymbol { get; }
        /// <summary>
        /// Prefers the symbol and falls back to the code. A symbol of only spaces trims to empty,
        /// so symbol "  " with code "XYZ" gives "XYZ".
        /// </summary>
        public string DisplayText => CurrencySymbol.Length > 0 ? CurrencySymbol : CurrencyCode;

        public CurrencyDisplaySnapshot(CurrencyRecord record)
        {
            // Requires a non-null record with a positive id that is marked as the system currency.
            // Its code must be non-blank and at most 10 characters after trimming. Its symbol may
            // be at most 20 characters after trimming, and a null symbol counts as empty.
            if (!(record != null && record.CurrencyId > 0 && record.IsSystemCurrency && !string.IsNullOrWhiteSpace(record.CurrencyCode) && record.CurrencyCode.Trim().Length <= 10)
                || (record.CurrencySymbol ?? string.Empty).Trim().Length > 20)
                throw new CurrencySnapshotUnavailableException();
            CurrencyId = record.CurrencyId;
            CurrencyCode = record.CurrencyCode.Trim();
            CurrencySymbol = (record.CurrencySymbol ?? string.Empty).Trim();
        }
    }

    public sealed class CurrencyReadService : ICurrencyReadService
    {
        private readonly ICurrencyReadRepository repository;
        private readonly Func<OperationActor, bool> canReadSnapshot;

        public CurrencyReadService(ICurrencyReadRepository repository, Func<OperationActor, bool> canReadSnapshot = null)
        {
            this.repository = repository ?? throw new ArgumentNullException("repository");
            // Without a delegate, every snapshot request is refused.
            this.canReadSnapshot = canReadSnapshot ?? (_ => false);
        }

        public async Task<CurrencyDisplaySnapshot> GetSystemCurrencySnapshotAsync(OperationActor actor, CancellationToken cancellationToken)
        {
            RequireSnapshotActor(actor);
            // Copied before the await, so the second permission check uses the same name and role
            // even if the caller's object changes meanwhile.
            OperationActor current = new OperationActor { UserName = actor.UserName, UserRole = actor.UserRole };
            cancellationToken.ThrowIfCancellationRequested();
            CurrencyRecord record = await repository.GetSystemCurrencyAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            RequireSnapshotActor(current);
            return new CurrencyDisplaySnapshot(record);
        }

        private void RequireSnapshotActor(OperationActor actor)
        {
            if (!(actor != null && !string.IsNullOrWhiteSpace(actor.UserName) && !string.IsNullOrWhiteSpace(actor.UserRole)) || !canReadSnapshot(actor))
                throw new UnauthorizedAccessException("لا تملك صلاحية قراءة عملة النظام.");
        }

        public IReadOnlyList<CurrencyRecord> GetAll() => repository.GetAll();
        /// <summary>
        /// A missing record becomes an empty one with null fields, and the display method then
        /// skips past those fields.
        /// </summary>
        public CurrencyRecord GetSystemCurrency() => repository.GetSystemCurrency() ?? new CurrencyRecord();
        public string GetSystemCurrencyDisplay()
        {
            // Tries the trimmed symbol first, then the trimmed code. Any exception, including one
            // from the repository, lands on the fixed fallback text.
            try { CurrencyRecord currency = GetSystemCurrency(); if (!string.IsNullOrWhiteSpace(currency.CurrencySymbol)) return currency.CurrencySymbol.Trim(); if (!string.IsNullOrWhiteSpace(currency.CurrencyCode)) return currency.CurrencyCode.Trim(); }
            catch { }
            return "ر.س";
        }
    }
}
