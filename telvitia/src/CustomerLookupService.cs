/*
 * Looks up a customer id by phone number from billing history, and provides a QA check that this
 * lookup blocks concurrent lookups of the same absent number. FindCustomerIdByPhone returns the
 * CustomerId of the newest bill for the trimmed number, or an empty string.
 * VerifyQaMissingPhoneLookupSerializes runs only against a database whose name ends in _qa. It
 * holds the lookup lock in one serializable transaction and starts RunSecondProbe on another
 * connection. It then asserts that the second lookup stays blocked until the first commits and
 * afterwards still finds nothing.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace telvitia
{
    // The phone lookup takes UPDLOCK/HOLDLOCK so the range lock is held until
    // the caller's transaction ends, making concurrent lookups of the same
    // missing phone number wait for each other.
    internal static class CustomerLookupService
    {
        /// <summary>
        /// Returns an empty string without querying for a blank phone, and also when no row matches
        /// or CustomerId is NULL. Only the connection is checked, so the transaction may be null.
        /// </summary>
        internal static string FindCustomerIdByPhone(SqlConnection connection,
            SqlTransaction transaction, string phoneNumber)
        {
            if (connection == null)
                throw new ArgumentNullException("connection");

            if (string.IsNullOrWhiteSpace(phoneNumber))
                return string.Empty;

            const string query = @"
SELECT TOP 1 CustomerId
FROM dbo.CustomersBillsTb WITH (UPDLOCK, HOLDLOCK)
WHERE PhoneNumber = @PhoneNumber
ORDER BY InvoiceDate DESC;";

            using (var command = new SqlCommand(query, connection, transaction))
            {
                command.Parameters.Add("@PhoneNumber", System.Data.SqlDbType.NVarChar, 50).Value = phoneNumber.Trim();
                var result = command.ExecuteScalar();
                return result == null || result == DBNull.Value ? string.Empty : Convert.ToString(result);
            }
        }

        // QA-only proof-of-use: starts a second connection while this
        // transaction owns the lookup lock, then verifies it waits for commit
        // and still finds no customer for the probe phone afterwards.
        internal static void VerifyQaMissingPhoneLookupSerializes(string serverName,
            string databaseName)
        {
            EnsureQaDatabase(databaseName);
            string connectionString = Database.BuildSettingsConnectionString(
                serverName, databaseName, true);
            // The probe number is the 19-character prefix plus 20 hex digits from a new GUID, 39
            // characters in all, so it fits the NVarChar(50) parameter and is unique to this run.
            string probePhone = "__qa_customer_lock_" + Guid.NewGuid().ToString("N")
                .Substring(0, 20);

            using (var first = new SqlConnection(connectionString))
            {
                first.Open();
                SqlTransaction firstTransaction = first.BeginTransaction(
                    System.Data.IsolationLevel.Serializable);
                try
                {
                    if (!string.IsNullOrEmpty(FindCustomerIdByPhone(first,
                        firstTransaction, probePhone)))
                        throw new InvalidOperationException(
                            "رقم هاتف فحص التزامن موجود مسبقاً بصورة غير متوقعة.");

                    using (var started = new ManualResetEventSlim(false))
                    {
                        Task<string> second = Task.Factory.StartNew(
                            () => RunSecondProbe(connectionString, probePhone, started),
                            CancellationToken.None, TaskCreationOptions.LongRunning,
                            TaskScheduler.Default);
                        // The 5-second wait only confirms that the second task started. The 900 ms
                        // wait then expects it to still be blocked on the lock, and finishing
                        // early means the lookup did not serialize.
                        if (!started.Wait(TimeSpan.FromSeconds(5.0)))
                            throw new InvalidOperationException(
                                "لم يبدأ فحص التزامن الثاني ضمن المهلة.");
                        if (second.Wait(TimeSpan.FromMilliseconds(900.0)))
                            throw new InvalidOperationException(
                                "بحث العميل المتزامن لم ينتظر القفل؛ قد يؤدي ذلك إلى تكرار العميل.");

                        // Committing releases the lock. Setting the variable to null after
                        // disposal keeps the catch and finally blocks from touching the finished
                        // transaction.
                        firstTransaction.Commit();
                        firstTransaction.Dispose();
                        firstTransaction = null;
                        if (!second.Wait(TimeSpan.FromSeconds(10.0)))
                            throw new InvalidOperationException(
                                "لم يكتمل بحث العميل الثاني بعد تحرير القفل.");
                        // After the lock is released, the second lookup must still return empty,
                        // since the probe number was never inserted.
                        if (!string.IsNullOrEmpty(second.GetAwaiter().GetResult()))
                            throw new InvalidOperationException(
                                "أعاد فحص العميل المتزامن نتيجة غير متوقعة لرقم هاتف الفحص.");
                    }
                }
                catch
                {
                    // Rollback errors are swallowed so the original exception is rethrown
                    // unchanged.
                    if (firstTransaction != null)
                    {
                        try { firstTransaction.Rollback(); }
                        catch {}
                    }
                    throw;
                }
                finally
                {
                    if (firstTransaction != null)
                        firstTransaction.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs the competing lookup on its own connection and serializable transaction. It signals
        /// started just before the query so the caller's timing measures the blocked read. It only
        /// reads, so it always rolls back, and a failure reaches the caller through the task.
        /// </summary>
        private static string RunSecondProbe(string connectionString,
            string probePhone, ManualResetEventSlim started)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (SqlTransaction transaction = connection.BeginTransaction(
                    System.Data.IsolationLevel.Serializable))
                {
                    try
                    {
                        started.Set();
                        string id = FindCustomerIdByPhone(connection, transaction, probePhone);
                        transaction.Rollback();
                        return id;
                    }
                    catch
                    {
                        try { transaction.Rollback(); }
                        catch {}
                        throw;
                    }
                }
            }
        }

        private static void EnsureQaDatabase(string databaseName)
        {
            // Rejects blank names and any name not ending in _qa, ignoring case and surrounding
            // spaces, before any connection is opened.
            if (string.IsNullOrWhiteSpace(databaseName) || !databaseName.Trim().EndsWith("_qa",
                StringComparison.OrdinalIgnoreCase))
                throw new System.UnauthorizedAccessException(
                    "فحص تزامن العملاء مسموح فقط لقاعدة ينتهي اسمها بـ _qa.");
        }
    }
}
