/*
 * Runs end-to-end sales-invoice checks against a temporary QA database tied to the caller's owner
 * token. Run works through its phases in order: a commit whose response is lost, a retry, a
 * changed request, a disconnect before COMMIT, a past invoice date, included tax, and forced audit
 * and receipt failures. RunConcurrency sends one request id from two threads at the same moment.
 * Both methods read a stocked medicine and a manager from the database, start a session for that
 * manager and clear it in finally. FinancialCounts snapshots four table counts so each phase can
 * compare before and after, and every failed check goes through Require, which throws.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// Each public entry point needs an owner token, and any broken expectation ends the run with
    /// an InvalidOperationException from Require.
    /// </summary>
    internal static class QaSalesIdempotencySqlSelfTests
    {
        /// <summary>
        /// The phases share one medicine, one manager session, one currency snapshot and one
        /// temporary directory. The three sales that commit each take one unit, and the phases that
        /// roll back take none.
        /// </summary>
        public static void Run(string ownerToken)
        {
            // The returned database name is used here only in the final pass message.
            string databaseName = QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            string drug;
            int sellingPrice;
            int stock;
            // Picks the first medicine by name that has more than three units, a positive selling
            // price and a future expiry. The quantity read here is the baseline for every later
            // Stock comparison, including the one inside VerifyDisconnectBeforeCommit.
            using (SqlConnection connection = Database.CreateConnection())
            using (SqlCommand command = new SqlCommand(@"SELECT TOP 1 MedName, Sprice, MedQty FROM dbo.MedicineTb1 WHERE MedQty > 3 AND Sprice > 0 AND ExpDate > GETDATE() ORDER BY MedName", connection))
            {
                connection.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    // Require throws when the query returns no row, so the run stops before any
                    // sale is attempted.
                    Require(reader.Read(), "No eligible QA stock.");
                    drug = reader.GetString(0);
                    sellingPrice = Convert.ToInt32(reader[1]);
                    stock = Convert.ToInt32(reader[2]);
                }
            }
            // A new GUID in the folder name keeps pending files from other runs out of the
            // "*.pending" counts below. The folder is deleted in the outer finally.
            string directory = Path.Combine(Path.GetTempPath(), "PharmacyQaSalesIdempotency-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            string manager;
            string managerName;
            string managerRole;
            // The first manager by EmpId becomes cashier, employee name and session user for every
            // sale in this run.
            using (SqlConnection connection = Database.CreateConnection())
            using (SqlCommand command = new SqlCommand("SELECT TOP 1 EmpId, EmpName, EmpRole FROM dbo.EmployeeTb1 WHERE EmpRole=N'Manager' ORDER BY EmpId", connection))
            {
                connection.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    Require(reader.Read(), "The owned clone has no manager employee for the owned sale.");
                    // GetString(0) reads EmpId as a string, and that string is passed on as
                    // CashierEmployeeId and as the session's third argument.
                    manager = reader.GetString(0);
                    managerName = reader.GetString(1);
                    managerRole = Convert.ToString(reader[2]);
                }
            }
            // The session must be started before the actor is built, because the actor copies
            // SessionContext.CurrentUser and CurrentRole. SessionContext.Clear in the outer
            // finally ends it.
            SessionContext.Start(managerName, managerRole, manager);
            try
            {
                OperationActor actor = new OperationActor { UserName = SessionContext.CurrentUser, UserRole = SessionContext.CurrentRole };
                // Waits synchronously on the async currency read, and the resulting code becomes
                // ExpectedCurrencyCode on every request in this method.
                CurrencyDisplaySnapshot currency = ApplicationServices.CurrencyRead.GetSystemCurrencySnapshotAsync(actor, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                // One line of quantity 1 at the medicine's selling price with no discount, so the
                // displayed gross and net totals both equal that price.
                SalesInvoiceIssueRequest request = new SalesInvoiceIssueRequest
                {
                    ExpectedCurrencyCode = currency.CurrencyCode,
                    CustomerId = null,
                    CustomerName = "عميل الاسترجاع",
                    PhoneNumber = "000000000",
                    CustomerAddress = "عام",
                    EmployeeName = managerName,
                    CashierEmployeeId = manager,
                    Notes = "QA sales idempotency",
                    InvoiceDate = DateTime.Now,
                    DisplayedGrossTotal = sellingPrice,
                    DisplayedNetTotal = sellingPrice,
                    DiscountPercent = 0m,
                    UseCustomerCredit = false,
                    Lines = new[] { new SalesInvoiceLineRequest { MedicineName = drug, Quantity = 1, DisplayedSellingPrice = sellingPrice } },
                };
                // This port runs the real SQL issue and then throws TimeoutException, so the
                // coordinator sees a failure after the data has already committed.
                LostResponseSalesPort port = new LostResponseSalesPort();
                // The baseline counts are taken before the coordinator exists, so the checks below
                // measure only this submission.
                FinancialCounts beforeTransaction = FinancialCounts.Read();
                SalesInvoiceIssueResult firstCommit;
                // The coordinator keeps its pending attempt in the shared directory. That file
                // must be gone by the end of this block, because VerifyDisconnectBeforeCommit
                // reuses the directory and expects exactly one pending file of its own.
                using (SalesWriteRecoveryCoordinator coordinator = new SalesWriteRecoveryCoordinator(directory, port))
                {
                    bool reportedUncertainty = false;
                    try
                    {
                        // The TimeoutException thrown by the port has to reach this caller. Any
                        // other exception type escapes the catch and fails the run.
                        coordinator.Submit(request, false);
                    }
                    catch (TimeoutException)
                    {
                        reportedUncertainty = true;
                    }
                    Require(reportedUncertainty, "The real SQL commit must surface a lost response to the caller.");
                    // RealIssues is incremented only after IssueIdentified returns, so a value of
                    // 1 means exactly one committed issue.
                    Require(port.RealIssues == 1, "The real transaction must run exactly once.");
                    // The pending file outliving the exception is what lets the retry below
                    // recognise the same attempt.
                    Require(Directory.GetFiles(directory, "*.pending").Length == 1, "The durable attempt must survive the lost response.");
                    // The caller only received an exception, so the committed result is read from
                    // the port, which stored it just before throwing.
                    firstCommit = port.Committed;
                    Require(firstCommit != null && !string.IsNullOrWhiteSpace(firstCommit.AccountingSourceId), "The committed invoice reference is missing.");
                    FinancialCounts afterCommit = FinancialCounts.Read();
                    // A one-line sale should add one row to each of the four counted tables. For
                    // example, 120 invoice lines must become 121.
                    Require(afterCommit.InvoiceLines == beforeTransaction.InvoiceLines + 1, "The sale must add exactly one invoice line: " + beforeTransaction.InvoiceLines + " -> " + afterCommit.InvoiceLines);
                    Require(afterCommit.Journals == beforeTransaction.Journals + 1, "The sale must post exactly one journal: " + beforeTransaction.Journals + " -> " + afterCommit.Journals);
                    Require(afterCommit.Movements == beforeTransaction.Movements + 1, "The sale must post exactly one inventory movement: " + beforeTransaction.Movements + " -> " + afterCommit.Movements);
                    Require(afterCommit.Receipts == beforeTransaction.Receipts + 1, "The sale must leave exactly one durable receipt: " + beforeTransaction.Receipts + " -> " + afterCommit.Receipts);
                    Require(Stock(drug) == stock - 1, "The sale did not deduct exactly one unit.");
                    // The same request object is submitted again. The coordinator has to resolve
                    // it from the committed receipt without calling port.Issue, which the
                    // unchanged RealIssues count confirms.
                    SalesInvoiceIssueResult retry = coordinator.Submit(request, false);
                    Require(port.RealIssues == 1, "A retry after a lost response must not run the real transaction again.");
                    Require(retry != null && retry.AccountingSourceId == firstCommit.AccountingSourceId, "A retry after a lost response must return the original committed invoice.");
                    // The amounts must match too, not just the id, so the retry reports the
                    // committed totals rather than recomputed ones.
                    Require(retry.NetTotal == firstCommit.NetTotal && retry.GrossTotal == firstCommit.GrossTotal, "A retry after a lost response must return the original amounts.");
                    FinancialCounts afterRetry = FinancialCounts.Read();
                    Require(afterRetry.InvoiceLines == afterCommit.InvoiceLines, "A retry after a lost response must not add a second invoice line.");
                    Require(afterRetry.Journals == afterCommit.Journals, "A retry after a lost response must not post a second journal.");
                    Require(afterRetry.Movements == afterCommit.Movements, "A retry after a lost response must not post a second inventory movement.");
                    Require(afterRetry.Receipts == afterCommit.Receipts, "A retry after a lost response must not add a second receipt.");
                    Require(Stock(drug) == stock - 1, "A retry after a lost response must not deduct the stock twice.");
                    // ChangedRequest differs only in Notes. A pending attempt with different data
                    // must be refused before any write happens.
                    bool rejectedChangedRequest = false;
                    try
                    {
                        coordinator.Submit(ChangedRequest(request), false);
                    }
                    catch (InvalidOperationException error)
                    {
                        // The check matches the coordinator's exact message text, so rewording
                        // that message breaks this test.
                        rejectedChangedRequest = error.Message.Contains("توجد محاولة بيع معلقة ببيانات مختلفة");
                    }
                    Require(rejectedChangedRequest, "A different request must be refused while the pending attempt exists.");
                    Require(port.RealIssues == 1, "A refused request must not reach the real transaction.");
                    // Confirming that the committed result was displayed must remove the pending
                    // file, and the check after it verifies that.
                    coordinator.CompleteDisplayed(firstCommit);
                    Require(Directory.GetFiles(directory, "*.pending").Length == 0, "A confirmed receipt must clear the pending attempt.");
                }
                // Uses the original request data and the same directory. Its stock checks expect
                // stock - 1, because only the first sale has deducted a unit at this point.
                VerifyDisconnectBeforeCommit(directory, request, drug, stock);
                // The invoice is dated yesterday to check that the journal EntryDate follows the
                // invoice date and not the posting moment.
                DateTime historicalInvoiceDate = DateTime.Today.AddDays(-1);
                request = new SalesInvoiceIssueRequest
                {
                    ExpectedCurrencyCode = currency.CurrencyCode,
                    CustomerId = null,
                    CustomerName = "عميل التاريخ",
                    PhoneNumber = "000000000",
                    CustomerAddress = "عام",
                    EmployeeName = managerName,
                    CashierEmployeeId = manager,
                    Notes = "QA legacy invoice date",
                    InvoiceDate = historicalInvoiceDate,
                    DisplayedGrossTotal = sellingPrice,
                    DisplayedNetTotal = sellingPrice,
                    DiscountPercent = 0m,
                    UseCustomerCredit = false,
                    Lines = new[] { new SalesInvoiceLineRequest { MedicineName = drug, Quantity = 1, DisplayedSellingPrice = sellingPrice } },
                };
                // This sale goes straight through ApplicationServices with no coordinator, and its
                // commit takes a second unit of stock.
                SalesInvoiceIssueResult historical = ApplicationServices.SalesInvoices.Issue(request);
                Require(historical != null && !string.IsNullOrWhiteSpace(historical.AccountingSourceId), "The dated legacy sale has no accounting source.");
                DateTime postedDate;
                using (SqlConnection connection = Database.CreateConnection())
                using (SqlCommand command = new SqlCommand("SELECT TOP(1) EntryDate FROM dbo.JournalEntriesTb WHERE SourceType=N'SalesInvoice' AND SourceId=@Id ORDER BY JournalEntryId DESC", connection))
                {
                    command.Parameters.Add("@Id", SqlDbType.NVarChar, 50).Value = historical.AccountingSourceId;
                    connection.Open();
                    object value = command.ExecuteScalar();
                    Require(value != null && value != DBNull.Value, "The dated legacy sale posted no journal.");
                    postedDate = Convert.ToDateTime(value);
                }
                // Only the date parts are compared, so any time of day on either side is ignored.
                Require(postedDate.Date == historicalInvoiceDate.Date, "Legacy journal date drifted: invoice=" + historicalInvoiceDate.ToString("yyyy-MM-dd") + "; posted=" + postedDate.ToString("yyyy-MM-dd") + ".");
                Console.WriteLine("QA legacy invoice date passed: invoice={0}; journal={1}.", historicalInvoiceDate.ToString("yyyy-MM-dd"), postedDate.ToString("yyyy-MM-dd"));
                // The first tax settings row is saved so it can be restored in the finally below.
                // hadTaxSetting stays false when the table is empty.
                decimal originalTaxRate = 0m;
                bool hadTaxSetting = false;
                bool originalTaxEnabled = false;
                using (SqlConnection connection = Database.CreateConnection())
                using (SqlCommand command = new SqlCommand("SELECT TOP(1) TaxRate, IsEnabled FROM dbo.TaxSettingsTb ORDER BY TaxSettingId", connection))
                {
                    connection.Open();
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            hadTaxSetting = true;
                            originalTaxRate = Convert.ToDecimal(reader[0]);
                            originalTaxEnabled = Convert.ToBoolean(reader[1]);
                        }
                    }
                }
                // The settings property name is used as it stands. The country code is switched
                // for the taxed sale and put back after the SQL restore in finally.
                string originalCountry = Properties.Setings.Default.TaxCountryCode;
                Properties.Setings.Default.TaxCountryCode = "OTHER";
                try
                {
                    // Upserts the first tax row: it inserts rate 15 enabled when the table is
                    // empty, and otherwise updates the lowest TaxSettingId to rate 15 enabled.
                    using (SqlConnection connection = Database.CreateConnection())
                    using (SqlCommand command = new SqlCommand(@"DECLARE @Id INT; SELECT TOP 1 @Id=TaxSettingId FROM dbo.TaxSettingsTb ORDER BY TaxSettingId; IF @Id IS NULL INSERT INTO dbo.TaxSettingsTb(TaxRate,IsEnabled) VALUES(15,1); ELSE UPDATE dbo.TaxSettingsTb SET TaxRate=15, IsEnabled=1 WHERE TaxSettingId=@Id;", connection))
                    {
                        connection.Open();
                        command.ExecuteNonQuery();
                    }
                    request = new SalesInvoiceIssueRequest
                    {
                        ExpectedCurrencyCode = currency.CurrencyCode,
                        CustomerId = null,
                        CustomerName = "عميل الضريبة",
                        PhoneNumber = "000000000",
                        CustomerAddress = "عام",
                        EmployeeName = managerName,
                        CashierEmployeeId = manager,
                        Notes = "QA legacy included tax",
                        InvoiceDate = DateTime.Now,
                        DisplayedGrossTotal = sellingPrice,
                        DisplayedNetTotal = sellingPrice,
                        DiscountPercent = 0m,
                        UseCustomerCredit = false,
                        Lines = new[] { new SalesInvoiceLineRequest { MedicineName = drug, Quantity = 1, DisplayedSellingPrice = sellingPrice } },
                    };
                    // This third committed sale takes a third unit, which the more-than-three
                    // filter on the medicine query leaves room for.
                    SalesInvoiceIssueResult taxed = ApplicationServices.SalesInvoices.Issue(request);
                    Require(taxed != null && !string.IsNullOrWhiteSpace(taxed.AccountingSourceId), "The taxed legacy sale has no accounting source.");
                    decimal journalTax;
                    using (SqlConnection connection = Database.CreateConnection())
                    using (SqlCommand command = new SqlCommand(@"SELECT COALESCE(SUM(l.Credit),0) FROM dbo.JournalEntriesTb e JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryId=e.JournalEntryId WHERE e.SourceType=N'SalesInvoice' AND e.SourceId=@Id AND l.AccountCode=N'2100'", connection))
                    {
                        command.Parameters.Add("@Id", SqlDbType.NVarChar, 50).Value = taxed.AccountingSourceId;
                        connection.Open();
                        journalTax = Convert.ToDecimal(command.ExecuteScalar());
                    }
                    Require(journalTax > 0m, "The journal posted no output tax while the tax setting is enabled.");
                    // TaxTotal must equal the journal figure exactly. For example, a reported 1.30
                    // against 1.31 in the journal fails.
                    Require(taxed.TaxTotal == journalTax, "Legacy TaxTotal " + taxed.TaxTotal + " differs from the journal output tax " + journalTax + ".");
                    Console.WriteLine("QA legacy included tax passed: net={0}; tax={1}; journal={2}.", taxed.NetTotal, taxed.TaxTotal, journalTax);
                }
                finally
                {
                    // Restores the saved rate and flag. When the table was empty at first, this
                    // inserts a row with rate 0 and disabled, so the table is no longer empty
                    // afterwards.
                    using (SqlConnection connection = Database.CreateConnection())
                    using (SqlCommand command = new SqlCommand(@"DECLARE @Id INT; SELECT TOP 1 @Id=TaxSettingId FROM dbo.TaxSettingsTb ORDER BY TaxSettingId; IF @Id IS NULL INSERT INTO dbo.TaxSettingsTb(TaxRate,IsEnabled) VALUES(@Rate,@Enabled); ELSE UPDATE dbo.TaxSettingsTb SET TaxRate=@Rate, IsEnabled=@Enabled WHERE TaxSettingId=@Id;", connection))
                    {
                        // Without a saved row, both the rate and the flag fall back to 0 and
                        // false.
                        command.Parameters.Add("@Rate", SqlDbType.Decimal).Value = hadTaxSetting ? originalTaxRate : 0m;
                        command.Parameters.Add("@Enabled", SqlDbType.Bit).Value = hadTaxSetting && originalTaxEnabled;
                        connection.Open();
                        command.ExecuteNonQuery();
                    }
                    Properties.Setings.Default.TaxCountryCode = originalCountry;
                }
                // The trigger throws only for audit rows whose ActionName is SalesInvoiceSaved. A
                // sale that writes that audit row should then fail and roll back everything it
                // wrote.
                FinancialCounts beforeAuditFailure = FinancialCounts.Read();
                using (SqlConnection connection = Database.CreateConnection())
                using (SqlCommand command = new SqlCommand(@"CREATE TRIGGER dbo.QA_SalesAuditFailure ON dbo.AuditLogTb AFTER INSERT AS
BEGIN
    IF EXISTS (SELECT 1 FROM inserted WHERE ActionName = N'SalesInvoiceSaved')
        THROW 51000, N'QA forced audit failure', 1;
END", connection))
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                try
                {
                    request = new SalesInvoiceIssueRequest
                    {
                        ExpectedCurrencyCode = currency.CurrencyCode,
                        CustomerId = null,
                        CustomerName = "عميل التدقيق",
                        PhoneNumber = "000000000",
                        CustomerAddress = "عام",
                        EmployeeName = managerName,
                        CashierEmployeeId = manager,
                        Notes = "QA atomic audit",
                        InvoiceDate = DateTime.Now,
                        DisplayedGrossTotal = sellingPrice,
                        DisplayedNetTotal = sellingPrice,
                        DiscountPercent = 0m,
                        UseCustomerCredit = false,
                        Lines = new[] { new SalesInvoiceLineRequest { MedicineName = drug, Quantity = 1, DisplayedSellingPrice = sellingPrice } },
                    };
                    // Any exception type counts as the expected failure. What matters is that no
                    // row survives it.
                    bool failed = false;
                    try
                    {
                        ApplicationServices.SalesInvoices.Issue(request);
                    }
                    catch (Exception)
                    {
                        failed = true;
                    }
                    Require(failed, "A sale committed although its audit insert failed.");
                    FinancialCounts afterAuditFailure = FinancialCounts.Read();
                    // All four counts must equal the baseline taken before the trigger was
                    // created.
                    Require(afterAuditFailure.InvoiceLines == beforeAuditFailure.InvoiceLines && afterAuditFailure.Journals == beforeAuditFailure.Journals && afterAuditFailure.Movements == beforeAuditFailure.Movements && afterAuditFailure.Receipts == beforeAuditFailure.Receipts, "A failed audit must not leave invoice, journal, movement or receipt rows.");
                    Console.WriteLine("QA sales atomic audit passed: the sale rolled back with its failed audit; no financial row changed.");
                }
                finally
                {
                    // The trigger is dropped in finally so later phases are not blocked by it. The
                    // OBJECT_ID guard makes the drop harmless if the create failed.
                    using (SqlConnection connection = Database.CreateConnection())
                    using (SqlCommand command = new SqlCommand(@"IF OBJECT_ID(N'dbo.QA_SalesAuditFailure',N'TR') IS NOT NULL DROP TRIGGER dbo.QA_SalesAuditFailure;", connection))
                    {
                        connection.Open();
                        command.ExecuteNonQuery();
                    }
                }
                FinancialCounts beforeReceiptFailure = FinancialCounts.Read();
                // CREATE TRIGGER has to be the first statement in its batch, so it runs inside
                // EXEC. The doubled quotes escape the message literal inside the outer N'' string,
                // and the OBJECT_ID guard skips creation when the trigger already exists.
                using (SqlConnection connection = Database.CreateConnection())
                using (SqlCommand command = new SqlCommand(@"IF OBJECT_ID(N'dbo.QA_ReceiptFailure',N'TR') IS NULL EXEC(N'CREATE TRIGGER dbo.QA_ReceiptFailure ON dbo.SalesWriteReceiptsTb AFTER INSERT AS THROW 51000, N''QA forced receipt failure'', 1;');", connection))
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                try
                {
                    request = new SalesInvoiceIssueRequest
                    {
                        ExpectedCurrencyCode = currency.CurrencyCode,
                        CustomerId = null,
                        CustomerName = "عميل الإيصال",
                        PhoneNumber = "000000000",
                        CustomerAddress = "عام",
                        EmployeeName = managerName,
                        CashierEmployeeId = manager,
                        Notes = "QA receipt atomicity",
                        InvoiceDate = DateTime.Now,
                        DisplayedGrossTotal = sellingPrice,
                        DisplayedNetTotal = sellingPrice,
                        DiscountPercent = 0m,
                        UseCustomerCredit = false,
                        Lines = new[] { new SalesInvoiceLineRequest { MedicineName = drug, Quantity = 1, DisplayedSellingPrice = sellingPrice } },
                    };
                    // Builds an intent directly with a fresh request id and a fingerprint of the
                    // current connection string. No coordinator is involved, so no local pending
                    // file is written.
                    SalesWriteIntent receiptIntent = new SalesWriteIntent(Guid.NewGuid(), manager, new OperationActor { UserName = managerName, UserRole = managerRole }, request, SalesWriteSourceFingerprint.Compute(Database.ConnectionString), false);
                    bool failed = false;
                    try
                    {
                        // Calls the identified issue path directly. The receipt insert trigger has
                        // to make it throw and roll back its invoice, journal and movement rows as
                        // well.
                        new SalesInvoiceOperation().IssueIdentified(receiptIntent, null, null);
                    }
                    catch (Exception)
                    {
                        failed = true;
                    }
                    Require(failed, "A sale committed although its durable receipt insert failed.");
                    FinancialCounts afterReceiptFailure = FinancialCounts.Read();
                    Require(afterReceiptFailure.InvoiceLines == beforeReceiptFailure.InvoiceLines && afterReceiptFailure.Journals == beforeReceiptFailure.Journals && afterReceiptFailure.Movements == beforeReceiptFailure.Movements && afterReceiptFailure.Receipts == beforeReceiptFailure.Receipts, "A failed receipt must not leave invoice, journal, movement or receipt rows.");
                    Console.WriteLine("QA sales receipt atomicity passed: the sale rolled back with its failed receipt; no financial row changed.");
                }
                finally
                {
                    // The trigger is dropped in finally so no later sale on this database is
                    // blocked.
                    using (SqlConnection connection = Database.CreateConnection())
                    using (SqlCommand command = new SqlCommand(@"IF OBJECT_ID(N'dbo.QA_ReceiptFailure',N'TR') IS NOT NULL DROP TRIGGER dbo.QA_ReceiptFailure;", connection))
                    {
                        connection.Open();
                        command.ExecuteNonQuery();
                    }
                }
                // Reached only after every phase has passed. It reports the invoice id from the
                // first, lost-response commit.
                Console.WriteLine("QA sales idempotency passed: one real SQL commit added exactly one invoice line, one journal, one movement and one receipt; the retry returned the same invoice and changed no financial row. Database={0}; BillId={1}.", databaseName, firstCommit.AccountingSourceId);
            }
            finally
            {
                SessionContext.Clear();
                // Session state is cleared first. Errors while deleting the temporary folder are
                // swallowed, so cleanup never hides the original failure.
                try { if (Directory.Exists(directory)) Directory.Delete(directory, true); } catch { }
            }
        }
        /// <summary>
        /// Runs a sale whose connection is closed just before COMMIT. It checks that the write
        /// rolls back, that the local request stays pending, that a resubmit is refused without
        /// writing, and that an explicit abandon clears the request.
        /// </summary>
        private static void VerifyDisconnectBeforeCommit(string directory, SalesInvoiceIssueRequest request, string medicine, int stock)
        {
            FinancialCounts before = FinancialCounts.Read();
            DisconnectBeforeCommitSalesPort port = new DisconnectBeforeCommitSalesPort();
            using (SalesWriteRecoveryCoordinator coordinator = new SalesWriteRecoveryCoordinator(directory, port))
            {
                bool userSawFailure = false;
                // Any exception type counts as the failure the user would see.
                try { coordinator.Submit(request, false); }
                catch (Exception) { userSawFailure = true; }
                // This port counts the attempt before the call, so RealIssues is 1 even though the
                // issue threw.
                Require(userSawFailure && port.RealIssues == 1, "A connection loss immediately before COMMIT must surface after one real issue attempt.");
                Require(Directory.GetFiles(directory, "*.pending").Length == 1, "A connection loss before COMMIT must retain the durable local request.");
                bool refusedSameRequest = false;
                // Resubmitting the unresolved request must be refused with the coordinator's exact
                // message text and must not reach port.Issue again.
                try { coordinator.Submit(request, false); }
                catch (InvalidOperationException error) { refusedSameRequest = error.Message.Contains("نتيجة حفظ البيع غير محسومة"); }
                Require(refusedSameRequest && port.RealIssues == 1, "An unresolved pre-COMMIT request must be observed without a second write attempt.");
                FinancialCounts afterUnknown = FinancialCounts.Read();
                // The stock must still be stock - 1 from the first sale in Run. For example, a
                // baseline of 10 must read 9, which shows the disconnected deduction rolled back.
                Require(afterUnknown.InvoiceLines == before.InvoiceLines && afterUnknown.Journals == before.Journals && afterUnknown.Movements == before.Movements && afterUnknown.Receipts == before.Receipts && Stock(medicine) == stock - 1, "A disconnected pre-COMMIT attempt left financial rows, a receipt, or a second stock deduction.");
                // Closes the attempt explicitly. It must report an abandoned observation, leave no
                // pending intent and remove the pending file.
                SalesReceiptObservation closed = coordinator.ConfirmAbandon();
                Require(closed != null && closed.IsAbandoned && coordinator.Pending() == null && Directory.GetFiles(directory, "*.pending").Length == 0, "An observed receipt-free attempt must close explicitly and clear only its matching local request.");
                FinancialCounts afterClose = FinancialCounts.Read();
                Require(afterClose.InvoiceLines == before.InvoiceLines && afterClose.Journals == before.Journals && afterClose.Movements == before.Movements && Stock(medicine) == stock - 1, "Closing an unposted request must not create an invoice, journal, movement, or stock change.");
            }
            Console.WriteLine("PASS QA sales disconnect before COMMIT: financial writes rolled back, one encrypted request remained unresolved without retry, and explicit receipt-free abandonment cleared it.");
        }

        /// <summary>
        /// Prefers the first SQL error's number, state and message for a SqlException and otherwise
        /// uses the exception message. Both the detail and the stack trace go to standard output,
        /// and a null error writes nothing.
        /// </summary>
        internal static void ReportFailure(Exception error)
        {
            if (error == null) return;
            SqlException sql = error as SqlException;
            string detail = sql != null && sql.Errors.Count > 0
                ? sql.Errors[0].Number + "/" + sql.Errors[0].State + ": " + sql.Errors[0].Message
                : error.Message;
            Console.Out.WriteLine("QA sales idempotency failure: " + detail);
            Console.Out.WriteLine(error.StackTrace);
        }

        /// <summary>
        /// Submits one identified intent from two threads at the same moment. Both calls must
        /// succeed with the same invoice, and the database must hold exactly one invoice, receipt,
        /// journal and movement.
        /// </summary>
        public static void RunConcurrency(string ownerToken)
        {
            // Setup matches Run, but no temporary directory or coordinator is used here.
            string databaseName = QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            string drug;
            int sellingPrice;
            int stock;
            using (SqlConnection connection = Database.CreateConnection())
            using (SqlCommand command = new SqlCommand(@"SELECT TOP 1 MedName, Sprice, MedQty FROM dbo.MedicineTb1 WHERE MedQty > 3 AND Sprice > 0 AND ExpDate > GETDATE() ORDER BY MedName", connection))
            {
                connection.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    Require(reader.Read(), "No eligible QA stock.");
                    drug = reader.GetString(0);
                    sellingPrice = Convert.ToInt32(reader[1]);
                    stock = Convert.ToInt32(reader[2]);
                }
            }
            string manager;
            string managerName;
            string managerRole;
            using (SqlConnection connection = Database.CreateConnection())
            using (SqlCommand command = new SqlCommand("SELECT TOP 1 EmpId, EmpName, EmpRole FROM dbo.EmployeeTb1 WHERE EmpRole=N'Manager' ORDER BY EmpId", connection))
            {
                connection.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    Require(reader.Read(), "The owned clone has no manager employee for the owned sale.");
                    manager = reader.GetString(0);
                    managerName = reader.GetString(1);
                    managerRole = Convert.ToString(reader[2]);
                }
            }
            SessionContext.Start(managerName, managerRole, manager);
            try
            {
                OperationActor actor = new OperationActor { UserName = SessionContext.CurrentUser, UserRole = SessionContext.CurrentRole };
                CurrencyDisplaySnapshot currency = ApplicationServices.CurrencyRead.GetSystemCurrencySnapshotAsync(actor, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                SalesInvoiceIssueRequest request = new SalesInvoiceIssueRequest
                {
                    ExpectedCurrencyCode = currency.CurrencyCode,
                    CustomerId = null,
                    CustomerName = "عميل التزامن",
                    PhoneNumber = "000000000",
                    CustomerAddress = "عام",
                    EmployeeName = managerName,
                    CashierEmployeeId = manager,
                    Notes = "QA sales concurrency",
                    InvoiceDate = DateTime.Now,
                    DisplayedGrossTotal = sellingPrice,
                    DisplayedNetTotal = sellingPrice,
                    DiscountPercent = 0m,
                    UseCustomerCredit = false,
                    Lines = new[] { new SalesInvoiceLineRequest { MedicineName = drug, Quantity = 1, DisplayedSellingPrice = sellingPrice } },
                };
                // One intent, and so one RequestId, is shared by both threads. That shared id is
                // what the database has to deduplicate.
                OperationActor workerActor = new OperationActor { UserName = managerName, UserRole = managerRole };
                string source = Database.ConnectionString;
                SalesWriteIntent intent = new SalesWriteIntent(Guid.NewGuid(), manager, workerActor, request, SalesWriteSourceFingerprint.Compute(source), false);
                SalesInvoiceOperation operation = new SalesInvoiceOperation();
                // Both threads share one operation and one execution context built from the
                // connection string and the current session revision.
                SalesWriteExecutionContext execution = new SalesWriteExecutionContext(source, SessionContext.CurrentSessionRevision);
                // Each thread writes only its own slot, and the slots are read only after both
                // Joins succeed.
                SalesInvoiceIssueResult[] results = new SalesInvoiceIssueResult[2];
                Exception[] failures = new Exception[2];
                // The barrier holds each thread until both have arrived, so the two
                // IssueIdentified calls start as close together as possible.
                using (Barrier startLine = new Barrier(2))
                {
                    Thread[] workers = new Thread[2];
                    for (int slot = 0; slot < workers.Length; slot++)
                    {
                        // The copy matters because the loop variable is shared across iterations.
                        // Without it, each delegate could read slot after the loop ends, when it
                        // equals 2, and index past the arrays.
                        int i = slot;
                        workers[i] = new Thread(delegate()
                        {
                            try { startLine.SignalAndWait(30000); }
                            catch (Exception) { failures[i] = new InvalidOperationException("The concurrent attempt could not reach the start line."); return; }
                            try { results[i] = operation.IssueIdentified(intent, null, execution); }
                            catch (Exception error) { failures[i] = error; }
                        });
                        // Background threads do not keep the process alive if a Join times out and
                        // Require throws.
                        workers[i].IsBackground = true;
                    }
                    foreach (Thread worker in workers) worker.Start();
                    // Each Join waits up to 120 seconds, and a worker that is still running after
                    // that fails the run.
                    foreach (Thread worker in workers) Require(worker.Join(120000), "A concurrent sales attempt did not finish in time.");
                }
                // The losing thread must return the original result rather than fail. Describe
                // formats both failures for the message.
                Require(failures[0] == null && failures[1] == null, "A concurrent duplicate attempt must observe the original receipt, not fail: " + Describe(failures[0]) + " | " + Describe(failures[1]));
                Require(results[0] != null && results[1] != null, "Both concurrent attempts must return a result.");
                Require(results[0].AccountingSourceId == results[1].AccountingSourceId, "The two concurrent attempts must report the same invoice: " + results[0].AccountingSourceId + " / " + results[1].AccountingSourceId);
                Require(results[0].NetTotal == results[1].NetTotal && results[0].GrossTotal == results[1].GrossTotal, "The two concurrent attempts must report the same amounts.");
                string invoice = results[0].AccountingSourceId;
                // The Guid overload binds @Id for the receipt query, and the string overloads bind
                // @Value and @Second.
                Require(Scalar("SELECT COUNT(*) FROM dbo.BillsTb1 WHERE BillId=@Value", invoice) == 1m, "The concurrent attempts must leave exactly one invoice line.");
                Require(Scalar("SELECT COUNT(*) FROM dbo.SalesWriteReceiptsTb WHERE RequestId=@Id", intent.RequestId) == 1m, "The concurrent attempts must leave exactly one durable receipt.");
                Require(Scalar("SELECT COUNT(*) FROM dbo.JournalEntriesTb WHERE SourceType=N'SalesInvoice' AND SourceId=@Value", invoice) == 1m, "The concurrent attempts must post exactly one journal entry.");
                // The movement is matched by both medicine name and invoice id, so movements from
                // other sales of the same medicine are not counted.
                Require(Scalar("SELECT COUNT(*) FROM dbo.InventoryMovementsTb WHERE MedName=@Value AND SourceId=@Second", drug, invoice) == 1m, "The concurrent attempts must post exactly one inventory movement.");
                Require(Stock(drug) == stock - 1, "The concurrent attempts must deduct the stock exactly once.");
                Console.WriteLine("QA sales concurrency passed: two connections submitted the same request id at once; one invoice, one receipt, one journal and one inventory movement were committed. Database={0}; BillId={1}; RequestId={2}.", databaseName, invoice, intent.RequestId);
            }
            finally
            {
                SessionContext.Clear();
            }
        }

        /// <summary>
        /// Returns "none" for null. For a SqlException with errors it gives the first error's
        /// number, state and message, and otherwise the exception type name and message.
        /// </summary>
        private static string Describe(Exception error)
        {
            if (error == null) return "none";
            SqlException sql = error as SqlException;
            return sql != null && sql.Errors.Count > 0 ? (sql.Errors[0].Number + "/" + sql.Errors[0].State + ": " + sql.Errors[0].Message) : error.GetType().Name + ": " + error.Message;
        }
        /// <summary>
        /// Copies every field and appends " (changed)" to Notes. Lines is assigned the same array
        /// object, so both requests share their line items.
        /// </summary>
        private static SalesInvoiceIssueRequest ChangedRequest(SalesInvoiceIssueRequest source)
        {
            return new SalesInvoiceIssueRequest
            {
                ExpectedCurrencyCode = source.ExpectedCurrencyCode,
                CustomerId = source.CustomerId,
                CustomerName = source.CustomerName,
                PhoneNumber = source.PhoneNumber,
                CustomerAddress = source.CustomerAddress,
                EmployeeName = source.EmployeeName,
                CashierEmployeeId = source.CashierEmployeeId,
                Notes = source.Notes + " (changed)",
                InvoiceDate = source.InvoiceDate,
                DisplayedGrossTotal = source.DisplayedGrossTotal,
                DisplayedNetTotal = source.DisplayedNetTotal,
                DiscountPercent = source.DiscountPercent,
                UseCustomerCredit = source.UseCustomerCredit,
                Lines = source.Lines,
            };
        }

        /// <summary>
        /// Reads the coordinator's pending intent and returns its request id, failing through
        /// Require when nothing is pending.
        /// </summary>
        private static Guid CoordinatorRequestId(SalesWriteRecoveryCoordinator coordinator)
        {
            SalesWriteIntent pending = coordinator.Pending();
            Require(pending != null, "The pending attempt must be readable.");
            return pending.RequestId;
        }

        /// <summary>
        /// Adds MedQty across every row with that medicine name. ISNULL gives 0 when no row
        /// matches.
        /// </summary>
        private static int Stock(string medicine)
        {
            return Convert.ToInt32(Scalar("SELECT ISNULL(SUM(MedQty),0) FROM dbo.MedicineTb1 WHERE MedName=@Value", medicine));
        }
        private static decimal Scalar(string sql, string value)
        {
            using (SqlConnection connection = Database.CreateConnection())
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@Value", value);
                connection.Open();
                return Convert.ToDecimal(command.ExecuteScalar());
            }
        }
        private static decimal Scalar(string sql, Guid value)
        {
            using (SqlConnection connection = Database.CreateConnection())
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@Id", value);
                connection.Open();
                return Convert.ToDecimal(command.ExecuteScalar());
            }
        }
        private static decimal Scalar(string sql, string value, string second)
        {
            using (SqlConnection connection = Database.CreateConnection())
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@Value", value);
                command.Parameters.AddWithValue("@Second", second);
                connection.Open();
                return Convert.ToDecimal(command.ExecuteScalar());
            }
        }
        /// <summary>
        /// Joins each movement's source type, source id and quantity change into one string, with
        /// rows ending in "; ". CONCAT treats NULL as empty, so GetString never sees a null.
        /// </summary>
        private static string MovementRows(string medicine)
        {
            using (SqlConnection connection = Database.CreateConnection())
            using (SqlCommand command = new SqlCommand("SELECT CONCAT(SourceType, N'|', SourceId, N'|', QuantityDelta) FROM dbo.InventoryMovementsTb WHERE MedName=@Value", connection))
            {
                command.Parameters.AddWithValue("@Value", medicine);
                connection.Open();
                StringBuilder result = new StringBuilder();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read()) result.Append(reader.GetString(0)).Append("; ");
                }
                return result.ToString();
            }
        }
        /// <summary>
        /// The prefixed message on standard error gives the failure a fixed marker before the
        /// exception ends the current phase.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (condition) return;
            Console.Error.WriteLine("QA_SALES_IDEMPOTENCY_ASSERT: " + message);
            throw new InvalidOperationException(message);
        }
        /// <summary>
        /// The real commit happens first, and only then is the response thrown away. If
        /// IssueIdentified itself throws, RealIssues and Committed stay unchanged. Observe and
        /// Abandon pass straight through to the operation.
        /// </summary>
        private sealed class LostResponseSalesPort : ISalesWriteRecoveryPort
        {
            private readonly SalesInvoiceOperation operation = new SalesInvoiceOperation();
            internal int RealIssues;
            internal SalesInvoiceIssueResult Committed;
            public SalesInvoiceIssueResult Issue(SalesWriteIntent intent, SalesWriteExecutionContext execution)
            {
                SalesInvoiceIssueResult result = operation.IssueIdentified(intent, null, execution);
                RealIssues++;
                Committed = result;
                throw new TimeoutException("QA lost response after the real SQL commit.");
            }
            public SalesReceiptObservation Observe(SalesWriteIntent intent, SalesWriteExecutionContext execution) { return operation.ObserveIdentified(intent, execution); }
            public SalesReceiptObservation Abandon(SalesWriteIntent intent, SalesWriteExecutionContext execution) { return operation.AbandonUnposted(intent, null, execution); }
        }
        /// <summary>
        /// The operation's pre-COMMIT hook closes the connection, so the transaction never commits.
        /// Observe and Abandon pass straight through.
        /// </summary>
        private sealed class DisconnectBeforeCommitSalesPort : ISalesWriteRecoveryPort
        {
            private readonly SalesInvoiceOperation operation;
            internal int RealIssues;
            internal DisconnectBeforeCommitSalesPort()
            {
                operation = new SalesInvoiceOperation { DisconnectConnectionBeforeCommitForVerification = delegate(SqlConnection connection, SqlTransaction transaction) { connection.Close(); } };
            }
            public SalesInvoiceIssueResult Issue(SalesWriteIntent intent, SalesWriteExecutionContext execution)
            {
                RealIssues++;
                return operation.IssueIdentified(intent, null, execution);
            }
            public SalesReceiptObservation Observe(SalesWriteIntent intent, SalesWriteExecutionContext execution) { return operation.ObserveIdentified(intent, execution); }
            public SalesReceiptObservation Abandon(SalesWriteIntent intent, SalesWriteExecutionContext execution) { return operation.AbandonUnposted(intent, null, execution); }
        }
        /// <summary>
        /// Row counts of the invoice, journal, movement and receipt tables, read one query at a
        /// time.
        /// </summary>
        internal sealed class FinancialCounts
        {
            internal long InvoiceLines;
            internal long Journals;
            internal long Movements;
            internal long Receipts;
            /// <summary>
            /// The queries take no parameter, so "x" only satisfies the Scalar signature. Each
            /// decimal count is cast to long.
            /// </summary>
            internal static FinancialCounts Read()
            {
                return new FinancialCounts
                {
                    InvoiceLines = (long)Scalar("SELECT COUNT(*) FROM dbo.BillsTb1", "x"),
                    Journals = (long)Scalar("SELECT COUNT(*) FROM dbo.JournalEntriesTb", "x"),
                    Movements = (long)Scalar("SELECT COUNT(*) FROM dbo.InventoryMovementsTb", "x"),
                    Receipts = (long)Scalar("SELECT COUNT(*) FROM dbo.SalesWriteReceiptsTb", "x"),
                };
            }
        }
    }
}
