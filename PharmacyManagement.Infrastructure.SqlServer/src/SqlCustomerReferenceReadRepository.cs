/*
 * Reads customer reference data from dbo.CustomersBillsTb in one of two shapes: a sorted list of
 * distinct, non-blank values from one column (names or phone numbers), or a single-row lookup of
 * the most recent bill row that matches a name, phone or id. The request kind picks the column,
 * and IsLookup picks the query text, the parameter and how the reader is consumed. Each call gets
 * a new connection from the injected factory and disposes it before returning. A SqlException
 * raised while the token is cancelled is rethrown as OperationCanceledException.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    public sealed class SqlCustomerReferenceReadRepository : ICustomerReferenceReadRepository
    {
        private readonly Func<SqlConnection> connectionFactory;

        public SqlCustomerReferenceReadRepository(Func<SqlConnection> factory)
        {
            connectionFactory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public async Task<CustomerReferenceReadResult> ReadAsync(
            CustomerReferenceReadRequest request, CancellationToken token)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            token.ThrowIfCancellationRequested();
            // An empty lookup value returns a result with no values and a null customer, without
            // opening a connection.
            if (request.IsLookup && request.Value.Length == 0)
            {
                return new CustomerReferenceReadResult(request.Kind, new string[0], null);
            }
            string column;
            // The column name is concatenated into the SQL text, so it comes only from these fixed
            // literals, and any other kind throws before a connection is made.
            switch (request.Kind)
            {
                case CustomerReferenceKind.Names:
                case CustomerReferenceKind.ByName:
                    column = "CustomerName";
                    break;
                case CustomerReferenceKind.Phones:
                case CustomerReferenceKind.ByPhone:
                    column = "PhoneNumber";
                    break;
                case CustomerReferenceKind.ById:
                    column = "CustomerId";
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(request));
            }
            // The lookup takes the newest row by InvoiceDate and breaks ties by CustomerId. The
            // list skips rows whose CustomerId is N'0' and values that are NULL, empty or only
            // spaces.
            string sql = request.IsLookup
                ? "SELECT TOP (1) CustomerId, CustomerName, PhoneNumber, CustomerAddress, TotalSpent " +
                  "FROM dbo.CustomersBillsTb WHERE " + column + " = @Value ORDER BY InvoiceDate DESC, CustomerId;"
                : "SELECT DISTINCT " + column + " FROM dbo.CustomersBillsTb " +
                  "WHERE CustomerId <> N'0' AND NULLIF(LTRIM(RTRIM(" + column + ")), N'') IS NOT NULL " +
                  "ORDER BY " + column + ";";
            var values = new List<string>();
            CustomerReferenceSnapshot customer = null;
            using (SqlConnection connection = connectionFactory())
            using (var command = new SqlCommand(sql, connection))
            {
                command.CommandTimeout = 10;
                if (request.IsLookup)
                    command.Parameters.Add("@Value", SqlDbType.NVarChar, request.Kind == CustomerReferenceKind.ByName ? 200 : 50).Value = request.Value;
                try
                {
                await connection.OpenAsync(token).ConfigureAwait(false);
                using (SqlDataReader reader = await command.ExecuteReaderAsync(
                    request.IsLookup
                        ? CommandBehavior.SingleRow
                        : CommandBehavior.Default,
                    token).ConfigureAwait(false))
                {
                    if (request.IsLookup)
                    {
                        // If no row matches, customer stays null. A NULL address becomes an empty
                        // string and a NULL TotalSpent becomes 0.
                        if (await reader.ReadAsync(token).ConfigureAwait(false))
                            customer = new CustomerReferenceSnapshot(
                                Convert.ToString(reader["CustomerId"]),
                                Convert.ToString(reader["CustomerName"]),
                                Convert.ToString(reader["PhoneNumber"]),
                                reader.IsDBNull(reader.GetOrdinal("CustomerAddress")) ? string.Empty : Convert.ToString(reader["CustomerAddress"]),
                                reader.IsDBNull(reader.GetOrdinal("TotalSpent")) ? 0 : Convert.ToDecimal(reader["TotalSpent"]));
                    }
                    else
                    {
                        while (await reader.ReadAsync(token).ConfigureAwait(false))
                        {
                            // Values are trimmed again in C# and any that end up empty are not
                            // added.
                            string value = Convert.ToString(reader[0]).Trim();
                            if (value.Length > 0) values.Add(value);
                        }
                    }
                }
            }
            catch (SqlException) when (token.IsCancellationRequested)
            {
                throw new OperationCanceledException(token);
            }
            }
            // A cancellation requested after the reader finishes still throws here instead of
            // returning the collected data.
            token.ThrowIfCancellationRequested();
            return new CustomerReferenceReadResult(request.Kind, values, customer);
        }
    }
}
