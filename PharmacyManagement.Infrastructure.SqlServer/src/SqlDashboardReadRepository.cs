// Dashboard counters and legacy-sales figures (CompanyTb1, EmployeeTb1, CustomersBillsTb), with an
// optional cashier filter; an empty cashier name means all cashiers.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    /// <summary>
    /// The sync and async members share Scalar and Query. The sync members pass async false, no
    /// access callback and no cancellation, then take the finished task's result.
    /// </summary>
    public sealed class SqlDashboardReadRepository : IDashboardReadRepository, IAsyncDashboardReadRepository
    {
        /// <summary>
        /// The name is always sent trimmed, with null turned into empty. A null, empty or blank
        /// cashier therefore matches every bill.
        /// </summary>
        private const string CashierFilter = " WHERE (@Cashier = N'' OR EmployeeName = @Cashier)";
        private const string CompanyCount = "SELECT COUNT(*) FROM dbo.CompanyTb1;";
        private const string EmployeeCount = "SELECT COUNT(*) FROM dbo.EmployeeTb1;";
        private const string SalesTotal = "SELECT ISNULL(SUM(TotalSpent), 0) FROM dbo.CustomersBillsTb" + CashierFilter + ";";
        /// <summary>
        /// Blank or whitespace-only names are left out, so the list holds only real cashier names.
        /// </summary>
        private const string CashierNames = "SELECT DISTINCT EmployeeName FROM dbo.CustomersBillsTb WHERE NULLIF(LTRIM(RTRIM(EmployeeName)), N'') IS NOT NULL ORDER BY EmployeeName;";
        private const string Customers = "SELECT CustomerId, CustomerName, CustomerAddress, PhoneNumber, TotalSpent, InvoiceDate, EmployeeName FROM dbo.CustomersBillsTb" + CashierFilter + " ORDER BY InvoiceDate DESC, CustomerId;";
        // The five most recent days that had sales, returned oldest first for the chart.
        private const string Trend = "SELECT TOP (5) CAST(InvoiceDate AS date) AS SaleDay, SUM(TotalSpent) AS DailyTotal FROM dbo.CustomersBillsTb" + CashierFilter + " GROUP BY CAST(InvoiceDate AS date) ORDER BY SaleDay DESC;";
        private readonly Func<SqlConnection> connectionFactory;
        public SqlDashboardReadRepository(Func<SqlConnection> connectionFactory) { this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory)); }

        public int GetCompanyCount() => Sync(Scalar(CompanyCount, null, null, CancellationToken.None, false), Convert.ToInt32);
        public int GetEmployeeCount() => Sync(Scalar(EmployeeCount, null, null, CancellationToken.None, false), Convert.ToInt32);
        public decimal GetSalesTotal(string cashierName) => Sync(Scalar(SalesTotal, cashierName, null, CancellationToken.None, false), Convert.ToDecimal);
        public IReadOnlyList<string> GetCashierNames() => Query(CashierNames, null, r => r.GetString(0), null, CancellationToken.None, false).GetAwaiter().GetResult();
        public IReadOnlyList<DashboardCustomerSummary> GetCustomerSummaries(string cashierName) => Query(Customers, cashierName, Customer, null, CancellationToken.None, false).GetAwaiter().GetResult();
        /// <summary>
        /// The query returns the five latest sale days newest first, for example D5, D4, D3, D2,
        /// D1. Reversing gives D1 to D5, oldest first, for the chart.
        /// </summary>
        public IReadOnlyList<DashboardSalesTrendPoint> GetRecentSalesTrend(string cashierName) => Query(Trend, cashierName, Point, null, CancellationToken.None, false).GetAwaiter().GetResult().Reverse().ToList().AsReadOnly();

        /// <summary>
        /// The async members pass the caller's demandAccess, which Scalar and Query call both
        /// before and after the connection opens.
        /// </summary>
        public async Task<int> GetCompanyCountAsync(Action demandAccess, CancellationToken token) => Convert.ToInt32(await Scalar(CompanyCount, null, demandAccess, token, true).ConfigureAwait(false));
        public async Task<int> GetEmployeeCountAsync(Action demandAccess, CancellationToken token) => Convert.ToInt32(await Scalar(EmployeeCount, null, demandAccess, token, true).ConfigureAwait(false));
        public async Task<decimal> GetSalesTotalAsync(string cashierName, Action demandAccess, CancellationToken token) => Convert.ToDecimal(await Scalar(SalesTotal, cashierName, demandAccess, token, true).ConfigureAwait(false));
        public Task<IReadOnlyList<string>> GetCashierNamesAsync(Action demandAccess, CancellationToken token) => Query(CashierNames, null, r => r.GetString(0), demandAccess, token, true);
        public Task<IReadOnlyList<DashboardCustomerSummary>> GetCustomerSummariesAsync(string cashierName, Action demandAccess, CancellationToken token) => Query(Customers, cashierName, Customer, demandAccess, token, true);
        public async Task<IReadOnlyList<DashboardSalesTrendPoint>> GetRecentSalesTrendAsync(string cashierName, Action demandAccess, CancellationToken token)
            => (await Query(Trend, cashierName, Point, demandAccess, token, true).ConfigureAwait(false)).Reverse().ToList().AsReadOnly();

        /// <summary>
        /// Reads the columns by position in the order of the Customers query. InvoiceDate is the
        /// only column read with a null check.
        /// </summary>
        private static DashboardCustomerSummary Customer(SqlDataReader r) => new DashboardCustomerSummary
        {
            CustomerId = r.GetString(0), CustomerName = r.GetString(1), CustomerAddress = r.GetString(2), PhoneNumber = r.GetString(3),
            TotalSpent = r.GetDecimal(4), InvoiceDate = r.IsDBNull(5) ? (DateTime?)null : r.GetDateTime(5), EmployeeName = r.GetString(6)
        };
        private static DashboardSalesTrendPoint Point(SqlDataReader r) => new DashboardSalesTrendPoint { SaleDay = r.GetDateTime(0), DailyTotal = r.GetDecimal(1) };
        /// <summary>
        /// The task passed in was started with async false, so it has already completed and
        /// GetResult does not wait on I/O.
        /// </summary>
        private static T Sync<T>(Task<object> task, Func<object, T> convert) => convert(task.GetAwaiter().GetResult());

        /// <summary>
        /// One code path for both forms: with async false every call below completes
        /// synchronously, so the sync members can take the result without blocking on I/O.
        /// demand re-checks cancellation and access after the connection opens.
        /// </summary>
        private async Task<object> Scalar(string sql, string cashier, Action demand, CancellationToken token, bool async)
        {
            // Access is demanded before a connection is made, and again after the open, which may
            // take time.
            token.ThrowIfCancellationRequested(); demand?.Invoke();
            using (var connection = connectionFactory())
            using (var command = Command(connection, sql, cashier))
            {
                // The flag picks the blocking or awaited form of each call, so one body serves
                // both the sync and async members.
                if (async) await connection.OpenAsync(token).ConfigureAwait(false); else connection.Open();
                demand?.Invoke();
                return async ? await command.ExecuteScalarAsync(token).ConfigureAwait(false) : command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Maps each row with map and returns the list read-only, using the same two access checks
        /// and the same sync or async choice as Scalar.
        /// </summary>
        private async Task<IReadOnlyList<T>> Query<T>(string sql, string cashier, Func<SqlDataReader, T> map, Action demand, CancellationToken token, bool async)
        {
            token.ThrowIfCancellationRequested(); demand?.Invoke();
            var items = new List<T>();
            using (var connection = connectionFactory())
            using (var command = Command(connection, sql, cashier))
            {
                if (async) await connection.OpenAsync(token).ConfigureAwait(false); else connection.Open();
                demand?.Invoke();
                using (var reader = async ? await command.ExecuteReaderAsync(token).ConfigureAwait(false) : command.ExecuteReader())
                    while (async ? await reader.ReadAsync(token).ConfigureAwait(false) : reader.Read()) items.Add(map(reader));
            }
            return items.AsReadOnly();
        }

        private static SqlCommand Command(SqlConnection connection, string sql, string cashier)
        {
            var command = new SqlCommand(sql, connection) { CommandTimeout = 30 };
            // The parameter is added only when the SQL uses it. The count queries and the
            // cashier-name query have no @Cashier and take no parameters.
            if (sql.Contains("@Cashier")) command.Parameters.Add("@Cashier", SqlDbType.NVarChar, 200).Value = (cashier ?? string.Empty).Trim();
            return command;
        }
    }
}
