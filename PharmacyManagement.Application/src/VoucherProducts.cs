/*
 * Adds async posting to the voucher contracts. The service posts a request for an actor, while the
 * idempotent repository posts a prepared voucher under a request id and date.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Domain;

namespace PharmacyManagement.Application
{
    public interface IAsyncVoucherPostService : IVoucherPostService
    {
        Task<VoucherPostResult> PostAsync(VoucherPostRequest request, OperationActor actor, CancellationToken token);
    }
    public interface IAsyncIdempotentVoucherPostRepository : IIdempotentVoucherPostRepository, IVoucherPostRepository
    {
        Task<VoucherPostResult> PostAsync(Guid requestId, DateTime date, PreparedVoucher voucher, OperationActor actor, CancellationToken token);
    }
}
