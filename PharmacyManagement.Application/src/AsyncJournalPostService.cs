/*
 * Extends the journal post repository and service contracts with an asynchronous PostAsync that
 * takes the same request and actor plus a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Domain;

namespace PharmacyManagement.Application
{
    public interface IAsyncJournalPostRepository : IJournalPostRepository
    {
        Task<JournalPostResult> PostAsync(JournalPostRequest request, OperationActor actor, CancellationToken token);
    }

    public interface IAsyncJournalPostService : IJournalPostService
    {
        Task<JournalPostResult> PostAsync(JournalPostRequest request, OperationActor actor, CancellationToken token);
    }
}
