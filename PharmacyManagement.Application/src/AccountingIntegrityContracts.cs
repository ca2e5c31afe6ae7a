/*
 * Defines the accounting integrity report contracts in synchronous and asynchronous forms.
 * Repositories take an integrity request object, services take a plain date range, and every
 * member returns an operational report result.
 */
using System;
using System.Security;

namespace PharmacyManagement.Application
{
    public interface IAccountingIntegrityReadRepository
    {
        OperationalReportResult Load(AccountingIntegrityRequest request);
    }

    public interface IAccountingIntegrityReadService
    {
        OperationalReportResult Load(DateTime from, DateTime to);
    }

    public interface IAsyncAccountingIntegrityReadRepository
    {
        System.Threading.Tasks.Task<OperationalReportResult> LoadAsync(
            AccountingIntegrityRequest request, System.Threading.CancellationToken cancellation);
    }

    public interface IAsyncAccountingIntegrityReadService
    {
        /// <summary>
        /// Same date range as the synchronous service, plus only a cancellation token.
        /// </summary>
        System.Threading.Tasks.Task<OperationalReportResult> LoadAsync(
            DateTime from, DateTime to, System.Threading.CancellationToken cancellation);
    }
}
