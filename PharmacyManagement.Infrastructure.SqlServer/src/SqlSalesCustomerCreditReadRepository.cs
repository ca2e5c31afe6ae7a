/*
 * Computes a customer's account balance as the sum of Credit minus Debit over
 * dbo.CustomerAccountLedgerTb for one CustomerId. It returns 0 when the ledger table does not
 * exist or has no rows for that customer. Each call uses a new connection from the factory, and a
 * SqlException raised under cancellation becomes OperationCanceledException.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    public sealed class SqlSalesCustomerCreditReadRepository : ISalesCustomerCreditReadRepository
    {
        private readonly Func<SqlConnection> connectionFactory;

        public SqlSalesCustomerCreditReadRepository(Func<SqlConnection> factory)
        {
            connectionFactory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public async Task<SalesCustomerCreditSnapshot> ReadAsync(
            SalesCustomerCreditReadRequest request, CancellationToken token)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            token.ThrowIfCancellationRequested();
            using (SqlConnection connection = connectionFactory())
            using (var command = new SqlCommand(
                "IF OBJECT_ID(N'dbo.CustomerAccountLedgerTb',N'U') IS NULL SELECT CAST(0 AS DECIMAL(18,2));\n" +
                "ELSE SELECT ISNULL(SUM(Credit-Debit),0) FROM dbo.CustomerAccountLedgerTb WHERE CustomerId=@CustomerId;",
                connection))
            {
                command.CommandTimeout = 30;
                command.Parameters.Add("@CustomerId", SqlDbType.NVarChar, 50).Value = request.CustomerId;
                try
                {
                await connection.OpenAsync(token).ConfigureAwait(false);
                // ISNULL makes the scalar non-null even with no matching rows, so
                // Convert.ToDecimal receives a number.
                object value = await command.ExecuteScalarAsync(token).ConfigureAwait(false);
                // A cancellation requested after the query completes still throws rather than
                // returning the balance.
                token.ThrowIfCancellationRequested();
                return new SalesCustomerCreditSnapshot(request.CustomerId, Convert.ToDecimal(value));
                }
                catch (SqlException) when (token.IsCancellationRequested)
                {
                    throw new OperationCanceledException(token);
                }
            }
        }
    }
}
