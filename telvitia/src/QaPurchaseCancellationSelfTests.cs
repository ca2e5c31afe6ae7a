/*
 * Runs a self-check of purchase-invoice cancellation against a temporary QA database clone,
 * refusing to start unless the exact confirmation flag, the owned-clone check and the backup check
 * all pass. Run picks one stocked medicine and the system currency, then issues small purchases
 * through PurchaseInvoiceOperation and cancels them through one reused
 * PurchaseInvoiceCancellationOperation. After each step it compares stock, journal balances,
 * cancellation journals and inventory movements against values captured earlier.
 * PrepareLiveUiFixture uses the same guards to commit a single cash purchase for manual
 * cancellation. The private helpers each open their own connection, except the overloads that take
 * a connection, so they read committed data between steps.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// Temporary QA verifier for purchase cancellation. It refuses every
    /// target except the owned temporary QA clone.
    /// </summary>
    internal static class QaPurchaseCancellationSelfTests
    {
        /// <summary>
        /// The caller must pass exactly this string, compared ordinally, to both entry points; any
        /// other value throws before a connection is opened.
        /// </summary>
        private const string Confirmation = "--confirm-qa-purchase-cancellation";
        /// <summary>
        /// One name serves as the session user, the invoice employee and the cancellation actor, so
        /// every test document and audit row carries the same actor.
        /// </summary>
        private const string Actor = "QA purchase cancellation verifier";

        /// <summary>
        /// Steps run in a fixed order because each expected stock value builds on the previous one:
        /// the cash purchase, the injected rollback, the session-loss attempt, the real
        /// cancellation, the repeat attempt, the payable cases, the optional partial-lot case and
        /// the currency loop.
        /// </summary>
        internal static void Run(string backupPath, string ownerToken, string confirmation)
        {
            // Ordinal comparison means a flag that differs only in case is rejected.
            if (!string.Equals(confirmation, Confirmation, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "يلزم تأكيد اختبار إلغاء المشتريات على نسخة QA مملوكة.");
            }

            // The returned name is the clone's database name; the check below compares it with the
            // database the application's own connection factory actually opens.
            string clone = QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            string medicine;
            string supplier;
            int initialStock;
            int initialBuying;
            object initialProduction;
            object initialExpiry;
            string currency;
            decimal taxRate;
            bool commercial;
            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                // Every later write goes through Database.CreateConnection, so this one check
                // confirms that all of them reach the clone and not another database.
                Require(connection.Database == clone,
                    "اتصال الاختبار ليس بقاعدة QA المؤقتة المملوكة.");
                // The backup is verified before any row is read or written, so a failed check
                // leaves the clone untouched.
                QaTaxPolicySelfTests.VerifyBackup(connection, backupPath);
                // The mode chooses the medicine query, whether test lines carry batch numbers, and
                // whether the partial-lot case runs at all.
                commercial = CommercialSchemaInstaller.IsFullCommercialMode(connection, null);
                // The test line uses production date today minus 30 days and expiry today plus two
                // years. Requiring the existing dates to be strictly earlier lets the test later
                // demand that both dates return exactly to their first values after cancellation.
                // The commercial query also requires Sprice above zero and an expiry more than 30
                // days away.
                using (var medicineCommand = new SqlCommand(commercial
                    ? "SELECT TOP(1) MedName,CompName,MedQty,ProdDate,ExpDate,Sprice FROM dbo.MedicineTb1\n" +
                      "WHERE MedQty>0 AND Sprice>0 AND ProdDate<@NewProduction AND ExpDate<@NewExpiry AND ExpDate>@MinimumExpiry ORDER BY MedName;"
                    : "SELECT TOP(1) MedName,CompName,MedQty,ProdDate,ExpDate,Sprice FROM dbo.MedicineTb1\n" +
                      "WHERE MedQty>0 AND ProdDate<@NewProduction AND ExpDate<@NewExpiry ORDER BY MedName;", connection))
                {
                    // These values must stay in step with the dates on the purchase lines below;
                    // if they drift apart, the date-restoration check can fail for reasons
                    // unrelated to cancellation.
                    medicineCommand.Parameters.Add("@NewProduction", SqlDbType.Date).Value =
                        DateTime.Today.AddDays(-30);
                    medicineCommand.Parameters.Add("@NewExpiry", SqlDbType.Date).Value =
                        DateTime.Today.AddYears(2);
                    // Only the commercial query text contains @MinimumExpiry, so the parameter is
                    // added only in that mode.
                    if (commercial)
                    {
                        medicineCommand.Parameters.Add("@MinimumExpiry", SqlDbType.Date).Value =
                            DateTime.Today.AddDays(30);
                    }
                    using (var reader = medicineCommand.ExecuteReader())
                    {
                        // With no matching row the run stops here with nothing written. ORDER BY
                        // MedName makes the choice repeatable on the same clone.
                        Require(reader.Read(),
                            "لا يوجد صنف ملائم لاختبار الإلغاء دون تغيير ملخص التواريخ في QA.");
                        medicine = reader.GetString(0);
                        // A null company name falls back to a fixed supplier label, so the
                        // purchase request always has a supplier.
                        supplier = reader.IsDBNull(1) ? "مورد QA" : reader.GetString(1);
                        initialStock = reader.GetInt32(2);
                        // Dates are kept as boxed objects with DBNull for null so they can be
                        // compared later through Equals with what DateValue returns, which uses
                        // the same representation.
                        initialProduction = reader.IsDBNull(3) ? (object)DBNull.Value : reader.GetDateTime(3);
                        initialExpiry = reader.IsDBNull(4) ? (object)DBNull.Value : reader.GetDateTime(4);
                        // The Sprice column is read into initialBuying, which later becomes the
                        // displayed selling price and totals of the partial-lot sale. A null reads
                        // as 0.
                        initialBuying = reader.IsDBNull(5) ? 0 : Convert.ToInt32(reader[5]);
                    }
                }
                // Text returns an empty string when no row is flagged as the system currency, and
                // the Length check below turns that into a failure.
                currency = Text(connection,
                    "SELECT TOP(1) CurrencyCode FROM dbo.CurrencySettingsTb WHERE IsSystemCurrency=1 ORDER BY CurrencyId;");
                taxRate = AccountingService.GetEffectiveTaxRate(connection, null);
                Require(currency.Length > 0, "عملة النظام غير محددة في QA.");
            }

            // The purchase and cancellation operations run under this manager session. The finally
            // block at the end clears it even if a check throws.
            SessionContext.Start(Actor, "Manager");
            try
            {
                // Buying price 1 times quantity 1 is checked below as a TotalAmount of exactly 1.
                // DesiredPurchaseId is "QA-CXL-" plus the first 16 uppercase hex digits of a new
                // GUID, 23 characters, which fits the 50-character @Id parameters the helpers use.
                var request = new PurchaseInvoiceRequest
                {
                    ImportCurrencyCode = currency,
                    ImportTaxRatePercent = taxRate,
                    ImportPaymentMethod = "Cash",
                    DesiredPurchaseId = "QA-CXL-" + Guid.NewGuid().ToString("N").Substring(0, 16)
                        .ToUpperInvariant(),
                    SupplierName = supplier,
                    EmployeeName = Actor,
                    ActorRole = "Manager",
                    Notes = "QA purchase cancellation round trip; temporary owned clone",
                    PurchaseDate = DateTime.Now.Date,
                    CommercialInventoryExpected = commercial,
                    Lines = new[]
                    {
                        new PurchaseInvoiceLineRequest
                        {
                            // In commercial mode each line gets a fresh full-GUID batch number, so
                            // no test lot reuses an existing batch. In aggregate mode the batch is
                            // empty.
                            LineNumber = 1,
                            MedicineName = medicine,
                            BuyingPrice = 1,
                            Quantity = 1,
                            BatchNumber = commercial ? "QA-CXL-" + Guid.NewGuid().ToString("N") : string.Empty,
                            ProductionDate = DateTime.Today.AddDays(-30),
                            ExpiryDate = DateTime.Today.AddYears(2),
                        },
                    },
                };
                // The operation receives the connection factory, not an open connection, so it
                // opens its own connections to the same clone.
                var purchaseOperation = new PurchaseInvoiceOperation(Database.CreateConnection);
                PurchaseInvoiceResult purchase = purchaseOperation.IssueForVerificationCommitted(request);
                // Stock is read on a fresh connection, so initialStock + 1 shows the purchase was
                // committed and not merely applied inside an open transaction.
                Require(purchase.TotalAmount == 1m && Stock(medicine) == initialStock + 1,
                    "اعتماد فاتورة QA لم يزد المخزون والإجمالي وفق المتوقع.");
                var cancellationRequest = new PurchaseInvoiceCancellationRequest
                {
                    PurchaseId = purchase.PurchaseId,
                    ActorName = Actor,
                    ActorRole = "Manager",
                    Reason = "اختبار قبول إلغاء شراء على نسخة مؤقتة",
                };
                // Captured after the purchase commits, this snapshot is the baseline that the two
                // failed cancellation attempts below must leave unchanged.
                string financeBefore = FinanceSnapshot();
                // The second argument is passed as a delegate that always returns true. The same
                // instance is reused for every cancellation in the run, so any hook set on it must
                // be cleared before the next call.
                var cancellationOperation = new PurchaseInvoiceCancellationOperation(
                    Database.CreateConnection, () => true);
                bool rolledBack = false;
                try
                {
                    // The callback runs inside the cancellation transaction with its connection
                    // and transaction. It checks that stock already reads initialStock there, then
                    // throws so that the operation has to roll everything back.
                    cancellationOperation.CancelForVerificationRollback(cancellationRequest,
                        (connection, transaction, outcome) =>
                        {
                            // This Stock overload enlists in the passed transaction. A fresh
                            // connection would instead read the committed value of initialStock +
                            // 1, or could block on the open transaction.
                            Require(outcome.RemovedQuantity == 1
                                    && Stock(connection, transaction, medicine) == initialStock,
                                "العكس التجريبي لم يخصم المخزون داخل المعاملة.");
                            // Only this exact message is caught below. A failing Require inside
                            // the callback throws an InvalidOperationException with a different
                            // message, which escapes the filter and ends the run.
                            throw new InvalidOperationException("QA injected purchase cancellation failure");
                        });
                }
                catch (InvalidOperationException exception) when (exception.Message ==
                    "QA injected purchase cancellation failure")
                {
                    rolledBack = true;
                }
                // After the rollback, stock must still be initialStock + 1, account balances must
                // equal the snapshot, and no cancellation journal may exist for the purchase.
                Require(rolledBack && Stock(medicine) == initialStock + 1
                        && FinanceSnapshot() == financeBefore
                        && CancellationCount(purchase.PurchaseId) == 0,
                    "فشل العكس المحقون لم يتراجع بالكامل.");
                // The audit count is taken before the next attempt so that an audit row written
                // and then kept by a failed commit would show up as a difference.
                int auditBeforeAuthorization = Convert.ToInt32(ScalarForId(
                    "SELECT COUNT(*) FROM dbo.AuditLogTb WHERE ActionName=N'PurchaseInvoiceCancelled' AND Details LIKE N'%'+@Id+N'%';",
                    purchase.PurchaseId));
                // Clearing the session just before commit simulates the user's authorization
                // disappearing mid-operation. The test expects Cancel to throw
                // UnauthorizedAccessException.
                cancellationOperation.BeforeCommitForVerification = () => { SessionContext.Clear(); };
                bool authorizationChanged = false;
                try { cancellationOperation.Cancel(cancellationRequest); }
                catch (UnauthorizedAccessException) { authorizationChanged = true; }
                finally
                {
                    // The hook is removed in finally because the same operation instance performs
                    // the real cancellation next. Left in place, it would clear the session again
                    // on every later call.
                    cancellationOperation.BeforeCommitForVerification = null;
                    // The session is restarted only when the hook actually cleared it, so later
                    // calls run as the same manager.
                    if (!SessionContext.IsAuthenticated)
                    {
                        SessionContext.Start(Actor, "Manager");
                    }
                }
                int auditAfterAuthorization = Convert.ToInt32(ScalarForId(
                    "SELECT COUNT(*) FROM dbo.AuditLogTb WHERE ActionName=N'PurchaseInvoiceCancelled' AND Details LIKE N'%'+@Id+N'%';",
                    purchase.PurchaseId));
                // The attempt counts as passing only if authorization failed and stock, balances,
                // cancellation journal count and audit count are all unchanged together.
                Require(authorizationChanged && Stock(medicine) == initialStock + 1
                        && FinanceSnapshot() == financeBefore
                        && CancellationCount(purchase.PurchaseId) == 0
                        && auditAfterAuthorization == auditBeforeAuthorization,
                    "تغير الجلسة قبل اعتماد إلغاء الشراء لم يتراجع معه المخزون والقيد والتدقيق معاً.");

                // Run on the same request after both failed attempts, this real cancellation
                // should find the purchase still active.
                PurchaseInvoiceCancellationOutcome cancellation = cancellationOperation.Cancel(cancellationRequest);
                Require(cancellation.PurchaseId == purchase.PurchaseId
                        && cancellation.TotalAmount == purchase.TotalAmount
                        && cancellation.RemovedQuantity == 1 && Stock(medicine) == initialStock,
                    "العكس النهائي لم يستعد كمية المخزون أو المبلغ المتوقع.");
                // The right side sums every journal except this purchase's invoice and
                // cancellation journals. Accounts with a zero balance are dropped from both
                // strings, so they match only when the two excluded journals net to zero in every
                // account. For example, a debit of 1 and a credit of 1 to the same account leave
                // nothing behind.
                Require(FinanceSnapshot() == FinanceSnapshotBeforePurchase(purchase.PurchaseId),
                    "صافي حسابات القيد الأصلي والعكسي لم يعد إلى الحالة السابقة.");
                // Both dates must be exactly the values read at the start, including DBNull when
                // they were null. The medicine query's date bounds make this comparison
                // meaningful.
                Require(Equals(initialProduction, DateValue(medicine, "ProdDate"))
                        && Equals(initialExpiry, DateValue(medicine, "ExpDate")),
                    "إلغاء المشتريات لم يستعد تواريخ المخزون السابقة.");
                // Exactly one cancellation journal and one cancellation inventory movement must
                // exist. Zero means nothing was recorded; two means it was recorded twice.
                Require(CancellationCount(purchase.PurchaseId) == 1
                        && MovementCount(purchase.PurchaseId, "PurchaseInvoiceCancellation") == 1,
                    "سجل العكس أو حركة المخزون غير موجودة أو مكررة.");
                bool repeatRejected = false;
                // A second cancellation of the same purchase must throw InvalidOperationException.
                // The checks below confirm it changed neither stock nor the journal count.
                try { cancellationOperation.Cancel(cancellationRequest); }
                catch (InvalidOperationException) { repeatRejected = true; }
                Require(repeatRejected && Stock(medicine) == initialStock
                        && CancellationCount(purchase.PurchaseId) == 1,
                    "الإلغاء المتكرر لم يُرفض دون أثر إضافي.");

                using (var connection = Database.CreateConnection())
                {
                    connection.Open();
                    // The original purchase row must still exist after cancellation, so cancelling
                    // keeps the invoice and does not delete it.
                    Require(Scalar(connection,
                        "SELECT CASE WHEN EXISTS(SELECT 1 FROM dbo.PurchasesTb WHERE PurchaseId=@Id) THEN 1 ELSE 0 END;",
                        purchase.PurchaseId) == 1L, "لم تُحفظ الفاتورة الأصلية لأغراض التدقيق.");
                    // The audit row is matched by a LIKE on Details containing the purchase id,
                    // and exactly one must exist after the single successful cancellation.
                    Require(Scalar(connection,
                        "SELECT COUNT(*) FROM dbo.AuditLogTb WHERE ActionName=N'PurchaseInvoiceCancelled' AND Details LIKE N'%'+@Id+N'%';",
                        purchase.PurchaseId) == 1L, "سجل التدقيق لا يوثق إلغاء الفاتورة.");
                    // The status is derived here from the presence of a cancellation journal:
                    // 'Cancelled' when one exists, otherwise 'Active'.
                    Require(Text(connection,
                        "SELECT CASE WHEN EXISTS(SELECT 1 FROM dbo.JournalEntriesTb WHERE SourceType=N'PurchaseInvoiceCancellation' AND SourceId=@Id) THEN N'Cancelled' ELSE N'Active' END;",
                        purchase.PurchaseId) == "Cancelled", "حالة سجل المشتريات لا تعكس الإلغاء المحفوظ.");
                }
                // Same shape as the cash purchase, but with payment method Payable and buying
                // price 2, so TotalAmount is expected to be 2.
                var payableRequest = new PurchaseInvoiceRequest
                {
                    ImportCurrencyCode = currency,
                    ImportTaxRatePercent = taxRate,
                    ImportPaymentMethod = "Payable",
                    DesiredPurchaseId = "QA-CXL-" + Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant(),
                    SupplierName = supplier,
                    EmployeeName = Actor,
                    ActorRole = "Manager",
                    Notes = "QA payable purchase cancellation round trip; temporary owned clone",
                    PurchaseDate = DateTime.Now.Date,
                    CommercialInventoryExpected = commercial,
                    Lines = new[] { new PurchaseInvoiceLineRequest { LineNumber = 1, MedicineName = medicine,
                        BuyingPrice = 2, Quantity = 1, BatchNumber = commercial
                            ? "QA-CXL-" + Guid.NewGuid().ToString("N") : string.Empty,
                        ProductionDate = DateTime.Today.AddDays(-30), ExpiryDate = DateTime.Today.AddYears(2) } },
                };
                // A payable purchase must change at least one account balance, so the snapshot
                // taken before it must differ from the one taken after.
                string beforePayable = FinanceSnapshot();
                PurchaseInvoiceResult payablePurchase = new PurchaseInvoiceOperation(Database.CreateConnection)
                    .IssueForVerificationCommitted(payableRequest);
                // Stock is initialStock + 1 here because the earlier cash purchase has already
                // been cancelled back to initialStock.
                Require(payablePurchase.TotalAmount == 2m && Stock(medicine) == initialStock + 1
                        && FinanceSnapshot() != beforePayable,
                    "اعتماد فاتورة المورد الآجلة لم يؤثر في المخزون أو القيد كما هو متوقع.");
                var payableCancellation = new PurchaseInvoiceCancellationRequest
                {
                    PurchaseId = payablePurchase.PurchaseId, ActorName = Actor, ActorRole = "Manager",
                    Reason = "اختبار إلغاء شراء آجل على نسخة مؤقتة",
                };
                PurchaseInvoiceCancellationOutcome payableOutcome = cancellationOperation.Cancel(payableCancellation);
                // An unpaid payable purchase must cancel cleanly: same id and total, one unit
                // removed, stock back to initialStock, balances equal to those without this
                // purchase, and exactly one cancellation journal and movement.
                Require(payableOutcome.PurchaseId == payablePurchase.PurchaseId
                        && payableOutcome.TotalAmount == payablePurchase.TotalAmount
                        && payableOutcome.RemovedQuantity == 1 && Stock(medicine) == initialStock
                        && FinanceSnapshot() == FinanceSnapshotBeforePurchase(payablePurchase.PurchaseId)
                        && CancellationCount(payablePurchase.PurchaseId) == 1
                        && MovementCount(payablePurchase.PurchaseId, "PurchaseInvoiceCancellation") == 1,
                    "إلغاء فاتورة المورد الآجلة لم يعكس القيد والمخزون والحركة بأمان.");
                // This purchase is followed by a later supplier voucher, and its cancellation must
                // then be refused.
                var settledPayableRequest = new PurchaseInvoiceRequest
                {
                    ImportCurrencyCode = currency, ImportTaxRatePercent = taxRate,
                    ImportPaymentMethod = "Payable",
                    DesiredPurchaseId = "QA-CXL-" + Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant(),
                    SupplierName = supplier, EmployeeName = Actor, ActorRole = "Manager",
                    Notes = "QA later supplier debit blocks cancellation (MS-03); temporary owned clone",
                    PurchaseDate = DateTime.Now.Date, CommercialInventoryExpected = commercial,
                    Lines = new[] { new PurchaseInvoiceLineRequest { LineNumber = 1, MedicineName = medicine,
                        BuyingPrice = 2, Quantity = 1, BatchNumber = commercial
                            ? "QA-CXL-" + Guid.NewGuid().ToString("N") : string.Empty,
                        ProductionDate = DateTime.Today.AddDays(-30), ExpiryDate = DateTime.Today.AddYears(2) } },
                };
                PurchaseInvoiceResult settledPayablePurchase = new PurchaseInvoiceOperation(Database.CreateConnection)
                    .IssueForVerificationCommitted(settledPayableRequest);
                // A PaymentExternal voucher of 1 is posted against the supplier after the
                // purchase. A result of 0 or less stops the run, because the refusal check below
                // depends on this later activity existing.
                Require(AccountingService.CreateVoucher("PaymentExternal", DateTime.Today, supplier, "2000", 1m,
                        "QA later debit on supplier account", "1000") > 0,
                    "Could not create the later debit fixture on the owned QA copy.");
                // Taken after the voucher, so only the cancellation attempt itself is judged
                // against this snapshot.
                string beforeSettledDebit = FinanceSnapshot();
                bool settledDebitRejected = false;
                try
                {
                    // Only an InvalidOperationException whose message contains the
                    // supplier-balance phrase counts as the expected refusal; any other exception
                    // propagates.
                    cancellationOperation.Cancel(new PurchaseInvoiceCancellationRequest
                    {
                        PurchaseId = settledPayablePurchase.PurchaseId, ActorName = Actor, ActorRole = "Manager",
                        Reason = "QA cancellation after later debit activity",
                    });
                }
                catch (InvalidOperationException exception) when (exception.Message.Contains("تعذر إثبات أن رصيد المورد"))
                {
                    settledDebitRejected = true;
                }
                // Stock is initialStock + 1 because this purchase is still active. Nothing may
                // change: no cancellation journal, no movement and no balance difference.
                Require(settledDebitRejected && Stock(medicine) == initialStock + 1
                        && FinanceSnapshot() == beforeSettledDebit
                        && CancellationCount(settledPayablePurchase.PurchaseId) == 0
                        && MovementCount(settledPayablePurchase.PurchaseId, "PurchaseInvoiceCancellation") == 0,
                    "MS-03: later supplier debit must block cancellation without changing the net finance/inventory result.");
                // Same flow as the previous case, but with a ReceiptExternal voucher, so later
                // supplier activity in both directions is shown to block cancellation.
                var paidPayableRequest = new PurchaseInvoiceRequest
                {
                    ImportCurrencyCode = currency, ImportTaxRatePercent = taxRate,
                    ImportPaymentMethod = "Payable",
                    DesiredPurchaseId = "QA-CXL-" + Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant(),
                    SupplierName = supplier, EmployeeName = Actor, ActorRole = "Manager",
                    Notes = "QA supplier settlement cancellation guard; temporary owned clone",
                    PurchaseDate = DateTime.Now.Date, CommercialInventoryExpected = commercial,
                    Lines = new[] { new PurchaseInvoiceLineRequest { LineNumber = 1, MedicineName = medicine,
                        BuyingPrice = 2, Quantity = 1, BatchNumber = commercial
                            ? "QA-CXL-" + Guid.NewGuid().ToString("N") : string.Empty,
                        ProductionDate = DateTime.Today.AddDays(-30), ExpiryDate = DateTime.Today.AddYears(2) } },
                };
                PurchaseInvoiceResult paidPayablePurchase = new PurchaseInvoiceOperation(Database.CreateConnection)
                    .IssueForVerificationCommitted(paidPayableRequest);
                // Two uncancelled test purchases are now active, so stock is initialStock + 2.
                Require(Stock(medicine) == initialStock + 2, "فاتورة الاختبار الآجلة لم تضف مخزون المورد المتوقع.");
                Require(AccountingService.CreateVoucher("ReceiptExternal", DateTime.Today, supplier, "2000", 1m,
                        "QA later credit on supplier account before attempted cancellation", "1000") > 0,
                    "لم تُحفظ دفعة المورد اللاحقة في نسخة QA المؤقتة.");
                string beforeSettlementCancellation = FinanceSnapshot();
                bool settledPayableRejected = false;
                try
                {
                    cancellationOperation.Cancel(new PurchaseInvoiceCancellationRequest
                    {
                        PurchaseId = paidPayablePurchase.PurchaseId, ActorName = Actor, ActorRole = "Manager",
                        Reason = "رفض إلغاء فاتورة لها تسوية مورد لاحقة",
                    });
                }
                catch (InvalidOperationException exception) when (exception.Message.Contains("تعذر إثبات أن رصيد المورد"))
                {
                    settledPayableRejected = true;
                }
                // As with the debit case, the refusal must leave stock, balances, cancellation
                // journal and movement counts unchanged.
                Require(settledPayableRejected && Stock(medicine) == initialStock + 2
                        && FinanceSnapshot() == beforeSettlementCancellation
                        && CancellationCount(paidPayablePurchase.PurchaseId) == 0
                        && MovementCount(paidPayablePurchase.PurchaseId, "PurchaseInvoiceCancellation") == 0,
                    "لم يمنع النظام إلغاء فاتورة مورد بعد تسجيل تسوية مالية لاحقة دون أثر.");
                // Lists all four purchase ids so the rows left in the clone can be traced
                // afterwards.
                Console.WriteLine("PASS: cash cancellation rollback, unpaid payable cancellation, later supplier debit and credit both rejected (MS-03); inventory and finance invariants held. PurchaseIds=" +
                    purchase.PurchaseId + "," + payablePurchase.PurchaseId + "," + settledPayablePurchase.PurchaseId + "," + paidPayablePurchase.PurchaseId);

                // The lot-consumption case needs lot and allocation tables, so it runs only in
                // full commercial mode.
                if (commercial)
                {
                    // The id is generated here and not taken from the result, because the lot
                    // queries below need it and the result is used only for its total.
                    string partialPurchaseId = "QA-CXL-" + Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant();
                    int stockBeforePartial = Stock(medicine);
                    var partialPurchaseOperation = new PurchaseInvoiceOperation(Database.CreateConnection);
                    var partialPurchase = new PurchaseInvoiceRequest
                    {
                        ImportCurrencyCode = currency, ImportTaxRatePercent = taxRate, ImportPaymentMethod = "Cash",
                        DesiredPurchaseId = partialPurchaseId, SupplierName = supplier, EmployeeName = Actor,
                        ActorRole = "Manager", Notes = "QA partial-lot consumption cancellation guard; temporary owned clone",
                        PurchaseDate = DateTime.Now, CommercialInventoryExpected = true,
                        Lines = new[] { new PurchaseInvoiceLineRequest { LineNumber = 1, MedicineName = medicine,
                            BuyingPrice = 2, Quantity = 2, BatchNumber = "QA-CXL-" + Guid.NewGuid().ToString("N"),
                            ProductionDate = DateTime.Today.AddDays(-30), ExpiryDate = DateTime.Today.AddDays(14) } },
                    };
                    // Buying price 2 times quantity 2 gives the expected total of 4. The lot's
                    // 14-day expiry is earlier than the more-than-30-day expiry the medicine query
                    // required, so this lot expires before the stock that query selected.
                    Require(partialPurchaseOperation.IssueForVerificationCommitted(partialPurchase).TotalAmount == 4m
                            && Stock(medicine) == stockBeforePartial + 2,
                        "لم يُعتمد مخزون تشغيلة الاختبار الجزئي كما هو متوقع.");
                    // Displayed price and totals all use the Sprice value read at the start.
                    // Discount is zero, so gross and net are equal for one unit.
                    var sale = new SalesInvoiceIssueRequest
                    {
                        ImportCurrencyCode = currency, ImportTaxRatePercent = taxRate, ImportPriceTaxMode = "Inclusive",
                        CustomerId = string.Empty, CustomerName = "QA walk-in partial lot", PhoneNumber = "000000000",
                        EmployeeName = Actor, InvoiceDate = DateTime.Today, DiscountPercent = 0m,
                        DisplayedGrossTotal = initialBuying, DisplayedNetTotal = initialBuying,
                        Notes = "QA sale consumes one unit from the newest purchased test lot",
                        Lines = new[] { new SalesInvoiceLineRequest { MedicineName = medicine,
                            DisplayedSellingPrice = initialBuying, Quantity = 1 } },
                    };
                    // The sale must be commercial, reduce stock by one, record exactly one Sale
                    // allocation against this purchase's lot and leave 1 of its 2 units remaining.
                    // That confirms the unit came from this lot before cancellation is attempted.
                    Require(ApplicationServices.SalesInvoices.Issue(sale).IsCommercial
                            && Stock(medicine) == stockBeforePartial + 1
                            && LotAllocationCount(partialPurchaseId) == 1
                            && RemainingForPurchaseLot(partialPurchaseId) == 1m,
                        "لم تُسجل عملية البيع كوحدة واحدة مستهلكة من تشغيلة الشراء المقصودة.");
                    string beforePartialCancellation = FinanceSnapshot();
                    bool partialRejected = false;
                    try
                    {
                        // Only an InvalidOperationException whose message contains the lot word is
                        // accepted as the refusal of a partly consumed lot.
                        cancellationOperation.Cancel(new PurchaseInvoiceCancellationRequest
                        {
                            PurchaseId = partialPurchaseId, ActorName = Actor, ActorRole = "Manager",
                            Reason = "رفض إلغاء فاتورة استهلكت تشغيلتها جزئيًا"
                        });
                    }
                    catch (InvalidOperationException exception) when (exception.Message.Contains("تشغيلتها"))
                    {
                        partialRejected = true;
                    }
                    // After the refusal, the lot must still hold 1 unit and stock must stay one
                    // below the 2-unit purchase, with no balance, journal or movement change.
                    Require(partialRejected && Stock(medicine) == stockBeforePartial + 1
                            && FinanceSnapshot() == beforePartialCancellation
                            && CancellationCount(partialPurchaseId) == 0
                            && MovementCount(partialPurchaseId, "PurchaseInvoiceCancellation") == 0
                            && RemainingForPurchaseLot(partialPurchaseId) == 1m,
                        "لم يرفض النظام إلغاء التشغيلة المستهلكة جزئيًا دون أثر إضافي.");
                }
                // In aggregate mode this prints a limitation note instead of a pass, since the
                // lot-level checks above did not run.
                Console.WriteLine(commercial
                    ? "PASS: FullCommercial canceled unconsumed cash/payable lots and refused cancellation after a real one-unit sale from a two-unit purchased lot."
                    : "LIMIT: aggregate-inventory path only; run the guarded owned-clone commercial schema test for purchase lots.");

                // B2: the cancellation journal must keep the currency of the
                // original invoice journal under every supported system currency.
                string originalSystemCurrency = currency;
                // For each currency the system currency is switched to it, a purchase is issued in
                // it, the system currency is switched to AED, and the purchase is cancelled. The
                // cancellation journal must keep the issuing currency and not take the current
                // setting.
                foreach (string documentCurrency in new[] { "YER", "SAR", "USD" })
                {
                    // SetSystemCurrency throws if the switch did not take effect. The count
                    // printed next should be 1.
                    SetSystemCurrency(documentCurrency);
                    Console.WriteLine("B2 step=" + documentCurrency + ":settings system=" + SystemCurrency() + " count=" + SystemCurrencyCount());
                    int stockBefore = Stock(medicine);
                    Console.WriteLine("B2 step=" + documentCurrency + ":issuing");
                    var currencyPurchaseOperation = new PurchaseInvoiceOperation(Database.CreateConnection);
                    var currencyRequest = new PurchaseInvoiceRequest
                    {
                        ImportCurrencyCode = documentCurrency, ImportTaxRatePercent = taxRate,
                        ImportPaymentMethod = "Cash",
                        DesiredPurchaseId = "QA-CXL-" + Guid.NewGuid().ToString("N").Substring(0, 16)
                            .ToUpperInvariant(),
                        SupplierName = supplier, EmployeeName = Actor, ActorRole = "Manager",
                        Notes = "QA purchase cancellation currency snapshot " + documentCurrency
                            + "; temporary owned clone",
                        PurchaseDate = DateTime.Now.Date, CommercialInventoryExpected = commercial,
                        Lines = new[]
                        {
                            new PurchaseInvoiceLineRequest
                            {
                                LineNumber = 1, MedicineName = medicine, BuyingPrice = 1, Quantity = 1,
                                BatchNumber = commercial
                                    ? "QA-CXL-" + Guid.NewGuid().ToString("N") : string.Empty,
                                ProductionDate = DateTime.Today.AddDays(-30),
                                ExpiryDate = DateTime.Today.AddYears(2),
                            },
                        },
                    };
                    PurchaseInvoiceResult currencyPurchase =
                        currencyPurchaseOperation.IssueForVerificationCommitted(currencyRequest);
                    Require(currencyPurchase.TotalAmount == 1m && Stock(medicine) == stockBefore + 1,
                        "لم تُعتمد فاتورة الاختبار بعملة " + documentCurrency + " كما هو متوقع.");
                    // The earliest journal for the purchase must carry the document currency,
                    // compared case-insensitively. Otherwise the cancellation comparison below
                    // would prove nothing.
                    string issuedJournalCurrency = JournalCurrency("PurchaseInvoice", currencyPurchase.PurchaseId);
                    Console.WriteLine("B2 step=" + documentCurrency + ":issued journalCurrency=" + issuedJournalCurrency);
                    Require(!string.IsNullOrWhiteSpace(issuedJournalCurrency)
                            && string.Equals(issuedJournalCurrency, documentCurrency,
                                StringComparison.OrdinalIgnoreCase),
                        "قيد الشراء الأصلي لا يحمل عملة " + documentCurrency + ".");
                    // AED is never among the three tested currencies, so a cancellation journal
                    // that simply followed the current setting would fail the not-AED check.
                    SetSystemCurrency("AED");

                    Console.WriteLine("B2 step=" + documentCurrency + ":cancelling under system=" + SystemCurrency());
                    PurchaseInvoiceCancellationOutcome currencyOutcome = cancellationOperation.Cancel(
                        new PurchaseInvoiceCancellationRequest
                        {
                            PurchaseId = currencyPurchase.PurchaseId, ActorName = Actor, ActorRole = "Manager",
                            Reason = "اختبار حفظ عملة الإلغاء " + documentCurrency,
                        });
                    string cancellationJournalCurrency =
                        JournalCurrency("PurchaseInvoiceCancellation", currencyPurchase.PurchaseId);
                    Console.WriteLine("B2 step=" + documentCurrency + ":cancelled journalCurrency=" + cancellationJournalCurrency);
                    // For example, with YER the purchase journal reads YER, the system is then set
                    // to AED, and the cancellation journal must read YER.
                    Require(currencyOutcome.PurchaseId == currencyPurchase.PurchaseId
                            && !string.IsNullOrWhiteSpace(cancellationJournalCurrency)
                            && string.Equals(cancellationJournalCurrency, issuedJournalCurrency,
                                StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(cancellationJournalCurrency, "AED",
                                StringComparison.OrdinalIgnoreCase),
                        "عملة قيد الإلغاء لا تطابق عملة الفاتورة الأصلية (" + documentCurrency + ").");
                    // Each iteration must also fully reverse its own purchase, so stockBefore
                    // stays the same for the next currency.
                    Require(Stock(medicine) == stockBefore
                            && FinanceSnapshot() == FinanceSnapshotBeforePurchase(currencyPurchase.PurchaseId)
                            && CancellationCount(currencyPurchase.PurchaseId) == 1
                            && MovementCount(currencyPurchase.PurchaseId, "PurchaseInvoiceCancellation") == 1,
                        "إلغاء فاتورة " + documentCurrency + " لم يستعد المخزون والقيود والحركة كما هو متوقع.");
                }
                // Restores the currency read at the start, confirmed by reading it back.
                SetSystemCurrency(originalSystemCurrency);
                Require(string.Equals(SystemCurrency(), originalSystemCurrency,
                        StringComparison.OrdinalIgnoreCase),
                    "لم تُستعاد عملة النظام الأصلية بعد اختبار العملات.");
                Console.WriteLine("PASS: purchase cancellation preserved SystemCurrencyCode for YER, SAR and USD; issued and cancellation journals agree.");
            }
            finally { SessionContext.Clear(); }
        }

        /// <summary>
        /// Returns QuantityRemaining for the lot created by this purchase's detail row. With no
        /// row, ExecuteScalar returns null and Convert turns it into 0.
        /// </summary>
        private static decimal RemainingForPurchaseLot(string purchaseId)
        {
            return ScalarForId("SELECT l.QuantityRemaining FROM dbo.InventoryLotsTb l JOIN dbo.PurchaseDetailsTb d ON d.DetailId=l.PurchaseDetailId WHERE d.PurchaseId=@Id;", purchaseId);
        }

        /// <summary>
        /// Counts only Sale allocations, so the lot's own purchase-side records are not included in
        /// the count.
        /// </summary>
        private static int LotAllocationCount(string purchaseId)
        {
            return Convert.ToInt32(ScalarForId("SELECT COUNT(*) FROM dbo.LotAllocationsTb a JOIN dbo.InventoryLotsTb l ON l.LotId=a.LotId JOIN dbo.PurchaseDetailsTb d ON d.DetailId=l.PurchaseDetailId WHERE d.PurchaseId=@Id AND a.MovementType=N'Sale';", purchaseId));
        }

        /// <summary>
        /// Opens its own connection, so it reads only committed data. A null result converts to 0.
        /// </summary>
        private static decimal ScalarForId(string sql, string id)
        {
            using (var connection = Database.CreateConnection())
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.Add("@Id", SqlDbType.NVarChar, 50).Value = id;
                connection.Open();
                return Convert.ToDecimal(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// On the owned QA copy only, commits one ordinary cash purchase
        /// through the application path so that it can be cancelled from the UI.
        /// </summary>
        internal static string PrepareLiveUiFixture(string backupPath, string ownerToken, string confirmation)
        {
            // Uses the same confirmation, owned-clone and backup checks as Run before anything is
            // written.
            if (!string.Equals(confirmation, Confirmation, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "يلزم تأكيد إنشاء فاتورة واجهة على نسخة QA مؤقتة.");
            }
            string clone = QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            string medicine;
            string supplier;
            decimal taxRate;
            string currency;
            int availableQuantity;
            bool commercial;
            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                Require(connection.Database == clone,
                    "اتصال فاتورة الواجهة ليس بنسخة QA المملوكة.");
                QaTaxPolicySelfTests.VerifyBackup(connection, backupPath);
                commercial = CommercialSchemaInstaller.IsFullCommercialMode(connection, null);
                // The medicine needs a production date more than 30 days back and an expiry more
                // than 30 days ahead. There is no upper date bound here, unlike in Run, because
                // this fixture checks nothing about restored dates.
                using (var command = new SqlCommand(commercial
                    ? "SELECT TOP(1) MedName,CompName,MedQty FROM dbo.MedicineTb1 WHERE MedQty>0 AND Sprice>0 AND ProdDate<@Production AND ExpDate>@Expiry ORDER BY MedName;"
                    : "SELECT TOP(1) MedName,CompName,MedQty FROM dbo.MedicineTb1 WHERE MedQty>0 AND ProdDate<@Production AND ExpDate>@Expiry ORDER BY MedName;", connection))
                {
                    command.Parameters.Add("@Production", SqlDbType.Date).Value = DateTime.Today.AddDays(-30);
                    command.Parameters.Add("@Expiry", SqlDbType.Date).Value = DateTime.Today.AddDays(30);
                    using (var reader = command.ExecuteReader())
                    {
                        Require(reader.Read(), "لا يوجد صنف صالح لفاتورة قبول واجهة الإلغاء.");
                        medicine = reader.GetString(0);
                        supplier = reader.IsDBNull(1) ? "مورد اختبار الواجهة" : reader.GetString(1);
                        availableQuantity = reader.GetInt32(2);
                    }
                }
                currency = Text(connection,
                    "SELECT TOP(1) CurrencyCode FROM dbo.CurrencySettingsTb WHERE IsSystemCurrency=1 ORDER BY CurrencyId;");
                taxRate = AccountingService.GetEffectiveTaxRate(connection, null);
                Require(currency.Length > 0, "عملة النظام غير محددة في نسخة QA.");
            }
            // "QA-CXL-UI-" plus 16 uppercase hex digits, 26 characters, so fixture ids can be told
            // apart from Run's "QA-CXL-" ids.
            string purchaseId = "QA-CXL-UI-" + Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant();
            SessionContext.Start(Actor, "Manager");
            try
            {
                var operation = new PurchaseInvoiceOperation(Database.CreateConnection);
                PurchaseInvoiceResult result = operation.IssueForVerificationCommitted(new PurchaseInvoiceRequest
                {
                    ImportCurrencyCode = currency, ImportTaxRatePercent = taxRate,
                    ImportPaymentMethod = "Cash", DesiredPurchaseId = purchaseId,
                    SupplierName = supplier, EmployeeName = Actor, ActorRole = "Manager",
                    Notes = "QA-only live purchase cancellation UI fixture",
                    PurchaseDate = DateTime.Now, CommercialInventoryExpected = commercial,
                    Lines = new[] { new PurchaseInvoiceLineRequest { LineNumber = 1, MedicineName = medicine,
                        BuyingPrice = 1, Quantity = 1, BatchNumber = commercial
                            ? "QA-CXL-UI-" + Guid.NewGuid().ToString("N") : string.Empty,
                        ProductionDate = DateTime.Today.AddDays(-30),
                        ExpiryDate = DateTime.Today.AddYears(2) } },
                });
                // The result id must equal the requested id, because the caller uses the returned
                // value to find the invoice in the UI.
                Require(result.PurchaseId == purchaseId && result.TotalAmount == 1m
                        && Stock(medicine) == availableQuantity + 1,
                    "فاتورة واجهة QA لم تحفظ بالقيمة أو المخزون المتوقع.");
                // The id is printed and returned; the session is cleared in finally either way.
                Console.WriteLine("UI cancellation fixture ready. PurchaseId=" + purchaseId);
                return purchaseId;
            }
            finally { SessionContext.Clear(); }
        }

        /// <summary>Makes the given currency the only system currency,
        /// adding it first when it is missing.</summary>
        private static void SetSystemCurrency(string code)
        {
            // The insert and the update run as two separate statements on one connection without a
            // transaction.
            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                // A missing code is inserted with the code in every name and symbol column and the
                // flag off, so the update below has a row to switch on.
                using (var insert = new SqlCommand(
                    "IF NOT EXISTS (SELECT 1 FROM dbo.CurrencySettingsTb WHERE CurrencyCode=@Code)\n" +
                    "INSERT dbo.CurrencySettingsTb (CountryNameAr,CurrencyNameAr,CurrencyCode,CurrencySymbol,IsSystemCurrency)\n" +
                    "VALUES (@Code,@Code,@Code,@Code,0);", connection))
                {
                    insert.Parameters.Add("@Code", SqlDbType.NVarChar, 10).Value = code;
                    insert.ExecuteNonQuery();
                }
                // One statement sets the flag on rows matching the code and off on every other
                // row.
                using (var activate = new SqlCommand(
                    "UPDATE dbo.CurrencySettingsTb SET IsSystemCurrency = CASE WHEN CurrencyCode=@Code THEN 1 ELSE 0 END;", connection))
                {
                    activate.Parameters.Add("@Code", SqlDbType.NVarChar, 10).Value = code;
                    activate.ExecuteNonQuery();
                }
            }
            // The result is read back on a new connection, which catches a case where the update
            // set no row.
            if (!string.Equals(SystemCurrency(), code, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("تعذر تفعيل عملة الاختبار " + code + " على النسخة المملوكة.");
            }
        }

        /// <summary>
        /// When several rows carry the flag, the one with the lowest CurrencyId is returned. With
        /// none, the result is an empty string.
        /// </summary>
        private static string SystemCurrency()
        {
            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                return Text(connection,
                    "SELECT TOP(1) CurrencyCode FROM dbo.CurrencySettingsTb WHERE IsSystemCurrency=1 ORDER BY CurrencyId;");
            }
        }

        /// <summary>
        /// Used only in diagnostic output, to show whether exactly one row carries the
        /// system-currency flag.
        /// </summary>
        private static int SystemCurrencyCount()
        {
            using (var connection = Database.CreateConnection())
            using (var command = new SqlCommand(
                "SELECT COUNT(*) FROM dbo.CurrencySettingsTb WHERE IsSystemCurrency=1;", connection))
            {
                connection.Open();
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }


        /// <summary>
        /// The earliest journal entry for the source is read, ordered by JournalEntryId.
        /// </summary>
        private static string JournalCurrency(string sourceType, string sourceId)
        {
            using (var connection = Database.CreateConnection())
            using (var command = new SqlCommand(
                "SELECT TOP(1) e.SystemCurrencyCode FROM dbo.JournalEntriesTb e\n" +
                "WHERE e.SourceType=@Type AND e.SourceId=@Id ORDER BY e.JournalEntryId;", connection))
            {
                command.Parameters.Add("@Type", SqlDbType.NVarChar, 50).Value = sourceType;
                command.Parameters.Add("@Id", SqlDbType.NVarChar, 50).Value = sourceId;
                connection.Open();
                object value = command.ExecuteScalar();
                // Returns null when no journal exists or its currency is NULL. Callers treat null
                // the same as blank.
                return value == null || value == DBNull.Value ? null : Convert.ToString(value);
            }
        }

        /// <summary>
        /// Produces one "AccountCode|balance" line per account with a non-zero net of debit minus
        /// credit, rounded to 2 decimals. The strings are compared as wholes.
        /// </summary>
        private static string FinanceSnapshot()
        {
            using (var connection = Database.CreateConnection())
            using (var command = new SqlCommand(
                "SELECT AccountCode,CONVERT(decimal(18,2),SUM(Debit-Credit))\n" +
                "FROM dbo.JournalEntryLinesTb GROUP BY AccountCode ORDER BY AccountCode;", connection))
            {
                connection.Open();
                return ReadBalances(command);
            }
        }

        /// <summary>
        /// Same as FinanceSnapshot, but leaves out the invoice and cancellation journals of one
        /// purchase, giving the balances as if that purchase had never been issued.
        /// </summary>
        private static string FinanceSnapshotBeforePurchase(string purchaseId)
        {
            using (var connection = Database.CreateConnection())
            using (var command = new SqlCommand(
                "SELECT l.AccountCode,CONVERT(decimal(18,2),SUM(l.Debit-l.Credit))\n" +
                "FROM dbo.JournalEntryLinesTb l JOIN dbo.JournalEntriesTb e ON e.JournalEntryId=l.JournalEntryId\n" +
                "WHERE NOT (e.SourceType IN(N'PurchaseInvoice',N'PurchaseInvoiceCancellation') AND e.SourceId=@Id)\n" +
                "GROUP BY l.AccountCode ORDER BY l.AccountCode;", connection))
            {
                command.Parameters.Add("@Id", SqlDbType.NVarChar, 50).Value = purchaseId;
                connection.Open();
                return ReadBalances(command);
            }
        }

        /// <summary>
        /// The string depends on the ORDER BY in each caller's query, so both snapshot queries must
        /// sort the same way for their strings to be comparable.
        /// </summary>
        private static string ReadBalances(SqlCommand command)
        {
            var builder = new StringBuilder();
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    decimal balance = Convert.ToDecimal(reader[1]);
                    // Zero balances are skipped so that an account whose entries cancel out looks
                    // the same as an account with no entries.
                    if (balance != 0m)
                    {
                        // The invariant culture with "0.00" gives a stable form; for example, 12.5
                        // becomes "12.50" on any machine locale.
                        builder.Append(reader.GetString(0)).Append('|')
                            .Append(balance.ToString("0.00", CultureInfo.InvariantCulture)).Append('\n');
                    }
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Reads committed stock on a new connection. A missing medicine converts from null to 0.
        /// </summary>
        private static int Stock(string medicine)
        {
            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                return Convert.ToInt32(Scalar(connection, "SELECT MedQty FROM dbo.MedicineTb1 WHERE MedName=@Id;", medicine));
            }
        }

        /// <summary>
        /// Runs on the caller's connection and transaction, so it sees changes that are not yet
        /// committed inside that transaction.
        /// </summary>
        private static int Stock(SqlConnection connection, SqlTransaction transaction, string medicine)
        {
            using (var command = new SqlCommand(
                "SELECT MedQty FROM dbo.MedicineTb1 WHERE MedName=@Id;", connection, transaction))
            {
                command.Parameters.Add("@Id", SqlDbType.NVarChar, 200).Value = medicine;
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        private static decimal Scalar(SqlConnection connection, string sql, string value)
        {
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.Add("@Id", SqlDbType.NVarChar, 50).Value = value;
                return Convert.ToDecimal(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Both a missing row and a NULL value produce an empty string.
        /// </summary>
        private static string Text(SqlConnection connection, string sql)
        {
            using (var command = new SqlCommand(sql, connection))
            {
                return Convert.ToString(command.ExecuteScalar()) ?? string.Empty;
            }
        }

        private static string Text(SqlConnection connection, string sql, string id)
        {
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.Add("@Id", SqlDbType.NVarChar, 50).Value = id;
                return Convert.ToString(command.ExecuteScalar()) ?? string.Empty;
            }
        }

        /// <summary>
        /// The column name is placed straight into the SQL text, so only the two known column names
        /// are accepted.
        /// </summary>
        private static object DateValue(string medicine, string column)
        {
            if (column != "ProdDate" && column != "ExpDate")
            {
                throw new ArgumentOutOfRangeException("column");
            }
            using (var connection = Database.CreateConnection())
            using (var command = new SqlCommand(
                "SELECT " + column + " FROM dbo.MedicineTb1 WHERE MedName=@Id;", connection))
            {
                command.Parameters.Add("@Id", SqlDbType.NVarChar, 200).Value = medicine;
                connection.Open();
                object value = command.ExecuteScalar();
                // Nulls come back as DBNull, matching how Run stored the initial dates, so Equals
                // can compare the two directly.
                return value == null || value == DBNull.Value ? DBNull.Value : (object)Convert.ToDateTime(value);
            }
        }

        private static int CancellationCount(string purchaseId)
        {
            return Count("SELECT COUNT(*) FROM dbo.JournalEntriesTb WHERE SourceType=N'PurchaseInvoiceCancellation' AND SourceId=@Id;", purchaseId, null);
        }

        /// <summary>
        /// The purchase id and source type both filter InventoryMovementsTb.
        /// </summary>
        private static int MovementCount(string purchaseId, string sourceType)
        {
            return Count("SELECT COUNT(*) FROM dbo.InventoryMovementsTb WHERE SourceType=@Type AND SourceId=@Id;", purchaseId, sourceType);
        }

        private static int Count(string sql, string purchaseId, string type = null)
        {
            using (var connection = Database.CreateConnection())
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.Add("@Id", SqlDbType.NVarChar, 50).Value = purchaseId;
                // @Type is added only when a type is given, so queries without @Type still run.
                if (type != null)
                {
                    command.Parameters.Add("@Type", SqlDbType.NVarChar, 50).Value = type;
                }
                connection.Open();
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Throws InvalidOperationException, the same type several catch blocks in Run look for.
        /// Those blocks use exception filters or keep Require calls outside their try, so a failed
        /// check is not mistaken for an expected refusal.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }
    }
}
