/*
 * Runs five self-checks of SalesWriteRecoveryCoordinator against a scripted in-process port, each
 * in a fresh temporary directory, so that no SQL server is needed. In each case Request() builds a
 * sale and Submit hands it to the port. The port's Issue records a committed receipt and then
 * throws TimeoutException, and the coordinator is expected to leave exactly one *.pending file
 * behind. Later calls to Submit, ConfirmAbandon, CompleteDisplayed and Pending are judged by the
 * port's call counters and by how many *.pending files remain. Each case starts SessionContext
 * before building the coordinator, and its finally block clears the session and deletes the
 * directory.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// Proves, without a SQL server, that a lost confirmation after the server committed a sale cannot
    /// turn into a second invoice once the cashier asks for the same receipt again.
    /// </summary>
    internal static class SalesIdempotencySelfTests
    {
        /// <summary>
        /// The cases share no port, coordinator or directory, so their order does not matter.
        /// Because Require throws, the first failed condition ends RunAll at that case.
        /// </summary>
        internal static void RunAll()
        {
            VerifyLostResponseDoesNotDuplicate();
            VerifyDifferentRequestIsRefusedWhilePending();
            VerifyUncertainReceiptKeepsTheAttempt();
            VerifyReceiptIsClearedOnlyAfterConfirmation();
            VerifyPendingFileIsEncrypted();

            // This line is reached only when all five cases returned without an exception.
            Console.WriteLine("PASS sales idempotency: a lost response after commit keeps one durable attempt, a retry returns the original receipt without a second write, a different request is refused, an uncertain receipt stays pending until explicitly closed, and the pending file is encrypted.");
        }

        // ------------------------------------------------------------------ builders

        private static SalesInvoiceIssueRequest Request(decimal quantity = 2m, decimal net = 400m)
        {
            // Builds the same sale for a given quantity and net total. The line price is the
            // truncated quotient: the defaults (2, 400) give quantity 2 at price 200, and (3, 600)
            // gives quantity 3 at price 200 with totals of 600.
            return new SalesInvoiceIssueRequest
            {
                ExpectedCurrencyCode = "ر.ي",
                CustomerId = "CUST-1",
                CustomerName = "عميل الاسترجاع",
                PhoneNumber = "0770000000",
                CustomerAddress = "صنعاء",
                EmployeeName = "cashier",
                CashierEmployeeId = "EMP-1",
                Notes = "اختبار منع التكرار",
                InvoiceDate = new DateTime(2026, 10, 20, 10, 0, 0, DateTimeKind.Local),
                DisplayedGrossTotal = net,
                DisplayedNetTotal = net,
                DiscountPercent = 0m,
                UseCustomerCredit = false,
                Lines = new[]
                {
                    new SalesInvoiceLineRequest
                    {
                        // The medicine name, customer name and phone set here are the strings
                        // VerifyPendingFileIsEncrypted searches for in the pending file.
                        MedicineName = "باراسيتامول 500 mg",
                        Quantity = (int)quantity,
                        DisplayedSellingPrice = (int)(net / quantity)
                    }
                }
            };
        }

        private static string NewDirectory()
        {
            // The "N" format gives 32 hex digits with no dashes. Each case therefore gets its own
            // directory, so a *.pending count only sees files written during that case.
            string directory = Path.Combine(Path.GetTempPath(), "PharmacySalesIdempotency-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return directory;
        }

        private static void RemoveDirectory(string directory)
        {
            try
            {
                // Failures are swallowed because this runs inside finally blocks, where a new
                // exception would replace the case's own assertion failure.
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, recursive: true);
                }
            }
            catch
            {
                // Безразлично: временный каталог проверки.
            }
        }

        /// <summary>
        /// The message goes to standard error before the throw, so it is visible even if a caller
        /// handles the exception.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition)
            {
                Console.Error.WriteLine("SALES_IDEMPOTENCY_ASSERT: " + message);
                throw new InvalidOperationException(message);
            }
        }

        // ------------------------------------------------------------------ cases

        private static void VerifyLostResponseDoesNotDuplicate()
        {
            string directory = NewDirectory();
            try
            {
                // The session is started before the coordinator is built and is cleared in the
                // finally block, so it does not leak into the next case.
                SessionContext.Start("sales-idempotency", "Manager", "EMP-1");
                // By default the port commits, loses the reply, and still has the receipt when
                // Observe asks for it.
                var port = new ControlledSalesPort();

                // The using block disposes the coordinator before the finally block deletes the
                // directory it writes into.
                using (var coordinator = new SalesWriteRecoveryCoordinator(directory, port))
                {
                    bool timedOut = false;
                    try
                    {
                        // Issue stores Committed and then throws TimeoutException. Only that type
                        // is caught here, so any other exception fails the case.
                        coordinator.Submit(Request(), false);
                    }
                    catch (TimeoutException)
                    {
                        timedOut = true;
                    }

                    Require(timedOut, "A lost response after the server commit must surface to the caller.");
                    Require(port.IssueCalls == 1, "The first attempt must reach the operation exactly once.");
                    Require(Directory.GetFiles(directory, "*.pending").Length == 1, "The pending attempt must stay durable after the lost response.");

                    // Тот же оператор повторяет попытку же достоверным отработанным снимком продажи.
                    var retried = coordinator.Submit(Request(), false);
                    // The retry is not wrapped in a try. LoseResponseAfterCommit is still true, so
                    // a second Issue would have thrown out of the case before this check could
                    // run.
                    Require(port.IssueCalls == 1, "A retry after a lost response must not issue a second invoice.");
                    Require(port.ObserveCalls == 1, "A retry must read the server receipt instead of writing again.");
                    // Committed is the single receipt the port built on the first Issue, so a
                    // match on AccountingSourceId shows the retry reused the first attempt's
                    // result.
                    Require(retried != null && retried.AccountingSourceId == port.Committed.AccountingSourceId, "A retry after a lost response must return the original committed receipt.");
                    Require(retried.BillLineIds.SequenceEqual(port.Committed.BillLineIds), "A retry after a lost response must return the original committed lines.");
                }
            }
            finally
            {
                SessionContext.Clear();
                RemoveDirectory(directory);
            }
        }

        private static void VerifyDifferentRequestIsRefusedWhilePending()
        {
            string directory = NewDirectory();
            try
            {
                SessionContext.Start("sales-idempotency", "Manager", "EMP-1");
                var port = new ControlledSalesPort();

                using (var coordinator = new SalesWriteRecoveryCoordinator(directory, port))
                {
                    try
                    {
                        coordinator.Submit(Request(2, 400m), false);
                    }
                    catch (TimeoutException)
                    {
                    }

                    // Records the call count so the refused request can be shown to add no Issue
                    // call.
                    int issuesBefore = port.IssueCalls;
                    bool refused = false;
                    try
                    {
                        // This request carries quantity 3 and total 600, while the pending attempt
                        // has quantity 2 and total 400, so the coordinator must treat it as
                        // different data.
                        coordinator.Submit(Request(3, 600m), false);
                    }
                    catch (InvalidOperationException ex)
                    {
                        // The flag becomes true only for this exact message. An
                        // InvalidOperationException with another message leaves it false, and any
                        // other exception type escapes the case.
                        refused = ex.Message.Contains("توجد محاولة بيع معلقة ببيانات مختلفة");
                    }

                    Require(refused, "A different request must be refused while a pending attempt exists.");
                    Require(port.IssueCalls == issuesBefore, "A refused different request must not reach the operation.");
                    Require(Directory.GetFiles(directory, "*.pending").Length == 1, "A refused request must keep the original pending attempt.");
                }
            }
            finally
            {
                SessionContext.Clear();
                RemoveDirectory(directory);
            }
        }

        private static void VerifyUncertainReceiptKeepsTheAttempt()
        {
            string directory = NewDirectory();
            try
            {
                SessionContext.Start("sales-idempotency", "Manager", "EMP-1");
                // Issue still stores Committed, but Observe returns null, so on a retry the
                // coordinator cannot tell whether the sale was posted.
                var port = new ControlledSalesPort { ServerHasReceipt = false };

                using (var coordinator = new SalesWriteRecoveryCoordinator(directory, port))
                {
                    try
                    {
                        coordinator.Submit(Request(), false);
                    }
                    catch (TimeoutException)
                    {
                    }

                    bool uncertain = false;
                    try
                    {
                        // The request is identical to the first one, yet Observe yields nothing,
                        // so the coordinator must refuse rather than call Issue again.
                        coordinator.Submit(Request(), false);
                    }
                    catch (InvalidOperationException ex)
                    {
                        uncertain = ex.Message.Contains("نتيجة حفظ البيع غير محسومة");
                    }

                    Require(uncertain, "An uncertain server result must not be treated as a free retry.");
                    Require(port.IssueCalls == 1, "An uncertain result must not issue a second invoice.");
                    Require(Directory.GetFiles(directory, "*.pending").Length == 1, "An uncertain result must keep the pending attempt until it is closed explicitly.");

                    // Явное подтверждение закрывает только незаписавшуюся попытку...
                    var closed = coordinator.ConfirmAbandon();
                    Require(closed != null && closed.IsAbandoned, "Closing an unposted attempt must report the closed state.");
                    Require(Directory.GetFiles(directory, "*.pending").Length == 0, "Closing an unposted attempt must remove the pending file.");

                    // ...и только после этого допустима новая попытка.
                    port.LoseResponseAfterCommit = false;
                    // With the lost reply turned off, Issue returns the Committed object left over
                    // from the first call, because the port builds it only once. The check relies
                    // only on a non-null result and a second Issue call.
                    Require(coordinator.Submit(Request(), false) != null && port.IssueCalls == 2, "After closing the unposted attempt a new attempt may be issued.");
                }
            }
            finally
            {
                SessionContext.Clear();
                RemoveDirectory(directory);
            }
        }

        private static void VerifyReceiptIsClearedOnlyAfterConfirmation()
        {
            string directory = NewDirectory();
            try
            {
                SessionContext.Start("sales-idempotency", "Manager", "EMP-1");
                var port = new ControlledSalesPort();

                using (var coordinator = new SalesWriteRecoveryCoordinator(directory, port))
                {
                    try
                    {
                        coordinator.Submit(Request(), false);
                    }
                    catch (TimeoutException)
                    {
                    }

                    // Подставная квитанция не является отработанной попыткой.
                    SalesInvoiceIssueResult committed = port.Committed;
                    // The copy differs only in AccountingSourceId. The real id is "BILL-" followed
                    // by eight lowercase hex digits, and "OTHER" contains letters outside 0-9a-f,
                    // so the two ids can never be equal.
                    var mismatched = new SalesInvoiceIssueResult
                    {
                        IsCommercial = committed.IsCommercial,
                        CustomerId = committed.CustomerId,
                        AccountingSourceId = "BILL-OTHER",
                        BillLineIds = committed.BillLineIds,
                        GrossTotal = committed.GrossTotal,
                        DiscountTotal = committed.DiscountTotal,
                        TaxTotal = committed.TaxTotal,
                        NetTotal = committed.NetTotal,
                        CostOfGoods = committed.CostOfGoods,
                        CustomerCreditApplied = committed.CustomerCreditApplied,
                        CashCollected = committed.CashCollected
                    };
                    bool refused = false;
                    try
                    {
                        // No Submit has succeeded at this point, so the receipt is checked against
                        // the attempt still pending from the timed-out Submit.
                        coordinator.CompleteDisplayed(mismatched);
                    }
                    catch (InvalidOperationException)
                    {
                        refused = true;
                    }

                    Require(refused, "A displayed receipt that does not match the server receipt must be refused.");
                    Require(Directory.GetFiles(directory, "*.pending").Length == 1, "A refused receipt must keep the pending attempt.");

                    coordinator.CompleteDisplayed(committed);
                    Require(Directory.GetFiles(directory, "*.pending").Length == 0, "A confirmed receipt must clear the pending attempt.");
                    // Checks that the coordinator's in-memory state is cleared as well as the file
                    // on disk.
                    Require(coordinator.Pending() == null, "A confirmed receipt must leave no pending attempt.");
                }
            }
            finally
            {
                SessionContext.Clear();
                RemoveDirectory(directory);
            }
        }

        private static void VerifyPendingFileIsEncrypted()
        {
            string directory = NewDirectory();
            try
            {
                SessionContext.Start("sales-idempotency", "Manager", "EMP-1");
                var port = new ControlledSalesPort();

                using (var coordinator = new SalesWriteRecoveryCoordinator(directory, port))
                {
                    try
                    {
                        coordinator.Submit(Request(), false);
                    }
                    catch (TimeoutException)
                    {
                    }

                    // Single throws unless exactly one pending file exists, which also asserts the
                    // count.
                    string pendingFile = Directory.GetFiles(directory, "*.pending").Single();
                    byte[] payload = File.ReadAllBytes(pendingFile);

                    // UTF-8 decoding of arbitrary bytes replaces invalid sequences instead of
                    // throwing, so binary content can be searched as text.
                    string asText = Encoding.UTF8.GetString(payload);
                    // The three strings are the medicine name, customer name and phone number that
                    // Request() puts into the sale.
                    Require(!asText.Contains("باراسيتامول") && !asText.Contains("عميل الاسترجاع") && !asText.Contains("0770000000"),
                        "The pending attempt file must not expose business values in clear text.");
                    Require(payload.Length > 0, "The pending attempt file must hold the encrypted payload.");
                }
            }
            finally
            {
                SessionContext.Clear();
                RemoveDirectory(directory);
            }
        }

        /// <summary>
        /// A scripted port whose public flags decide whether a commit's reply is lost and whether a
        /// receipt can later be observed. Its counters let each case prove which operations the
        /// coordinator actually called.
        /// </summary>
        private sealed class ControlledSalesPort : ISalesWriteRecoveryPort
        {
            /// <summary>
            /// Counts every Issue call, including calls that end in the simulated timeout.
            /// </summary>
            internal int IssueCalls;
            internal int ObserveCalls;
            internal int AbandonCalls;
            /// <summary>
            /// While this is true, every Issue call throws after Committed has been set.
            /// </summary>
            internal bool LoseResponseAfterCommit = true;
            /// <summary>
            /// When false, Observe returns null even after a commit, which models a server result
            /// that cannot be determined.
            /// </summary>
            internal bool ServerHasReceipt = true;
            /// <summary>
            /// Stays null until the first Issue call, and after that holds the one receipt that
            /// every later Issue and Observe call hands out.
            /// </summary>
            internal SalesInvoiceIssueResult Committed;

            public SalesInvoiceIssueResult Issue(SalesWriteIntent intent, SalesWriteExecutionContext execution)
            {
                IssueCalls++;
                // The receipt is built only once, so repeated Issue calls never produce a second
                // bill. For Request() it holds gross 400, net 400 and cash 400, and its bill and
                // line ids take the first eight hex digits of the intent's RequestId.
                if (Committed == null)
                {
                    Committed = new SalesInvoiceIssueResult
                    {
                        IsCommercial = false,
                        CustomerId = intent.Snapshot().CustomerId,
                        AccountingSourceId = "BILL-" + intent.RequestId.ToString("N").Substring(0, 8),
                        BillLineIds = new[] { "LINE-" + intent.RequestId.ToString("N").Substring(0, 8) },
                        GrossTotal = intent.Snapshot().DisplayedGrossTotal,
                        DiscountTotal = 0m,
                        TaxTotal = 0m,
                        NetTotal = intent.Snapshot().DisplayedNetTotal,
                        CostOfGoods = 0m,
                        CustomerCreditApplied = 0m,
                        CashCollected = intent.Snapshot().DisplayedNetTotal
                    };
                }

                // The throw comes after Committed is stored, which models a server that has
                // committed while the client never hears back.
                if (LoseResponseAfterCommit)
                {
                    // Сервер уже зафиксировал счёт, но ответ к клиенту не вернулся.
                    throw new TimeoutException("Simulated lost response after the server committed the invoice.");
                }

                return Committed;
            }

            public SalesReceiptObservation Observe(SalesWriteIntent intent, SalesWriteExecutionContext execution)
            {
                ObserveCalls++;
                // Returns null when receipts are hidden or when Issue has never run.
                if (!ServerHasReceipt || Committed == null)
                {
                    return null;
                }

                // The observation carries the intent's own RequestId together with the stored
                // receipt.
                return new SalesReceiptObservation { RequestId = intent.RequestId, Result = Committed };
            }

            public SalesReceiptObservation Abandon(SalesWriteIntent intent, SalesWriteExecutionContext execution)
            {
                AbandonCalls++;
                // Reports the attempt as abandoned unconditionally, whether or not Committed
                // exists.
                return new SalesReceiptObservation { RequestId = intent.RequestId, IsAbandoned = true };
            }
        }
    }
}
