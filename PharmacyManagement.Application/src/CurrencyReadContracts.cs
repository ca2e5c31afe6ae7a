/*
 * Splits currency handling into a read side and a write side. Reads list every currency and fetch
 * the one held as system currency. Writes save, delete or set the system currency by integer id,
 * each for an acting user.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Domain;

namespace PharmacyManagement.Application
{
    public interface ICurrencyReadRepository
    {
        IReadOnlyList<CurrencyRecord> GetAll();
        CurrencyRecord GetSystemCurrency();
        Task<CurrencyRecord> GetSystemCurrencyAsync(CancellationToken cancellationToken);
    }
    public interface ICurrencyReadService
    {
        IReadOnlyList<CurrencyRecord> GetAll();
        CurrencyRecord GetSystemCurrency();
        /// <summary>
        /// Beyond what the repository offers, the service adds a display string and an async
        /// snapshot that takes an actor and a cancellation token.
        /// </summary>
        string GetSystemCurrencyDisplay();
        Task<CurrencyDisplaySnapshot> GetSystemCurrencySnapshotAsync(OperationActor actor, CancellationToken cancellationToken);
    }
    public interface ICurrencyWriteRepository
    {
        void Save(CurrencyRecord currency, OperationActor actor);
        void Delete(int currencyId, OperationActor actor);
        void SetSystemCurrency(int currencyId, OperationActor actor);
    }
    public interface ICurrencyWriteService
    {
        void Save(CurrencyRecord currency, OperationActor actor);
        void Delete(int currencyId, OperationActor actor);
        void SetSystemCurrency(int currencyId, OperationActor actor);
    }
}
