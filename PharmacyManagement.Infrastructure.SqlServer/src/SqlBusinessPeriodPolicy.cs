/*
 * Refuses business dates that fall inside a closed accounting period, running inside the caller's
 * transaction. The synchronous entry point blocks on the asynchronous one, so both perform the
 * same check.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using System.Data.SqlClient;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    public static class SqlBusinessPeriodPolicy
    {
        public static void EnsureBusinessDateOpen(
            SqlConnection connection, SqlTransaction transaction, DateTime businessDateUtc)
        {
            // Uses CancellationToken.None and blocks the calling thread until the query completes.
            EnsureBusinessDateOpenAsync(connection, transaction, businessDateUtc, CancellationToken.None).GetAwaiter().GetResult();
        }
        public static async Task EnsureBusinessDateOpenAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            DateTime businessDateUtc,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (connection == null || transaction == null)
                throw new ArgumentNullException("اتصال ومعاملة SQL مطلوبان.");
            // If the periods table does not exist, SQL error 51000 is raised and surfaces as a
            // SqlException. Otherwise the locks on the rows and ranges read last until the
            // caller's transaction ends.
            using (var command = new SqlCommand(@"
IF OBJECT_ID(N'dbo.AccountingPeriodsTb', N'U') IS NULL
    THROW 51000, N'حماية الفترات المحاسبية غير مثبتة؛ لا يمكن اعتماد مستند مالي أو مخزني جديد.', 1;
SELECT CASE WHEN EXISTS
(
    SELECT 1 FROM dbo.AccountingPeriodsTb WITH (UPDLOCK, HOLDLOCK)
    WHERE Status=N'Closed' AND @BusinessDate >= StartDate AND @BusinessDate <= EndDate
) THEN 1 ELSE 0 END;", connection, transaction))
            {
                // Only the date part is compared, and StartDate and EndDate are both inclusive, so
                // a time later in the day still falls in the period for that day.
                command.Parameters.Add("@BusinessDate", SqlDbType.Date).Value = businessDateUtc.Date;
                if (Convert.ToInt32(await command.ExecuteScalarAsync(token).ConfigureAwait(false)) == 1)
                    throw new InvalidOperationException(
                        "الفترة المحاسبية المختارة مقفلة؛ لا يمكن اعتماد مستند مالي أو مخزني جديد فيها.");
            }
        }
    }
}
