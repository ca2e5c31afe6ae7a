/*
 * Declares the dashboard reads, all async and cancellable: company and employee counts, a sales
 * total, cashier names, customer summaries and a recent sales trend. Several reads take a cashier
 * name. The repository mirrors each service method and adds a demandAccess Action parameter.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PharmacyManagement.Application
{
    /// <summary>
    /// SellerPerformance is 0, so it is the default value of this enum.
    /// </summary>
    public enum DashboardAttributionMode
    {
        SellerPerformance = 0,
        MovementOperator = 1
    }

    public interface IAsyncDashboardReadService
    {
        Task<int> GetCompanyCountAsync(System.Threading.CancellationToken token);
        Task<int> GetEmployeeCountAsync(System.Threading.CancellationToken token);
        Task<decimal> GetSalesTotalAsync(string cashierName,
            System.Threading.CancellationToken token);
        Task<IReadOnlyList<string>> GetCashierNamesAsync(
            System.Threading.CancellationToken token);
        Task<IReadOnlyList<DashboardCustomerSummary>> GetCustomerSummariesAsync(
            string cashierName, System.Threading.CancellationToken token);
        Task<IReadOnlyList<DashboardSalesTrendPoint>> GetRecentSalesTrendAsync(
            string cashierName, System.Threading.CancellationToken token);
    }

    public interface IAsyncDashboardReadRepository
    {
        /// <summary>
        /// Every repository member takes demandAccess just before the token, a parameter the
        /// service interface lacks.
        /// </summary>
        Task<int> GetCompanyCountAsync(Action demandAccess,
            System.Threading.CancellationToken token);
        Task<int> GetEmployeeCountAsync(Action demandAccess,
            System.Threading.CancellationToken token);
        Task<decimal> GetSalesTotalAsync(string cashierName, Action demandAccess,
            System.Threading.CancellationToken token);
        Task<IReadOnlyList<string>> GetCashierNamesAsync(Action demandAccess,
            System.Threading.CancellationToken token);
        Task<IReadOnlyList<DashboardCustomerSummary>> GetCustomerSummariesAsync(
            string cashierName, Action demandAccess,
            System.Threading.CancellationToken token);
        Task<IReadOnlyList<DashboardSalesTrendPoint>> GetRecentSalesTrendAsync(
            string cashierName, Action demandAccess,
            System.Threading.CancellationToken token);
    }
}
