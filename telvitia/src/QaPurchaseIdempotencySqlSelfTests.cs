/*
 * Runs three SQL Server scenarios for the purchase write path: a committed purchase whose response
 * is lost and is then observed again, an unposted attempt that is closed from a pending file, and
 * two threads that submit one request id at once. Each scenario passes the owner token to
 * RequireOwnedTemporaryQa, starts a manager session and builds one request with Prepare. It then
 * wraps that request in a PurchaseWriteIntent with a fresh request id. Effects are measured as row
 * counts before and after, taken through FinancialCounts and the two Scalar overloads. The first
 * scenario also posts a cancellation copied from the purchase journal and probes the commit
 * authority with an unknown employee. Every failed check throws through Require, and each scenario
 * clears the session in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// Proves, against the owned temporary database only, that a purchase is idempotent: one
    /// lost-response retry adds one header, one line, one journal entry, one inventory movement
    /// and one durable receipt, and the receipt returns the same purchase.
    /// </summary>
    internal static class QaPurchaseIdempotencySqlSelfTests
    {
        /// <summary>
        /// Does four things in order, and each step reads the database state the step before it
        /// left: it commits once and loses the response, observes the same intent again, posts a
        /// cancellation that copies the original currency, and checks that an unknown employee is
        /// denied inside a transaction.
        /// </summary>
        public static void Run(string ownerToken)
        {
            // The returned database name is only echoed in the pass message.
            string ownedDatabase = QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            // Must run before Prepare and before the intent is built, because both read
            // SessionContext for the employee id, user name and role.
            StartOwnedManager();

            try
            {
                // The request built here is shared with the negative authority case further down,
                // which changes EmployeeName for a while and then restores it.
                PurchaseContext context = Prepare();
                // One operation instance serves both the commit and the later observation, so both
                // go through the same object.
                var operation = new PurchaseInvoiceOperation();
                var intent = new PurchaseWriteIntent(
                    Guid.NewGuid(),
                    SessionContext.CurrentEmployeeId,
                    new OperationActor
                    {
                        UserName = SessionContext.CurrentUser,
                        UserRole = SessionContext.CurrentRole
                    },
                    context.Request,
                    context.Request.PurchaseDate,
                    PurchaseWriteSourceFingerprint.Compute(Database.ConnectionString));

                // First attempt: commit for real, then lose the response.
                PurchaseInvoiceResult committed = null;
                // Stays false unless the TimeoutException thrown in the callback reaches this
                // method. GetAwaiter().GetResult() rethrows that exception itself, not wrapped in
                // an AggregateException, so the catch below can match it.
                bool firstLost = false;
                // Taken before the attempt, so each difference below is exactly what this one
                // attempt added, for example 10 headers before and 11 after.
                FinancialCounts before = FinancialCounts.Read();
                try
                {
                    // The callback gets the result, keeps it, and then throws. The caller
                    // therefore never sees a normal return even though the purchase was handed
                    // back, which stands in for a response lost after the commit.
                    operation.IssueIdentifiedAsync(
                        intent,
                        CancellationToken.None,
                        result =>
                        {
                            committed = result;
                            throw new TimeoutException("QA lost response after the real async purchase commit.");
                        }).GetAwaiter().GetResult();
                }
                catch (TimeoutException)
                {
                    firstLost = true;
                }

                // Checks that the caller saw the failure, and the next check shows that a
                // committed result existed anyway.
                Require(firstLost, "The real purchase commit must surface a lost response to the caller.");
                Require(committed != null && !string.IsNullOrWhiteSpace(committed.PurchaseId),
                    "The committed purchase reference is missing.");
                // This id is the key for the journal lookups, the cancellation and the receipt
                // comparison below.
                string purchaseId = committed.PurchaseId;

                // Five counts are compared because one purchase is expected to touch all five
                // tables once, the receipt table included.
                FinancialCounts after = FinancialCounts.Read();
                Require(after.PurchaseHeaders == before.PurchaseHeaders + 1,
                    "The purchase must add exactly one header: "
                    + before.PurchaseHeaders + " -> " + after.PurchaseHeaders);
                Require(after.PurchaseLines == before.PurchaseLines + 1,
                    "The purchase must add exactly one line: "
                    + before.PurchaseLines + " -> " + after.PurchaseLines);
                Require(after.Journals == before.Journals + 1,
                    "The purchase must post exactly one journal: "
                    + before.Journals + " -> " + after.Journals);
                Require(after.Movements == before.Movements + 1,
                    "The purchase must post exactly one inventory movement: "
                    + before.Movements + " -> " + after.Movements);
                Require(after.Receipts == before.Receipts + 1,
                    "The purchase must leave exactly one durable receipt: "
                    + before.Receipts + " -> " + after.Receipts);

                // Retry with the very same request id: the receipt must answer the original purchase.
                PurchaseReceiptObservation observation = operation.ObserveIdentified(intent);
                // A null observation, a null result or a different PurchaseId all fail this check,
                // so the receipt must lead back to the purchase that was committed first.
                Require(observation != null && observation.Result != null
                    && observation.Result.PurchaseId == purchaseId,
                    "The purchase receipt must return the original committed purchase.");

                // Compared with the counts after the commit, not the counts before it, so any row
                // the observation added would show up here.
                FinancialCounts unchanged = FinancialCounts.Read();
                Require(unchanged.PurchaseHeaders == after.PurchaseHeaders,
                    "The purchase receipt must not add a second purchase header.");
                Require(unchanged.PurchaseLines == after.PurchaseLines,
                    "The purchase receipt must not add a second purchase line.");
                Require(unchanged.Journals == after.Journals,
                    "The purchase receipt must not post a second journal.");
                Require(unchanged.Movements == after.Movements,
                    "The purchase receipt must not post a second inventory movement.");
                Require(unchanged.Receipts == after.Receipts,
                    "The purchase receipt must not add a second receipt.");

                // The journal of the committed purchase carries its own currency snapshot. The
                // cancellation entry must carry the snapshot of the original journal itself.
                string originalCurrency;
                // TOP(1) with ORDER BY JournalEntryId reads the earliest purchase journal for this
                // id, which is the one created by the commit above.
                const string readSnapshot
                    = "SELECT TOP(1) SystemCurrencyCode FROM dbo.JournalEntriesTb "
                    + "WHERE SourceType=N'PurchaseInvoice' AND SourceId=@Id ORDER BY JournalEntryId";
                using (var connection = Database.CreateConnection())
                using (var command = new SqlCommand(readSnapshot, connection))
                {
                    // The id is bound as a typed NVARCHAR(50) parameter instead of being
                    // concatenated into the query text.
                    command.Parameters.Add("@Id", SqlDbType.NVarChar, 50).Value = purchaseId;
                    connection.Open();
                    object value = command.ExecuteScalar();
                    // ExecuteScalar returns null when no row matches and DBNull when the column is
                    // NULL. Both become null, and the check below then fails.
                    originalCurrency = value == null || value == DBNull.Value
                        ? null
                        : Convert.ToString(value);
                }
                Require(!string.IsNullOrWhiteSpace(originalCurrency),
                    "The purchase journal carries no currency snapshot to preserve.");

                // Collects the original journal lines, in line-id order and with their values as
                // stored, to hand to the cancellation posting.
                var cancelLines = new List<JournalLineInput>();
                const string readOriginalLines
                    = "SELECT l.AccountCode,l.Debit,l.Credit,l.LineDescription,l.CostCenterId "
                    + "FROM dbo.JournalEntriesTb e "
                    + "JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryId=e.JournalEntryId "
                    + "WHERE e.SourceType=N'PurchaseInvoice' AND e.SourceId=@Id "
                    + "ORDER BY l.JournalEntryLineId";
                using (var connection = Database.CreateConnection())
                using (var command = new SqlCommand(readOriginalLines, connection))
                {
                    command.Parameters.Add("@Id", SqlDbType.NVarChar, 50).Value = purchaseId;
                    connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Debit and credit go through Convert.ToDecimal, so the value still
                            // converts if the column is not read back as a decimal. A NULL
                            // description becomes an empty string and a NULL cost center stays
                            // null.
                            cancelLines.Add(new JournalLineInput
                            {
                                AccountCode = reader.GetString(0),
                                Debit = Convert.ToDecimal(reader[1]),
                                Credit = Convert.ToDecimal(reader[2]),
                                Description = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                                CostCenterId = reader.IsDBNull(4)
                                    ? (int?)null
                                    : Convert.ToInt32(reader[4])
                            });
                        }
                    }
                }

                // The cancellation runs in its own transaction on a new connection. If the posting
                // throws, Commit is never reached and disposing the open SqlTransaction rolls it
                // back.
                using (var connection = Database.CreateConnection())
                {
                    connection.Open();
                    using (SqlTransaction transaction = connection.BeginTransaction())
                    {
                        // The currency read from the original journal is passed in explicitly, and
                        // the check below expects the cancellation journal to carry that same
                        // value.
                        AccountingService.PostPurchaseInvoiceCancellation(
                            connection,
                            transaction,
                            purchaseId,
                            "QA F6 currency snapshot",
                            cancelLines,
                            DateTime.Today,
                            SessionContext.CurrentUser,
                            originalCurrency);
                        transaction.Commit();
                    }
                }

                // Looks up the cancellation by its own source type, using the same purchase id as
                // its source id.
                const string readCancelSnapshot
                    = "SELECT TOP(1) SystemCurrencyCode FROM dbo.JournalEntriesTb "
                    + "WHERE SourceType=N'PurchaseInvoiceCancellation' AND SourceId=@Id "
                    + "ORDER BY JournalEntryId";
                // Assigned in the block below, null when no cancellation journal or currency was
                // found.
                string cancelCurrency;
                using (var connection = Database.CreateConnection())
                using (var command = new SqlCommand(readCancelSnapshot, connection))
                {
                    command.Parameters.Add("@Id", SqlDbType.NVarChar, 50).Value = purchaseId;
                    connection.Open();
                    object value = command.ExecuteScalar();
                    cancelCurrency = value == null || value == DBNull.Value
                        ? null
                        : Convert.ToString(value);
                }
                // Compares ignoring case. Since originalCurrency is known to be non-blank here, a
                // null cancelCurrency fails the check.
                Require(string.Equals(cancelCurrency, originalCurrency,
                        StringComparison.OrdinalIgnoreCase),
                    "The cancellation currency " + (cancelCurrency ?? "<null>")
                    + " differs from the original " + originalCurrency + ".");
                Console.WriteLine(
                    "QA purchase cancellation currency passed: {0}.",
                    originalCurrency);

                Console.WriteLine(
                    "QA purchase idempotency passed: one real async SQL commit added exactly one purchase header, one line, one journal, one movement and one receipt; the receipt returned the original purchase and changed no financial row. Database={0}; PurchaseId={1}.",
                    ownedDatabase,
                    purchaseId);

                // Negative authority case: a request whose employee does not exist must be rejected by the
                // in-transaction authority itself. The transaction is always rolled back.
                string originalEmployee = context.Request.EmployeeName;
                // Only an UnauthorizedAccessException from Acquire sets this flag. If Acquire
                // returns normally, the check below fails. Any other exception leaves the method
                // after the rollback and the restore.
                bool inTransactionDenied = false;
                try
                {
                    // The request is shared with the scenario above, so this change is undone in
                    // the outer finally block.
                    context.Request.EmployeeName = "QA ghost employee";
                    // The employee id, actor and request name all refer to the same fabricated
                    // employee. The source fingerprint is null.
                    var unauthorized = new PurchaseWriteIntent(
                        Guid.NewGuid(),
                        "EMP-QA-GHOST",
                        new OperationActor { UserName = "QA ghost employee", UserRole = "Manager" },
                        context.Request,
                        DateTime.Now,
                        (string)null);

                    using (var connection = Database.CreateConnection())
                    {
                        connection.Open();
                        using (SqlTransaction transaction = connection.BeginTransaction())
                        {
                            try
                            {
                                // Called directly inside a transaction that is never committed, so
                                // a passing authority would still leave no rows behind.
                                PurchaseCommitAuthority.Acquire(
                                    connection,
                                    transaction,
                                    unauthorized,
                                    true);
                            }
                            catch (UnauthorizedAccessException)
                            {
                                inTransactionDenied = true;
                            }
                            finally
                            {
                                // Any rollback error is swallowed, for example when the
                                // transaction is no longer usable, so it cannot hide whether the
                                // denial happened.
                                try { transaction.Rollback(); } catch { }
                            }
                        }
                    }
                }
                finally
                {
                    // Restores the name whether or not Acquire threw.
                    context.Request.EmployeeName = originalEmployee;
                }

                Require(inTransactionDenied,
                    "A purchase passed the in-transaction authority with an employee that does not exist.");
                Console.WriteLine(
                    "QA purchase authority negative passed: a fabricated employee was rejected inside the financial transaction.");
            }
            finally
            {
                // Ends the manager session started by StartOwnedManager, including when a check
                // fails.
                SessionContext.Clear();
            }
        }

        /// <summary>
        /// Writes nothing to the financial tables: a pending attempt that never posted must be closed
        /// on request, its pending file removed, and the closed state written down.
        /// </summary>
        public static void RunAbandon(string ownerToken)
        {
            // The returned database name is only echoed in the pass message.
            string ownedDatabase = QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            StartOwnedManager();

            // A unique temporary folder for each run, so the pending store and the coordinator see
            // only this attempt. It is removed in the finally block.
            string folder = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                "PharmacyQaPurchaseAbandon-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(folder);

            try
            {
                PurchaseContext context = Prepare();
                var operation = new PurchaseInvoiceOperation();
                var intent = new PurchaseWriteIntent(
                    Guid.NewGuid(),
                    SessionContext.CurrentEmployeeId,
                    new OperationActor
                    {
                        UserName = SessionContext.CurrentUser,
                        UserRole = SessionContext.CurrentRole
                    },
                    context.Request,
                    context.Request.PurchaseDate,
                    PurchaseWriteSourceFingerprint.Compute(Database.ConnectionString));

                // No receipt count is compared for this scenario, because closing the attempt is
                // expected to add one receipt row as its marker.
                FinancialCounts before = FinancialCounts.Read();

                // The store is disposed right after saving, before the coordinator is opened on
                // the same folder.
                using (var store = new PurchasePendingStore(
                    folder,
                    PurchaseWriteSourceFingerprint.Compute(Database.ConnectionString),
                    SessionContext.CurrentEmployeeId,
                    SessionContext.CurrentUser))
                {
                    store.Save(intent);
                }

                using (var coordinator = new PurchaseWriteRecoveryCoordinator(folder, operation))
                {
                    // Shows that the coordinator found the attempt the store saved in the folder.
                    Require(coordinator.Pending() != null, "The pending purchase attempt was not stored.");
                    // The Guid overload of Scalar binds @Id, which matches the parameter name in
                    // this query.
                    Require(Scalar(
                            "SELECT COUNT(*) FROM dbo.PurchaseWriteReceiptsTb WHERE RequestId=@Id",
                            intent.RequestId) == 0,
                        "The unposted attempt must not have a server receipt before it is closed.");

                    // Closes the attempt, which has never been posted, and expects an observation
                    // that reports it as abandoned.
                    PurchaseReceiptObservation closed = coordinator.ConfirmAbandon();
                    Require(closed != null && closed.IsAbandoned,
                        "The unposted attempt must report a closed state.");
                    Require(coordinator.Pending() == null,
                        "A closed attempt must not leave a pending file.");
                    // Exactly one row for this request id is expected after the close, where there
                    // were none before.
                    Require(Scalar(
                            "SELECT COUNT(*) FROM dbo.PurchaseWriteReceiptsTb WHERE RequestId=@Id",
                            intent.RequestId) == 1,
                        "A closed attempt must leave one durable closed marker.");

                    // Set only when ObserveIdentified throws PurchaseAttemptAbandonedException. A
                    // normal return leaves it false and fails the check, and any other exception
                    // propagates.
                    bool observeLost = false;
                    try
                    {
                        operation.ObserveIdentified(intent);
                    }
                    catch (PurchaseAttemptAbandonedException)
                    {
                        observeLost = true;
                    }
                    Require(observeLost,
                        "Observing a closed attempt must report that it was closed.");
                }

                // Measured after the coordinator is disposed. Only the four financial tables are
                // compared, because the receipt table is expected to grow by the closed marker.
                FinancialCounts after = FinancialCounts.Read();
                Require(after.PurchaseHeaders == before.PurchaseHeaders,
                    "Closing an attempt must not create a purchase header.");
                Require(after.PurchaseLines == before.PurchaseLines,
                    "Closing an attempt must not create a purchase line.");
                Require(after.Journals == before.Journals,
                    "Closing an attempt must not post a journal.");
                Require(after.Movements == before.Movements,
                    "Closing an attempt must not post an inventory movement.");

                Console.WriteLine(
                    "QA purchase abandon passed: an attempt without a financial write was closed, its pending file was removed, the closed state is durable and no financial row changed. Database={0}.",
                    ownedDatabase);
            }
            finally
            {
                SessionContext.Clear();
                try
                {
                    // Cleanup errors are swallowed so they cannot replace an exception thrown by a
                    // check in the try block.
                    if (System.IO.Directory.Exists(folder))
                    {
                        System.IO.Directory.Delete(folder, recursive: true);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Starts two threads with the same operation and the same intent, and therefore the same
        /// request id. It expects both to return the same purchase, and exactly one header, receipt
        /// and journal for it.
        /// </summary>
        public static void RunConcurrency(string ownerToken)
        {
            string ownedDatabase = QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            StartOwnedManager();

            try
            {
                PurchaseContext context = Prepare();
                var operation = new PurchaseInvoiceOperation();
                var intent = new PurchaseWriteIntent(
                    Guid.NewGuid(),
                    SessionContext.CurrentEmployeeId,
                    new OperationActor
                    {
                        UserName = SessionContext.CurrentUser,
                        UserRole = SessionContext.CurrentRole
                    },
                    context.Request,
                    context.Request.PurchaseDate,
                    PurchaseWriteSourceFingerprint.Compute(Database.ConnectionString));

                // Each thread writes only its own slot, and the main thread reads the slots only
                // after Join, so no lock is needed.
                var results = new PurchaseInvoiceResult[2];
                var failures = new Exception[2];
                // The barrier holds both threads until both have arrived, so the two
                // IssueIdentified calls start as close together as possible.
                using (var ready = new Barrier(2))
                {
                    var threads = new Thread[2];
                    for (int i = 0; i < threads.Length; i++)
                    {
                        // A copy made on each pass. Without it, both lambdas would capture the
                        // shared loop variable and could write to the same slot.
                        int slot = i;
                        threads[i] = new Thread(() =>
                        {
                            try
                            {
                                ready.SignalAndWait(TimeSpan.FromSeconds(30));
                            }
                            catch (Exception)
                            {
                                // If the barrier throws, the slot records a failure and the thread
                                // does not attempt the purchase.
                                failures[slot] = new InvalidOperationException(
                                    "The concurrent attempt could not reach the start line.");
                                return;
                            }

                            try
                            {
                                // Both threads pass the identical intent instance, so the request
                                // ids are equal by construction.
                                results[slot] = operation.IssueIdentified(intent, null);
                            }
                            catch (Exception error)
                            {
                                failures[slot] = error;
                            }
                        });
                        // Background threads do not keep the process alive if one of them hangs
                        // after Join gives up.
                        threads[i].IsBackground = true;
                    }

                    foreach (Thread thread in threads)
                    {
                        thread.Start();
                    }
                    foreach (Thread thread in threads)
                    {
                        // Waits up to 120 seconds for each thread. A timeout fails through
                        // Require.
                        Require(thread.Join(TimeSpan.FromSeconds(120)),
                            "A concurrent purchase attempt did not finish in time.");
                    }
                }

                // A parallel retry must answer with the committed purchase, never with a conflict.
                Require(failures[0] == null && failures[1] == null,
                    "A concurrent duplicate purchase attempt must observe the original receipt, not fail: "
                    + Describe(failures[0]) + " | " + Describe(failures[1]));
                // Both results must exist, and the checks after this one compare their PurchaseId
                // and TotalAmount.
                Require(results[0] != null && results[1] != null,
                    "Both concurrent purchase attempts must return a result.");
                Require(results[0].PurchaseId == results[1].PurchaseId,
                    "The two concurrent purchase attempts must report the same purchase: "
                    + results[0].PurchaseId + " / " + results[1].PurchaseId);
                Require(results[0].TotalAmount == results[1].TotalAmount,
                    "The two concurrent purchase attempts must report the same total.");

                string purchaseId = results[0].PurchaseId;
                // The string overload of Scalar binds @Value and the Guid overload binds @Id, so
                // each query must use the name that matches the overload it calls.
                Require(Scalar("SELECT COUNT(*) FROM dbo.PurchasesTb WHERE PurchaseId=@Value",
                        purchaseId) == 1,
                    "The concurrent purchase attempts must leave exactly one purchase header.");
                Require(Scalar("SELECT COUNT(*) FROM dbo.PurchaseWriteReceiptsTb WHERE RequestId=@Id",
                        intent.RequestId) == 1,
                    "The concurrent purchase attempts must leave exactly one durable receipt.");
                Require(Scalar(
                        "SELECT COUNT(*) FROM dbo.JournalEntriesTb WHERE SourceType=N'PurchaseInvoice' AND SourceId=@Value",
                        purchaseId) == 1,
                    "The concurrent purchase attempts must post exactly one journal entry.");

                Console.WriteLine(
                    "QA purchase concurrency passed: two connections submitted the same request id at once; one purchase, one receipt and one journal were committed. Database={0}; PurchaseId={1}; RequestId={2}.",
                    ownedDatabase,
                    purchaseId,
                    intent.RequestId);
            }
            finally
            {
                SessionContext.Clear();
            }
        }

        /// <summary>
        /// Builds a one-line request from the first non-blank supplier name and the first
        /// non-blank, unexpired medicine name, in alphabetical order. It throws through Require
        /// when either is missing.
        /// </summary>
        private static PurchaseContext Prepare()
        {
            string supplier;
            string medicine;

            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                using (var command = new SqlCommand(
                    "SELECT TOP 1 CompName FROM dbo.CompanyTb1 WHERE LEN(LTRIM(RTRIM(CompName)))>0 ORDER BY CompName",
                    connection))
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    Require(reader.Read(), "The owned clone has no supplier for the owned purchase.");
                    supplier = reader.GetString(0);
                }

                using (var command = new SqlCommand(
                    "SELECT TOP 1 MedName FROM dbo.MedicineTb1 WHERE LEN(LTRIM(RTRIM(MedName)))>0 AND ExpDate>GETDATE() ORDER BY MedName",
                    connection))
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    Require(reader.Read(), "The owned clone has no medicine for the owned purchase.");
                    medicine = reader.GetString(0);
                }
            }

            // A null currency code becomes an empty string here, and the request then carries null
            // instead of a blank code.
            string currency = Database.GetSystemCurrency().CurrencyCode ?? string.Empty;
            // The request takes its user and role from the session, so StartOwnedManager must have
            // run first. It has one line of 2 units at a buying price of 7.
            return new PurchaseContext
            {
                Request = new PurchaseInvoiceRequest
                {
                    SupplierName = supplier,
                    EmployeeName = SessionContext.CurrentUser,
                    ActorRole = SessionContext.CurrentRole,
                    PurchaseDate = DateTime.Now,
                    Notes = "QA purchase idempotency",
                    CommercialInventoryExpected = false,
                    ExpectedSystemCurrencyCode = string.IsNullOrWhiteSpace(currency)
                        ? null
                        : currency.Trim().ToUpperInvariant(),
                    Lines = new[]
                    {
                        new PurchaseInvoiceLineRequest
                        {
                            LineNumber = 1,
                            MedicineName = medicine,
                            BuyingPrice = 7,
                            Quantity = 2,
                            ProductionDate = new DateTime(2025, 1, 2),
                            ExpiryDate = new DateTime(2030, 1, 2)
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Formats a thread failure for the concurrency message. Null gives "none", a SqlException
        /// gives its first error as number/state: message, and anything else gives type name:
        /// message.
        /// </summary>
        private static string Describe(Exception error)
        {
            if (error == null)
            {
                return "none";
            }
            var sql = error as SqlException;
            return sql != null && sql.Errors.Count > 0
                ? sql.Errors[0].Number + "/" + sql.Errors[0].State + ": " + sql.Errors[0].Message
                : error.GetType().Name + ": " + error.Message;
        }

        private static decimal Scalar(string sql, string value)
        {
            using (var connection = Database.CreateConnection())
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@Value", value);
                connection.Open();
                return Convert.ToDecimal(command.ExecuteScalar());
            }
        }

        private static decimal Scalar(string sql, Guid value)
        {
            using (var connection = Database.CreateConnection())
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@Id", value);
                connection.Open();
                return Convert.ToDecimal(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Starts the session as the manager with the lowest EmpId, passing name, role and id to
        /// SessionContext.Start in that order. It throws through Require if there is no manager.
        /// </summary>
        private static void StartOwnedManager()
        {
            using (var connection = Database.CreateConnection())
            using (var command = new SqlCommand(
                "SELECT TOP 1 EmpId,EmpName,EmpRole FROM dbo.EmployeeTb1 WHERE EmpRole=N'Manager' ORDER BY EmpId",
                connection))
            {
                connection.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    Require(reader.Read(), "The owned clone has no manager employee for the purchase scenario.");
                    SessionContext.Start(
                        reader.GetString(1),
                        Convert.ToString(reader[2]),
                        reader.GetString(0));
                }
            }
        }

        /// <summary>
        /// Writes the message to standard error with a fixed prefix, then throws
        /// InvalidOperationException. That ends the scenario, though its finally blocks still run.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (condition)
            {
                return;
            }
            Console.Error.WriteLine("QA_PURCHASE_IDEMPOTENCY_ASSERT: " + message);
            throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Holds the request by reference, so a change made to it in one step is seen by every
        /// later step that reads it.
        /// </summary>
        private sealed class PurchaseContext
        {
            internal PurchaseInvoiceRequest Request;
        }

        /// <summary>
        /// One snapshot of row counts in the five tables a purchase is expected to write.
        /// </summary>
        internal sealed class FinancialCounts
        {
            internal long PurchaseHeaders;
            internal long PurchaseLines;
            internal long Journals;
            internal long Movements;
            internal long Receipts;

            /// <summary>
            /// Each count is a separate query on its own connection. The string overload of Scalar
            /// is reused, and these queries reference no parameter, so the "x" passed in has no
            /// effect. COUNT(*) comes back as a decimal and is cast to long.
            /// </summary>
            internal static FinancialCounts Read()
            {
                return new FinancialCounts
                {
                    PurchaseHeaders = (long)Scalar("SELECT COUNT(*) FROM dbo.PurchasesTb", "x"),
                    PurchaseLines = (long)Scalar("SELECT COUNT(*) FROM dbo.PurchaseDetailsTb", "x"),
                    Journals = (long)Scalar("SELECT COUNT(*) FROM dbo.JournalEntriesTb", "x"),
                    Movements = (long)Scalar("SELECT COUNT(*) FROM dbo.InventoryMovementsTb", "x"),
                    Receipts = (long)Scalar("SELECT COUNT(*) FROM dbo.PurchaseWriteReceiptsTb", "x")
                };
            }
        }
    }
}
