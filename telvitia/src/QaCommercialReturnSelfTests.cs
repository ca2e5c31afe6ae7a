/*
 * Runs self-checks of the commercial sales-return flow against a SQL Server QA, test or sandbox
 * database. Every entry point that writes to SQL first requires an exact confirmation argument and
 * passes database-name or ownership checks. Run does all its writes in one serializable
 * transaction, uses savepoints for side branches, and rolls that transaction back in its finally
 * block; a second connection then confirms that no fixture rows remain. The print, concurrency,
 * replay and durable-recovery entry points commit to an owned sandbox instead, and the replay and
 * PDF steps read rows that the concurrency and print-fixture steps committed. Shared helpers build
 * the medicine, lot and customer fixture and one-unit return requests, and compute a SHA-256
 * fingerprint of every user table that proves a replay changed no rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;
using DailyPharmacyPerformanceReport = PharmacyManagement.Infrastructure.SqlServer.SqlDailyPharmacyPerformanceReport;

namespace telvitia
{
    internal static class QaCommercialReturnSelfTests
    {
        /// <summary>
        /// Exact argument that Run demands before any write; it is compared ordinally, so a variant
        /// in case or spacing is refused.
        /// </summary>
        private const string Confirmation = "--confirm-qa-commercial-return-writes";
        /// <summary>
        /// Confirmation demanded by ValidateCommittedSandbox, and through it by the concurrency,
        /// replay and durable-recovery entry points, which commit rows.
        /// </summary>
        private const string ConcurrencyConfirmation = "--confirm-temporary-concurrency-database-writes";
        /// <summary>
        /// Issuer and session user for every fixture write. Run's period check and the
        /// closed-period insert also compare or store ClosedBy as this same text in SQL literals,
        /// so changing it means changing those literals too.
        /// </summary>
        private const string User = "QA Commercial Return Verifier";
        /// <summary>
        /// Fixture medicine name. Many queries repeat it as a SQL literal instead of using this
        /// constant, so a rename must update those literals as well. Run and the committed flows
        /// treat an existing row with this name as a leftover and refuse to start.
        /// </summary>
        private const string Medicine = "__QA_COMMERCIAL_RETURN_ROLLBACK__";
        /// <summary>
        /// Fixture customer id; the ledger, payment and final-cleanup queries repeat it as a
        /// literal.
        /// </summary>
        private const string Customer = "__QA_CUST_ROLLBACK__";

        /// <summary>
        /// Drives the rollback-only scenario: period management, blocking of legacy cancellation,
        /// counter locking, a 3-unit sale, three one-unit returns across the restock, quarantine
        /// and credit branches, idempotent replays, and rejections for over-return, injected
        /// failure and a closed period. Ledger, journal, stock and report checks follow. A failed
        /// Require throws out of the try and the finally still rolls everything back; the final
        /// verification is then skipped because the exception propagates.
        /// </summary>
        internal static void Run(string serverName, string databaseName, string confirmation)
        {
            // The ordinal comparison rejects a null or differently cased confirmation before any
            // connection is opened.
            if (!string.Equals(confirmation, Confirmation, StringComparison.Ordinal))
                throw new InvalidOperationException("يلزم تأكيد صريح لاختبار المرتجع التجاري على QA.");
            // Only names ending in _qa, _test or _sandbox (case-insensitive) pass. A blank name is
            // refused first, so EndsWith never sees null.
            if (string.IsNullOrWhiteSpace(databaseName) || (!databaseName.EndsWith("_qa", StringComparison.OrdinalIgnoreCase)
                    && !databaseName.EndsWith("_test", StringComparison.OrdinalIgnoreCase)
                    && !databaseName.EndsWith("_sandbox", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("اختبار المرتجع التجاري مسموح لقاعدة QA/Test/Sandbox فقط.");

            // The same connection string serves the final verification connection, which must see
            // only committed state.
            string connectionString = Database.BuildSettingsConnectionString(serverName, databaseName, true);
            // Captured before the transaction and compared again after the rollback. Run refuses
            // any nonzero value, so the after-check in effect demands zero fixture rows.
            int initialFixtureCount;
            using (SqlConnection outerConnection = new SqlConnection(connectionString))
            {
                outerConnection.Open();
                // This count runs with no transaction, before the serializable transaction starts.
                initialFixtureCount = Convert.ToInt32(Scalar(outerConnection, null,
                    "SELECT COUNT(*) FROM dbo.MedicineTb1 WHERE MedName=N'__QA_COMMERCIAL_RETURN_ROLLBACK__';"));
                if (initialFixtureCount != 0) throw new InvalidOperationException("وجدت بيانات اختبار سابقة؛ لن يعاد استخدامها أو حذفها تلقائياً.");

                // One serializable transaction covers every step below, so each step reads the
                // uncommitted writes of the steps before it. Nothing here calls Commit, so the
                // Rollback in the finally is the only way out.
                using (SqlTransaction transaction = outerConnection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        // The session starts before the first service call because the period
                        // check below expects ClosedBy to carry the User name. It is cleared in
                        // the finally whatever the outcome.
                        SessionContext.Start(User, "Manager");

                        DateTime adminTicks = DateTime.UtcNow.Date;
                        // A one-day period ten days after today keeps this open-and-close check
                        // away from businessDate, the date the sale and returns post to later.
                        DateTime adminPeriodDate = adminTicks.AddDays(10);
                        Guid fixturePeriodId = AccountingPeriodService.CreateOpen(
                            outerConnection, transaction, adminPeriodDate, adminPeriodDate, "QA managed-period rollback verification");
                        AccountingPeriodService.Close(outerConnection, transaction, fixturePeriodId, "QA managed-period rollback verification");
                        // Exactly one closed row with a closing timestamp and the verifier's name
                        // proves that CreateOpen and Close both ran and filled the audit fields.
                        // The row disappears with the outer rollback, which the final verification
                        // confirms by matching its Notes text.
                        Require(Count(outerConnection, transaction, "SELECT COUNT(*) FROM dbo.AccountingPeriodsTb WHERE PeriodId='" + fixturePeriodId.ToString("D") + "' AND Status=N'Closed' AND ClosedAtUtc IS NOT NULL AND ClosedBy=N'QA Commercial Return Verifier';") == 1,
                            "خدمة إدارة الفترة لم تنشئ الفترة وتغلقها بأثر تدقيق مكتمل.");

                        // Runs after the period check and before any sale, so the medicine, lot
                        // and customer that the sale consumes exist inside this transaction.
                        PrepareIsolatedFixture(outerConnection, transaction);

                        // The cancellation method is static and non-public, so reflection is how
                        // the check reaches it.
                        MethodInfo legacyMethod = typeof(SalesInvoiceCancellationService).GetMethod(
                            "CancelLegacySale",
                            BindingFlags.NonPublic | BindingFlags.Static);
                        bool legacyCancellationBlocked = false;
                        string legacyPolicyMessage = null;
                        // The policy method is called directly only to capture the exact message
                        // it throws for a legacy aggregate operation. That text is the rejection
                        // expected from the cancellation call below.
                        try { CommercialInventoryOperationPolicy.EnsureLegacyAggregateOperationAllowed(true); }
                        catch (InvalidOperationException policyException) { legacyPolicyMessage = policyException.Message; }
                        try
                        {
                            // The argument array must match the parameter order of
                            // CancelLegacySale. The call is expected to fail at the policy
                            // boundary.
                            legacyMethod.Invoke(null, new object[]
                            {
                                outerConnection, transaction, new List<string>{"qa-unmapped"}, null, "QA", User
                            });
                        }
                        catch (TargetInvocationException outer)
                        {
                            // Reflection wraps the thrown exception in TargetInvocationException.
                            // The flag is set only when the inner exception is an
                            // InvalidOperationException whose message equals the captured policy
                            // text, so a rejection for another reason, or no exception at all,
                            // leaves it false.
                            legacyCancellationBlocked = outer.InnerException is InvalidOperationException
                                && outer.InnerException.Message == legacyPolicyMessage;
                        }
                        Require(legacyCancellationBlocked, "Legacy cancellation did not enforce the commercial inventory boundary.");

                        // The outer transaction takes the invoice counter lock here and holds it
                        // until the final rollback. Later Issue calls on this same transaction
                        // still proceed.
                        VerifyCompetingSequenceLockWaits(outerConnection, transaction);

                        DateTime todayUtc = DateTime.UtcNow.Date;
                        // Midday on today's UTC date keeps businessDate inside the one-day [date,
                        // date+1) window that the report queries use.
                        DateTime businessDate = todayUtc.AddHours(12);
                        // Report values are read before the sale, so VerifyReports compares deltas
                        // rather than absolute totals that other data on the same day would
                        // affect.
                        Dictionary<string, decimal> reportBefore = ReadDailyReport(outerConnection, transaction, businessDate);

                        // Three units at 10 with 15% tax added on top: 30 net, 4.50 tax, 34.50
                        // total. The fixture lot, costed at 6 per unit, supplies all three units.
                        CommercialSaleResult sale = CommercialSalesRepository.Issue(outerConnection, transaction, new CommercialSaleDraft
                        {
                            CurrencyCode = "SAR",
                            ExchangeRate = 1m,
                            IssuedBy = User,
                            CustomerId = Customer,
                            CustomerName = "QA rollback customer",
                            Notes = "QA rollback-only commercial return verification",
                            Lines = new[]
                            {
                                new CommercialInvoiceLine
                                {
                                    MedicineName = QaCommercialReturnSelfTests.Medicine,
                                    Quantity = 3m,
                                    UnitPrice = 10m,
                                    LineDiscount = 0m,
                                    TaxRatePercent = 15m,
                                    PriceTaxMode = CommercialPriceTaxMode.Exclusive
                                }
                            }
                        }, businessDate);
                        // Posting is a separate call after Issue. The idempotent retry later in
                        // the closed period relies on this invoice id having been posted here.
                        AccountingService.PostSalesInvoice(outerConnection, transaction, sale.InvoiceId.ToString("D"), sale.Totals,
                            "QA commercial sale rollback verification", sale.CostOfGoods, businessDate);

                        // The sale has one line, so the scalar returns its only LineId. The
                        // allocation query likewise expects a single Sale allocation against that
                        // line.
                        Guid saleLineId = Guid.Parse(Convert.ToString(Scalar(outerConnection, transaction,
                            "SELECT LineId FROM dbo.SalesInvoiceLinesTb WHERE InvoiceId='" + sale.InvoiceId.ToString() + "';")));
                        Guid allocationId = Guid.Parse(Convert.ToString(Scalar(outerConnection, transaction,
                            "SELECT AllocationId FROM dbo.LotAllocationsTb WHERE InvoiceLineId='" + saleLineId.ToString() + "' AND MovementType=N'Sale';")));

                        // Restock with a cash refund for one unit: 10 plus 15% tax gives the 11.50
                        // net checked below, and the returned cost is that unit's 6.
                        CommercialSalesReturnRequest returnRequest = Request(sale.InvoiceId, saleLineId, allocationId, "qa-return-restock", CommercialReturnDisposition.Restock, "Cash");
                        CommercialSalesReturnResult result = CommercialSalesReturnService.Issue(outerConnection, transaction, returnRequest, businessDate);
                        Require(!result.IsDuplicate && result.Totals.NetTotal == 11.50m && result.ReturnedCost == 6m,
                            "المرتجع الأول لا يطابق لقطة البيع الأصلية.");

                        // A second one-unit return, quarantined with a credit refund. Its
                        // RequestId differs from the first, so it must be a new document carrying
                        // the same 11.50 and 6 figures.
                        CommercialSalesReturnRequest quarantineRequest = Request(sale.InvoiceId, saleLineId, allocationId, "qa-return-quarantine", CommercialReturnDisposition.Quarantine, "Credit");
                        CommercialSalesReturnResult quarantineResult = CommercialSalesReturnService.Issue(outerConnection, transaction, quarantineRequest, businessDate);
                        Require(!quarantineResult.IsDuplicate && quarantineResult.Totals.NetTotal == 11.50m && quarantineResult.ReturnedCost == 6m,
                            "المرتجع المحجور لا يطابق لقطة البيع الأصلية.");

                        // Resubmitting the identical request object must be recognized by its
                        // RequestId and must return the first result's ids instead of issuing
                        // another document.
                        CommercialSalesReturnResult duplicate = CommercialSalesReturnService.Issue(outerConnection, transaction, returnRequest, businessDate);
                        Require(duplicate.IsDuplicate && duplicate.ReturnId == result.ReturnId && duplicate.ReturnInvoiceId == result.ReturnInvoiceId,
                            "إعادة نفس الطلب أنشأت مرتجعاً جديداً بدلاً من إعادة النتيجة المعتمدة.");
                        // The credit refund must appear exactly once in the customer ledger, as a
                        // credit of 11.50 tied to the quarantine return's invoice id.
                        Require(Count(outerConnection, transaction,
                            "SELECT COUNT(*) FROM dbo.CustomerAccountLedgerTb WHERE CustomerId=N'__QA_CUST_ROLLBACK__' AND SourceType=N'CommercialSalesReturn' AND SourceId='"
                            + quarantineResult.ReturnInvoiceId.ToString("D") + "' AND EntryKind=N'CreditGranted' AND Debit=0 AND Credit=11.50;") == 1,
                            "دفتر ذمة العميل لم يسجل رصيد المرتجع الآجل مرة واحدة بالقيمة الصحيحة.");
                        // The new fixture customer starts at 0, so the balance must be exactly the
                        // 11.50 granted.
                        Require(CustomerAccountLedgerService.GetBalance(outerConnection, transaction, Customer) == 11.50m,
                            "رصيد العميل الفردي لا يطابق إشعار المرتجع الآجل.");
                        // The journal posted for the same return must credit account 1100 by the
                        // same 11.50, which keeps the individual ledger and the general journal in
                        // step.
                        Require(Convert.ToDecimal(Scalar(outerConnection, transaction,
                            "SELECT ISNULL(SUM(l.Credit-l.Debit),0) FROM dbo.JournalEntriesTb e JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryId=e.JournalEntryId WHERE e.SourceType=N'CommercialSalesReturn' AND e.SourceId='"
                            + quarantineResult.ReturnInvoiceId.ToString("D") + "' AND l.AccountCode=N'1100';")) == 11.50m,
                            "قيد حساب العملاء العام لا يطابق رصيد العميل الفردي.");

                        // Redeem the customer credit inside a savepoint so the balance granted above is restored afterwards.
                        transaction.Save("BeforeQaCreditRedemption");
                        // One unit at 10 plus 15% tax totals 11.50, exactly the credit granted
                        // above. CustomerCreditApplied therefore covers the whole invoice, and no
                        // cash should be collected.
                        CommercialSaleResult creditSale = CommercialSalesRepository.Issue(outerConnection, transaction, new CommercialSaleDraft
                        {
                            CurrencyCode = "SAR", ExchangeRate = 1m, IssuedBy = User, CustomerId = Customer,
                            CustomerName = "QA rollback customer", CustomerCreditApplied = 11.50m,
                            Notes = "QA customer-credit redemption rollback verification",
                            Lines = new[] {
                                new CommercialInvoiceLine {
                                    MedicineName = QaCommercialReturnSelfTests.Medicine, Quantity = 1m,
                                    UnitPrice = 10m, LineDiscount = 0m, TaxRatePercent = 15m,
                                    PriceTaxMode = CommercialPriceTaxMode.Exclusive
                                } }
                        }, businessDate);
                        // This overload takes the applied credit and returns the journal entry id
                        // that RecordCreditUse links to the ledger row.
                        int creditSaleJournalId = AccountingService.PostSalesInvoice(outerConnection, transaction,
                            creditSale.InvoiceId.ToString("D"), creditSale.Totals, "QA customer-credit sale rollback verification",
                            creditSale.CostOfGoods, businessDate, creditSale.CustomerCreditApplied);
                        // Links the credit consumption to this invoice and its journal entry in
                        // the customer ledger.
                        CustomerAccountLedgerService.RecordCreditUse(outerConnection, transaction, Customer, creditSaleJournalId,
                            creditSale.InvoiceId.ToString("D"), creditSale.CustomerCreditApplied, businessDate, User);
                        // A second identical call. The ledger count below requires a single
                        // CreditUsed row, which proves the repeated call is absorbed.
                        CustomerAccountLedgerService.RecordCreditUse(outerConnection, transaction, Customer, creditSaleJournalId,
                            creditSale.InvoiceId.ToString("D"), creditSale.CustomerCreditApplied, businessDate, User);
                        // Balance trace: 11.50 granted minus 11.50 used leaves 0, and the invoice
                        // must record zero cash collected.
                        Require(creditSale.CustomerCreditApplied == 11.50m && creditSale.CashCollected == 0m
                            && CustomerAccountLedgerService.GetBalance(outerConnection, transaction, Customer) == 0m,
                            "استخدام رصيد العميل لم يغط الفاتورة بالكامل أو لم يخفض الرصيد الفردي.");
                        // Payments must split into one CustomerCredit row of 11.50 and no Cash
                        // row, and the ledger must hold exactly one CreditUsed debit despite the
                        // doubled call above.
                        Require(Count(outerConnection, transaction,
                            "SELECT COUNT(*) FROM dbo.SalesInvoicePaymentsTb WHERE InvoiceId='" + creditSale.InvoiceId.ToString("D") + "' AND PaymentMethod=N'CustomerCredit' AND Amount=11.50;") == 1
                            && Count(outerConnection, transaction,
                                "SELECT COUNT(*) FROM dbo.SalesInvoicePaymentsTb WHERE InvoiceId='" + creditSale.InvoiceId.ToString("D") + "' AND PaymentMethod=N'Cash';") == 0
                            && Count(outerConnection, transaction,
                                "SELECT COUNT(*) FROM dbo.CustomerAccountLedgerTb WHERE SourceType=N'CommercialSalesInvoice' AND SourceId='"
                                + creditSale.InvoiceId.ToString("D") + "' AND EntryKind=N'CreditUsed' AND Debit=11.50 AND Credit=0;") == 1,
                            "تقسيم دفع فاتورة الرصيد أو حركة دفتر العميل غير صحيح أو غير آمن عند التكرار.");
                        // Within this journal entry, account 1000 must net to zero while account
                        // 1100 carries an 11.50 debit.
                        Require(Convert.ToDecimal(Scalar(outerConnection, transaction,
                            "SELECT ISNULL(SUM(CASE WHEN l.AccountCode=N'1000' THEN l.Debit-l.Credit ELSE 0 END),0) FROM dbo.JournalEntryLinesTb l WHERE l.JournalEntryId="
                            + creditSaleJournalId.ToString() + ";")) == 0m
                            && Convert.ToDecimal(Scalar(outerConnection, transaction,
                                "SELECT ISNULL(SUM(l.Debit-l.Credit),0) FROM dbo.JournalEntryLinesTb l WHERE l.JournalEntryId="
                                + creditSaleJournalId.ToString() + " AND l.AccountCode=N'1100';")) == 11.50m,
                            "القيد المالي لم يفصل رصيد العميل عن النقد المحصل.");
                        // Rolling back to the savepoint discards the credit sale, its journal
                        // entry and both ledger calls, but keeps the outer transaction and
                        // everything done before the savepoint.
                        transaction.Rollback("BeforeQaCreditRedemption");
                        // Proves the savepoint rollback restored the 11.50 balance granted by the
                        // quarantine return.
                        Require(CustomerAccountLedgerService.GetBalance(outerConnection, transaction, Customer) == 11.50m,
                            "التراجع إلى نقطة الحفظ لم يستعد رصيد العميل بالكامل.");

                        // The quarantine return's allocation row is the handle that both the
                        // disposal and the release below resolve.
                        Guid quarantineAllocationId = Guid.Parse(Convert.ToString(Scalar(outerConnection, transaction,
                            "SELECT a.ReturnLotAllocationId FROM dbo.CommercialReturnLotAllocationsTb a JOIN dbo.CommercialReturnLinesTb l ON l.ReturnLineId=a.ReturnLineId WHERE l.ReturnId='"
                            + quarantineResult.ReturnId.ToString("D") + "' AND a.Disposition=N'Quarantine';")));

                        // Verify the reviewed disposal branch in a nested savepoint, then prove the actual release
                        // uses the same return allocation/lot and remains idempotent after rollback.
                        transaction.Save("BeforeQaQuarantineDisposal");
                        // Disposes the single quarantined unit; its cost of 6 must be written off
                        // by a two-line journal entry.
                        QuarantineResolutionResult disposed = QuarantineResolutionService.Resolve(outerConnection, transaction,
                            new QuarantineResolutionRequest
                            {
                                RequestId = "qa-quarantine-dispose", ReturnLotAllocationId = quarantineAllocationId,
                                ResolutionType = QuarantineResolutionType.Dispose, Quantity = 1m,
                                Reason = "QA disposal rollback proof", DecidedBy = User
                            }, businessDate);
                        // The coalesce on JournalEntryId runs only after HasValue is true, because
                        // && short-circuits. Exactly two lines must match: a 6 debit to 5000 and a
                        // 6 credit to 1200.
                        Require(disposed.CostAmount == 6m && disposed.JournalEntryId.HasValue && Count(outerConnection, transaction,
                            "SELECT COUNT(*) FROM dbo.JournalEntryLinesTb WHERE JournalEntryId=" + (disposed.JournalEntryId ?? default(int)).ToString()
                            + " AND ((AccountCode=N'5000' AND Debit=6 AND Credit=0) OR (AccountCode=N'1200' AND Credit=6 AND Debit=0));") == 2,
                            "إتلاف الحجر لم ينشئ قيد استبعاد القيمة المتوازن.");
                        // Undoing the disposal restores the quarantined unit, so the same
                        // allocation can be released next.
                        transaction.Rollback("BeforeQaQuarantineDisposal");

                        // One request object serves both Resolve calls, so the second carries the
                        // same RequestId and must be treated as a duplicate.
                        QuarantineResolutionRequest releaseRequest = new QuarantineResolutionRequest
                        {
                            RequestId = "qa-quarantine-release", ReturnLotAllocationId = quarantineAllocationId,
                            ResolutionType = QuarantineResolutionType.ReleaseToStock, Quantity = 1m,
                            Reason = "QA release proof", DecidedBy = User
                        };
                        QuarantineResolutionResult release = QuarantineResolutionService.Resolve(outerConnection, transaction, releaseRequest, businessDate);
                        QuarantineResolutionResult releaseDuplicate = QuarantineResolutionService.Resolve(outerConnection, transaction, releaseRequest, businessDate);
                        // The first call creates the event. The second must return the same
                        // EventId flagged as a duplicate, and only one event row may exist for the
                        // RequestId.
                        Require(!release.IsDuplicate && releaseDuplicate.IsDuplicate && releaseDuplicate.EventId == release.EventId
                            && Count(outerConnection, transaction,
                                "SELECT COUNT(*) FROM dbo.QuarantineResolutionEventsTb WHERE RequestId=N'qa-quarantine-release';") == 1,
                            "قرار الإفراج من الحجر لم يحافظ على تكرار الطلب الآمن.");

                        // The header count before the over-return attempt lets the check below
                        // detect any partially written document.
                        int returnsBeforeOverreturn = Count(outerConnection, transaction,
                            "SELECT COUNT(*) FROM dbo.CommercialReturnHeadersTb WHERE OriginalInvoiceId='" + sale.InvoiceId.ToString("D") + "';");
                        // Set only when Issue throws InvalidOperationException; any other
                        // exception type escapes and aborts the run.
                        bool overRejected = false;
                        try
                        {
                            // Two more units would bring the returned quantity to 4 of the 3 sold.
                            CommercialSalesReturnService.Issue(outerConnection, transaction, new CommercialSalesReturnRequest
                            {
                                OriginalInvoiceId = sale.InvoiceId, RequestId = "qa-return-excess", RefundMethod = "Cash",
                                ReturnReason = "QA rollback verification", IssuedBy = User,
                                Lines = new[]
                                {
                                    new CommercialSalesReturnRequestLine
                                    {
                                        OriginalLineId = saleLineId, Quantity = 2m,
                                        Lots = new[] { new CommercialReturnLotRequest
                                        {
                                            OriginalSaleAllocationId = allocationId, Quantity = 2m,
                                            Disposition = CommercialReturnDisposition.Damaged
                                        } }
                                    }
                                }
                            }, businessDate);
                        }
                        catch (InvalidOperationException) { overRejected = true; }
                        // Rejection alone is not enough: the header count must also be unchanged.
                        Require(overRejected && Count(outerConnection, transaction,
                            "SELECT COUNT(*) FROM dbo.CommercialReturnHeadersTb WHERE OriginalInvoiceId='" + sale.InvoiceId.ToString("D") + "';") == returnsBeforeOverreturn,
                            "تجاوز الكمية لم يُرفض نظيفاً أو ترك مستنداً جزئياً.");

                        // Runs after the over-return check and before the closed-period block,
                        // when two of the three units are returned and one unit is still available
                        // to the cash return path.
                        VerifyInjectedFailureRollsBack(outerConnection, transaction, sale.InvoiceId, saleLineId, allocationId, businessDate);

                        Guid closedPeriodId = Guid.NewGuid();
                        // A closed period covering only businessDate is inserted directly rather
                        // than through AccountingPeriodService, so it can be deleted again once
                        // the rejections are proven.
                        Execute(outerConnection, transaction, "INSERT dbo.AccountingPeriodsTb(PeriodId,StartDate,EndDate,Status,ClosedAtUtc,ClosedBy,Notes) VALUES('"
                            + closedPeriodId.ToString("D") + "','" + businessDate.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + "','" + businessDate.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + "',N'Closed',SYSUTCDATETIME(),N'QA Commercial Return Verifier',N'QA rollback verification');");
                        bool closedRejected = false;
                        try
                        {
                            // One damaged unit still fits the remaining quantity, so the expected
                            // rejection can come only from the closed period.
                            CommercialSalesReturnService.Issue(outerConnection, transaction, Request(
                                sale.InvoiceId, saleLineId, allocationId, "qa-return-closed", CommercialReturnDisposition.Damaged), businessDate);
                        }
                        catch (InvalidOperationException) { closedRejected = true; }
                        Require(closedRejected, "الفترة المقفلة لم تمنع اعتماد مرتجع جديد.");

                        // The accounting services enforce the closed period for new sales, purchases and manual vouchers.
                        bool salesClosedRejected = false;
                        // The source id qa-closed-sales is new, so this is a new posting and must
                        // be refused. The sale's totals are reused only to supply valid amounts.
                        try { AccountingService.PostSalesInvoice(outerConnection, transaction, "qa-closed-sales", sale.Totals,
                            "QA closed-period sales", 0m, businessDate); }
                        catch (InvalidOperationException) { salesClosedRejected = true; }
                        bool purchaseClosedRejected = false;
                        try { AccountingService.PostPurchaseInvoice(outerConnection, transaction, "qa-closed-purchase", 10m,
                            "QA closed-period purchase", businessDate); }
                        catch (InvalidOperationException) { purchaseClosedRejected = true; }
                        bool voucherClosedRejected = false;
                        // A balanced two-line voucher of 10, so only the period rule can reject
                        // it.
                        try { AccountingService.CreateJournalEntry(outerConnection, transaction, businessDate, "Voucher",
                            "qa-closed-voucher", "QA closed-period voucher", User, new[] {
                                new JournalLineInput { AccountCode = "1000", Debit = 10m },
                                new JournalLineInput { AccountCode = "1100", Credit = 10m } }); }
                        catch (InvalidOperationException) { voucherClosedRejected = true; }
                        // All three paths must have thrown, and no journal entry with any of the
                        // three source ids may remain.
                        Require(salesClosedRejected && purchaseClosedRejected && voucherClosedRejected && Count(outerConnection, transaction,
                            "SELECT COUNT(*) FROM dbo.JournalEntriesTb WHERE SourceId IN(N'qa-closed-sales',N'qa-closed-purchase',N'qa-closed-voucher');") == 0,
                            "الفترة المقفلة لم تمنع جميع مسارات القيود الجديدة أو تركت أثراً جزئياً.");

                        // An idempotent retry of the already posted sale still succeeds in the closed period.
                        AccountingService.PostSalesInvoice(outerConnection, transaction, sale.InvoiceId.ToString("D"),
                            sale.Totals, "QA idempotent retry in closed period", sale.CostOfGoods, businessDate);
                        // Removing the closed period reopens businessDate for the completion
                        // return that follows.
                        Execute(outerConnection, transaction, "DELETE dbo.AccountingPeriodsTb WHERE PeriodId='"
                            + closedPeriodId.ToString("D") + "';");

                        // The third accepted return takes the last unit: restock 1 + quarantine 1
                        // + this 1 = 3 of the 3 sold.
                        CommercialSalesReturnRequest completion = Request(
                            sale.InvoiceId, saleLineId, allocationId, "qa-return-complete", CommercialReturnDisposition.Restock, "Cash");
                        CommercialSalesReturnResult completionResult = CommercialSalesReturnService.Issue(
                            outerConnection, transaction, completion, businessDate);
                        // The allocation quantities summed across every return of the sale line
                        // must come to exactly 3.
                        Require(!completionResult.IsDuplicate && completionResult.Totals.NetTotal == 11.50m && completionResult.ReturnedCost == 6m
                            && Convert.ToDecimal(Scalar(outerConnection, transaction,
                                "SELECT ISNULL(SUM(a.Quantity),0) FROM dbo.CommercialReturnLotAllocationsTb a JOIN dbo.CommercialReturnLinesTb l ON l.ReturnLineId=a.ReturnLineId WHERE l.OriginalLineId='"
                                + saleLineId.ToString("D") + "';")) == 3m,
                            "إكمال المرتجع لم يستنفد الكمية المتبقية من سطر البيع بالقيمة والتكلفة الصحيحتين.");
                        // Only the two cash-refund returns are checked here, each crediting
                        // account 1000 by 11.50. The quarantine return refunded by credit and was
                        // checked against account 1100 earlier.
                        foreach (Guid returnInvoiceId in new[] { result.ReturnInvoiceId, completionResult.ReturnInvoiceId })
                            Require(Convert.ToDecimal(Scalar(outerConnection, transaction,
                                "SELECT ISNULL(SUM(l.Credit-l.Debit),0) FROM dbo.JournalEntriesTb e JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryId=e.JournalEntryId WHERE e.SourceType=N'CommercialSalesReturn' AND e.SourceId='"
                                + returnInvoiceId.ToString("D") + "' AND l.AccountCode=N'1000';")) == 11.50m,
                                "قيد رد المبلغ النقدي لا يطابق صافي إشعار المرتجع.");
                        // Three headers: restock, quarantine and completion. The duplicate,
                        // over-return, injected-failure and closed-period attempts must have added
                        // none.
                        Require(Count(outerConnection, transaction,
                            "SELECT COUNT(*) FROM dbo.CommercialReturnHeadersTb WHERE OriginalInvoiceId='" + sale.InvoiceId.ToString("D") + "';") == 3,
                            "عدد مستندات المرتجع المعتمدة لا يساوي المرتجعين الجزئيين وطلب إكمال الكمية.");
                        // One sales entry plus one entry per return gives 4.
                        Require(Count(outerConnection, transaction,
                            "SELECT COUNT(*) FROM dbo.JournalEntriesTb WHERE (SourceType=N'SalesInvoice' AND SourceId='"
                                + sale.InvoiceId.ToString("D") + "') OR (SourceType=N'CommercialSalesReturn' AND SourceId IN ('"
                                + result.ReturnInvoiceId.ToString("D") + "','" + quarantineResult.ReturnInvoiceId.ToString("D")
                                + "','" + completionResult.ReturnInvoiceId.ToString("D") + "'));") == 4,
                            "عدد القيود لا يطابق البيع والمرتجعات الثلاثة.");
                        // Groups the lines of those entries and counts any entry whose debit and
                        // credit totals differ; the count must be zero.
                        Require(Count(outerConnection, transaction,
                            "SELECT COUNT(*) FROM\n(SELECT e.JournalEntryId FROM dbo.JournalEntriesTb e JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryId=e.JournalEntryId\n"
                                + " WHERE (e.SourceType=N'SalesInvoice' AND e.SourceId='" + sale.InvoiceId.ToString("D") + "')\n"
                                + " OR (e.SourceType=N'CommercialSalesReturn' AND e.SourceId IN ('" + result.ReturnInvoiceId.ToString("D") + "','"
                                + quarantineResult.ReturnInvoiceId.ToString("D") + "','" + completionResult.ReturnInvoiceId.ToString("D") + "'))\n"
                                + " GROUP BY e.JournalEntryId HAVING SUM(l.Debit)<>SUM(l.Credit)) x;") == 0,
                            "أحد قيود البيع أو المرتجع غير متوازن.");

                        // Stock trace: 3 received and 3 sold leaves 0. Restock +1, quarantine +0,
                        // release +1 and completion +1 give 3; the disposal was rolled back.
                        Require(Convert.ToInt32(Scalar(outerConnection, transaction,
                            "SELECT MedQty FROM dbo.MedicineTb1 WHERE MedName=N'__QA_COMMERCIAL_RETURN_ROLLBACK__';")) == 3,
                            "الرصيد المتاح يجب أن يضم المرتجعات الصالحة والكمية المفرج عنها بعد إكمال المرتجع.");
                        // The single fixture lot must follow the same arithmetic and end at 3.
                        Require(Convert.ToDecimal(Scalar(outerConnection, transaction,
                            "SELECT QuantityRemaining FROM dbo.InventoryLotsTb WHERE MedName=N'__QA_COMMERCIAL_RETURN_ROLLBACK__';")) == 3m,
                            "رصيد الدفعة المتاح لا يطابق كامل المرتجع الصالح والإفراج من الحجر.");
                        // Expected movement rows: one for the sale, two for the restocked returns,
                        // and one for the quarantine release.
                        Require(Count(outerConnection, transaction,
                            "SELECT COUNT(*) FROM dbo.InventoryMovementsTb WHERE MedName=N'__QA_COMMERCIAL_RETURN_ROLLBACK__' AND SourceType=N'CommercialSalesInvoice';") == 1
                            && Count(outerConnection, transaction,
                                "SELECT COUNT(*) FROM dbo.InventoryMovementsTb WHERE MedName=N'__QA_COMMERCIAL_RETURN_ROLLBACK__' AND SourceType=N'CommercialSalesReturn';") == 2
                            && Count(outerConnection, transaction,
                                "SELECT COUNT(*) FROM dbo.InventoryMovementsTb WHERE MedName=N'__QA_COMMERCIAL_RETURN_ROLLBACK__' AND SourceType=N'QuarantineRelease';") == 1,
                            "حركات المخزون يجب أن تسجل البيع والمرتجعات الصالحة والإفراج المعتمد من الحجر.");

                        // The last check runs inside the transaction, so the report queries see
                        // the uncommitted sale and returns.
                        VerifyReports(outerConnection, transaction, businessDate, reportBefore);
                    }
                    finally
                    {
                        // The session is cleared before Rollback so that it is cleared even if
                        // Rollback throws. Rollback is wrapped because the transaction may already
                        // have been completed after a failure, and an exception here would replace
                        // the original one.
                        SessionContext.Clear();
                        try { transaction.Rollback(); } catch { }
                    }
                }
            }

            // A fresh connection after the rollback sees only committed data. Each count here must
            // show that the fixture, the customer, the returns, ledger rows, payments, quarantine
            // events and the managed period left no trace.
            using (SqlConnection verifyConnection = new SqlConnection(connectionString))
            {
                verifyConnection.Open();
                Require(Count(verifyConnection, null, "SELECT COUNT(*) FROM dbo.MedicineTb1 WHERE MedName=N'__QA_COMMERCIAL_RETURN_ROLLBACK__';") == initialFixtureCount
                    && Count(verifyConnection, null, "SELECT COUNT(*) FROM dbo.CommercialReturnHeadersTb WHERE RequestId LIKE N'qa-return-%';") == 0
                    && Count(verifyConnection, null, "SELECT COUNT(*) FROM dbo.CustomersBillsTb WHERE CustomerId=N'__QA_CUST_ROLLBACK__';") == 0
                    && Count(verifyConnection, null, "SELECT COUNT(*) FROM dbo.CustomerAccountLedgerTb WHERE CustomerId=N'__QA_CUST_ROLLBACK__';") == 0
                    && Count(verifyConnection, null, "SELECT COUNT(*) FROM dbo.SalesInvoicePaymentsTb p JOIN dbo.SalesInvoicesTb h ON h.InvoiceId=p.InvoiceId WHERE h.CustomerId=N'__QA_CUST_ROLLBACK__';") == 0
                    && Count(verifyConnection, null, "SELECT COUNT(*) FROM dbo.QuarantineResolutionEventsTb WHERE RequestId LIKE N'qa-quarantine-%';") == 0
                    && Count(verifyConnection, null, "SELECT COUNT(*) FROM dbo.AccountingPeriodsTb WHERE Notes=N'QA managed-period rollback verification';") == 0,
                    "ترك اختبار المرتجع بيانات دائمة بعد التراجع.");
            }
        }

        /// <summary>
        /// Commits a synthetic sale and two returns to an owned print database for
        /// VerifyOwnedPrintPdfAsync to render later. Unlike Run, this transaction is committed, so
        /// the database must first pass the ownership checks in OpenOwnedPrintDatabase. A failed
        /// Require disposes the transaction without Commit, which rolls its writes back.
        /// </summary>
        internal static void PrepareOwnedPrintFixture(string serverName, string databaseName, string ownerToken, int databaseId, string confirmation)
        {
            // A wrong or missing confirmation throws UnauthorizedAccessException before any
            // connection is opened.
            if (confirmation != "--confirm-owned-print-fixture-writes")
                throw new UnauthorizedAccessException("Explicit owned print fixture write confirmation is required.");
            using (SqlConnection connection = OpenOwnedPrintDatabase(serverName, databaseName, ownerToken, databaseId))
            {
                SessionContext.Start(User, "Manager");
                try
                {
                    // One serializable transaction spans the fixture, the sale and both returns,
                    // so a failed check leaves nothing behind.
                    using (SqlTransaction tx = connection.BeginTransaction(IsolationLevel.Serializable))
                    {
                        // Refuses to seed twice, because the PDF step expects exactly two saved
                        // notes for the owner's request ids.
                        Require(Count(connection, tx, "SELECT COUNT(*) FROM dbo.MedicineTb1 WHERE MedName=N'__QA_COMMERCIAL_RETURN_ROLLBACK__';") == 0,
                            "Print fixture already exists; do not seed twice.");
                        PrepareIsolatedFixture(connection, tx);
                        // A fixed UTC timestamp keeps the printed details predictable; the PDF
                        // step looks for its Gregorian date and hour.
                        DateTime businessDate = new DateTime(2026, 10, 18, 12, 34, 56, DateTimeKind.Utc);
                        CommercialSaleResult sale = CommercialSalesRepository.Issue(connection, tx, new CommercialSaleDraft
                        {
                            CurrencyCode = "SAR", ExchangeRate = 1m, IssuedBy = User, CustomerId = Customer,
                            CustomerName = "QA print customer", Notes = "SYNTHETIC RETURN PRINT ACCEPTANCE ONLY",
                            Lines = new[] { new CommercialInvoiceLine { MedicineName = Medicine, Quantity = 3m,
                                UnitPrice = 10m, LineDiscount = 0m, TaxRatePercent = 15m,
                                PriceTaxMode = CommercialPriceTaxMode.Exclusive } }
                        }, businessDate);
                        AccountingService.PostSalesInvoice(connection, tx, sale.InvoiceId.ToString("D"), sale.Totals,
                            "Synthetic return print sale", sale.CostOfGoods, businessDate);
                        Guid lineId = Guid.Parse(Convert.ToString(Scalar(connection, tx,
                            "SELECT LineId FROM dbo.SalesInvoiceLinesTb WHERE InvoiceId='" + sale.InvoiceId.ToString() + "';")));
                        Guid allocationId = Guid.Parse(Convert.ToString(Scalar(connection, tx,
                            "SELECT AllocationId FROM dbo.LotAllocationsTb WHERE InvoiceLineId='" + lineId.ToString() + "' AND MovementType=N'Sale';")));
                        // The request ids end with the owner token, which is the key
                        // VerifyOwnedPrintPdfAsync uses to find these two notes.
                        CommercialSalesReturnRequest cash = Request(sale.InvoiceId, lineId, allocationId,
                            "qa-print-cash-" + ownerToken, CommercialReturnDisposition.Restock, "Cash");
                        cash.ReturnReason = "اختبار طباعة معزول — إعادة صالحة للمخزون";
                        CommercialSalesReturnResult cashResult = CommercialSalesReturnService.Issue(
                            connection, tx, cash, businessDate);
                        CommercialSalesReturnRequest credit = Request(sale.InvoiceId, lineId, allocationId,
                            "qa-print-credit-" + ownerToken, CommercialReturnDisposition.Quarantine, "Credit");
                        credit.ReturnReason = "اختبار طباعة معزول — رصيد عميل وحجر";
                        // Issued one minute after the cash note, so ordering by IssuedAtUtc in the
                        // PDF step puts the cash note first.
                        CommercialSalesReturnResult creditResult = CommercialSalesReturnService.Issue(
                            connection, tx, credit, businessDate.AddMinutes(1));
                        // Each one-unit return nets 10 plus 15% = 11.50.
                        Require(!cashResult.IsDuplicate && !creditResult.IsDuplicate
                            && cashResult.Totals.NetTotal == 11.50m && creditResult.Totals.NetTotal == 11.50m,
                            "Saved print documents do not match the expected synthetic amounts.");
                        // Counts unbalanced journal entries across the sale and both returns by
                        // their source ids; any nonzero count aborts before Commit.
                        Require(Count(connection, tx,
                            "SELECT COUNT(*) FROM (SELECT e.JournalEntryId FROM dbo.JournalEntriesTb e\nJOIN dbo.JournalEntryLinesTb l ON l.JournalEntryId=e.JournalEntryId WHERE e.SourceId IN ('"
                            + sale.InvoiceId.ToString() + "','" + cashResult.ReturnInvoiceId.ToString() + "','" + creditResult.ReturnInvoiceId.ToString()
                            + "')\nGROUP BY e.JournalEntryId HAVING SUM(l.Debit)<>SUM(l.Credit)) q;") == 0, "Print fixture journal is unbalanced.");
                        // Commit is reached only after every check has passed.
                        tx.Commit();
                        Console.WriteLine("PASS owned print fixture: InvoiceId={0}; CashReturnId={1}; CreditReturnId={2}; each return=11.50 SAR; UTC=2026-10-18; committed only to owned QA.",
                            sale.InvoiceId, cashResult.ReturnId, creditResult.ReturnId);
                        return;
                    }
                }
                finally { SessionContext.Clear(); }
            }
        }

        /// <summary>
        /// Opens a connection only when the caller's identity matches the database. The token must
        /// be 32 lowercase hex characters, and the database name must match the fixed pattern with
        /// an eight-hex segment equal to the token's first eight characters. A live check then
        /// requires DB_ID and the database-level QaTest.Owner property to equal the expected id and
        /// token. The caller owns and disposes the returned open connection.
        /// </summary>
        private static SqlConnection OpenOwnedPrintDatabase(
            string serverName, string databaseName, string ownerToken, int databaseId)
        {
            // Example: a token starting abcd1234 requires a name ending _abcd1234_qa. Null inputs
            // become empty strings and fail a regex before Substring or EndsWith can run.
            if (databaseId <= 0 || !Regex.IsMatch(ownerToken ?? string.Empty, @"\A[a-f0-9]{32}\z")
                || !Regex.IsMatch(databaseName ?? string.Empty, @"\APharmacyReturnPrint_[0-9]{14}_[a-f0-9]{8}_qa\z")
                || !databaseName.EndsWith("_" + ownerToken.Substring(0, 8) + "_qa", StringComparison.Ordinal))
                throw new UnauthorizedAccessException("Owned return-print fixture identity and explicit confirmation are required.");
            SqlConnection connection = new SqlConnection(Database.BuildSettingsConnectionString(serverName, databaseName, true));
            // Any failure while opening or verifying disposes the connection before rethrowing, so
            // only a verified connection is returned.
            try
            {
                connection.Open();
                // class=0 selects database-level extended properties. Only the first row is read,
                // and a missing property, a different database id or a different token each cause
                // a refusal.
                using (SqlCommand owner = new SqlCommand(
                    "SELECT DB_ID(),CONVERT(nvarchar(64),value) FROM sys.extended_properties WHERE class=0 AND name=N'QaTest.Owner';", connection))
                using (SqlDataReader reader = owner.ExecuteReader())
                    if (!reader.Read() || Convert.ToInt32(reader.GetValue(0)) != databaseId || reader.GetString(1) != ownerToken)
                        throw new UnauthorizedAccessException("Return-print sandbox ownership changed.");
                return connection;
            }
            catch { connection.Dispose(); throw; }
        }

        /// <summary>
        /// Renders the two committed print-fixture notes to PDF in Arabic and English without
        /// writing to SQL. Each note is loaded through the read repository, converted to a print
        /// document and checked against its saved values. The method then builds the item table and
        /// details text for each language and prints through the PDF helper into a fresh directory.
        /// Beside each PDF it writes a text file holding the expected subtitle, details and total.
        /// </summary>
        internal static async Task VerifyOwnedPrintPdfAsync(string serverName, string databaseName, string ownerToken, int databaseId)
        {
            List<Tuple<Guid,Guid>> documents = new List<Tuple<Guid,Guid>>();
            // The ownership-checked connection only finds the (OriginalInvoiceId, ReturnId) pairs.
            // Ordering by IssuedAtUtc puts the cash note before the credit note issued a minute
            // later.
            using (SqlConnection connection = OpenOwnedPrintDatabase(serverName, databaseName, ownerToken, databaseId))
            using (SqlCommand command = new SqlCommand("SELECT OriginalInvoiceId,ReturnId FROM dbo.CommercialReturnHeadersTb WHERE RequestId IN(@Cash,@Credit) ORDER BY IssuedAtUtc;", connection))
            {
                command.Parameters.AddWithValue("@Cash", "qa-print-cash-" + ownerToken);
                command.Parameters.AddWithValue("@Credit", "qa-print-credit-" + ownerToken);
                using (SqlDataReader reader = command.ExecuteReader())
                    while (reader.Read()) documents.Add(Tuple.Create(reader.GetGuid(0), reader.GetGuid(1)));
            }
            // Fewer than two rows means the fixture was not seeded for this token.
            Require(documents.Count == 2, "Expected the two owned saved print notes.");
            string directory = Path.Combine(@"D:\PharmacyQA\work", "return-pdf-" + ownerToken);
            // An existing directory aborts the run, so files from an earlier run are not mixed
            // with this run's output.
            if (Directory.Exists(directory)) throw new IOException("PDF evidence directory must be fresh.");
            Directory.CreateDirectory(directory);
            // The repository gets a connection factory for the same database, so document loading
            // runs on its own connections rather than the checked one above.
            SqlCommercialReturnReadRepository repository = new SqlCommercialReturnReadRepository(
                () => new SqlConnection(Database.BuildSettingsConnectionString(serverName, databaseName, true)));
            // The thread culture is switched to ar-SA for rendering and restored in the finally.
            // The default calendar of that culture is not Gregorian, which is what the details
            // check guards against.
            System.Globalization.CultureInfo previousCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("ar-SA");
                foreach (Tuple<Guid,Guid> identity in documents)
                {
                    CommercialReturnPrintDocument document = CommercialReturnDesktopPresentation.ToPrintDocument(
                        await repository.LoadDocumentAsync(new CommercialReturnDocumentReadRequest(identity.Item1, identity.Item2), CancellationToken.None));
                    // Values must come back as saved: the fixture's fixed year and lines summing
                    // to 11.50.
                    Require(document.Header.IssuedAtUtc.Year == 2026 && document.Lines.Sum(line => line.NetTotal) == 11.50m, "Saved note values changed before PDF.");
                    // Each note is printed twice, Arabic first, then English. The using around the
                    // item table is the body of this loop, so each language gets its own table,
                    // disposed after printing.
                    foreach (bool english in new[] { false, true })
                    using (DataTable rows = CommercialReturnPrintData.BuildItemTable(document.Header, document.Lines, english))
                    {
                        string details = CommercialReturnPrintData.BuildDocumentDetails(document.Header, english);
                        // The details text must contain the Gregorian date and hour of the fixture
                        // timestamp even though the thread culture is ar-SA.
                        Require(details.Contains("2026-10-18 12:"), "Return details changed to the ar-SA calendar.");
                        ReportPrintOptions options = new ReportPrintOptions { Orientation = ReportPageOrientation.Portrait };
                        // The english flag selects the title, subtitle and details language for
                        // the layout.
                        using (var layout = new DataTablePrintPreview.TablePrintLayout(
                            english ? "Credit note" : "إشعار دائن", CommercialReturnPrintData.BuildSubtitle(document.Header, english),
                            rows, !english, options, details))
                        using (System.Drawing.Printing.PrintDocument print = new System.Drawing.Printing.PrintDocument())
                        {
                            // Orientation is decided by the shared rule from the print options and
                            // the item table's column count.
                            print.DefaultPageSettings.Landscape = DataTablePrintPreview.ShouldUseLandscape(options, rows.Columns.Count);
                            print.PrintPage += layout.PrintPage;
                            // File names combine the return invoice number with -AR or -EN.
                            string path = Path.Combine(directory, "return-" + document.Header.ReturnInvoiceNumber + (english ? "-EN.pdf" : "-AR.pdf"));
                            // The helper receives 30000 as its timeout argument and must report
                            // the file complete; a false result aborts the run.
                            if (!await PdfExportHelper.WritePdfCompleteFileAsync(path, temp => PdfExportHelper.PrintReportPdf(print, temp, "Owned QA credit note"), null, 30000, english))
                                throw new IOException("Saved return PDF was not committed.");
                            // The sidecar file records what the PDF is expected to show, for
                            // comparison outside this method.
                            File.WriteAllText(path + ".expected.txt", CommercialReturnPrintData.BuildSubtitle(document.Header, english)
                                + "\n" + details + "\nNetTotal=11.50 SAR", Encoding.UTF8);
                            Console.WriteLine("Saved return PDF: " + path);
                        }
                    }
                }
            }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = previousCulture; }
            Console.WriteLine("PASS saved return PDF producer: two persisted notes, Arabic/English, Gregorian details under ar-SA; production SQL reader, layout and Windows PDF printer; no SQL writes or native UI acceptance.");
        }

        /// <summary>
        /// Races two committed return requests of 2 units each against a 3-unit sale in an owned
        /// sandbox, so at most one can fit. The sale is committed first. Both tasks then block on
        /// the same event, are released together, and each issues its return in its own
        /// serializable transaction. Exactly one success and one rejection are required, followed
        /// by a check of committed headers, stock and journal count on a new connection;
        /// RunCommittedReplay later reads the committed winner.
        /// </summary>
        internal static void RunCommittedConcurrency(string serverName, string databaseName, string confirmation)
        {
            string verifiedDatabase = ValidateCommittedSandbox(databaseName, confirmation);
            string connectionString = Database.BuildSettingsConnectionString(serverName, verifiedDatabase, true);
            DateTime todayUtc = DateTime.UtcNow.Date;
            DateTime businessDate = todayUtc.AddHours(12);
            SessionContext.Start(User, "Manager");
            try
            {
                Guid invoiceId;
                Guid lineId;
                Guid allocationId;
                using (SqlConnection setup = new SqlConnection(connectionString))
                {
                    setup.Open();
                    // Ownership is checked on the live database before anything is written.
                    EnsureOwnedCommittedSandbox(setup);
                    // The fixture medicine must be absent, so each sandbox can run this only once.
                    Require(Count(setup, null, "SELECT COUNT(*) FROM dbo.MedicineTb1 WHERE MedName=N'" + Medicine + "';") == 0,
                        "قاعدة التزامن المؤقتة تحتوي fixture سابقاً.");
                    using (SqlTransaction tx = setup.BeginTransaction(IsolationLevel.Serializable))
                    {
                        PrepareIsolatedFixture(setup, tx);
                        // No customer is set; both racing returns refund in cash.
                        CommercialSaleResult sale = CommercialSalesRepository.Issue(setup, tx, new CommercialSaleDraft
                        {
                            CurrencyCode = "SAR", ExchangeRate = 1m, IssuedBy = User,
                            Notes = "temporary concurrency sandbox",
                            Lines = new[] { new CommercialInvoiceLine { MedicineName = Medicine, Quantity = 3m,
                                UnitPrice = 10m, LineDiscount = 0m, TaxRatePercent = 15m,
                                PriceTaxMode = CommercialPriceTaxMode.Exclusive } }
                        }, businessDate);
                        AccountingService.PostSalesInvoice(setup, tx, sale.InvoiceId.ToString("D"), sale.Totals,
                            "temporary concurrency sale", sale.CostOfGoods, businessDate);
                        invoiceId = sale.InvoiceId;
                        lineId = Guid.Parse(Convert.ToString(Scalar(setup, tx,
                            "SELECT LineId FROM dbo.SalesInvoiceLinesTb WHERE InvoiceId='" + invoiceId.ToString("D") + "';")));
                        allocationId = Guid.Parse(Convert.ToString(Scalar(setup, tx,
                            "SELECT AllocationId FROM dbo.LotAllocationsTb WHERE InvoiceLineId='"
                            + lineId.ToString("D") + "' AND MovementType=N'Sale';")));
                        // Committed so that the two competing transactions on other connections
                        // can see the sale.
                        tx.Commit();
                    }
                }

                using (ManualResetEventSlim start = new ManualResetEventSlim(false))
                {
                    // Each attempt runs on the thread pool, waits for the start signal, then opens
                    // its own connection and transaction, so the two requests contend inside SQL
                    // Server.
                    Func<string, Task<ConcurrencyOutcome>> attempt = requestId => Task.Run(() =>
                    {
                        start.Wait();
                        using (SqlConnection connection = new SqlConnection(connectionString))
                        {
                            connection.Open();
                            using (SqlTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                            {
                                // Only InvalidOperationException counts as a rejection. Any other
                                // exception, such as a SqlException, faults the task and surfaces
                                // from Task.WaitAll as an AggregateException.
                                try
                                {
                                    CommercialSalesReturnRequest request = ConcurrencyRequest(invoiceId, lineId, allocationId, requestId);
                                    CommercialSalesReturnResult result = CommercialSalesReturnService.Issue(
                                        connection, transaction, request, businessDate);
                                    transaction.Commit();
                                    return new ConcurrencyOutcome { Succeeded = true, ReturnId = result.ReturnId };
                                }
                                catch (InvalidOperationException outcome)
                                {
                                    // Rollback is best-effort; the outcome records the rejection
                                    // message.
                                    try { transaction.Rollback(); } catch { }
                                    return new ConcurrencyOutcome { Error = outcome.Message };
                                }
                            }
                        }
                    });
                    // Both tasks are created before the signal is set, and each blocks in
                    // start.Wait until then.
                    Task<ConcurrencyOutcome>[] tasks = { attempt("qa-concurrency-a"), attempt("qa-concurrency-b") };
                    start.Set();
                    Task.WaitAll(tasks);
                    ConcurrencyOutcome[] outcomes = tasks.Select(t => t.Result).ToArray();
                    // Exactly one outcome must succeed, since returning 2 + 2 would exceed the 3
                    // sold.
                    Require(outcomes.Count(x => x.Succeeded) == 1 && outcomes.Count(x => !x.Succeeded) == 1,
                        "طلبا المرتجع المتزامنان لم ينتجا نجاحاً واحداً ورفضاً واحداً.");
                    using (SqlConnection verification = new SqlConnection(connectionString))
                    {
                        verification.Open();
                        // Stock trace: 3 received, 3 sold and 2 restocked leaves 2. There must
                        // also be one header for the two request ids and one CommercialSalesReturn
                        // journal entry in the whole sandbox.
                        Require(Count(verification, null,
                            "SELECT COUNT(*) FROM dbo.CommercialReturnHeadersTb WHERE RequestId IN(N'qa-concurrency-a',N'qa-concurrency-b');") == 1
                            && Convert.ToInt32(Scalar(verification, null,
                                "SELECT MedQty FROM dbo.MedicineTb1 WHERE MedName=N'" + Medicine + "';")) == 2
                            && Count(verification, null,
                                "SELECT COUNT(*) FROM dbo.JournalEntriesTb WHERE SourceType=N'CommercialSalesReturn';") == 1,
                            "الحالة النهائية بعد التزامن لا تطابق مرتجعاً واحداً مع رصيد وقيد واحدين.");
                    }
                }
            }
            finally { SessionContext.Clear(); }
        }

        /// <summary>
        /// Gates every committed-sandbox entry point. The confirmation must match exactly, and the
        /// trimmed name must be PharmacyConcurrency_, 14 digits, an underscore, 8 lowercase hex
        /// characters and _sandbox. The trimmed name is returned, so the connection uses exactly
        /// the name that was checked.
        /// </summary>
        private static string ValidateCommittedSandbox(string databaseName, string confirmation)
        {
            if (!string.Equals(confirmation, ConcurrencyConfirmation, StringComparison.Ordinal))
                throw new InvalidOperationException("Explicit temporary concurrency write confirmation is required.");
            string trimmed = (databaseName ?? string.Empty).Trim();
            if (!Regex.IsMatch(trimmed, @"\APharmacyConcurrency_[0-9]{14}_[a-f0-9]{8}_sandbox\z"))
                throw new InvalidOperationException("Committed return QA requires an exact owned concurrency sandbox name.");
            return trimmed;
        }

        /// <summary>
        /// Requires a database-level QaTest.Owner property holding 32 lowercase hex characters.
        /// When the property is missing the scalar is null, Convert.ToString yields an empty
        /// string, and the regex check fails.
        /// </summary>
        private static void EnsureOwnedCommittedSandbox(SqlConnection connection)
        {
            Require(Regex.IsMatch(Convert.ToString(Scalar(connection, null,
                    "SELECT CONVERT(nvarchar(64),value) FROM sys.extended_properties WHERE class=0 AND name=N'QaTest.Owner';")), @"\A[a-f0-9]{32}\z"),
                "Committed return QA sandbox ownership is missing.");
        }

        /// <summary>
        /// Like Request, but with two units on the single line and lot, both restocked: 2 × 10 ×
        /// 1.15 = 23 net and 2 × 6 = 12 cost, the figures the replay check expects.
        /// </summary>
        private static CommercialSalesReturnRequest ConcurrencyRequest(
            Guid invoiceId, Guid lineId, Guid allocationId, string requestId)
        {
            CommercialSalesReturnRequest request = Request(invoiceId, lineId, allocationId, requestId, CommercialReturnDisposition.Restock, "Cash");
            request.Lines = new[]
            {
                new CommercialSalesReturnRequestLine
                {
                    OriginalLineId = lineId, Quantity = 2m,
                    Lots = new[] { new CommercialReturnLotRequest {
                        OriginalSaleAllocationId = allocationId, Quantity = 2m,
                        Disposition = CommercialReturnDisposition.Restock } }
                }
            };
            return request;
        }

        /// <summary>
        /// Runs in a fresh process after RunCommittedConcurrency and finds the one committed race
        /// winner. It resubmits the winner's exact request to prove the replay returns the stored
        /// ids and totals without changing any row. It then resubmits the same RequestId with
        /// changed Notes to prove that is rejected. After each attempt, the row fingerprint must
        /// still match the one taken before both.
        /// </summary>
        internal static void RunCommittedReplay(string serverName, string databaseName, string confirmation)
        {
            string verifiedDatabase = ValidateCommittedSandbox(databaseName, confirmation);
            string connectionString = Database.BuildSettingsConnectionString(serverName, verifiedDatabase, true);
            SessionContext.Start(User, "Manager");
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    EnsureOwnedCommittedSandbox(connection);
                    Guid returnId;
                    Guid returnInvoiceId;
                    Guid invoiceId;
                    string requestId;
                    DateTime issuedAtUtc;
                    Guid lineId;
                    Guid allocationId;
                    // Joins the header, line, allocation and original sale line, restricted to the
                    // two race request ids and the fixture medicine; exactly one row is expected.
                    using (SqlCommand find = new SqlCommand(
                        "SELECT h.ReturnId,h.ReturnInvoiceId,h.OriginalInvoiceId,h.RequestId,h.IssuedAtUtc,l.OriginalLineId,a.OriginalSaleAllocationId\n" +
                        "FROM dbo.CommercialReturnHeadersTb h JOIN dbo.CommercialReturnLinesTb l ON l.ReturnId=h.ReturnId\n" +
                        "JOIN dbo.CommercialReturnLotAllocationsTb a ON a.ReturnLineId=l.ReturnLineId\n" +
                        "JOIN dbo.SalesInvoiceLinesTb original ON original.LineId=l.OriginalLineId\n" +
                        "WHERE h.RequestId IN(N'qa-concurrency-a',N'qa-concurrency-b') AND original.MedName=@Medicine;", connection))
                    {
                        find.Parameters.Add("@Medicine", SqlDbType.NVarChar, 200).Value = Medicine;
                        using (SqlDataReader reader = find.ExecuteReader())
                        {
                            Require(reader.Read(), "Committed return fixture is missing in the fresh process.");
                            returnId = reader.GetGuid(0);
                            returnInvoiceId = reader.GetGuid(1);
                            invoiceId = reader.GetGuid(2);
                            requestId = reader.GetString(3);
                            // The reader returns datetime values with Unspecified kind; marking
                            // this one Utc lets the replay pass the stored issue time as its
                            // business date.
                            issuedAtUtc = DateTime.SpecifyKind(reader.GetDateTime(4), DateTimeKind.Utc);
                            lineId = reader.GetGuid(5);
                            allocationId = reader.GetGuid(6);
                            // A second row means more than one matching return exists, and the run
                            // stops.
                            Require(!reader.Read(), "Committed return fixture is ambiguous.");
                        }
                    }

                    int tablesBefore;
                    // Fingerprint and table count are taken before any replay; both later checks
                    // compare against these values.
                    string fingerprintBefore = DatabaseRowsFingerprint(connection, out tablesBefore);
                    using (SqlTransaction duplicateTransaction = connection.BeginTransaction(IsolationLevel.Serializable))
                    {
                        // Rebuilt from the stored request id with the same ids and quantities, so
                        // the payload matches what the race winner sent.
                        CommercialSalesReturnRequest duplicate = ConcurrencyRequest(
                            invoiceId, lineId, allocationId, requestId);
                        CommercialSalesReturnResult replay = CommercialSalesReturnService.Issue(
                            connection, duplicateTransaction, duplicate, issuedAtUtc);
                        // Totals must match the original 2-unit return: 23 net and 12 cost.
                        Require(replay.IsDuplicate && replay.ReturnId == returnId && replay.ReturnInvoiceId == returnInvoiceId
                            && replay.Totals.NetTotal == 23m && replay.ReturnedCost == 12m,
                            "Retry from a new process did not return the original committed result.");
                        // After the commit, the fingerprint reads committed data, so an unchanged
                        // hash shows the replay wrote nothing.
                        duplicateTransaction.Commit();
                    }
                    int tablesAfterDuplicate;
                    Require(DatabaseRowsFingerprint(connection, out tablesAfterDuplicate) == fingerprintBefore
                        && tablesAfterDuplicate == tablesBefore, "Duplicate committed retry mutated database rows.");

                    bool conflictRejected = false;
                    using (SqlTransaction conflict = connection.BeginTransaction(IsolationLevel.Serializable))
                    {
                        CommercialSalesReturnRequest changed = ConcurrencyRequest(invoiceId, lineId, allocationId, requestId);
                        // Only Notes differ, yet the reused RequestId must be refused rather than
                        // answered with the old result.
                        changed.Notes = "Changed payload after committed return";
                        try { CommercialSalesReturnService.Issue(connection, conflict, changed, issuedAtUtc); }
                        catch (InvalidOperationException outcome)
                        { conflictRejected = outcome.Message.Contains("بمحتوى مختلف"); }
                        // Rolled back whether or not Issue threw, so nothing from the conflicting
                        // attempt is kept.
                        conflict.Rollback();
                    }
                    int tablesAfterConflict;
                    Require(conflictRejected && DatabaseRowsFingerprint(connection, out tablesAfterConflict) == fingerprintBefore
                        && tablesAfterConflict == tablesBefore,
                        "A changed payload reused the committed request identity or altered database rows.");
                    Console.WriteLine("PASS committed return replay: fresh process, same IDs/totals, inert duplicate and conflicting payload rejected; database row fingerprint unchanged; tables=" + tablesBefore + ".");
                }
            }
            finally { SessionContext.Clear(); }
        }

        /// <summary>
        /// Proves that a return attempt saved to disk survives process exit. The write pass (replay
        /// false) saves the attempt before issuing it, commits the return, then closes the
        /// accounting period for the business date; with awaitTermination it signals a parent
        /// process and waits to be killed. The replay pass reloads the attempt and checks that it
        /// resolves to the committed receipt without changing rows, and that a new request id in
        /// the now-closed period is rejected. Only then does it remove the stored attempt.
        /// </summary>
        internal static void RunDurableRecovery(string serverName, string databaseName, string directory, string confirmation, bool replay, bool awaitTermination = false)
        {
            string verifiedDatabase = ValidateCommittedSandbox(databaseName, confirmation);
            // Uses the runtime's configured connection string instead of building one from the
            // arguments. Its catalog and data source must equal the verified sandbox and server,
            // so the service overloads below reach the same database.
            string connectionString = Database.ConnectionString;
            SqlConnectionStringBuilder target = new SqlConnectionStringBuilder(connectionString);
            Require(target.InitialCatalog == verifiedDatabase && target.DataSource == serverName,
                "Durable return QA requires a copied runtime pinned to the owned sandbox.");
            SessionContext.Start(User, "Manager");
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    EnsureOwnedCommittedSandbox(connection);
                    string owner = Convert.ToString(Scalar(connection, null,
                        "SELECT CONVERT(nvarchar(64),value) FROM sys.extended_properties WHERE class=0 AND name=N'QaTest.Owner';"));
                    string storeDirectory = Path.GetFullPath(directory);
                    // The store directory must resolve under C:\, be named return-pending, and sit
                    // in a folder named qa-restore- followed by the owner token read from the
                    // database.
                    Require(storeDirectory.StartsWith(@"C:\", StringComparison.OrdinalIgnoreCase)
                        && Path.GetFileName(storeDirectory) == "return-pending"
                        && Path.GetFileName(Path.GetDirectoryName(storeDirectory)) == "qa-restore-" + owner,
                        "Durable return output is not the owned C: run directory.");
                    Guid invoiceId;
                    Guid lineId;
                    Guid allocationId;
                    // Expects exactly one issued sale line for the fixture medicine, together with
                    // its Sale allocation.
                    using (SqlCommand find = new SqlCommand(
                        "SELECT i.InvoiceId,l.LineId,a.AllocationId\n" +
                        "FROM dbo.SalesInvoicesTb i JOIN dbo.SalesInvoiceLinesTb l ON l.InvoiceId=i.InvoiceId\n" +
                        "JOIN dbo.LotAllocationsTb a ON a.InvoiceLineId=l.LineId AND a.MovementType=N'Sale'\n" +
                        "WHERE i.InvoiceType=N'Sale' AND i.Status=N'Issued' AND l.MedName=@Medicine;", connection))
                    {
                        find.Parameters.Add("@Medicine", SqlDbType.NVarChar, 200).Value = Medicine;
                        using (SqlDataReader reader = find.ExecuteReader())
                        {
                            Require(reader.Read(), "Durable return fixture is absent.");
                            invoiceId = reader.GetGuid(0); lineId = reader.GetGuid(1); allocationId = reader.GetGuid(2);
                            Require(!reader.Read(), "Durable return fixture is ambiguous.");
                        }
                    }
                    // The store is opened with the connection-string fingerprint, user, role and
                    // invoice id. Both passes compute these the same way to reach the same stored
                    // attempt.
                    using (CommercialReturnPendingStore store = new CommercialReturnPendingStore(storeDirectory,
                        SalesWriteSourceFingerprint.Compute(connectionString), User, "Manager", invoiceId))
                    {
                        if (!replay)
                        {
                            // The write pass expects no earlier attempt on disk.
                            Require(store.Load() == null, "Durable return attempt already exists.");
                            // Each write pass uses a fresh random RequestId, and the replay pass
                            // reads it back from disk rather than recomputing it.
                            CommercialSalesReturnRequest request = Request(invoiceId, lineId, allocationId,
                                Guid.NewGuid().ToString("N"), CommercialReturnDisposition.Restock, "Cash");
                            DateTime businessDate = DateTime.UtcNow.Date.AddHours(12);
                            CommercialReturnPendingAttempt attempt = new CommercialReturnPendingAttempt(
                                SalesWriteSourceFingerprint.Compute(connectionString), User, "Manager", businessDate, request);
                            // Saved before Issue, so an interruption during submission still
                            // leaves the attempt on disk for the replay pass.
                            store.Save(attempt);
                            // This overload takes the snapshot, the connection string and the
                            // current session revision instead of the test's connection and
                            // transaction.
                            CommercialSalesReturnResult result = CommercialSalesReturnService.Issue(
                                attempt.Snapshot(), businessDate, connectionString, SessionContext.CurrentSessionRevision);
                            // The attempt must still be on disk after success; only RemoveVerified
                            // in the replay pass removes it.
                            Require(!result.IsDuplicate && result.Totals.NetTotal == 11.50m
                                && result.ReturnedCost == 6m && store.Load() != null,
                                "Durable return did not persist before a real committed submission.");
                            // Closing the business date after the commit sets up the replay pass:
                            // the committed request must still resolve, while a new request on
                            // that date must be refused.
                            using (SqlCommand closeDate = new SqlCommand(
                                "INSERT dbo.AccountingPeriodsTb\n" +
                                "(PeriodId,StartDate,EndDate,Status,ClosedAtUtc,ClosedBy,Notes)\n" +
                                "VALUES(NEWID(),@Date,@Date,N'Closed',SYSUTCDATETIME(),@By,N'QA durable return closed-period fixture');",
                                connection)) {
                                closeDate.Parameters.Add("@Date", SqlDbType.Date).Value = businessDate.Date;
                                closeDate.Parameters.Add("@By", SqlDbType.NVarChar, 200).Value = User;
                                closeDate.ExecuteNonQuery();
                            }
                            // With awaitTermination the process announces readiness and then waits
                            // to be killed while the store is still open, the phase recorded in
                            // the ready file.
                            if (awaitTermination)
                            {
                                using (System.Diagnostics.Process self = System.Diagnostics.Process.GetCurrentProcess())
                                {
                                    string readyPath = Path.Combine(storeDirectory, "process-stop-ready.json");
                                    // Writing to a unique temp file and then renaming it means the
                                    // ready file appears under its final name only after the full
                                    // payload has been flushed.
                                    string tempPath = readyPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                                    // The process id and start ticks let the parent confirm it is
                                    // stopping this exact process. The request and return ids are
                                    // what the replay pass compares with its recovered receipt.
                                    string payload = "{\"Owner\":\"" + owner + "\",\"Database\":\"" + verifiedDatabase + "\",\"ProcessId\":"
                                        + self.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"StartedUtcTicks\":"
                                        + self.StartTime.ToUniversalTime().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                        + ",\"RequestId\":\"" + request.RequestId + "\",\"ReturnId\":\"" + result.ReturnId + "\",\"ReturnInvoiceId\":\"" + result.ReturnInvoiceId
                                        + "\",\"Phase\":\"AfterCommitBeforeStoreDispose\"}";
                                    // CreateNew refuses an existing temp name, and WriteThrough
                                    // with Flush(true) pushes the bytes to disk before the rename.
                                    using (FileStream output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                                    {
                                        byte[] bytes = new UTF8Encoding(false).GetBytes(payload);
                                        output.Write(bytes, 0, bytes.Length); output.Flush(true);
                                    }
                                    File.Move(tempPath, readyPath);
                                }
                                Console.WriteLine("READY owned return interruption: committed receipt, encrypted intent and exclusive store lease retained; awaiting parent termination.");
                                Console.Out.Flush();
                                // If the parent has not killed the process within 60 seconds, the
                                // sleep ends and the run fails with a timeout.
                                Thread.Sleep(60000);
                                throw new TimeoutException("The QA parent did not stop the ready return process.");
                            }
                            Console.WriteLine("PASS durable return write: encrypted request saved before SQL; committed receipt retained on disk across process exit; synthetic closed-period fixture prepared.");
                            return;
                        }

                        // Replay pass: the attempt saved by the write pass must be readable from
                        // disk.
                        CommercialReturnPendingAttempt recovered = store.Load();
                        Require(recovered != null, "Durable return was not recovered from disk.");
                        Guid originalId;
                        Guid originalInvoiceId;
                        // The committed header for the recovered RequestId must exist exactly
                        // once; its ids are what the replayed Issue must return.
                        using (SqlCommand receipt = new SqlCommand(
                            "SELECT ReturnId,ReturnInvoiceId FROM dbo.CommercialReturnHeadersTb WHERE RequestId=@Request;", connection)) {
                            receipt.Parameters.Add("@Request", SqlDbType.NVarChar, 100).Value = recovered.Snapshot().RequestId;
                            using (SqlDataReader reader = receipt.ExecuteReader()) {
                                Require(reader.Read(), "Committed return receipt is absent.");
                                originalId = reader.GetGuid(0); originalInvoiceId = reader.GetGuid(1);
                                Require(!reader.Read(), "Ambiguous return receipt.");
                            }
                        }
                        int tablesBeforeRecoveredReplay;
                        // Taken before any replay, so both later fingerprint checks compare
                        // against the same committed state.
                        string fingerprintBefore = DatabaseRowsFingerprint(connection, out tablesBeforeRecoveredReplay);
                        // Replayed with the stored business date, which now falls in a closed
                        // period. It must still return the original receipt as a duplicate: 11.50
                        // net and 6 cost for one unit.
                        CommercialSalesReturnResult recoveredResult = CommercialSalesReturnService.Issue(
                            recovered.Snapshot(), recovered.BusinessDateUtc, connectionString, SessionContext.CurrentSessionRevision);
                        Require(recoveredResult.IsDuplicate && recoveredResult.ReturnId == originalId
                            && recoveredResult.ReturnInvoiceId == originalInvoiceId && recoveredResult.Totals.NetTotal == 11.50m
                            && recoveredResult.ReturnedCost == 6m,
                            "Recovered disk request did not return the original committed receipt.");
                        // The ready file exists only when the write pass ran with
                        // awaitTermination; if it is present, its recorded ids must match the
                        // recovered receipt.
                        string journalPath = Path.Combine(storeDirectory, "process-stop-ready.json");
                        if (File.Exists(journalPath)) {
                            string stopRecord = File.ReadAllText(journalPath, Encoding.UTF8);
                            Require(stopRecord.Contains("\"RequestId\":\"" + recovered.Snapshot().RequestId + "\"")
                                && stopRecord.Contains("\"ReturnId\":\"" + recoveredResult.ReturnId + "\"")
                                && stopRecord.Contains("\"ReturnInvoiceId\":\"" + recoveredResult.ReturnInvoiceId + "\""),
                                "Recovered receipt differs from the committed result captured before process termination.");
                        }
                        int tablesAfterRecoveredReplay;
                        Require(DatabaseRowsFingerprint(connection, out tablesAfterRecoveredReplay) == fingerprintBefore
                            && tablesAfterRecoveredReplay == tablesBeforeRecoveredReplay, "Recovered retry changed database rows.");
                        CommercialSalesReturnRequest periodClosedRequest = recovered.Snapshot();
                        // Giving the snapshot a new RequestId makes it a new request. In the
                        // closed period it must fail with CommercialReturnNotCommittedException
                        // carrying the closed-period wording.
                        periodClosedRequest.RequestId = Guid.NewGuid().ToString("N");
                        bool periodModificationRejected = false;
                        try
                        {
                            CommercialSalesReturnService.Issue(periodClosedRequest,
                                recovered.BusinessDateUtc, connectionString, SessionContext.CurrentSessionRevision);
                        }
                        catch (InvalidOperationException outcome)
                        {
                            periodModificationRejected = outcome is CommercialReturnNotCommittedException
                                && outcome.Message.Contains("الفترة المحاسبية المختارة مقفلة");
                        }
                        // The fingerprint must still equal the pre-replay value, showing that the
                        // rejected request wrote nothing.
                        Require(periodModificationRejected
                            && DatabaseRowsFingerprint(connection, out tablesAfterRecoveredReplay) == fingerprintBefore,
                            "A new request bypassed the closed accounting period.");
                        // Removal happens only after every check has passed, and the following
                        // Load must return null.
                        store.RemoveVerified(recovered, recoveredResult);
                        Require(store.Load() == null, "Verified disk recovery was not resolved.");
                        Console.WriteLine("PASS durable return replay: new process loaded exact disk request, recovered original receipt after period closure, rejected a new request in that period, resolved file, " + tablesBeforeRecoveredReplay + " database tables unchanged.");
                    }
                }
            }
            finally { SessionContext.Clear(); }
        }

        /// <summary>
        /// Hashes the content of every user table into one SHA-256 hex string and reports how many
        /// tables were included. Each table is read with FOR XML RAW, binary columns in base64, and
        /// its row elements are sorted ordinally so physical row order does not matter. The table
        /// name precedes its rows in the buffer. Two snapshots with the same rows in a different
        /// order therefore give the same hash, and any changed value changes it.
        /// </summary>
        private static string DatabaseRowsFingerprint(SqlConnection connection, out int tableCount)
        {
            List<string> tables = new List<string>();
            // is_ms_shipped=0 leaves out system-shipped tables, and sorting by schema and name
            // keeps the table order stable between calls.
            using (SqlCommand list = new SqlCommand(
                "SELECT QUOTENAME(s.name)+N'.'+QUOTENAME(t.name) FROM sys.tables t JOIN sys.schemas s ON s.schema_id=t.schema_id WHERE t.is_ms_shipped=0 ORDER BY s.name,t.name;", connection))
            using (SqlDataReader reader = list.ExecuteReader())
                while (reader.Read()) tables.Add(reader.GetString(0));
            tableCount = tables.Count;
            StringBuilder canonicalRows = new StringBuilder();
            foreach (string table in tables)
            {
                // For an empty table the FOR XML subquery yields NULL, which Convert.ToString
                // turns into an empty string.
                string xml = Convert.ToString(Scalar(connection, null,
                    "SELECT CONVERT(nvarchar(max),(SELECT * FROM " + table + " FOR XML RAW('r'),ROOT('rows'),BINARY BASE64,TYPE));"));
                if (string.IsNullOrEmpty(xml))
                {
                    // An empty result is accepted only when the table really has no rows. The
                    // table name is still appended, so emptying a table changes the hash.
                    Require(Count(connection, null, "SELECT COUNT(*) FROM " + table + ";") == 0,
                        "Missing fingerprint XML for a populated table.");
                    canonicalRows.Append(table).Append('\n');
                    continue;
                }
                XmlDocument rows = new XmlDocument();
                rows.LoadXml(xml);
                List<string> tupleRows = new List<string>();
                foreach (XmlNode row in rows.DocumentElement.ChildNodes) tupleRows.Add(row.OuterXml);
                // Sorting each row's XML text ordinally removes any dependence on the order SQL
                // Server returns rows.
                tupleRows.Sort(StringComparer.Ordinal);
                canonicalRows.Append(table).Append('\n');
                foreach (string row in tupleRows) canonicalRows.Append(row).Append('\n');
            }
            // BitConverter produces hyphen-separated hex pairs; removing the hyphens gives one
            // 64-character string.
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(canonicalRows.ToString()))).Replace("-", string.Empty);
        }

        /// <summary>
        /// Builds a request for one unit on one line and one lot with the given disposition; the
        /// refund method defaults to Cash. At 10 per unit plus 15% tax, each such return against
        /// the fixture nets 11.50 and returns a cost of 6.
        /// </summary>
        private static CommercialSalesReturnRequest Request(
            Guid invoiceId, Guid lineId, Guid allocationId, string requestId,
            CommercialReturnDisposition disposition, string refundMethod = "Cash")
        {
            return new CommercialSalesReturnRequest
            {
                OriginalInvoiceId = invoiceId, RequestId = requestId, RefundMethod = refundMethod,
                ReturnReason = "QA rollback verification", IssuedBy = User,
                Lines = new[]
                {
                    new CommercialSalesReturnRequestLine
                    {
                        OriginalLineId = lineId, Quantity = 1m,
                        Lots = new[] { new CommercialReturnLotRequest
                        {
                            OriginalSaleAllocationId = allocationId, Quantity = 1m, Disposition = disposition
                        } }
                    }
                }
            };
        }

        /// <summary>
        /// Sets the commercial settings the flows need and aligns every medicine's MedQty with the
        /// sum of its lots. It then inserts the fixture medicine with MedQty 3, the fixture
        /// customer, and one lot of 3 units at cost 6. The closing check fails if any medicine's
        /// MedQty still differs from its lot total. Everything runs in the caller's transaction, so
        /// Run undoes it while the committed flows keep it.
        /// </summary>
        private static void PrepareIsolatedFixture(SqlConnection connection, SqlTransaction transaction)
        {
            // The MedQty alignment UPDATE touches every medicine, not only the fixture, so MedQty
            // and lot totals start equal for the later quantity checks.
            Execute(connection, transaction, @"
UPDATE dbo.CommercialOperationalSettingsTb SET SettingValue=N'FullCommercial',UpdatedAtUtc=SYSUTCDATETIME() WHERE SettingKey=N'Mode';
UPDATE dbo.SaudiFeatureSettingsTb SET FeatureMode=CASE WHEN FeatureKey=N'CommercialSales' THEN N'Test' WHEN FeatureKey=N'EInvoice' THEN N'Simulator' ELSE FeatureMode END,UpdatedAtUtc=SYSUTCDATETIME(),UpdatedBy=N'QA' WHERE FeatureKey IN(N'CommercialSales',N'EInvoice');
UPDATE dbo.CommercialEInvoiceSettingsTb SET SellerName=N'QA Pharmacy',SellerVatNumber=N'310000000000003',LocalSandboxEnabled=1,UpdatedAtUtc=SYSUTCDATETIME() WHERE SettingsId=1;
UPDATE m SET MedQty=CONVERT(int,ISNULL(x.QuantityRemaining,0)) FROM dbo.MedicineTb1 m OUTER APPLY(SELECT SUM(l.QuantityRemaining) QuantityRemaining FROM dbo.InventoryLotsTb l WHERE l.MedName=m.MedName)x;
INSERT dbo.MedicineTb1(MedName,Barcode,Bprice,Sprice,MedQty,ExpDate,CompName,ProdDate) VALUES(N'__QA_COMMERCIAL_RETURN_ROLLBACK__',N'QA-RETURN-ROLLBACK',6,10,3,DATEADD(year,1,GETDATE()),N'QA',GETDATE());
INSERT dbo.CustomersBillsTb(CustomerId,CustomerName,PhoneNumber,CustomerAddress,TotalSpent,InvoiceDate,EmployeeName,InvoiceNotes) VALUES(N'__QA_CUST_ROLLBACK__',N'QA rollback customer',N'',N'',0,GETDATE(),N'QA Commercial Return Verifier',N'Rollback-only fixture');
INSERT dbo.InventoryLotsTb(LotId,MedName,BatchNumber,ExpiryDate,UnitCost,QuantityReceived,QuantityRemaining,IsRecalled) VALUES(NEWID(),N'__QA_COMMERCIAL_RETURN_ROLLBACK__',N'QA-BATCH',DATEADD(year,1,CONVERT(date,GETDATE())),6,3,3,0);");
            // Compares MedQty as decimal(18,3) with the summed lot quantity for each medicine; a
            // medicine with no lots is compared with 0.
            Require(Convert.ToBoolean(Scalar(connection, transaction, @"
SELECT CASE WHEN EXISTS(SELECT 1 FROM dbo.MedicineTb1 m OUTER APPLY(SELECT ISNULL(SUM(l.QuantityRemaining),0) q FROM dbo.InventoryLotsTb l WHERE l.MedName=m.MedName)x WHERE CONVERT(decimal(18,3),m.MedQty)<>x.q) THEN 0 ELSE 1 END;")),
                "تعذر عزل رصيد الدفعات المؤقت للاختبار.");
        }

        /// <summary>
        /// Reads seven named figures for one day from the shared daily report query. Every key
        /// starts at 0, so a day with no report row yields zeros and the caller's deltas still
        /// work. The query runs on the caller's transaction with a one-day window, a take of 10 and
        /// an empty search. The row used is the one whose day column matches businessDate's date.
        /// </summary>
        private static Dictionary<string, decimal> ReadDailyReport(SqlConnection connection, SqlTransaction transaction, DateTime businessDate)
        {
            Dictionary<string, decimal> values = new Dictionary<string, decimal>();
            foreach (string key in new[]
            {
                "فواتير البيع","إشعارات المرتجع التجاري","المبيعات دون الضريبة","المبيعات المعكوسة دون الضريبة",
                "صافي المبيعات","صافي التكلفة المسجلة","صافي ضريبة المبيعات"
            }) values.Add(key, 0m);
            using (SqlCommand command = new SqlCommand(DailyPharmacyPerformanceReport.Query, connection, transaction))
            {
                command.Parameters.Add("@FromDate", SqlDbType.DateTime2).Value = businessDate.Date;
                command.Parameters.Add("@ToDate", SqlDbType.DateTime2).Value = businessDate.Date.AddDays(1);
                command.Parameters.Add("@Take", SqlDbType.Int).Value = 10;
                command.Parameters.Add("@Search", SqlDbType.NVarChar, 120).Value = string.Empty;
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    DataTable table = new DataTable(); table.Load(reader);
                    DataRow row = null;
                    foreach (DataRow candidate in table.Rows)
                        if (Convert.ToDateTime(candidate["اليوم"]).Date == businessDate.Date) { row = candidate; break; }
                    // Copies only the seven keys; if the query lacks one of these columns, the
                    // DataRow indexer throws.
                    if (row != null) foreach (string key in values.Keys.ToArray()) values[key] = Convert.ToDecimal(row[key]);
                    table.Dispose();
                }
            }
            return values;
        }

        /// <summary>
        /// Compares the report after the scenario with the snapshot taken before the sale. Expected
        /// deltas: 1 sale invoice, 3 return notes, and 30 of sales before tax with 30 reversed,
        /// leaving 0 net sales, 0 net cost and 0 net tax. The popular-items query must then show
        /// NetSold 0 for the fixture medicine: 3 sold minus 2 restocked and 1 quarantined.
        /// </summary>
        private static void VerifyReports(SqlConnection connection, SqlTransaction transaction, DateTime businessDate, Dictionary<string, decimal> before)
        {
            Dictionary<string, decimal> after = ReadDailyReport(connection, transaction, businessDate);
            Dictionary<string, decimal> expected = new Dictionary<string, decimal>
            {
                { "فواتير البيع", 1m },
                { "إشعارات المرتجع التجاري", 3m },
                { "المبيعات دون الضريبة", 30m },
                { "المبيعات المعكوسة دون الضريبة", 30m },
                { "صافي المبيعات", 0m },
                { "صافي التكلفة المسجلة", 0m },
                { "صافي ضريبة المبيعات", 0m }
            };
            foreach (KeyValuePair<string, decimal> expectation in expected)
                Require(after[expectation.Key] - before[expectation.Key] == expectation.Value,
                    "تغير التقرير اليومي لا يطابق البيع والمرتجعين المعتمدين: " + expectation.Key);

            // Only a row for the fixture medicine is checked; if that medicine is absent from the
            // result, the loop checks nothing.
            using (SqlCommand command = new SqlCommand(MedicineLookupService.BuildPopularQuery(true), connection, transaction))
            {
                command.Parameters.Add("@FromDate", SqlDbType.DateTime2).Value = businessDate.Date;
                command.Parameters.Add("@ToDate", SqlDbType.DateTime2).Value = businessDate.Date.AddDays(1);
                using (SqlDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        if (string.Equals(reader["MedName"] as string, Medicine, StringComparison.Ordinal))
                            Require(Convert.ToDecimal(reader["NetSold"]) == 0m, "ترتيب الأصناف لم يطرح كامل المرتجعات الصالحة والمحجورة من صافي البيع.");
            }
        }

        /// <summary>
        /// Proves that a return failing midway leaves nothing behind. It snapshots the header
        /// count, return journal count, MedQty and lot quantity, then issues a one-unit restock
        /// return whose callback throws. It rolls back to a savepoint and requires all four values
        /// to be unchanged. The flag is set only when the caught message carries the injected text,
        /// so a rejection for another reason fails the check.
        /// </summary>
        private static void VerifyInjectedFailureRollsBack(
            SqlConnection connection, SqlTransaction transaction, Guid invoiceId, Guid lineId, Guid allocationId, DateTime businessDate)
        {
            int returnsBefore = Count(connection, transaction, "SELECT COUNT(*) FROM dbo.CommercialReturnHeadersTb WHERE OriginalInvoiceId='" + invoiceId.ToString("D") + "';");
            int journalsBefore = Count(connection, transaction, "SELECT COUNT(*) FROM dbo.JournalEntriesTb WHERE SourceType=N'CommercialSalesReturn';");
            int availableBefore = Convert.ToInt32(Scalar(connection, transaction, "SELECT MedQty FROM dbo.MedicineTb1 WHERE MedName=N'" + Medicine + "';"));
            decimal lotBefore = Convert.ToDecimal(Scalar(connection, transaction, "SELECT QuantityRemaining FROM dbo.InventoryLotsTb WHERE MedName=N'" + Medicine + "';"));

            // The savepoint is rolled back only in the catch. If Issue does not throw,
            // failureObserved stays false and the Require below stops the run.
            transaction.Save("BeforeQaInjectedReturnFailure");
            bool failureObserved = false;
            try
            {
                CommercialSalesReturnService.Issue(connection, transaction, Request(
                    invoiceId, lineId, allocationId, "qa-return-injected-failure", CommercialReturnDisposition.Restock, "Cash"),
                    businessDate, () => { throw new InvalidOperationException("QA injected failure after inventory and before accounting."); });
            }
            catch (InvalidOperationException outcome)
            {
                failureObserved = outcome.Message.Contains("QA injected failure");
                transaction.Rollback("BeforeQaInjectedReturnFailure");
            }
            Require(failureObserved, "لم يصل اختبار الفشل إلى الحد الواقع بعد المخزون وقبل القيد.");
            // All four snapshots must match, showing that the document, journal and stock writes
            // made before the failure were undone.
            Require(Count(connection, transaction,
                "SELECT COUNT(*) FROM dbo.CommercialReturnHeadersTb WHERE OriginalInvoiceId='" + invoiceId.ToString("D") + "';") == returnsBefore
                && Count(connection, transaction,
                    "SELECT COUNT(*) FROM dbo.JournalEntriesTb WHERE SourceType=N'CommercialSalesReturn';") == journalsBefore
                && Convert.ToInt32(Scalar(connection, transaction,
                    "SELECT MedQty FROM dbo.MedicineTb1 WHERE MedName=N'" + Medicine + "';")) == availableBefore
                && Convert.ToDecimal(Scalar(connection, transaction,
                    "SELECT QuantityRemaining FROM dbo.InventoryLotsTb WHERE MedName=N'" + Medicine + "';")) == lotBefore,
                "ترك الفشل المحقون مستنداً أو قيداً أو تغييراً في رصيد المخزون بعد التراجع.");
        }

        /// <summary>
        /// Checks that the invoice counter lock held by the owner transaction blocks another
        /// session. A second connection runs a serializable UPDLOCK, HOLDLOCK read of the
        /// SalesInvoice counter row with a 2-second command timeout. The read must fail with
        /// SqlException number -2, the client timeout, rather than return a value. The competitor
        /// rolls back in its finally, and the owner keeps its lock for the rest of its transaction.
        /// </summary>
        private static void VerifyCompetingSequenceLockWaits(SqlConnection ownerConnection, SqlTransaction ownerTransaction)
        {
            CommercialSalesRepository.LockInvoiceNumberSequence(ownerConnection, ownerTransaction);
            bool waitingLockRejected;
            using (SqlConnection competitor = new SqlConnection(ownerConnection.ConnectionString))
            {
                competitor.Open();
                using (SqlTransaction attempt = competitor.BeginTransaction(IsolationLevel.Serializable))
                using (SqlCommand observeLock = new SqlCommand(@"
SELECT NextValue FROM dbo.CommercialCountersTb WITH (UPDLOCK, HOLDLOCK)
WHERE CounterKey=N'SalesInvoice';", competitor, attempt))
                {
                    observeLock.CommandTimeout = 2;
                    try
                    {
                        observeLock.ExecuteScalar();
                        waitingLockRejected = false;
                    }
                    catch (SqlException lockTimeout)
                    {
                        // Any other SQL error leaves the flag false, so only a real wait on the
                        // lock passes.
                        waitingLockRejected = lockTimeout.Number == -2;
                    }
                    finally
                    {
                        try { attempt.Rollback(); } catch { }
                    }
                }
            }
            Require(waitingLockRejected, "المعاملة المنافسة تجاوزت قفل عداد البيع والمرتجع بدلاً من انتظار العملية المالكة.");
        }

        /// <summary>
        /// Count, Scalar and Execute run on the given transaction, or none when it is null, each
        /// with a 30-second command timeout.
        /// </summary>
        private static int Count(SqlConnection connection, SqlTransaction transaction, string sql)
            => Convert.ToInt32(Scalar(connection, transaction, sql));
        /// <summary>
        /// Returns the first column of the first row; callers convert the result with Convert, and
        /// a query with no rows gives null.
        /// </summary>
        private static object Scalar(SqlConnection connection, SqlTransaction transaction, string sql)
        { using (SqlCommand command = new SqlCommand(sql, connection, transaction)) { command.CommandTimeout = 30; return command.ExecuteScalar(); } }
        private static void Execute(SqlConnection connection, SqlTransaction transaction, string sql)
        { using (SqlCommand command = new SqlCommand(sql, connection, transaction)) { command.CommandTimeout = 30; command.ExecuteNonQuery(); } }
        /// <summary>
        /// Throws InvalidOperationException, the same type that several try blocks here catch as an
        /// expected rejection. A Require must stay outside those try blocks, or its failure would
        /// be read as a rejection.
        /// </summary>
        private static void Require(bool condition, string message)
        { if (!condition) throw new InvalidOperationException(message); }

        /// <summary>
        /// Result of one racing attempt: Succeeded with ReturnId on commit, otherwise the rejection
        /// message in Error.
        /// </summary>
        private sealed class ConcurrencyOutcome
        {
            internal bool Succeeded;
            internal Guid ReturnId;
            internal string Error;
        }
    }
}
