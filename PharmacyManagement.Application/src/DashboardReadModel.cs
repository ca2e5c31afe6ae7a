/*
 * Serves dashboard counts, totals, cashier lists, customer summaries and sales trends, wrapping
 * each repository read in a permission check made before and after it. The actor is copied once at
 * construction, and the check delegate receives a fresh copy on each call. Synchronous methods go
 * through Read. Asynchronous ones go through ReadAsync, which also hands the repository a demand
 * callback that repeats the cancellation and permission checks. Cashier filters are trimmed and
 * length-limited before they reach the repository.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Application
{
    public sealed class DashboardCustomerSummary
    {
        public string CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string CustomerAddress { get; set; }
        public string PhoneNumber { get; set; }
        public decimal TotalSpent { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public string EmployeeName { get; set; }
    }

    public sealed class DashboardSalesTrendPoint
    {
        public DateTime SaleDay { get; set; }
        public decimal DailyTotal { get; set; }
    }

    public sealed class DashboardReadService : IDashboardReadService, IAsyncDashboardReadService
    {
        private readonly IDashboardReadRepository repository;
        private readonly OperationActor actor;
        private readonly Func<OperationActor, bool> canRead;

        /// <summary>
        /// Has no actor and no check delegate, so every read through this instance throws
        /// UnauthorizedAccessException.
        /// </summary>
        public DashboardReadService(IDashboardReadRepository repository) : this(repository, null, null) { }

        public DashboardReadService(IDashboardReadRepository repository, OperationActor actor, Func<OperationActor, bool> canRead)
        {
            this.repository = repository ?? throw new ArgumentNullException("repository");
            // Copied so that later changes to the caller's object don't alter the identity checked
            // here.
            this.actor = actor == null ? null : new OperationActor { UserName = actor.UserName, UserRole = actor.UserRole };
            this.canRead = canRead ?? (_ => false);
        }

        private void RequireAccess()
        {
            // Needs a non-null actor with a non-blank name and role, and canRead must return true
            // for a new copy of it.
            if (!(actor != null && !string.IsNullOrWhiteSpace(actor.UserName) && !string.IsNullOrWhiteSpace(actor.UserRole)) || !canRead(new OperationActor { UserName = actor.UserName, UserRole = actor.UserRole }))
                throw new UnauthorizedAccessException("تغيرت الجلسة أو صلاحية قراءة لوحة المؤشرات.");
        }
        /// <summary>
        /// Checking again after the read means a permission lost during the read discards the
        /// result.
        /// </summary>
        private T Read<T>(Func<T> read) { RequireAccess(); T result = read(); RequireAccess(); return result; }

        public int GetCompanyCount() => Read(() => repository.GetCompanyCount());
        public int GetEmployeeCount() => Read(() => repository.GetEmployeeCount());
        public decimal GetSalesTotal(string cashierName) => Read(() => repository.GetSalesTotal(NormalizeCashier(cashierName)));
        public IReadOnlyList<string> GetCashierNames() => Read(() => repository.GetCashierNames());
        public IReadOnlyList<DashboardCustomerSummary> GetCustomerSummaries(string cashierName) => Read(() => repository.GetCustomerSummaries(NormalizeCashier(cashierName)));
        public IReadOnlyList<DashboardSalesTrendPoint> GetRecentSalesTrend(string cashierName) => Read(() => repository.GetRecentSalesTrend(NormalizeCashier(cashierName)));

        public Task<int> GetCompanyCountAsync(CancellationToken token) => ReadAsync((r, demand) => r.GetCompanyCountAsync(demand, token), token);
        public Task<int> GetEmployeeCountAsync(CancellationToken token) => ReadAsync((r, demand) => r.GetEmployeeCountAsync(demand, token), token);
        public Task<decimal> GetSalesTotalAsync(string cashierName, CancellationToken token) => ReadAsync((r, demand) => r.GetSalesTotalAsync(NormalizeCashier(cashierName), demand, token), token);
        public Task<IReadOnlyList<string>> GetCashierNamesAsync(CancellationToken token) => ReadAsync((r, demand) => r.GetCashierNamesAsync(demand, token), token);
        public Task<IReadOnlyList<DashboardCustomerSummary>> GetCustomerSummariesAsync(string cashierName, CancellationToken token) => ReadAsync((r, demand) => r.GetCustomerSummariesAsync(NormalizeCashier(cashierName), demand, token), token);
        public Task<IReadOnlyList<DashboardSalesTrendPoint>> GetRecentSalesTrendAsync(string cashierName, CancellationToken token) => ReadAsync((r, demand) => r.GetRecentSalesTrendAsync(NormalizeCashier(cashierName), demand, token), token);

        private async Task<T> ReadAsync<T>(Func<IAsyncDashboardReadRepository, Action, Task<T>> read, CancellationToken token)
        {
            token.ThrowIfCancellationRequested(); RequireAccess();
            // Only repositories that also implement IAsyncDashboardReadRepository work here. The
            // type test comes after the first access check, so an unauthorized caller sees
            // UnauthorizedAccessException first.
            if (!(repository is IAsyncDashboardReadRepository asynchronous)) throw new InvalidOperationException("Dashboard repository does not support asynchronous reads.");
            // Passed to the repository call, which can repeat the cancellation and access checks
            // whenever it invokes the callback.
            Action demand = () => { token.ThrowIfCancellationRequested(); RequireAccess(); };
            var result = await read(asynchronous, demand).ConfigureAwait(false);
            token.ThrowIfCancellationRequested(); RequireAccess(); return result;
        }
        /// <summary>
        /// Null becomes empty and surrounding spaces are dropped, so " cash1 " reaches the
        /// repository as "cash1". More than 200 characters after trimming throws.
        /// </summary>
        private static string NormalizeCashier(string cashierName) { string value = (cashierName ?? string.Empty).Trim(); if (value.Length > 200) throw new InvalidOperationException("اسم الكاشير يتجاوز الحد المسموح (200)."); return value; }
    }
}
