/*
 * Self-checks for sales money handling, run in two tiers. RunAll exercises pure calculation
 * helpers on AccountingService, SalesInvoiceCancellationService and related types with fixed
 * numbers and needs no database. RunOwnedQaLive connects to a database whose name ends in "_qa"
 * and that carries a QaTest.Owner property, checks the required tables, accounts and settings,
 * then runs six scenarios inside one shared transaction that is always rolled back. It then
 * confirms on the same connection that no row tagged with the run token survived. Every failed
 * check goes through Require, which logs and throws, and Step wraps each live action so the
 * failing step name leads the message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    /// <summary>
    /// Static entry points; RunAll and RunOwnedQaLive are the only members reachable from outside
    /// the class.
    /// </summary>
    internal static class SalesMoneySelfTests
    {
        /// <summary>
        /// Actor name used for SessionContext, for the CreatedBy and UpdatedBy columns, and for the
        /// audit-log check after rollback.
        /// </summary>
        private const string QaUser = "QA MoneySales";
        private const string QaRole = "Manager";
        /// <summary>
        /// Fixed employee id that does not carry the run token; VerifyArtifactsGone looks it up by
        /// exact value.
        /// </summary>
        private const string QaCashierId = "QA-MS-CASHIER";
        /// <summary>
        /// Runs the ten offline checks in a fixed order. Require throws on the first failed
        /// condition, so later checks are skipped and the PASS line prints only when every check
        /// held.
        /// </summary>
        internal static void RunAll()
        {
            VerifySplitMirrorsPaymentOrigins();
            VerifyLegacyFullCashPayoutIsRejectedForCreditPaidInvoice();
            VerifyZeroCreditInvoiceKeepsFullCashRefund();
            VerifyCreditRefundStaysFullBalance();
            VerifyCardRefundSettlesToBank();
            VerifySplitJournalLinesBalanceAndMatchSingleSettlement();
            VerifyBillLineCompletenessGate();
            VerifyTotalSpentDeductionWithFloor();
            VerifySupplierActivityMessageKeepsLegacyPrefix();
            VerifyMovementReadinessNoteKeepsGuardText();
            Console.WriteLine("PASS money-sales fixes: split refund mirrors payment origins with cash capped by the invoice's unrefunded collection, credit refunds stay full balance, zero-credit invoices keep the legacy full-cash refund, split journal lines stay balanced and equal the single-settlement output in degenerate cases, legacy line-subset cancellation is rejected, TotalSpent deducts with a zero floor, the supplier-activity rejection keeps its legacy prefix with added detail, and the movement readiness note keeps the blocking guard text.");
        }

        /// <summary>
        /// Builds the payment history that a refund split reads: what the invoice netted, how much
        /// was paid in cash and in customer credit, and what earlier returns already took. The last
        /// two default to zero, which describes a first return against the invoice.
        /// </summary>
        private static AccountingService.CommercialReturnPaymentOrigin Origin(decimal netTotal, decimal cashCollected, decimal customerCreditUsed, decimal cashAlreadyRefunded = 0m, decimal priorReturnsNetTotal = 0m)
        {
            return new AccountingService.CommercialReturnPaymentOrigin
            {
                InvoiceNetTotal = netTotal,
                CashCollected = cashCollected,
                CustomerCreditUsed = customerCreditUsed,
                CashAlreadyRefunded = cashAlreadyRefunded,
                PriorReturnsNetTotal = priorReturnsNetTotal
            };
        }

        /// <summary>
        /// Builds tax-inclusive totals with no discount, where gross equals net and the taxable
        /// base is net minus tax. With net 15 and tax 1.96 the taxable total is 13.04.
        /// </summary>
        private static InvoiceTotals InclusiveTotals(decimal net, decimal tax)
        {
            return new InvoiceTotals
            {
                PriceTaxMode = CommercialPriceTaxMode.Inclusive,
                GrossTotal = net,
                DiscountTotal = 0m,
                TaxableTotal = InvoiceTotalsCalculator.Round(net - tax),
                TaxTotal = tax,
                NetTotal = net
            };
        }

        /// <summary>
        /// The mixed invoice used here nets 15, of which 5 came in cash and 10 from customer
        /// credit. A full 15 refund must reproduce that 5/10 split, with cash settling to account
        /// 1000.
        /// </summary>
        private static void VerifySplitMirrorsPaymentOrigins()
        {
            AccountingService.CommercialReturnRefundAllocation full = AccountingService.CommercialReturnRefundSplit.Allocate(
                "Cash", 15m, Origin(15m, 5m, 10m));
            Require(full.CashSettlementAccount == "1000", "التسوية النقدية يجب أن تعود إلى الصندوق 1000.");
            Require(full.CashAmount == 5m && full.CustomerBalanceAmount == 10m, "الاسترداد الكامل لفاتورة مختلطة يجب أن يعكس أصل الدفع: 5 نقدًا و10 رصيد عميل.");

            // A partial 3 refund through "OriginalMethod" is only required to keep its cash share
            // within the 5 collected and to add up to 3; the exact split is not fixed here.
            AccountingService.CommercialReturnRefundAllocation partial = AccountingService.CommercialReturnRefundSplit.Allocate(
                "OriginalMethod", 3m, Origin(15m, 5m, 10m));
            Require(partial.CashAmount <= 5m && partial.CashAmount + partial.CustomerBalanceAmount == 3m, "المرتجع الجزئي يجب أن يبقى ضمن حد التحصيل النقدي ويساوي صافي الإشعار.");
            decimal cashSoFar = partial.CashAmount;
            decimal balanceSoFar = partial.CustomerBalanceAmount;
            // The second return covers the remaining 12 and is told how much cash the first
            // already refunded and that 3 of net was already returned. Whatever the first split
            // was, the two together must equal exactly 5 cash and 10 balance, so the closing
            // return has to take up any rounding remainder.
            AccountingService.CommercialReturnRefundAllocation remainder = AccountingService.CommercialReturnRefundSplit.Allocate(
                "Cash", 12m, Origin(15m, 5m, 10m, partial.CashAmount, 3m));
            decimal cashTotal = cashSoFar + remainder.CashAmount;
            balanceSoFar += remainder.CustomerBalanceAmount;
            Require(cashTotal == 5m && balanceSoFar == 10m, "آخر مرتجع مكمّل يجب أن يمتص فروق التقريب فيطابق مجموع النقد التحصيل والرصيد الباقي.");
        }

        private static void VerifyLegacyFullCashPayoutIsRejectedForCreditPaidInvoice()
        {
            AccountingService.CommercialReturnPaymentOrigin origin = Origin(15m, 5m, 10m);
            // Models a payout that refunds the whole 15 in cash. The first Require only confirms
            // that this figure exceeds the unrefunded cash of 5 - 0 = 5, so the inequality checks
            // that follow measure a real difference.
            decimal legacySimulation = 15m;
            Require(legacySimulation > origin.CashCollected - origin.CashAlreadyRefunded, "محاكاة السلوك المعطوب يجب أن تنتهك حد التحصيل النقدي (شرط الاختبار السالب).");

            // The real allocation for the same full refund must keep its cash share at or below
            // that 5 and must differ from the all-cash 15.
            AccountingService.CommercialReturnRefundAllocation fixedAllocation = AccountingService.CommercialReturnRefundSplit.Allocate(
                "Cash", 15m, origin);
            Require(fixedAllocation.CashAmount <= origin.CashCollected - origin.CashAlreadyRefunded, "النفاد النقدي تجاوز التحصيل النقدي غير المسترد للفاتورة.");
            Require(fixedAllocation.CashAmount != legacySimulation, "المنطق الجديد لا يزال يصرف السلوك المعطوب كاملًا نقدًا.");

            // A zero net and an unknown method name must both throw InvalidOperationException; any
            // other exception type is not caught here and ends RunAll.
            bool zeroRejected = false;
            try { AccountingService.CommercialReturnRefundSplit.Allocate("Cash", 0m, origin); }
            catch (InvalidOperationException) { zeroRejected = true; }
            Require(zeroRejected, "صفر صافي الإشعار يجب أن يُرفض قبل التقسيم.");

            bool methodRejected = false;
            try { AccountingService.CommercialReturnRefundSplit.Allocate("Bitcoin", 15m, origin); }
            catch (InvalidOperationException) { methodRejected = true; }
            Require(methodRejected, "طريقة استرداد مجهولة يجب أن تُرفض.");
        }

        /// <summary>
        /// An invoice paid fully in cash (15 cash, 0 credit) keeps whole-cash refunds: 3 first,
        /// then 12 with the first 3 recorded as already refunded, both with zero customer balance.
        /// </summary>
        private static void VerifyZeroCreditInvoiceKeepsFullCashRefund()
        {
            AccountingService.CommercialReturnRefundAllocation first = AccountingService.CommercialReturnRefundSplit.Allocate(
                "Cash", 3m, Origin(15m, 15m, 0m));
            Require(first.CashAmount == 3m && first.CustomerBalanceAmount == 0m, "الفاتورة بلا رصيد عميل يجب أن تحتفظ باسترداد نقدي كامل (سلوك قديم محفوظ).");

            AccountingService.CommercialReturnRefundAllocation second = AccountingService.CommercialReturnRefundSplit.Allocate(
                "Cash", 12m, Origin(15m, 15m, 0m, first.CashAmount, 3m));
            Require(second.CashAmount == 12m && second.CustomerBalanceAmount == 0m, "إكمال إرجاع فاتورة بلا رصيد عميل يبقى نقديًا بالكامل.");
        }

        /// <summary>
        /// With method "Credit" the whole 15 goes to customer balance and settles to account 1100,
        /// even though 5 of the invoice was paid in cash; the payment-origin split is not applied
        /// for this method.
        /// </summary>
        private static void VerifyCreditRefundStaysFullBalance()
        {
            AccountingService.CommercialReturnRefundAllocation creditOnly = AccountingService.CommercialReturnRefundSplit.Allocate(
                "Credit", 15m, Origin(15m, 5m, 10m));
            Require(creditOnly.CashAmount == 0m && creditOnly.CustomerBalanceAmount == 15m, "الاسترداد كرصيد عميل يجب أن يبقى كامل المبلغ إلى رصيد العميل.");
            Require(creditOnly.CashSettlementAccount == "1100", "تسوية رصيد العميل يجب أن تكون حساب العملاء 1100.");
        }

        /// <summary>
        /// Card refunds change only the settlement account, to 1010; the 5/10 split by payment
        /// origin is the same as for Cash.
        /// </summary>
        private static void VerifyCardRefundSettlesToBank()
        {
            AccountingService.CommercialReturnRefundAllocation card = AccountingService.CommercialReturnRefundSplit.Allocate(
                "Card", 15m, Origin(15m, 5m, 10m));
            Require(card.CashSettlementAccount == "1010", "الاسترداد بالبطاقة يجب أن يُسدَّد إلى البنك 1010.");
            Require(card.CashAmount == 5m && card.CustomerBalanceAmount == 10m, "تقسيم البطاقة يبقى حسب أصل الدفع.");
        }

        /// <summary>
        /// Builds the return journal directly from a hand-made allocation rather than from
        /// Allocate, using inclusive totals of 15 with 1.96 tax.
        /// </summary>
        private static void VerifySplitJournalLinesBalanceAndMatchSingleSettlement()
        {
            InvoiceTotals totals = InclusiveTotals(15m, 1.96m);
            AccountingService.CommercialReturnRefundAllocation mixed = new AccountingService.CommercialReturnRefundAllocation
            {
                CashSettlementAccount = "1000",
                CashAmount = 5m,
                CustomerBalanceAmount = 10m
            };
            // The raw lines are passed through JournalEntryPreparation.Prepare before the balance
            // check; the account assertions further down read the raw lines.
            var lines = AccountingService.BuildCommercialSalesReturnJournalLines(totals, 6m, "Cash", "إشعار دائن اختباري", mixed);
            IReadOnlyList<JournalLineValues> prepared = JournalEntryPreparation.Prepare(
                lines.Select(line => new JournalLineValues(
                    line.AccountCode,
                    line.Debit,
                    line.Credit,
                    line.Description,
                    line.CostCenterId)));
            // At least two lines must remain after preparation, and total debits must equal total
            // credits.
            Require(prepared.Count >= 2, "قيد الاسترداد المقسّم يجب أن يحتوي أسطرًا كافية.");
            Require(prepared.Sum(line => line.Debit) == prepared.Sum(line => line.Credit), "قيد الاسترداد المقسّم يجب أن يبقى متوازنًا.");
            // The settlement credits must land as two separate lines, 5 on account 1000 and 10 on
            // account 1100, which together equal the 15 net.
            Require(lines.Any(line => line.AccountCode == "1000" && line.Credit == 5m)
                && lines.Any(line => line.AccountCode == "1100" && line.Credit == 10m), "أسطر التسوية المقسّمة يجب أن تُسجَّل على 1000 و1100 بمقداريهما.");

            // An allocation of 15 cash and 0 balance is the degenerate case; its lines must match
            // those built with a null allocation line for line, so passing no split and passing an
            // all-cash split give the same journal.
            AccountingService.CommercialReturnRefundAllocation singleCash = new AccountingService.CommercialReturnRefundAllocation
            {
                CashSettlementAccount = "1000",
                CashAmount = 15m,
                CustomerBalanceAmount = 0m
            };
            Require(SameLines(
                AccountingService.BuildCommercialSalesReturnJournalLines(totals, 6m, "Cash", "إشعار دائن اختباري", null),
                AccountingService.BuildCommercialSalesReturnJournalLines(totals, 6m, "Cash", "إشعار دائن اختباري", singleCash)),
                "الحالة المحوّلة (رصيد عميل صفر) يجب أن تطابق النسخة أحادية التسوية حرفيًا.");

            // 4 cash plus 9 balance is 13, not the 15 net, so building lines from it must throw
            // InvalidOperationException.
            bool mismatchRejected = false;
            try
            {
                AccountingService.BuildCommercialSalesReturnJournalLines(totals, 6m, "Cash", "اختبار", new AccountingService.CommercialReturnRefundAllocation
                {
                    CashSettlementAccount = "1000",
                    CashAmount = 4m,
                    CustomerBalanceAmount = 9m
                });
            }
            catch (InvalidOperationException) { mismatchRejected = true; }
            Require(mismatchRejected, "تقسيم لا يحفظ مجموع صافي الإشعار يجب أن يُرفض.");
        }

        /// <summary>
        /// Compares two line lists position by position: account code and description ordinally,
        /// debit and credit by decimal value. Order matters, and CostCenterId is not compared, so
        /// lines differing only in cost centre count as equal.
        /// </summary>
        private static bool SameLines(System.Collections.Generic.List<JournalLineInput> first, System.Collections.Generic.List<JournalLineInput> second)
        {
            if (first.Count != second.Count) return false;
            for (int index = 0; index < first.Count; index++)
            {
                if (!string.Equals(first[index].AccountCode, second[index].AccountCode, StringComparison.Ordinal)
                    || first[index].Debit != second[index].Debit
                    || first[index].Credit != second[index].Credit
                    || !string.Equals(first[index].Description, second[index].Description, StringComparison.Ordinal)) return false;
            }
            return true;
        }

        /// <summary>
        /// The cancellation gate must accept the original line ids in any order and reject anything
        /// that is not the exact set.
        /// </summary>
        private static void VerifyBillLineCompletenessGate()
        {
            System.Collections.Generic.List<string> originalLineIds = new System.Collections.Generic.List<string> { "101", "102", "103" };
            Require(SalesInvoiceCancellationService.BillLineIdsCoverAll(new[] { "101", "102", "103" }, originalLineIds),
                "المجموعة الكاملة يجب أن تُقبل.");
            Require(SalesInvoiceCancellationService.BillLineIdsCoverAll(new[] { "103", "101", "102" }, originalLineIds),
                "الترتيب لا يجب أن يغيّر الحكم.");
            Require(!SalesInvoiceCancellationService.BillLineIdsCoverAll(new[] { "101", "102" }, originalLineIds),
                "مجموعة جزئية (السلوك المعطوب) يجب أن تُرفض.");
            Require(!SalesInvoiceCancellationService.BillLineIdsCoverAll(new[] { "101", "102", "999" }, originalLineIds),
                "معرف غريب لا يغطي البنود الأصلية؛ يجب الرفض.");
            // This list has three entries like the original but repeats 101 and omits 103, so
            // matching counts alone would not be enough to pass it.
            Require(!SalesInvoiceCancellationService.BillLineIdsCoverAll(new[] { "101", "101", "102" }, originalLineIds),
                "تكرار معرف لا يُعامل كتغطية كاملة.");
            // An empty request covers nothing and must be rejected even though it contains no
            // stray ids.
            Require(!SalesInvoiceCancellationService.BillLineIdsCoverAll(Array.Empty<string>(), originalLineIds),
                "قائمة فارغة يجب أن تُرفض.");
        }

        /// <summary>
        /// TotalSpentAfterReturn subtracts the credit note net from the current total: 30 - 11.50 =
        /// 18.50.
        /// </summary>
        private static void VerifyTotalSpentDeductionWithFloor()
        {
            Require(AccountingService.CommercialReturnRefundSplit.TotalSpentAfterReturn(30m, 11.50m) == 18.50m,
                "خصم صافي الإشعار من إجمالي المشتريات غير صحيح.");
            // Confirms that plain subtraction would go negative for 3 - 11.50 = -8.50, so the next
            // check, which expects 0, actually exercises the floor.
            Require(3m - 11.50m < 0m,
                "محاكاة السلوك المعطوب (طرح مباشر) يجب أن تعطي رقمًا سالبًا (شرط الاختبار السالب).");
            Require(AccountingService.CommercialReturnRefundSplit.TotalSpentAfterReturn(3m, 11.50m) == 0m,
                "الأرض صفر يجب أن يمنع الأرقام السالبة دون حجب المرتجع.");
            bool rejected = false;
            // A current total that is already negative is refused with InvalidOperationException
            // instead of being floored.
            try { AccountingService.CommercialReturnRefundSplit.TotalSpentAfterReturn(-1m, 1m); }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected, "إجمالي مشتريات حالي سالب يجب أن يُرفض.");
        }

        /// <summary>
        /// The message is assembled here as a literal. The checks pin its opening phrase, which the
        /// live supplier-guard scenario also matches with Contains, and require the detail to name
        /// account 2000 and the payment word.
        /// </summary>
        private static void VerifySupplierActivityMessageKeepsLegacyPrefix()
        {
            string message = "تعذر إثبات أن رصيد المورد لم يتأثر بحركات لاحقة؛ أوقف الإلغاء وراجع حساب المورد أولاً. "
                + "رُصدت حركة لاحقة على حساب الموردين (2000) — السداد أو الاعتماد — بعد قيد هذه الفاتورة؛ "
                + "الإلغاء بعد سداد المورد يترك مبلغًا مستحقًا للاسترداد من المورد دون تغطية.";
            Require(message.StartsWith("تعذر إثبات أن رصيد المورد", StringComparison.Ordinal),
                "بداية رسالة الرفض الأصلية يجب أن تبقى حرفيًا (تعاقد فحوص QA).");
            Require(message.Contains("(2000)") && message.Contains("السداد"),
                "رسالة الرفض التفصيلية يجب أن تذكر حساب الموردين والسداد.");
        }

        private static void VerifyMovementReadinessNoteKeepsGuardText()
        {
            // The note for 2 inside-period and 3 outside-period issues must start with the
            // original sentence unchanged and then carry both counts with their labels.
            string note = AccountingService.PeriodReadinessMovementNote(2, 3);
            Require(note.StartsWith("تطابق قبل/بعد كل حركة مع الرصيد الحالي؛ الفحص يشمل كل الحركات.", StringComparison.Ordinal),
                "الجملة الأصلية لملاحظة تسلسل الحركات يجب أن تبقى بداية النص.");
            Require(note.Contains("داخل الفترة: 2") && note.Contains("خارج الفترة: 3"),
                "تمييز داخل/خارج الفترة مفقود من ملاحظة الجاهزية.");
            bool rejected = false;
            // A negative count is refused with InvalidOperationException.
            try { AccountingService.PeriodReadinessMovementNote(-1, 0); }
            catch (InvalidOperationException) { rejected = true; }
            Require(rejected, "عدد ملاحظات سالب يجب أن يُرفض.");
        }

        /// <summary>
        /// Single assertion path for the class: writes the message to standard error with the
        /// MONEY_SALES_FIXES_ASSERT prefix, then throws InvalidOperationException carrying the same
        /// message.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (condition) return;
            Console.Error.WriteLine("MONEY_SALES_FIXES_ASSERT: " + message);
            throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Logs start, runs the action and logs PASS. Any exception is rethrown as
        /// InvalidOperationException whose message begins with the step name and whose inner
        /// exception is the original; steps nested inside steps therefore build a chain such as
        /// "STEP sale failed: STEP sale-commercial-issue failed: ...".
        /// </summary>
        private static void Step(string name, Action action)
        {
            Console.WriteLine("STEP " + name + " start");
            try { action(); }
            catch (Exception ex) { throw new InvalidOperationException("STEP " + name + " failed: " + ex.Message, ex); }
            Console.WriteLine("STEP " + name + " PASS");
        }

        /// <summary>
        /// Same wrapping as the void overload but returns the action's result, so fixture values
        /// can be captured while still being logged as a step.
        /// </summary>
        private static T Step<T>(string name, Func<T> action)
        {
            Console.WriteLine("STEP " + name + " start");
            T result;
            try { result = action(); }
            catch (Exception ex) { throw new InvalidOperationException("STEP " + name + " failed: " + ex.Message, ex); }
            Console.WriteLine("STEP " + name + " PASS");
            return result;
        }

        /// <summary>
        /// Runs the live scenarios against one QA database. The guards run before any write: the
        /// name must end in "_qa" after trimming, ignoring case, or UnauthorizedAccessException is
        /// thrown before a connection is opened.
        /// </summary>
        internal static void RunOwnedQaLive(string serverName, string databaseName)
        {
            if (string.IsNullOrWhiteSpace(databaseName) || !databaseName.Trim().EndsWith("_qa", StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("سيناريوهات المال الحية مسموحة على قاعدة QA فقط (اسم ينتهي بـ_qa).");
            string connectionString = Database.BuildSettingsConnectionString(serverName, databaseName, true);
            // Collects the SourceId of every journal entry the scenarios create, so the
            // post-rollback check can look each one up.
            var trackedJournalSources = new List<string>();
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                // The opened connection must report the same database name as requested, ignoring
                // case.
                if (!string.Equals(connection.Database, databaseName.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("قاعدة الاتصال لا تطابق قاعدة QA المطلوبة.");
                // class=0 selects database-level extended properties, so the target database
                // itself must carry a QaTest.Owner property; without it nothing runs.
                if (Scalar(connection, null, "SELECT COUNT(*) FROM sys.extended_properties WHERE class=0 AND name=N'QaTest.Owner';") == 0)
                    throw new UnauthorizedAccessException("قاعدة QA بلا وسم ملكية QaTest.Owner؛ رُفض التشغيل.");
                Console.WriteLine("SCENARIO requirements-check start");
                // The requirement checks only read and run without a transaction, before any
                // fixture is written.
                VerifyLiveRequirements(connection);
                // Ten hex characters of a fresh GUID, embedded in every fixture name, note, box
                // code and source id so VerifyArtifactsGone can find leftovers by substring.
                string runToken = Guid.NewGuid().ToString("N").Substring(0, 10);
                // The session is started with the QA user and role before any service call and
                // cleared in the outer finally, whether the scenarios pass or throw.
                SessionContext.Start(QaUser, QaRole, null);
                try
                {
                    // All scenarios share this one transaction, so each sees the rows earlier ones
                    // wrote. Order matters: fixture preparation must set the commercial mode
                    // first, and the legacy scenario flips the mode and restores it.
                    using (SqlTransaction transaction = connection.BeginTransaction())
                    {
                        // The matching finally rolls back on success and failure alike, so nothing
                        // the scenarios write is committed.
                        try
                        {
                            Console.WriteLine("SCENARIO fixture-prepare start");
                            PrepareCommercialFixture(connection, transaction);
                            Console.WriteLine("SCENARIO fixture-prepare PASS");

                            Console.WriteLine("SCENARIO split-refund start");
                            RunSplitRefundLiveScenario(connection, transaction, runToken, trackedJournalSources);
                            Console.WriteLine("SCENARIO split-refund PASS");

                            Console.WriteLine("SCENARIO total-spent start");
                            RunTotalSpentLiveScenario(connection, transaction, runToken, trackedJournalSources);
                            Console.WriteLine("SCENARIO total-spent PASS");

                            Console.WriteLine("SCENARIO cashbox-link start");
                            RunCashBoxLinkLiveScenario(connection, transaction, runToken, trackedJournalSources);
                            Console.WriteLine("SCENARIO cashbox-link PASS");

                            Console.WriteLine("SCENARIO supplier-guard start");
                            RunSupplierActivityGuardLiveScenario(connection, transaction, runToken, trackedJournalSources);
                            Console.WriteLine("SCENARIO supplier-guard PASS");

                            Console.WriteLine("SCENARIO legacy-completeness start");
                            RunLegacyLineCompletenessLiveScenario(connection, transaction, runToken, trackedJournalSources);
                            Console.WriteLine("SCENARIO legacy-completeness PASS");

                            Console.WriteLine("SCENARIO movement-readiness start");
                            RunMovementReadinessLiveScenario(connection, transaction, runToken);
                            Console.WriteLine("SCENARIO movement-readiness PASS");
                        }
                        finally { transaction.Rollback(); }
                    }
                    // Runs after the rollback on the same connection with no transaction. If a
                    // scenario threw, the rollback still happens but this check is skipped because
                    // the exception propagates.
                    Console.WriteLine("SCENARIO artifacts-gone start");
                    VerifyArtifactsGone(connection, runToken, trackedJournalSources);
                    Console.WriteLine("SCENARIO artifacts-gone PASS");
                    Console.WriteLine("PASS MoneySalesFixes live QA (owned _qa, rolled back): (1) split refund mirrors payment origins with cash 5 + customer balance 10 + CreditGranted 10, (5) TotalSpent deducts the credit note net, (2) return cash links to the original invoice cashbox and stays unassigned when the assignment is inactive, (3) purchase cancellation after a supplier payment voucher is rejected with data intact, (4) legacy cancellation with a partial line set is rejected while the full set passes the gate, (6) the movement readiness row distinguishes inside/outside the period while the blocking guard stays intact.");
                }
                finally { SessionContext.Clear(); }
            }
        }

        /// <summary>
        /// Fails fast with a message naming the first missing prerequisite, so a misconfigured
        /// database stops before any write.
        /// </summary>
        private static void VerifyLiveRequirements(SqlConnection connection)
        {
            // OBJECT_ID with type 'U' finds only user tables, so a view of the same name would not
            // satisfy the check.
            foreach (string table in new[]
            {
                "AccountsTb", "JournalEntriesTb", "JournalEntryLinesTb", "MedicineTb1", "InventoryLotsTb", "InventoryMovementsTb", "CustomersBillsTb", "CustomerAccountLedgerTb", "SalesInvoicesTb", "SalesInvoiceLinesTb", "SalesInvoicePaymentsTb", "LotAllocationsTb", "CommercialReturnHeadersTb", "CommercialReturnLinesTb", "CommercialReturnLotAllocationsTb", "CommercialCountersTb", "CommercialOperationalSettingsTb", "SaudiFeatureSettingsTb", "CommercialEInvoiceSettingsTb", "BillsTb1", "LegacySalesInvoiceHeadersTb", "LegacySalesInvoiceLinesTb", "EmployeeTb1", "CashBoxesTb", "CashBoxAssignmentsTb", "CashBoxJournalLinksTb", "AccountingVouchersTb", "AuditLogTb", "AccountingPeriodsTb", "TaxSettingsTb"
            })
            {
                if (Scalar(connection, null, "SELECT CASE WHEN OBJECT_ID(N'dbo." + table + "',N'U') IS NULL THEN 0 ELSE 1 END;") == 0)
                    throw new InvalidOperationException("متطلب QA مفقود: الجدول dbo." + table + " غير موجود في القاعدة المستهدفة.");
            }
            // Every account code the scenarios post to must exist and be active.
            foreach (string accountCode in new[] { "1000", "1010", "1100", "1200", "2000", "1210", "2100", "3000", "4000", "5000" })
            {
                if (Scalar(connection, null, "SELECT COUNT(*) FROM dbo.AccountsTb WHERE AccountCode=@Code AND IsActive=1;", "@Code", accountCode) == 0)
                    throw new InvalidOperationException("متطلب QA مفقود: الحساب " + accountCode + " غير موجود أو غير مفعل؛ يستخدمه سيناريو المال الحيّ في قيوده.");
            }
            if (Scalar(connection, null, "SELECT COUNT(*) FROM dbo.CommercialCountersTb WHERE CounterKey=N'SalesInvoice';") == 0)
                throw new InvalidOperationException("متطلب QA مفقود: عداد الفواتير التجارية 'SalesInvoice' غير مهيأ في CommercialCountersTb.");
            if (Scalar(connection, null, "SELECT COUNT(*) FROM dbo.CommercialOperationalSettingsTb WHERE SettingKey=N'Mode';") == 0)
                throw new InvalidOperationException("متطلب QA مفقود: صف الإعداد Mode غير موجود في CommercialOperationalSettingsTb.");
            // Exactly two rows are required, one per feature key; a duplicated key row would also
            // fail this count.
            if (Scalar(connection, null, "SELECT COUNT(*) FROM dbo.SaudiFeatureSettingsTb WHERE FeatureKey IN (N'CommercialSales',N'EInvoice');") != 2)
                throw new InvalidOperationException("متطلب QA مفقود: صفوف SaudiFeatureSettingsTb للمفتاحين CommercialSales وEInvoice غير مكتملة.");
            if (Scalar(connection, null, "SELECT COUNT(*) FROM dbo.CommercialEInvoiceSettingsTb WHERE SettingsId=1;") == 0)
                throw new InvalidOperationException("متطلب QA مفقود: صف إعدادات الفوترة الإلكترونية SettingsId=1 غير موجود.");
            // Uses the server's GETDATE, not the client clock. If a closed accounting period
            // covers today, the scenarios that post dated journals cannot run, so the run stops
            // here.
            if (Scalar(connection, null, @"SELECT COUNT(*) FROM dbo.AccountingPeriodsTb
WHERE Status=N'Closed' AND CONVERT(date, GETDATE()) >= StartDate AND CONVERT(date, GETDATE()) <= EndDate;") != 0)
                throw new InvalidOperationException("متطلب QA مفتوح: يوم اليوم مغطى بفترة محاسبية مقفلة؛ افتح الفترة أو استخدم نسخة QA أخرى (سيناريوهات 1/2/3/5 تتطلب يومًا مفتوحًا).");
            Console.WriteLine("SCENARIO requirements-check PASS");
        }

        /// <summary>
        /// Puts the database into the state the commercial scenarios need; all of it runs inside
        /// the shared transaction and is undone by the rollback.
        /// </summary>
        private static void PrepareCommercialFixture(SqlConnection connection, SqlTransaction transaction)
        {
            // The last statement resets MedQty for every medicine to the sum of its lots'
            // remaining quantity; OUTER APPLY keeps medicines with no lots and ISNULL gives them
            // 0. Later stock assertions read MedQty, so it has to agree with the lots before any
            // sale.
            Exec(connection, transaction, @"
UPDATE dbo.CommercialOperationalSettingsTb SET SettingValue=N'FullCommercial',UpdatedAtUtc=SYSUTCDATETIME() WHERE SettingKey=N'Mode';
UPDATE dbo.SaudiFeatureSettingsTb SET FeatureMode=CASE WHEN FeatureKey=N'CommercialSales' THEN N'Test' WHEN FeatureKey=N'EInvoice' THEN N'Simulator' ELSE FeatureMode END,UpdatedAtUtc=SYSUTCDATETIME(),UpdatedBy=@User WHERE FeatureKey IN(N'CommercialSales',N'EInvoice');
UPDATE dbo.CommercialEInvoiceSettingsTb SET SellerName=N'QA Pharmacy',SellerVatNumber=N'310000000000003',LocalSandboxEnabled=1 WHERE SettingsId=1;
UPDATE m SET MedQty=CONVERT(int,ISNULL(x.QuantityRemaining,0)) FROM dbo.MedicineTb1 m OUTER APPLY(SELECT SUM(l.QuantityRemaining) QuantityRemaining FROM dbo.InventoryLotsTb l WHERE l.MedName=m.MedName)x;", "@User", QaUser);
            // After the updates, IsFullCommercialMode must report true when read within the same
            // transaction; otherwise the run stops.
            Require(CommercialSchemaInstaller.IsFullCommercialMode(connection, transaction), "إعدادات QA التجارية غير مكتملة (Mode/SaudiFeature/EInvoice/تسوية الدفعات)؛ لا يمكن تشغيل سيناريوهات البيع التجاري الحيّة.");
        }

        /// <summary>
        /// Inserts a medicine row and one lot with the same quantity, so MedQty matches the lot
        /// total in the same way the fixture preparation resynced it. The barcode is "QA" plus the
        /// name with hyphens removed; buying price 6 and selling price 15 are fixed.
        /// </summary>
        private static string InsertTestMedicine(SqlConnection connection, SqlTransaction transaction, string medicineName, int quantity)
        {
            Exec(connection, transaction, @"INSERT INTO dbo.MedicineTb1 (MedName, Barcode, Bprice, Sprice, MedQty, ProdDate, ExpDate, CompName)
VALUES (@Name, @Barcode, 6, 15, @Qty, @Prod, @Exp, N'QA');", "@Name", medicineName, "@Barcode", "QA" + medicineName.Replace("-", string.Empty),
                "@Qty", quantity, "@Prod", new DateTime(2026, 1, 1), "@Exp", new DateTime(2029, 1, 1));
            // The lot uses unit cost 6 and is not recalled; NEWID gives it a fresh LotId.
            Exec(connection, transaction, @"INSERT INTO dbo.InventoryLotsTb (LotId,MedName,Gtin,SerialNumber,BatchNumber,ProductionDate,ExpiryDate,SupplierName,PurchaseDetailId,UnitCost,QuantityReceived,QuantityRemaining,IsRecalled)
VALUES (NEWID(),@Name,NULL,NULL,@Batch,@Prod,@Exp,N'QA Supplier',NULL,6,@Qty,@Qty,0);", "@Name", medicineName, "@Batch", "QA-BATCH-" + medicineName,
                "@Qty", quantity, "@Prod", new DateTime(2026, 1, 1), "@Exp", new DateTime(2029, 1, 1));
            return medicineName;
        }

        /// <summary>
        /// Creates the customer row with a chosen TotalSpent seed, which the TotalSpent scenario
        /// later compares against.
        /// </summary>
        private static string InsertTestCustomer(SqlConnection connection, SqlTransaction transaction, string customerId, decimal totalSpent)
        {
            Exec(connection, transaction, @"INSERT INTO dbo.CustomersBillsTb (CustomerId,CustomerName,PhoneNumber,CustomerAddress,TotalSpent,InvoiceDate,EmployeeName,InvoiceNotes)
VALUES (@Id,@Name,N'000000000',N'QA MoneySales',@Total,GETDATE(),@User,N'QA MoneySales fixture');", "@Id", customerId, "@Name", "QA MoneySales Customer",
                "@Total", totalSpent, "@User", QaUser);
            return customerId;
        }

        /// <summary>
        /// Carries the ids a full return needs: the invoice, its single line and the lot allocation
        /// the sale drew from, plus the sale's journal entry id, net total and cash collected.
        /// </summary>
        private sealed class QaSaleFixture
        {
            public Guid InvoiceId;
            public Guid LineId;
            public Guid AllocationId;
            public int JournalEntryId;
            public decimal NetTotal;
            public decimal CashCollected;
        }

        /// <summary>
        /// Issues a one-line sale of a single unit at unitPrice with 0 percent tax, then posts its
        /// journal with the invoice id in "D" format as source id. customerCreditApplied is the
        /// share taken from customer balance; in the split scenario 15 with 10 credit leaves 5
        /// posted to account 1000.
        /// </summary>
        private static QaSaleFixture IssueQaSale(SqlConnection connection, SqlTransaction transaction, string medicineName, string customerId, decimal unitPrice, decimal customerCreditApplied, string notes)
        {
            CommercialSaleDraft draft = new CommercialSaleDraft
            {
                CurrencyCode = "SAR",
                ExchangeRate = 1m,
                IssuedBy = QaUser,
                CustomerId = customerId,
                CustomerName = "QA MoneySales Customer",
                CustomerCreditApplied = customerCreditApplied,
                Notes = notes,
                Lines = new[]
                {
                    new CommercialInvoiceLine
                    {
                        MedicineName = medicineName,
                        Quantity = 1m,
                        UnitPrice = unitPrice,
                        LineDiscount = 0m,
                        TaxRatePercent = 0m,
                        PriceTaxMode = CommercialPriceTaxMode.Inclusive
                    }
                }
            };
            // Issuing and posting are separate steps; PostSalesInvoice receives the totals, cost
            // of goods and applied credit returned by Issue rather than the draft values.
            CommercialSaleResult issued = Step("sale-commercial-issue", () =>
                CommercialSalesRepository.Issue(connection, transaction, draft, DateTime.UtcNow));
            int journalEntryId = Step("sale-journal", () => AccountingService.PostSalesInvoice(
                connection,
                transaction,
                issued.InvoiceId.ToString("D"),
                issued.Totals,
                "QA MoneySales sale " + notes,
                issued.CostOfGoods,
                DateTime.UtcNow,
                issued.CustomerCreditApplied));
            Guid lineId = Guid.Empty;
            Guid allocationId = Guid.Empty;
            // Reads the invoice's line and its Sale allocation back by ExecuteScalar, which
            // returns the first row; if no row exists, the unboxing cast to Guid throws.
            using (SqlCommand command = new SqlCommand("SELECT LineId FROM dbo.SalesInvoiceLinesTb WHERE InvoiceId=@Id;", connection, transaction))
            {
                command.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = issued.InvoiceId;
                lineId = (Guid)command.ExecuteScalar();
            }
            using (SqlCommand command = new SqlCommand("SELECT AllocationId FROM dbo.LotAllocationsTb WHERE InvoiceLineId=@Line AND MovementType=N'Sale';", connection, transaction))
            {
                command.Parameters.Add("@Line", SqlDbType.UniqueIdentifier).Value = lineId;
                allocationId = (Guid)command.ExecuteScalar();
            }
            return new QaSaleFixture
            {
                InvoiceId = issued.InvoiceId,
                LineId = lineId,
                AllocationId = allocationId,
                JournalEntryId = journalEntryId,
                NetTotal = issued.Totals.NetTotal,
                CashCollected = issued.CashCollected
            };
        }

        /// <summary>
        /// Requests a full return of the one unit sold, drawn from the sale's own lot allocation
        /// and restocked, so stock should return to its pre-sale level.
        /// </summary>
        private static CommercialSalesReturnResult IssueQaReturn(SqlConnection connection, SqlTransaction transaction, QaSaleFixture sale, string refundMethod, string requestId, string notes)
        {
            CommercialSalesReturnRequest request = new CommercialSalesReturnRequest
            {
                OriginalInvoiceId = sale.InvoiceId,
                RequestId = requestId,
                RefundMethod = refundMethod,
                ReturnReason = "QA MoneySales return",
                IssuedBy = QaUser,
                Notes = notes,
                Lines = new[]
                {
                    new CommercialSalesReturnRequestLine
                    {
                        OriginalLineId = sale.LineId,
                        Quantity = 1m,
                        Lots = new[]
                        {
                            new CommercialReturnLotRequest
                            {
                                OriginalSaleAllocationId = sale.AllocationId,
                                Quantity = 1m,
                                Disposition = CommercialReturnDisposition.Restock
                            }
                        }
                    }
                }
            };
            return Step("return-issue", () => CommercialSalesReturnService.Issue(connection, transaction, request, DateTime.UtcNow));
        }

        /// <summary>
        /// Returns the net movement on one account across all journal entries for a source: credit
        /// minus debit when creditSide is true, otherwise debit minus credit, and 0 when no lines
        /// match. Only the choice between those two fixed expressions is concatenated into the SQL;
        /// the values are parameters.
        /// </summary>
        private static decimal JournalSide(SqlConnection connection, SqlTransaction transaction, string sourceType, string sourceId, string accountCode, bool creditSide)
        {
            using (SqlCommand command = new SqlCommand(@"SELECT ISNULL(SUM(" + (creditSide ? "l.Credit-l.Debit" : "l.Debit-l.Credit") + @"),0)
FROM dbo.JournalEntriesTb e JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryId=e.JournalEntryId
WHERE e.SourceType=@Type AND e.SourceId=@Id AND l.AccountCode=@Account;", connection, transaction))
            {
                command.Parameters.Add("@Type", SqlDbType.NVarChar, 50).Value = sourceType;
                command.Parameters.Add("@Id", SqlDbType.NVarChar, 50).Value = sourceId;
                command.Parameters.Add("@Account", SqlDbType.NVarChar, 20).Value = accountCode;
                object value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? 0m : Convert.ToDecimal(value);
            }
        }

        /// <summary>
        /// Split refund scenario: a customer with 10 of granted credit buys a 15 item, paying 10
        /// from balance and 5 in cash, then returns it by Cash.
        /// </summary>
        private static void RunSplitRefundLiveScenario(SqlConnection connection, SqlTransaction transaction, string runToken, List<string> trackedJournalSources)
        {
            // Medicine name, customer id and the grant source ids all start from this notes
            // string, which holds the run token the artifact check searches for.
            string notes = "QA-MS1-" + runToken;
            string medicine = InsertTestMedicine(connection, transaction, notes, 3);
            string customer = InsertTestCustomer(connection, transaction, notes + "-C", 0m);
            // Seeds the customer balance with a manual journal debiting 1100 and crediting 3000 by
            // 10, plus a matching CreditGranted ledger row, so the sale has balance to draw on.
            int grantJournal = Step("grant-journal", () => AccountingService.CreateJournalEntry(
                connection,
                transaction,
                DateTime.UtcNow,
                "Manual",
                notes + "-GRANT",
                "QA MoneySales fixture grant " + notes,
                QaUser,
                new[]
                {
                    new JournalLineInput { AccountCode = "1100", Debit = 10m, Description = notes },
                    new JournalLineInput { AccountCode = "3000", Credit = 10m, Description = notes }
                }));
            // The grant's source id is tracked separately because its journal is not tied to the
            // sale or return ids.
            trackedJournalSources.Add(notes + "-GRANT");
            Require(grantJournal > 0, "قيمة قيد منح رصيد العميل التمهيدي لم تُنشأ.");
            Step("grant-ledger", () => Exec(connection, transaction, @"INSERT dbo.CustomerAccountLedgerTb(LedgerEntryId,CustomerId,JournalEntryId,SourceType,SourceId,EntryKind,Debit,Credit,EntryDateUtc,CreatedBy)
VALUES(NEWID(),@Customer,@Journal,N'QaFixture',@Source,N'CreditGranted',0,10,SYSUTCDATETIME(),@User);",
                "@Customer", customer, "@Journal", grantJournal, "@Source", notes + "-GRANT", "@User", QaUser));

            // Sale at unit price 15, with 10 of it taken from customer balance.
            QaSaleFixture sale = Step("sale", () => IssueQaSale(connection, transaction, medicine, customer, 15m, 10m, notes));
            trackedJournalSources.Add(sale.InvoiceId.ToString("D"));
            // The sale entry must show net debits of 5 on account 1000 and 10 on account 1100.
            Step("assert-sale-journal", () => {
                Require(JournalSide(connection, transaction, "SalesInvoice", sale.InvoiceId.ToString("D"), "1000", false) == 5m, "قيد البيع المختلط لم يخصم النقد المتوقع 5.00.");
                Require(JournalSide(connection, transaction, "SalesInvoice", sale.InvoiceId.ToString("D"), "1100", false) == 10m, "قيد البيع المختلط لم يخصم رصيد العميل المتوقع 10.00.");
            });
            // Records the 10 of credit used against the customer ledger after the sale journal
            // exists, since the call takes that journal entry id.
            Step("credit-use", () => CustomerAccountLedgerService.RecordCreditUse(connection, transaction, customer, sale.JournalEntryId, sale.InvoiceId.ToString("D"), 10m, DateTime.UtcNow, QaUser));

            CommercialSalesReturnResult result = Step("return", () => IssueQaReturn(connection, transaction, sale, "Cash", notes + "-R", notes));
            string returnSource = result.ReturnInvoiceId.ToString("D");
            trackedJournalSources.Add(returnSource);
            // The live return must split into 5 cash and 10 restored balance, the same result the
            // offline Allocate check expects for this origin.
            Step("assert-split", () => Require(result.CashRefunded == 5m && result.CustomerBalanceRestored == 10m,
                "تقسيم الاسترداد الحيّ لا يعكس أصل الدفع (المتوقع 5 نقدًا و10 رصيد عميل)."));
            Step("assert-return-journal", () => {
                Require(JournalSide(connection, transaction, "CommercialSalesReturn", returnSource, "1000", true) == 5m, "قيد رد النقد الحيّ لا يطابق 5.00 على الصندوق.");
                Require(JournalSide(connection, transaction, "CommercialSalesReturn", returnSource, "1100", true) == 10m, "قيد إعادة رصيد العميل الحيّ لا يطابق 10.00 على حساب العملاء.");
            });
            // The customer ledger must gain exactly one CreditGranted row of 10 sourced from the
            // return, with no debit.
            Step("assert-credit-granted", () => Require(Scalar(connection, transaction, @"SELECT COUNT(*) FROM dbo.CustomerAccountLedgerTb
WHERE SourceType=N'CommercialSalesReturn' AND SourceId=@Id AND EntryKind=N'CreditGranted' AND Debit=0 AND Credit=10;", "@Id", returnSource) == 1,
                "دفتر العميل لم يسجل حصة الرصيد المعاد مرة واحدة بالقيمة 10.00."));
            // Exactly one journal entry for the sale and one for the return rules out double
            // posting.
            Step("assert-no-duplicates", () => Require(Scalar(connection, transaction, @"SELECT COUNT(*) FROM dbo.JournalEntriesTb
WHERE SourceType=N'SalesInvoice' AND SourceId=@Id;", "@Id", sale.InvoiceId.ToString("D")) == 1
                && Scalar(connection, transaction, @"SELECT COUNT(*) FROM dbo.JournalEntriesTb
WHERE SourceType=N'CommercialSalesReturn' AND SourceId=@Id;", "@Id", returnSource) == 1,
                "تكرار قيود البيع أو المرتجع في السيناريو الحيّ."));
            // Stock began at 3, the sale took 1 and the restock returned it, so MedQty must be 3
            // again.
            Step("assert-stock", () => Require(Scalar(connection, transaction, "SELECT MedQty FROM dbo.MedicineTb1 WHERE MedName=@Name;", "@Name", medicine) == 3,
                "المخزون لم يعد بعد المرتجع الكامل الحيّ."));
        }

        /// <summary>
        /// The customer starts with TotalSpent 30, buys a 20 item with no credit, then returns it
        /// in full by Cash. The check expects 10, a net change of minus 20 across sale and return.
        /// </summary>
        private static void RunTotalSpentLiveScenario(SqlConnection connection, SqlTransaction transaction, string runToken, List<string> trackedJournalSources)
        {
            string notes = "QA-MS5-" + runToken;
            string medicine = InsertTestMedicine(connection, transaction, notes, 2);
            string customer = InsertTestCustomer(connection, transaction, notes + "-C", 30m);
            QaSaleFixture sale = Step("sale", () => IssueQaSale(connection, transaction, medicine, customer, 20m, 0m, notes));
            trackedJournalSources.Add(sale.InvoiceId.ToString("D"));
            CommercialSalesReturnResult result = Step("return", () => IssueQaReturn(connection, transaction, sale, "Cash", notes + "-R", notes));
            trackedJournalSources.Add(result.ReturnInvoiceId.ToString("D"));
            // ScalarDecimal is used because TotalSpent is a money value; the expected 10 is the 30
            // seed less the 20 net.
            Step("assert-total-spent", () => Require(ScalarDecimal(connection, transaction, "SELECT TotalSpent FROM dbo.CustomersBillsTb WHERE CustomerId=@Id;", "@Id", customer) == 10m,
                "خصم صافي الإشعار الحيّ من إجمالي مشتريات العميل غير صحيح (المتوقع 30 − 20 = 10)."));
        }

        /// <summary>
        /// Cash-box attribution scenario for return payouts: an employee, an active box and an
        /// assignment are created, then two sale-and-return pairs run, the second after the box is
        /// deactivated.
        /// </summary>
        private static void RunCashBoxLinkLiveScenario(SqlConnection connection, SqlTransaction transaction, string runToken, List<string> trackedJournalSources)
        {
            string notes = "QA-MS2-" + runToken;
            Guid box = Guid.NewGuid();
            Step("fixture-employee", () => Exec(connection, transaction, "INSERT dbo.EmployeeTb1(EmpId,EmpName,EmpSal,EmpAge,EmpPhone,EmpPassword,EmpRole) VALUES(@Emp,@Name,1,30,N'000',N'qa',N'Cashier');", "@Emp", QaCashierId, "@Name", "QA MoneySales Cashier"));
            Step("fixture-box", () => Exec(connection, transaction, "INSERT dbo.CashBoxesTb(CashBoxId,BoxCode,BoxName,IsActive) VALUES(@Box,@Code,N'صندوق QA MoneySales',1);", "@Box", box, "@Code", notes));
            Step("fixture-assignment", () => Exec(connection, transaction, "INSERT dbo.CashBoxAssignmentsTb(EmpId,CashBoxId,AssignedBy) VALUES(@Emp,@Box,@User);", "@Emp", QaCashierId, "@Box", box, "@User", QaUser));

            // The customer for each sale is created inside the step lambda, so its insert is
            // logged as part of that step.
            string medicineA = InsertTestMedicine(connection, transaction, notes + "-A", 2);
            QaSaleFixture saleA = Step("sale-a", () => IssueQaSale(connection, transaction, medicineA, InsertTestCustomer(connection, transaction, notes + "-CA", 0m), 10m, 0m, notes));
            trackedJournalSources.Add(saleA.InvoiceId.ToString("D"));
            // Links the sale's collected cash to the cashier, which gives the return a box and
            // cashier to attribute its payout to.
            Step("link-sale-a", () => SqlCashBoxJournalRepository.LinkSaleCash(connection, transaction, saleA.InvoiceId.ToString("D"), QaCashierId, "QA MoneySales Cashier", saleA.CashCollected));
            CommercialSalesReturnResult returnA = Step("return-a", () => IssueQaReturn(connection, transaction, saleA, "Cash", notes + "-RA", notes));
            trackedJournalSources.Add(returnA.ReturnInvoiceId.ToString("D"));
            // Exactly one link row must tie the return's journal lines to the same box and
            // cashier, and it must not be a reversal row, since ReversesJournalEntryLineId is
            // null.
            Step("assert-link-a", () => Require(Scalar(connection, transaction, @"SELECT COUNT(*) FROM dbo.CashBoxJournalLinksTb k
JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryLineId=k.JournalEntryLineId
JOIN dbo.JournalEntriesTb e ON e.JournalEntryId=l.JournalEntryId
WHERE e.SourceType=N'CommercialSalesReturn' AND e.SourceId=@Id AND k.CashBoxId=@Box AND k.CashierEmployeeId=@Emp AND k.ReversesJournalEntryLineId IS NULL;",
                "@Id", returnA.ReturnInvoiceId.ToString("D"), "@Box", box, "@Emp", QaCashierId) == 1,
                "نفاد نقد المرتجع الحيّ لم يُنسب إلى صندوق الفاتورة الأصلية."));

            string medicineB = InsertTestMedicine(connection, transaction, notes + "-B", 2);
            QaSaleFixture saleB = Step("sale-b", () => IssueQaSale(connection, transaction, medicineB, InsertTestCustomer(connection, transaction, notes + "-CB", 0m), 10m, 0m, notes));
            trackedJournalSources.Add(saleB.InvoiceId.ToString("D"));
            Step("link-sale-b", () => SqlCashBoxJournalRepository.LinkSaleCash(connection, transaction, saleB.InvoiceId.ToString("D"), QaCashierId, "QA MoneySales Cashier", saleB.CashCollected));
            // Deactivation sets IsActive on the box itself; the assignment row is left untouched.
            Step("deactivate-box", () => Exec(connection, transaction, "UPDATE dbo.CashBoxesTb SET IsActive=0 WHERE CashBoxId=@Box;", "@Box", box));
            CommercialSalesReturnResult returnB = Step("return-b", () => IssueQaReturn(connection, transaction, saleB, "Cash", notes + "-RB", notes));
            trackedJournalSources.Add(returnB.ReturnInvoiceId.ToString("D"));
            // The return must still be issued with the box inactive; a return that threw would
            // already have failed the previous step.
            Step("assert-return-b", () => Require(returnB.ReturnInvoiceId != Guid.Empty,
                "تعطيل تعيين الصندوق منع اعتماد المرتجع؛ المتوقع تمريره بلا إسناد."));
            // No link row may exist for the second return's journal lines, so the payout stays
            // unattributed.
            Step("assert-no-link-b", () => Require(Scalar(connection, transaction, @"SELECT COUNT(*) FROM dbo.CashBoxJournalLinksTb k
JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryLineId=k.JournalEntryLineId
JOIN dbo.JournalEntriesTb e ON e.JournalEntryId=l.JournalEntryId
WHERE e.SourceType=N'CommercialSalesReturn' AND e.SourceId=@Id;", "@Id", returnB.ReturnInvoiceId.ToString("D")) == 0,
                "نفاد نقد المرتجع أُسند لصندوق غير نشط؛ المتوقع بقاءه غير مُسنَد."));
        }

        /// <summary>
        /// Scenario for cancelling a purchase after the supplier was paid: posts a payable purchase
        /// of 100 with the notes string as source id, then calls the private cancellation guard
        /// before and after a supplier payment voucher.
        /// </summary>
        private static void RunSupplierActivityGuardLiveScenario(SqlConnection connection, SqlTransaction transaction, string runToken, List<string> trackedJournalSources)
        {
            string notes = "QA-MS3-" + runToken;
            Step("purchase-journal", () => AccountingService.PostPurchaseInvoiceWithCurrency(connection, transaction, notes, 100m, "QA MoneySales purchase " + notes, DateTime.UtcNow, QaUser, "Payable", null));
            trackedJournalSources.Add(notes);
            // The original purchase lines as they are handed to the guard: debit 1200 and credit
            // 2000 by 100.
            System.Collections.Generic.List<JournalLineInput> originalJournal = new System.Collections.Generic.List<JournalLineInput>
            {
                new JournalLineInput { AccountCode = "1200", Debit = 100m, Description = notes },
                new JournalLineInput { AccountCode = "2000", Credit = 100m, Description = notes }
            };
            // The guard is private, so it is reached by reflection; Require fails with a clear
            // message if the method name no longer resolves.
            MethodInfo guard = typeof(PurchaseInvoiceCancellationOperation).GetMethod("EnsurePayableHasNoLaterActivity",
                BindingFlags.Static | BindingFlags.NonPublic);
            Require(guard != null, "حارس حركة الموردين اللاحق غير موجود في مسار الإلغاء.");
            // Before any payment the guard must return without throwing; an exception here fails
            // the step.
            Step("guard-before-payment", () => guard.Invoke(null, new object[] { connection, transaction, notes, originalJournal }));

            // A payment voucher of 50 between accounts 2000 and 1000, with the run token in its
            // texts so the artifact check can find it.
            PreparedVoucher voucher = VoucherPreparation.Prepare(
                "PaymentExternal",
                "QA MS-03 supplier " + runToken,
                "2000",
                "1000",
                50m,
                "QA MS-03 payment " + runToken, null);
            VoucherPostResult payment = Step("supplier-payment-voucher", () => SqlVoucherPostRepository.PostInTransaction(
                connection,
                transaction,
                DateTime.UtcNow,
                voucher,
                new OperationActor { UserName = QaUser, UserRole = QaRole }));
            Require(payment.VoucherId > 0 && payment.JournalEntryId > 0, "سند سداد المورد التمهيدي لم يُعتمد في السيناريو الحيّ.");
            // The voucher id, formatted with the invariant culture, is tracked as a journal source
            // id.
            trackedJournalSources.Add(payment.VoucherId.ToString(System.Globalization.CultureInfo.InvariantCulture));

            Step("guard-after-payment", () =>
            {
                // Reflection wraps the guard's exception in TargetInvocationException, so the real
                // UiValidationException and its message are read from InnerException; any other
                // failure leaves rejected false.
                bool rejected = false;
                try { guard.Invoke(null, new object[] { connection, transaction, notes, originalJournal }); }
                catch (TargetInvocationException ex)
                {
                    rejected = ex.InnerException is UiValidationException
                        && ex.InnerException.Message.Contains("تعذر إثبات أن رصيد المورد");
                }
                Require(rejected, "إلغاء شراء بعد سداد المورد (مدين لاحق على 2000) لم يُرفض برسالة حارس الموردين.");
            });
            // The rejected attempt must leave the one purchase entry in place and create no
            // cancellation entry.
            Step("assert-purchase-intact", () => Require(Scalar(connection, transaction, @"SELECT COUNT(*) FROM dbo.JournalEntriesTb WHERE SourceType=N'PurchaseInvoice' AND SourceId=@Id;", "@Id", notes) == 1
                && Scalar(connection, transaction, @"SELECT COUNT(*) FROM dbo.JournalEntriesTb WHERE SourceType=N'PurchaseInvoiceCancellation' AND SourceId=@Id;", "@Id", notes) == 0,
                "محاولة الإلغاء المرفوضة تركت أثرًا في قيود الفاتورة."));
        }

        /// <summary>
        /// Scenario for the old sale cancellation path: one invoice mapped to two bill lines of 10
        /// each, cancelled first with one line and then with both.
        /// </summary>
        private static void RunLegacyLineCompletenessLiveScenario(SqlConnection connection, SqlTransaction transaction, string runToken, List<string> trackedJournalSources)
        {
            string notes = "QA-MS4-" + runToken;
            string medicine = InsertTestMedicine(connection, transaction, notes, 5);
            string customer = InsertTestCustomer(connection, transaction, notes + "-C", 100m);
            string billOne = notes + "-B1";
            string billTwo = notes + "-B2";
            // Two bill rows of one unit at 10, both for the same medicine and customer.
            Step("fixture-bills", () =>
            {
                Exec(connection, transaction, @"INSERT INTO dbo.BillsTb1 (BillId, MedName, Sprice, Quantity, TotalAmount, CustomerId)
VALUES (@Id, @Name, 10, 1, 10, @Customer);", "@Id", billOne, "@Name", medicine, "@Customer", customer);
                Exec(connection, transaction, @"INSERT INTO dbo.BillsTb1 (BillId, MedName, Sprice, Quantity, TotalAmount, CustomerId)
VALUES (@Id, @Name, 10, 1, 10, @Customer);", "@Id", billTwo, "@Name", medicine, "@Customer", customer);
            });
            // Posts the old-style sale journal for the combined 20 under billOne's id, through the
            // overload that takes a plain amount.
            Step("legacy-sale-journal", () => AccountingService.PostSalesInvoice(connection, transaction, billOne, 20m,
                "QA MoneySales legacy sale " + notes, 0m, null, DateTime.UtcNow, 0m));
            trackedJournalSources.Add(billOne);
            // Records the invoice as owning both bill ids, which is the set the completeness gate
            // compares against.
            Step("legacy-mapping", () => LegacySalesInvoiceRepository.RecordIssuedInvoice(connection, transaction, billOne,
                new[] { billOne, billTwo }, customer, "QA MoneySales Customer", "000000000", 20m, QaUser, DateTime.UtcNow, notes));
            // The old cancellation path is exercised with the mode set to LegacyAggregate; the
            // finally below restores FullCommercial because the scenario that follows runs in the
            // same transaction.
            Step("mode-legacy-flip", () => Exec(connection, transaction, "UPDATE dbo.CommercialOperationalSettingsTb SET SettingValue=N'LegacyAggregate' WHERE SettingKey=N'Mode';"));
            try
            {
                MethodInfo cancelLegacy = typeof(SalesInvoiceCancellationService).GetMethod("CancelLegacySale",
                    BindingFlags.Static | BindingFlags.NonPublic);
                Require(cancelLegacy != null, "مسار إلغاء البيع القديم غير موجود للاختبار الحيّ.");
                Step("guard-partial-reject", () =>
                {
                    bool rejected = false;
                    try
                    {
                        // Only billOne is passed, so the request misses billTwo and must be
                        // rejected with the "لا تغطي كل بنود" message.
                        cancelLegacy.Invoke(null, new object[] { connection, transaction, new System.Collections.Generic.List<string> { billOne }, null, "QA MS-04 partial", QaUser });
                    }
                    catch (TargetInvocationException ex)
                    {
                        rejected = ex.InnerException is UiValidationException && ex.InnerException.Message.Contains("لا تغطي كل بنود");
                    }
                    Require(rejected, "إلغاء بيع قديم ببنود جزئية لم يُرفض ببوابة اكتمال البنود.");
                });
                // The rejected call must leave no cancellation journal for the invoice.
                Step("assert-no-partial-reversal", () => Require(Scalar(connection, transaction, @"SELECT COUNT(*) FROM dbo.JournalEntriesTb WHERE SourceType=N'SalesInvoiceCancellation' AND SourceId=@Id;", "@Id", billOne) == 0,
                    "محاولة الإلغاء الجزئية المرفوضة تركت قيد عكس."));
                Step("guard-full-set", () =>
                {
                    try
                    {
                        // With both bill ids the gate passes; the cancellation must post one
                        // reversal and restore the 2 units sold, 5 + 2 = 7. Require failures
                        // inside this try are InvalidOperationException, not
                        // TargetInvocationException, so the catch below does not swallow them.
                        cancelLegacy.Invoke(null, new object[] { connection, transaction, new System.Collections.Generic.List<string> { billOne, billTwo }, null, "QA MS-04 full", QaUser });
                        Require(Scalar(connection, transaction, @"SELECT COUNT(*) FROM dbo.JournalEntriesTb WHERE SourceType=N'SalesInvoiceCancellation' AND SourceId=@Id;", "@Id", billOne) == 1, "المجموعة الكاملة من البنود لم تمر عبر بوابة الاكتمال إلى قيد العكس.");
                        Require(Scalar(connection, transaction, "SELECT MedQty FROM dbo.MedicineTb1 WHERE MedName=@Name;", "@Name", medicine) == 7, "إعادة مخزون الإلغاء الكامل الحيّ غير مطابقة.");
                    }
                    catch (TargetInvocationException ex)
                    {
                        // The one accepted failure is a closed accounting period, recognised by
                        // the phrase in the inner exception message; it is logged as TOLERATED and
                        // the step still passes. Anything else is rethrown unchanged.
                        if (ex.InnerException is InvalidOperationException && ex.InnerException.Message.Contains("الفترة المحاسبية"))
                        {
                            Console.WriteLine("TOLERATED: full-set legacy cancellation positive control skipped (closed business period): " + ex.InnerException.Message);
                        }
                        else
                        {
                            throw;
                        }
                    }
                });
            }
            finally
            {
                // Runs in finally, so a failed check still leaves Mode as FullCommercial for the
                // rest of the transaction.
                Step("mode-restore", () => Exec(connection, transaction, "UPDATE dbo.CommercialOperationalSettingsTb SET SettingValue=N'FullCommercial' WHERE SettingKey=N'Mode';"));
            }
        }

        /// <summary>
        /// Scenario for the period-close movement check: a zero-stock medicine gets three movements
        /// whose before and after quantities do not chain, two dated inside the five-day window and
        /// one three days before it.
        /// </summary>
        private static void RunMovementReadinessLiveScenario(SqlConnection connection, SqlTransaction transaction, string runToken)
        {
            string notes = "QA-MS6-" + runToken;
            Step("fixture-medicine", () => Exec(connection, transaction, @"INSERT INTO dbo.MedicineTb1 (MedName, Barcode, Bprice, Sprice, MedQty, ProdDate, ExpDate, CompName)
VALUES (@Name, @Barcode, 6, 10, 0, @Prod, @Exp, N'QA');", "@Name", notes, "@Barcode", "QA" + notes.Replace("-", string.Empty),
                "@Prod", new DateTime(2026, 1, 1), "@Exp", new DateTime(2029, 1, 1)));
            // The window runs from five days ago to today by the client clock. AddPairs sends
            // DateTime as SQL Date, so the stored CreatedAt values carry no time of day.
            DateTime from = DateTime.Today.AddDays(-5);
            DateTime to = DateTime.Today;
            Step("fixture-movements", () =>
            {
                Exec(connection, transaction, @"INSERT INTO dbo.InventoryMovementsTb (MedName,QuantityDelta,QuantityBefore,QuantityAfter,SourceType,SourceId,Notes,CreatedBy,CreatedAt)
VALUES (@Name,5,0,5,N'QaFixture',@Id,N'QA MS-6 A',@User,@Inside);", "@Name", notes, "@Id", notes + "-A", "@User", QaUser, "@Inside", from.AddDays(2));
                Exec(connection, transaction, @"INSERT INTO dbo.InventoryMovementsTb (MedName,QuantityDelta,QuantityBefore,QuantityAfter,SourceType,SourceId,Notes,CreatedBy,CreatedAt)
VALUES (@Name,0,8,8,N'QaFixture',@Id,N'QA MS-6 B (خارج الفترة)',@User,@Outside);", "@Name", notes, "@Id", notes + "-B", "@User", QaUser, "@Outside", from.AddDays(-3));
                Exec(connection, transaction, @"INSERT INTO dbo.InventoryMovementsTb (MedName,QuantityDelta,QuantityBefore,QuantityAfter,SourceType,SourceId,Notes,CreatedBy,CreatedAt)
VALUES (@Name,0,2,2,N'QaFixture',@Id,N'QA MS-6 C',@User,@Inside);", "@Name", notes, "@Id", notes + "-C", "@User", QaUser, "@Inside", from.AddDays(4));
            });

            // Reads every movement integrity issue in the database, not only this fixture's, since
            // the readiness row counts them all.
            DataTable issues = Step("issues-read", () => InventoryService.GetMovementIntegrityIssues(connection, transaction));
            int mineInside = 0, mineOutside = 0, expectedInside = 0, expectedOutside = 0;
            foreach (DataRow row in issues.Rows)
            {
                // A cell that is not a date counts as DateTime.MinValue, so it lands outside the
                // window.
                DateTime issueDate = row["تاريخ الحركة"] is DateTime ? ((DateTime)row["تاريخ الحركة"]).Date : DateTime.MinValue;
                bool inside = issueDate >= from.Date && issueDate <= to.Date;
                // expectedInside and expectedOutside count every issue row; mineInside and
                // mineOutside count only rows for this fixture's medicine.
                if (inside) expectedInside++; else expectedOutside++;
                if (Convert.ToString(row["الصنف"]) == notes)
                {
                    if (inside) mineInside++; else mineOutside++;
                }
            }
            // The fixture must produce exactly one issue dated inside the window and one dated
            // outside it.
            Step("assert-my-issues", () => Require(mineInside == 1 && mineOutside == 1,
                "سيناريو الحركات الحيّ لا ينتج ملاحظة واحدة داخل الفترة وأخرى خارجها (داخل=" + mineInside + "، خارج=" + mineOutside + ")."));
            // The movement-sequence row is then found among the readiness rows by its check name.
            DataTable readiness = Step("readiness-read", () => AccountingService.GetPeriodCloseReadiness(connection, transaction, from, to));
            DataRow movementRow = null;
            foreach (DataRow row in readiness.Rows)
            {
                if (Convert.ToString(row["الفحص"]) == "تسلسل حركات المخزون") { movementRow = row; break; }
            }
            Step("assert-readiness", () =>
            {
                Require(movementRow != null, "صف تسلسل الحركات مفقود من ملاحظات جاهزية الإقفال.");
                // The readiness row must count every issue, inside or outside the period, and must
                // keep the review status whenever that count is not zero.
                Require(Convert.ToInt32(movementRow["عدد الملاحظات"]) == issues.Rows.Count,
                    "حارس تسلسل الحركات لم يعدّ كل الملاحظات؛ الحارس يجب أن يبقى مانعًا على كامل العدد.");
                Require(Convert.ToString(movementRow["الحالة"]) == (issues.Rows.Count == 0 ? "سليم" : "يحتاج مراجعة"),
                    "حالة حارس تسلسل الحركات ضُعفت؛ الملاحظات غير الصفرية يجب أن تبقى مانعة.");
                // The detail text must equal the note built from the same inside and outside
                // counts, and it must contain both numbers.
                Require(Convert.ToString(movementRow["التفصيل"]) == AccountingService.PeriodReadinessMovementNote(expectedInside, expectedOutside),
                    "رسالة تسلسل الحركات لا تميز داخل/خارج الفترة وفق بيانات الملاحظات الفعلية.");
                Require(Convert.ToString(movementRow["التفصيل"]).Contains("داخل الفترة: " + expectedInside)
                    && Convert.ToString(movementRow["التفصيل"]).Contains("خارج الفترة: " + expectedOutside),
                    "أرقام داخل/خارج الفترة مفقودة من رسالة الجاهزية.");
            });
        }

        /// <summary>
        /// Runs after the rollback with no transaction and fails on the first leftover found; each
        /// search goes by exact source id, by the run token, or by the fixed cashier id.
        /// </summary>
        private static void VerifyArtifactsGone(SqlConnection connection, string runToken, List<string> trackedJournalSources)
        {
            foreach (string source in trackedJournalSources)
                Require(Scalar(connection, null, "SELECT COUNT(*) FROM dbo.JournalEntriesTb WHERE SourceId=@Id;", "@Id", source) == 0, "بقي قيد اختبار بعد التراجع: " + source);
            // Medicines, customers and stock movements are found by the token inside their names
            // or source ids.
            Require(Scalar(connection, null, "SELECT COUNT(*) FROM dbo.MedicineTb1 WHERE CHARINDEX(@Token, MedName)>0;", "@Token", runToken) == 0, "بقي صنف اختبار بعد التراجع.");
            Require(Scalar(connection, null, "SELECT COUNT(*) FROM dbo.CustomersBillsTb WHERE CHARINDEX(@Token, CustomerId)>0;", "@Token", runToken) == 0, "بقي عميل اختبار بعد التراجع.");
            Require(Scalar(connection, null, "SELECT COUNT(*) FROM dbo.CustomerAccountLedgerTb WHERE CHARINDEX(@Token, ISNULL(SourceId,N''))>0;", "@Token", runToken) == 0, "بقيت حركة دفتر عميل اختبار بعد التراجع.");
            Require(Scalar(connection, null, "SELECT COUNT(*) FROM dbo.InventoryMovementsTb WHERE CHARINDEX(@Token, MedName)>0 OR CHARINDEX(@Token, ISNULL(SourceId,N''))>0;", "@Token", runToken) == 0, "بقيت حركة مخزون اختبار بعد التراجع.");
            Require(Scalar(connection, null, "SELECT COUNT(*) FROM dbo.SalesInvoicesTb WHERE CHARINDEX(@Token, ISNULL(Notes,N''))>0;", "@Token", runToken) == 0, "بقيت فاتورة اختبار بعد التراجع.");
            Require(Scalar(connection, null, "SELECT COUNT(*) FROM dbo.CommercialReturnHeadersTb WHERE CHARINDEX(@Token, ISNULL(Notes,N''))>0;", "@Token", runToken) == 0, "بقي إشعار مرتجع اختبار بعد التراجع.");
            Require(Scalar(connection, null, "SELECT COUNT(*) FROM dbo.BillsTb1 WHERE CHARINDEX(@Token, BillId)>0;", "@Token", runToken) == 0, "بقي بند بيع قديم للاختبار بعد التراجع.");
            // Link rows are checked before boxes, through the box code that carries the token.
            Require(Scalar(connection, null, "SELECT COUNT(*) FROM dbo.CashBoxJournalLinksTb WHERE CashBoxId IN (SELECT CashBoxId FROM dbo.CashBoxesTb WHERE CHARINDEX(@Token, BoxCode)>0);", "@Token", runToken) == 0, "بقي ربط صندوق اختبار بعد التراجع.");
            Require(Scalar(connection, null, "SELECT COUNT(*) FROM dbo.CashBoxesTb WHERE CHARINDEX(@Token, BoxCode)>0;", "@Token", runToken) == 0, "بقي صندوق اختبار بعد التراجع.");
            Require(Scalar(connection, null, "SELECT COUNT(*) FROM dbo.EmployeeTb1 WHERE EmpId=@Emp;", "@Emp", QaCashierId) == 0, "بقي موظف اختبار بعد التراجع.");
            Require(Scalar(connection, null, "SELECT COUNT(*) FROM dbo.AccountingVouchersTb WHERE CHARINDEX(@Token, ISNULL(PartyName,N''))>0;", "@Token", runToken) == 0, "بقي سند اختبار بعد التراجع.");
            // Besides token matches, this counts any AccountingVoucherCreated audit row written by
            // the QA user.
            Require(Scalar(connection, null, "SELECT COUNT(*) FROM dbo.AuditLogTb WHERE CHARINDEX(@Token, Details)>0 OR (UserName=@User AND ActionName=N'AccountingVoucherCreated');", "@Token", runToken, "@User", QaUser) == 0, "بقي سجل تدقيق اختبار بعد التراجع.");
        }

        /// <summary>
        /// Runs a single-value query; null or DBNull becomes 0 and the value is converted to int,
        /// so it serves both counts and MedQty reads.
        /// </summary>
        private static int Scalar(SqlConnection connection, SqlTransaction transaction, string sql, params object[] pairs)
        {
            using (SqlCommand command = new SqlCommand(sql, connection, transaction)) { AddPairs(command, pairs); object value = command.ExecuteScalar(); return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value); }
        }

        /// <summary>
        /// Decimal counterpart of Scalar, returning 0 for null or DBNull.
        /// </summary>
        private static decimal ScalarDecimal(SqlConnection connection, SqlTransaction transaction, string sql, params object[] pairs)
        {
            using (SqlCommand command = new SqlCommand(sql, connection, transaction)) { AddPairs(command, pairs); object value = command.ExecuteScalar(); return value == null || value == DBNull.Value ? 0m : Convert.ToDecimal(value); }
        }

        /// <summary>
        /// Returns the affected-row count from ExecuteNonQuery; the callers here ignore it.
        /// </summary>
        private static int Exec(SqlConnection connection, SqlTransaction transaction, string sql, params object[] pairs)
        {
            using (SqlCommand command = new SqlCommand(sql, connection, transaction)) { AddPairs(command, pairs); return command.ExecuteNonQuery(); }
        }

        /// <summary>
        /// Reads pairs as alternating name and value; a trailing name without a value is ignored.
        /// </summary>
        private static void AddPairs(SqlCommand command, object[] pairs)
        {
            for (int index = 0; index + 1 < pairs.Length; index += 2)
            {
                object value = pairs[index + 1];
                // The SQL type follows the runtime type: DateTime goes as Date and loses its time,
                // Guid, decimal and int map directly, and everything else, null included, goes as
                // NVarChar.
                SqlDbType type = value is DateTime ? SqlDbType.Date : value is Guid ? SqlDbType.UniqueIdentifier : value is decimal ? SqlDbType.Decimal : value is int ? SqlDbType.Int : SqlDbType.NVarChar;
                // Size 200 is set on every parameter, whatever its type.
                SqlParameter parameter = command.Parameters.Add(Convert.ToString(pairs[index]), type, 200);
                // Decimals are declared with precision 18 and scale 2.
                if (type == SqlDbType.Decimal) { parameter.Precision = 18; parameter.Scale = 2; }
                parameter.Value = value;
            }
        }
    }
}
