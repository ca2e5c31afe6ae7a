/*
 * Checks the inventory-to-ledger rules in two tiers. RunAll needs no database: it reads constants
 * by reflection, calls the journal-line builder and amount calculator, string-matches the
 * stock-update SQL and integrity SQL, and runs each check against a deliberately broken fixture
 * that must be rejected. RunOwnedQaLive opens a QA database, creates a uniquely named test
 * medicine, and runs the posting, expiry, lot and closed-period scenarios inside one transaction.
 * That transaction is always rolled back, and afterwards the code confirms the medicine row is
 * gone. Every check throws InvalidOperationException through Require on the first failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    /// <summary>
    /// Holds no state; each live scenario receives the same connection, transaction and medicine
    /// name from RunOwnedQaLive.
    /// </summary>
    internal static class InventoryLedgerSelfTests
    {
        /// <summary>
        /// Runs the positive checks before their negative controls, so a broken builder fails
        /// before the rejection tests run. The PASS line is printed only if no Require threw.
        /// </summary>
        internal static void RunAll()
        {
            VerifyAccountMap();
            VerifyMovementJournalMapping();
            VerifyMovementJournalNegativeControls();
            VerifyExpiryDateUpdateContract();
            VerifyExpiryDateUpdateNegativeControl();
            VerifyLotReconciliationContract();
            VerifyLotReconciliationNegativeControl();
            Console.WriteLine("PASS MoneyLedgerFixes (no SQL): ML-04 mandatory journal mapping and amounts, ML-10 ExpDate rule contract, ML-05 lot reconciliation contract; broken-behavior fixtures are rejected by each contract.");
        }

        /// <summary>
        /// Single assertion point: the message becomes the exception text, so the first failing
        /// check aborts the whole run.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// Reads the mapping's constant fields by reflection so that changing any account code or
        /// source-type literal fails here. If a field is renamed, GetField returns null and the
        /// following call throws instead of reporting a message.
        /// </summary>
        private static void VerifyAccountMap()
        {
            Type mapping = typeof(InventoryMovementJournalMapping);
            Require((string)mapping.GetField("InventoryAccount").GetRawConstantValue() == "1200", "حساب المخزون تغيّر عن 1200.");
            Require((string)mapping.GetField("CapitalAccount").GetRawConstantValue() == "3000", "حساب رأس المال تغيّر عن 3000.");
            Require((string)mapping.GetField("InventoryGainAccount").GetRawConstantValue() == "4200", "حساب فروق المخزون تغيّر عن 4200.");
            Require((string)mapping.GetField("InventoryLossAccount").GetRawConstantValue() == "5200", "حساب خسائر المخزون تغيّر عن 5200.");
            Require((string)mapping.GetField("OpeningStockSourceType").GetRawConstantValue() == "OpeningStock", "مصدر أول المدة تغيّر.");
        }

        private static void VerifyMovementJournalMapping()
        {
            // Each case fixes quantity, unit cost, expected debit account, credit account and
            // amount. For example, a receipt of 2 at 5.0 must debit 1200 and credit 4200 for
            // 10.00.
            Require(SatisfiesMovementJournalContract(InventoryMovementJournalMapping.BuildMovementJournalLines("StockReceipt", 2, 5.0m, "توريد"), "1200", "4200", 10.00m), "قيد التوريد الصاعد لا يطابق خريطة الحسابات.");
            Require(SatisfiesMovementJournalContract(InventoryMovementJournalMapping.BuildMovementJournalLines("StockAdjustment", 3, 4.5m, "تسوية"), "1200", "4200", 13.50m), "قيد التسوية الصاعدة لا يطابق خريطة الحسابات.");
            // A negative quantity swaps the sides: issuing 1 at 6.0 debits 5200 and credits 1200
            // for a positive 6.00.
            Require(SatisfiesMovementJournalContract(InventoryMovementJournalMapping.BuildMovementJournalLines("StockIssue", -1, 6.0m, "صرف"), "5200", "1200", 6.00m), "قيد الصرف لا يطابق خريطة الحسابات.");
            Require(SatisfiesMovementJournalContract(InventoryMovementJournalMapping.BuildMovementJournalLines("StockAdjustment", -4, 2.25m, "تسوية"), "5200", "1200", 9.00m), "قيد التسوية الهابطة لا يطابق خريطة الحسابات.");
            // Opening stock uses 3000 instead of the gain and loss accounts in both directions: +7
            // at 3.0 gives 21.00 with 1200 as debit, and −2 gives 6.00 with 3000 as debit.
            Require(SatisfiesMovementJournalContract(InventoryMovementJournalMapping.BuildMovementJournalLines("OpeningStock", 7, 3.0m, "أول مدة"), "1200", "3000", 21.00m), "قيد أول المدة الصاعد لا يستخدم رأس المال.");
            Require(SatisfiesMovementJournalContract(InventoryMovementJournalMapping.BuildMovementJournalLines("OpeningStock", -2, 3.0m, "أول مدة"), "3000", "1200", 6.00m), "قيد أول المدة الهابط لا يستخدم رأس المال.");
            // A zero quantity delta must yield an empty list, not a zero-value entry.
            Require(InventoryMovementJournalMapping.BuildMovementJournalLines("StockAdjustment", 0, 5.0m, "تسوية").Count == 0, "حركة بلا فرق كمية أنشأت قيدًا.");
            // 3 × 1.005 = 3.015, which must come out as 3.02, so the amount is rounded to two
            // decimals. With −3 the same 3.02 is expected, so only the magnitude is used.
            Require(InventoryMovementJournalMapping.ComputeMovementAmount(3, 1.005m) == 3.02m, "تقريب قيمة القيد تغيّر.");
            Require(InventoryMovementJournalMapping.ComputeMovementAmount(-3, 1.005m) == 3.02m, "قيمة قيد النزول يجب أن تكون موجبة.");
            // Zero and negative unit costs must throw InvalidOperationException; any other
            // exception type escapes this try and fails the run.
            bool zeroRejected = false;
            try { InventoryMovementJournalMapping.ComputeMovementAmount(1, 0m); } catch (InvalidOperationException) { zeroRejected = true; }
            Require(zeroRejected, "حركة بتكلفة صفر اعتمدت دون قيد.");
            bool negativeRejected = false;
            try { InventoryMovementJournalMapping.ComputeMovementAmount(1, -2m); } catch (InvalidOperationException) { negativeRejected = true; }
            Require(negativeRejected, "تكلفة سالبة اعتمدت.");
        }

        /// <summary>
        /// Negative controls prove that the contract predicate can fail, so a passing check above
        /// is not an always-true predicate.
        /// </summary>
        private static void VerifyMovementJournalNegativeControls()
        {
            // An empty line list stands for a movement worth 10 that produced no journal.
            Require(!SatisfiesMovementJournalContract(new JournalLineValues[0], "1200", "4200", 10.00m), "العقدة لم تكشف السلوك المعطوب: حركة بقيمة 10 بلا قيد.");
            // Correct amounts with the wrong debit account (5000 instead of 5200) must still be
            // rejected.
            Require(!SatisfiesMovementJournalContract(new[] { new JournalLineValues("5000", 10.00m, 0m, "إتلاف", null), new JournalLineValues("1200", 0m, 10.00m, "إتلاف", null) }, "5200", "1200", 10.00m), "العقدة لم تكشف استخدام حساب المصروفات 5000 بدل خسائر المخزون 5200.");
            // Debit 10.00 against credit 9.00 must be rejected as unbalanced.
            Require(!SatisfiesMovementJournalContract(new[] { new JournalLineValues("5200", 10.00m, 0m, "إتلاف", null), new JournalLineValues("1200", 0m, 9.00m, "إتلاف", null) }, "5200", "1200", 10.00m), "العقدة لم تكشف قيدًا غير متوازن.");
        }

        /// <summary>
        /// Accepts only exactly two lines: the first is a pure debit and the second a pure credit,
        /// each for exactly the expected amount on the expected account. Line order matters, so a
        /// correct pair in reverse order fails. Codes are compared ordinally, so case or culture
        /// differences fail.
        /// </summary>
        private static bool SatisfiesMovementJournalContract(IReadOnlyList<JournalLineValues> lines, string debitAccount, string creditAccount, decimal amount)
        {
            if (lines == null || lines.Count != 2) return false;
            JournalLineValues debit = lines[0];
            JournalLineValues credit = lines[1];
            return debit.Debit == amount && debit.Credit == 0m &&
                credit.Credit == amount && credit.Debit == 0m &&
                string.Equals(debit.AccountCode, debitAccount, StringComparison.Ordinal) &&
                string.Equals(credit.AccountCode, creditAccount, StringComparison.Ordinal) &&
                debit.Debit == credit.Credit;
        }

        /// <summary>
        /// The expected statement is kept verbatim; the production command must match it character
        /// for character, not just contain the rule.
        /// </summary>
        private static void VerifyExpiryDateUpdateContract()
        {
            // In SQL Server, every expression in a SET clause reads pre-update column values. So
            // MedQty=0 in the ExpDate CASE tests the balance before this purchase is added, even
            // though MedQty is assigned first.
            const string Script =
                "UPDATE dbo.MedicineTb1\n" +
                "SET MedQty=MedQty+@Quantity,\n" +
                "    ProdDate=CASE WHEN ProdDate IS NULL OR ProdDate>@ProdDate THEN @ProdDate ELSE ProdDate END,\n" +
                "    ExpDate=CASE WHEN MedQty=0 THEN @ExpDate WHEN ExpDate IS NULL OR ExpDate>@ExpDate THEN @ExpDate ELSE ExpDate END\n" +
                "WHERE MedName=@MedName;";
            Require(SatisfiesExpiryDateUpdateContract(Script), "أمر تحديث مخزون المشتريات لا يطبق قاعدة ML-10 للرصيد الصفر.");
            // Null connection and transaction are passed because only the command text and
            // parameter count are inspected here; the command is never executed.
            using (SqlCommand production = PurchaseInvoiceOperation.CreateUpdateStockCommand(null, null, new PurchaseInvoiceLineRequest
            {
                MedicineName = "دواء",
                Quantity = 2,
                ProductionDate = new DateTime(2026, 1, 1),
                ExpiryDate = new DateTime(2027, 1, 1)
            }))
            {
                // Four parameters correspond to @Quantity, @ProdDate, @ExpDate and @MedName in the
                // script.
                Require(production != null && production.CommandText == Script && production.Parameters.Count == 4, "أمر التحديث المشترك بين المسارين تغيّر (معاملات أو نص).");
            }
        }

        /// <summary>
        /// Substring checks for three pieces: the zero-balance branch that takes the incoming date,
        /// the earliest-date branch, and the additive quantity update.
        /// </summary>
        private static bool SatisfiesExpiryDateUpdateContract(string updateStockSql)
        {
            return !string.IsNullOrWhiteSpace(updateStockSql) &&
                updateStockSql.Contains("ExpDate=CASE WHEN MedQty=0 THEN @ExpDate") &&
                updateStockSql.Contains("WHEN ExpDate IS NULL OR ExpDate>@ExpDate THEN @ExpDate") &&
                updateStockSql.Contains("MedQty=MedQty+@Quantity");
        }

        /// <summary>
        /// Uses the same statement without the MedQty=0 branch, which must fail the contract. It
        /// then shows the two rules disagree on a sample case.
        /// </summary>
        private static void VerifyExpiryDateUpdateNegativeControl()
        {
            const string Flawed =
                "UPDATE dbo.MedicineTb1\n" +
                "SET MedQty=MedQty+@Quantity,\n" +
                "    ProdDate=CASE WHEN ProdDate IS NULL OR ProdDate>@ProdDate THEN @ProdDate ELSE ProdDate END,\n" +
                "    ExpDate=CASE WHEN ExpDate IS NULL OR ExpDate>@ExpDate THEN @ExpDate ELSE ExpDate END\n" +
                "WHERE MedName=@MedName;";
            Require(!SatisfiesExpiryDateUpdateContract(Flawed), "العقدة لم تكشف السلوك المعطوب القديم لتحديث ExpDate.");
            // Old rule keeps the earlier date 2025-06-01 against incoming 2030-01-01. The new rule
            // with balance 0 takes 2030-01-01. With balance 5 it keeps the earlier incoming
            // 2025-06-01 over 2027-01-01.
            Require(OldExpDateRule(new DateTime(2025, 6, 1), new DateTime(2030, 1, 1)) == new DateTime(2025, 6, 1) &&
                NewExpDateRule(0, new DateTime(2025, 6, 1), new DateTime(2030, 1, 1)) == new DateTime(2030, 1, 1) &&
                NewExpDateRule(5, new DateTime(2027, 1, 1), new DateTime(2025, 6, 1)) == new DateTime(2025, 6, 1),
                "محاكاة القاعدتين (القديمة/الجديدة) لم تُظهر الفرق المطلوب.");
        }

        /// <summary>
        /// Earliest-date rule: the incoming date replaces the current one only when it is earlier.
        /// </summary>
        private static DateTime OldExpDateRule(DateTime current, DateTime incoming)
        {
            return current > incoming ? incoming : current;
        }

        /// <summary>
        /// Mirrors the SQL CASE in C#: an empty balance adopts the incoming batch date regardless
        /// of order; otherwise the earliest-date rule applies.
        /// </summary>
        private static DateTime NewExpDateRule(int balanceBefore, DateTime current, DateTime incoming)
        {
            return balanceBefore == 0 ? incoming : OldExpDateRule(current, incoming);
        }

        /// <summary>
        /// Both SQL texts are private constants of the repository, read through non-public static
        /// reflection. A rename makes GetField return null and throws.
        /// </summary>
        private static void VerifyLotReconciliationContract()
        {
            Type repository = typeof(SqlInventoryIntegrityReadRepository);
            string integritySql = (string)repository.GetField("IntegritySql", BindingFlags.Static | BindingFlags.NonPublic).GetRawConstantValue();
            string lotSql = (string)repository.GetField("LotReconciliationSql", BindingFlags.Static | BindingFlags.NonPublic).GetRawConstantValue();
            Require(SatisfiesLotReconciliationContract(integritySql, lotSql), "استعلام سلامة المخزون لا يشمل مطابقة MedQty مع مجموع الدفعات.");
        }

        /// <summary>
        /// Structural substring checks only. The integrity query must keep its ordered-movements
        /// CTE. The lot query must sum remaining lot quantities and compare them with MedQty
        /// converted to DECIMAL(18,3). It must also emit the mismatch status text and be combined
        /// via UNION ALL.
        /// </summary>
        private static bool SatisfiesLotReconciliationContract(string integritySql, string lotReconciliationSql)
        {
            return !string.IsNullOrWhiteSpace(integritySql) &&
                integritySql.Contains("WITH OrderedMovements AS") &&
                !string.IsNullOrWhiteSpace(lotReconciliationSql) &&
                lotReconciliationSql.Contains("SUM(QuantityRemaining)") &&
                lotReconciliationSql.Contains("CONVERT(DECIMAL(18,3), m.MedQty)") &&
                lotReconciliationSql.Contains("الرصيد المجمع لا يطابق مجموع الدفعات") &&
                lotReconciliationSql.Contains("UNION ALL");
        }

        /// <summary>
        /// Pairs the real integrity SQL with an empty and a trivial lot query, so the result
        /// depends only on the lot-query clauses.
        /// </summary>
        private static void VerifyLotReconciliationNegativeControl()
        {
            string integritySql = (string)typeof(SqlInventoryIntegrityReadRepository).GetField("IntegritySql", BindingFlags.Static | BindingFlags.NonPublic).GetRawConstantValue();
            Require(!SatisfiesLotReconciliationContract(integritySql, string.Empty), "العقدة لم تكشف غياب فرع مطابقة الدفعات.");
            Require(!SatisfiesLotReconciliationContract(integritySql, "SELECT 1"), "العقدة لم تكشف فرع مطابقة بلا شرط مقارنة.");
        }

        /// <summary>
        /// Destructive scenarios run only when the requested database name, trimmed, ends in "_qa"
        /// (case-insensitive); otherwise UnauthorizedAccessException is thrown before any
        /// connection is made.
        /// </summary>
        internal static void RunOwnedQaLive(string serverName, string databaseName)
        {
            if (string.IsNullOrWhiteSpace(databaseName) || !databaseName.Trim().EndsWith("_qa", StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("سيناريوهات المال الحية مسموحة على قاعدة QA فقط.");
            }
            using (SqlConnection connection = new SqlConnection(Database.BuildSettingsConnectionString(serverName, databaseName, true)))
            {
                connection.Open();
                // Compares the database actually opened with the requested name. This catches a
                // connection string that lands somewhere other than the checked QA database.
                if (!string.Equals(connection.Database, databaseName.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("قاعدة الاتصال لا تطابق قاعدة QA المطلوبة.");
                }
                // The manual inventory path is what is being tested, so the run refuses when
                // commercial mode is requested on this database.
                if (CommercialSchemaInstaller.IsFullCommercialModeRequested(connection, null))
                {
                    throw new InvalidOperationException("هذا الفحص مخصص لمسار المخزون اليدوي؛ وضع QA التجاري مفعل.");
                }
                // A 12-hex-character GUID suffix keeps the medicine name unique per run, so
                // leftovers from another run cannot collide with it.
                string medicineName = "QA-ML-FIX-" + Guid.NewGuid().ToString("N").Substring(0, 12);
                // All scenarios share one transaction and one medicine. Each scenario starts from
                // the quantities and prices the previous one left behind.
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    try
                    {
                        InsertTestMedicine(connection, transaction, medicineName);
                        RunMovementJournalLiveScenarios(connection, transaction, medicineName);
                        RunExpiryDateLiveScenarios(connection, transaction, medicineName);
                        RunLotReconciliationLiveScenarios(connection, transaction, medicineName);
                        // Runs last because it closes or creates the accounting period covering
                        // today. Any scenario posted after it would be rejected.
                        RunClosedPeriodLiveScenario(connection, transaction, medicineName);
                    }
                    finally
                    {
                        // Rollback runs on success and on failure alike. On failure the exception
                        // still propagates and the residue check below is skipped.
                        transaction.Rollback();
                    }
                }
                // Runs with no transaction after the rollback. Any surviving test row means
                // something committed outside the rolled-back transaction.
                if (Scalar(connection, null, "SELECT COUNT(*) FROM dbo.MedicineTb1 WHERE MedName=@Name;", "@Name", medicineName) != 0)
                {
                    throw new InvalidOperationException("لم تُسترجع بيانات سيناريو المال الحي؛ بقي صنف الاختبار.");
                }
                Console.WriteLine("PASS MoneyLedgerFixes live QA (rolled back): ML-04 journal per manual movement (receipt/issue/adjustment both ways/opening, idempotent retry, zero-cost rejection), ML-10 ExpDate zero-balance rule on the production update command, ML-05 MedQty↔lots reconciliation row appears and clears, closed-period rejection.");
            }
        }

        /// <summary>
        /// Seeds quantity 5, buying price 6 and selling price 10. The later expected journal
        /// amounts rely on the buying price being 6. The barcode is the name with dashes removed
        /// and a QA prefix.
        /// </summary>
        private static void InsertTestMedicine(SqlConnection connection, SqlTransaction transaction, string medicineName)
        {
            Exec(connection, transaction,
                "INSERT INTO dbo.MedicineTb1 (MedName, Barcode, Bprice, Sprice, MedQty, ProdDate, ExpDate, CompName)\nVALUES (@Name, @Barcode, 6, 10, 5, @Prod, @Exp, N'QA');",
                "@Name", medicineName, "@Barcode", "QA" + medicineName.Replace("-", string.Empty), "@Prod", new DateTime(2026, 1, 1), "@Exp", new DateTime(2027, 1, 1));
        }

        /// <summary>
        /// Posts through the real service using the transaction-bound repository below. It reads
        /// MedQty before each adjustment because adjustment requests carry a target quantity, not a
        /// delta.
        /// </summary>
        private static void RunMovementJournalLiveScenarios(SqlConnection connection, SqlTransaction transaction, string medicineName)
        {
            OperationActor actor = new OperationActor { UserName = "QA-MoneyLedger", UserRole = "QAVerifier" };
            // The second constructor argument is a predicate that returns true for any input.
            InventoryPostService service = new InventoryPostService(new TransactionRepository(connection, transaction), _ => true);
            string receipt = "QA-ML04-REC-" + Guid.NewGuid().ToString("N").Substring(0, 10);
            // A receipt passes its own unit cost 5.0, so 2 units are expected to journal 10.00
            // rather than use the stored buying price.
            InventoryPostResult result = service.Post(new InventoryPostRequest(InventoryPostKind.Receipt, receipt, medicineName, 2, 5.0m, "QA ML-04 receipt"), actor);
            // A first post must report delta 2 and must not be flagged as already posted.
            Require(result.Delta == 2 && !result.AlreadyPosted, "نتيجة التوريد الحيّة تغيّرت.");
            VerifyJournal(connection, transaction, "StockReceipt", receipt, "1200", "4200", 10.00m);
            // Exactly one movement row and one audit row must mention the receipt id. Audit rows
            // are matched by the id appearing anywhere in Details.
            Require(Scalar(connection, transaction, "SELECT COUNT(*) FROM dbo.InventoryMovementsTb WHERE SourceId=@Id;", "@Id", receipt) == 1, "حركة التوريد الحيّة لم تُكتب مرة واحدة.");
            Require(Scalar(connection, transaction, "SELECT COUNT(*) FROM dbo.AuditLogTb WHERE CHARINDEX(@Id, Details)>0;", "@Id", receipt) == 1, "سجل تدقيق التوريد الحيّ لم يُكتب مرة واحدة.");
            // Reposting the same source id must report AlreadyPosted and leave a single journal
            // entry, so retries are idempotent.
            Require(service.Post(new InventoryPostRequest(InventoryPostKind.Receipt, receipt, medicineName, 2, 5.0m, "QA ML-04 receipt"), actor).AlreadyPosted, "إعادة طلب التوريد لم تُعرف كمكررة.");
            Require(CountJournal(connection, transaction, "StockReceipt", receipt) == 1, "إعادة التوريد أنشأت قيدًا ثانيًا.");
            string issue = "QA-ML04-ISS-" + Guid.NewGuid().ToString("N").Substring(0, 10);
            // An issue with no unit cost is expected to journal 6.00 for one unit, which matches
            // the seeded buying price of 6.
            service.Post(new InventoryPostRequest(InventoryPostKind.Issue, issue, medicineName, 1, null, "QA ML-04 issue"), actor);
            VerifyJournal(connection, transaction, "StockIssue", issue, "5200", "1200", 6.00m);
            string adjustUp = "QA-ML04-ADJU-" + Guid.NewGuid().ToString("N").Substring(0, 10);
            int current = Scalar(connection, transaction, "SELECT MedQty FROM dbo.MedicineTb1 WHERE MedName=@Name;", "@Name", medicineName);
            // Target current+3 gives delta +3, and 3 × 6 = 18.00 lands on the gain side (debit
            // 1200, credit 4200).
            service.Post(new InventoryPostRequest(InventoryPostKind.Adjustment, adjustUp, medicineName, current + 3, null, "QA ML-04 adjustment up"), actor);
            VerifyJournal(connection, transaction, "StockAdjustment", adjustUp, "1200", "4200", 18.00m);
            string adjustDown = "QA-ML04-ADJD-" + Guid.NewGuid().ToString("N").Substring(0, 10);
            current = Scalar(connection, transaction, "SELECT MedQty FROM dbo.MedicineTb1 WHERE MedName=@Name;", "@Name", medicineName);
            // Target current−4 gives delta −4, journaled as 4 × 6 = 24.00 on the loss side (debit
            // 5200, credit 1200).
            service.Post(new InventoryPostRequest(InventoryPostKind.Adjustment, adjustDown, medicineName, current - 4, null, "QA ML-04 adjustment down"), actor);
            VerifyJournal(connection, transaction, "StockAdjustment", adjustDown, "5200", "1200", 24.00m);
            string zeroDelta = "QA-ML04-ZERO-" + Guid.NewGuid().ToString("N").Substring(0, 10);
            current = Scalar(connection, transaction, "SELECT MedQty FROM dbo.MedicineTb1 WHERE MedName=@Name;", "@Name", medicineName);
            // Posting the current quantity as target gives delta 0, which must produce no journal
            // entry.
            Require(service.Post(new InventoryPostRequest(InventoryPostKind.Adjustment, zeroDelta, medicineName, current, null, "QA ML-04 zero delta"), actor).Delta == 0 &&
                CountJournal(connection, transaction, "StockAdjustment", zeroDelta) == 0,
                "حركة بلا فرق كمية أنشأت قيدًا محاسبيًا.");
            string opening = "QA-ML04-OPN-" + Guid.NewGuid().ToString("N").Substring(0, 10);
            current = Scalar(connection, transaction, "SELECT MedQty FROM dbo.MedicineTb1 WHERE MedName=@Name;", "@Name", medicineName);
            // Opening stock +2 is expected as 2 × 6 = 12.00 against capital 3000.
            service.Post(new InventoryPostRequest(InventoryPostKind.OpeningStock, opening, medicineName, current + 2, null, "QA ML-04 opening"), actor);
            VerifyJournal(connection, transaction, "OpeningStock", opening, "1200", "3000", 12.00m);
            // Zeroing the buying price makes the next issue cost-less, which the service must
            // refuse.
            Exec(connection, transaction, "UPDATE dbo.MedicineTb1 SET Bprice=0 WHERE MedName=@Name;", "@Name", medicineName);
            string zeroCost = "QA-ML04-ZC-" + Guid.NewGuid().ToString("N").Substring(0, 10);
            bool rejected = false;
            // Only an InvalidOperationException whose message contains the zero-value wording
            // counts as a rejection; other messages leave rejected false.
            try { service.Post(new InventoryPostRequest(InventoryPostKind.Issue, zeroCost, medicineName, 1, null, "QA ML-04 zero cost"), actor); }
            catch (InvalidOperationException ex) { rejected = ex.Message.Contains("قيمة صفر"); }
            Require(rejected, "حركة بلا تكلفة لم تُرفض برسالة القيمة الصفرية.");
            // A rejected post must leave neither a journal entry nor a movement row for its source
            // id.
            Require(CountJournal(connection, transaction, "StockIssue", zeroCost) == 0 &&
                Scalar(connection, transaction, "SELECT COUNT(*) FROM dbo.InventoryMovementsTb WHERE SourceId=@Id;", "@Id", zeroCost) == 0,
                "محاولة التكلفة الصفرية تركت أثرًا.");
            // Restores the buying price to 6 so later scenarios start from the seeded cost.
            Exec(connection, transaction, "UPDATE dbo.MedicineTb1 SET Bprice=6 WHERE MedName=@Name;", "@Name", medicineName);
            Require(InventoryMovementJournalMapping.ComputeMovementAmount(2, 5.0m) == 10.00m, "محاكاة فجوة ML-04 تغيّرت.");
        }

        /// <summary>
        /// Drives the production update command directly, resetting MedQty between steps to choose
        /// which ExpDate branch runs.
        /// </summary>
        private static void RunExpiryDateLiveScenarios(SqlConnection connection, SqlTransaction transaction, string medicineName)
        {
            Exec(connection, transaction, "UPDATE dbo.MedicineTb1 SET MedQty=5, ExpDate=@Exp WHERE MedName=@Name;", "@Name", medicineName, "@Exp", new DateTime(2027, 1, 1));
            // Balance 5 with current 2027-01-01 and incoming 2025-06-01: the earlier incoming date
            // must win.
            RunUpdateStock(connection, transaction, medicineName, 3, new DateTime(2026, 1, 1), new DateTime(2025, 6, 1));
            DateTime? afterPositiveBalance = ReadExpDate(connection, transaction, medicineName);
            Require(afterPositiveBalance.HasValue && afterPositiveBalance.Value == new DateTime(2025, 6, 1), "قاعدة الأقل للرصيد القائم لم تُطبَّق.");
            // Forcing MedQty to 0 makes the next update take the incoming 2030-01-01, even though
            // it is later than the stored 2025-06-01.
            Exec(connection, transaction, "UPDATE dbo.MedicineTb1 SET MedQty=0 WHERE MedName=@Name;", "@Name", medicineName);
            RunUpdateStock(connection, transaction, medicineName, 2, new DateTime(2026, 1, 1), new DateTime(2030, 1, 1));
            DateTime? zeroBalance = ReadExpDate(connection, transaction, medicineName);
            Require(zeroBalance.HasValue && zeroBalance.Value == new DateTime(2030, 1, 1), "قاعدة الرصيد الصفر لم تعتمد تاريخ الدفعة الجديدة.");
            // Confirms the stored date differs from what the earliest-date rule alone would have
            // produced here (2025-06-01).
            Require(OldExpDateRule(new DateTime(2025, 6, 1), new DateTime(2030, 1, 1)) != zeroBalance.Value, "التاريخ ما زال كما في السلوك المعطوب القديم.");
            // The previous update left MedQty at 2, so the balance is zeroed again. This shows an
            // incoming earlier date (2024-03-03) is also adopted as-is.
            Exec(connection, transaction, "UPDATE dbo.MedicineTb1 SET MedQty=0 WHERE MedName=@Name;", "@Name", medicineName);
            RunUpdateStock(connection, transaction, medicineName, 1, new DateTime(2026, 1, 1), new DateTime(2024, 3, 3));
            DateTime? earlierBatch = ReadExpDate(connection, transaction, medicineName);
            Require(earlierBatch.HasValue && earlierBatch.Value == new DateTime(2024, 3, 3), "اعتماد تاريخ الدفعة الجديدة عند الرصيد الصفر لم يكتمل.");
        }

        /// <summary>
        /// Skips with a console message instead of failing when the lots table does not exist in
        /// this QA database.
        /// </summary>
        private static void RunLotReconciliationLiveScenarios(SqlConnection connection, SqlTransaction transaction, string medicineName)
        {
            if (Scalar(connection, transaction, "SELECT CASE WHEN OBJECT_ID(N'dbo.InventoryLotsTb', N'U') IS NULL THEN 0 ELSE 1 END;") != 1)
            {
                Console.WriteLine("SKIP MoneyLedgerFixes ML-05 live: جدول الدفعات غير موجود في قاعدة QA هذه.");
                return;
            }
            // Adds one unrecalled lot with 3 remaining, expiring a year from today. Because the
            // medicine is new, this is its only lot.
            Exec(connection, transaction,
                "INSERT INTO dbo.InventoryLotsTb (LotId, MedName, BatchNumber, ExpiryDate, UnitCost, QuantityReceived, QuantityRemaining, IsRecalled)\nVALUES (NEWID(), @Name, N'QA-ML05', DATEADD(year, 1, CAST(GETDATE() AS date)), 6, 3, 3, 0);",
                "@Name", medicineName);
            // MedQty 11 against a lot total of 3 must produce the mismatch row for this medicine.
            Exec(connection, transaction, "UPDATE dbo.MedicineTb1 SET MedQty=11 WHERE MedName=@Name;", "@Name", medicineName);
            Require(ContainsStatus(InventoryService.GetMovementIntegrityIssues(connection, transaction), medicineName,
                "الرصيد المجمع لا يطابق مجموع الدفعات"), "صف مطابقة MedQty مع الدفعات لم يظهر عند وجود فرق.");
            // Setting MedQty to 3 matches the lot total, so the mismatch row must disappear.
            Exec(connection, transaction, "UPDATE dbo.MedicineTb1 SET MedQty=3 WHERE MedName=@Name;", "@Name", medicineName);
            Require(!ContainsStatus(InventoryService.GetMovementIntegrityIssues(connection, transaction), medicineName,
                "الرصيد المجمع لا يطابق مجموع الدفعات"), "صف المطابقة بقي بعد إصلاح الفرق.");
        }

        /// <summary>
        /// Makes the period covering today closed, either by inserting a one-day closed period or
        /// by closing open ones. It then expects a receipt to be refused.
        /// </summary>
        private static void RunClosedPeriodLiveScenario(SqlConnection connection, SqlTransaction transaction, string medicineName)
        {
            string sourceId = "QA-ML04-CLOSED-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            OperationActor actor = new OperationActor { UserName = "QA-MoneyLedger", UserRole = "QAVerifier" };
            InventoryPostService service = new InventoryPostService(new TransactionRepository(connection, transaction), _ => true);
            // Set only when this method inserted or updated a period, so the finally block reopens
            // only rows it marked.
            bool changedPeriod = false;
            try
            {
                // When no period covers today, a closed period starting and ending today is
                // inserted.
                if (Scalar(connection, transaction, "SELECT COUNT(*) FROM dbo.AccountingPeriodsTb WHERE CAST(GETDATE() AS date) BETWEEN StartDate AND EndDate;") == 0)
                {
                    Exec(connection, transaction,
                        "INSERT INTO dbo.AccountingPeriodsTb (PeriodId, StartDate, EndDate, Status, ClosedAtUtc, ClosedBy, Notes)\nVALUES (NEWID(), CAST(GETDATE() AS date), CAST(GETDATE() AS date), N'Closed', SYSUTCDATETIME(), N'QA', N'QA ML-04 closed period');");
                    changedPeriod = true;
                }
                else
                {
                    // Otherwise only periods still open and covering today are closed. An already
                    // closed period leaves changedPeriod false, and the post must still be
                    // rejected.
                    changedPeriod = Exec(connection, transaction,
                        "UPDATE dbo.AccountingPeriodsTb\nSET Status=N'Closed', ClosedAtUtc=SYSUTCDATETIME(), ClosedBy=N'QA', Notes=N'QA ML-04 closed period'\nWHERE Status=N'Open' AND CAST(GETDATE() AS date) BETWEEN StartDate AND EndDate;") > 0;
                }
                bool rejected = false;
                // A rejection counts only if the message contains the closed-period wording; any
                // other InvalidOperationException leaves rejected false.
                try { service.Post(new InventoryPostRequest(InventoryPostKind.Receipt, sourceId, medicineName, 1, 5.0m, "QA ML-04 closed period"), actor); }
                catch (InvalidOperationException ex) { rejected = ex.Message.Contains("مقفلة"); }
                Require(rejected, "حركة على فترة مقفلة لم تُرفض داخل مسار التنفيذ.");
                Require(CountJournal(connection, transaction, "StockReceipt", sourceId) == 0, "الرفض خلف قيدًا محاسبيًا.");
            }
            finally
            {
                // Reopens only rows carrying this scenario's closer and note markers. The
                // enclosing rollback discards these changes as well.
                if (changedPeriod)
                {
                    Exec(connection, transaction,
                        "UPDATE dbo.AccountingPeriodsTb\nSET Status=N'Open', ClosedAtUtc=NULL, ClosedBy=NULL, Notes=NULL\nWHERE Status=N'Closed' AND ClosedBy=N'QA' AND Notes=N'QA ML-04 closed period';");
                }
            }
        }

        /// <summary>
        /// Builds the same command the purchase path uses and requires it to touch exactly one row,
        /// so a missing or duplicated medicine name fails immediately.
        /// </summary>
        private static void RunUpdateStock(SqlConnection connection, SqlTransaction transaction, string medicineName, int quantity, DateTime productionDate, DateTime expiryDate)
        {
            using (SqlCommand command = PurchaseInvoiceOperation.CreateUpdateStockCommand(connection, transaction, new PurchaseInvoiceLineRequest
            {
                MedicineName = medicineName,
                Quantity = quantity,
                ProductionDate = productionDate,
                ExpiryDate = expiryDate
            }))
            {
                if (command.ExecuteNonQuery() != 1)
                {
                    throw new InvalidOperationException("أمر تحديث مخزون المشتريات لم يطابق صنفًا واحدًا.");
                }
            }
        }

        /// <summary>
        /// Returns null both when no row matches and when ExpDate is NULL.
        /// </summary>
        private static DateTime? ReadExpDate(SqlConnection connection, SqlTransaction transaction, string medicineName)
        {
            using (SqlCommand command = new SqlCommand("SELECT ExpDate FROM dbo.MedicineTb1 WHERE MedName=@Name;", connection, transaction))
            {
                command.Parameters.Add("@Name", SqlDbType.NVarChar, 200).Value = medicineName;
                object value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(value);
            }
        }

        /// <summary>
        /// Collects every line of every entry with this source type and id, ordered by line id.
        /// Exactly two rows are required: the first a pure debit on the debit account, the second a
        /// pure credit on the credit account, both equal to the amount.
        /// </summary>
        private static void VerifyJournal(SqlConnection connection, SqlTransaction transaction, string sourceType, string sourceId, string debitAccount, string creditAccount, decimal amount)
        {
            List<KeyValuePair<string, decimal[]>> rows = new List<KeyValuePair<string, decimal[]>>();
            using (SqlCommand command = new SqlCommand(
                "SELECT l.AccountCode, l.Debit, l.Credit\nFROM dbo.JournalEntryLinesTb l JOIN dbo.JournalEntriesTb e ON e.JournalEntryId = l.JournalEntryId\nWHERE e.SourceType=@Type AND e.SourceId=@Id ORDER BY l.JournalEntryLineId;",
                connection, transaction))
            {
                command.Parameters.Add("@Type", SqlDbType.NVarChar, 50).Value = sourceType;
                command.Parameters.Add("@Id", SqlDbType.NVarChar, 50).Value = sourceId;
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(new KeyValuePair<string, decimal[]>(reader.GetString(0), new[] { reader.GetDecimal(1), reader.GetDecimal(2) }));
                    }
                }
            }
            // Four or more rows (two entries) or reversed line order also fail here.
            if (rows.Count != 2 || rows[0].Key != debitAccount || rows[1].Key != creditAccount ||
                rows[0].Value[0] != amount || rows[0].Value[1] != 0m || rows[1].Value[1] != amount || rows[1].Value[0] != 0m)
            {
                throw new InvalidOperationException("قيد " + sourceType + "/" + sourceId + " لا يطابق خريطة الحسابات والمبلغ المتوقع " + amount.ToString("0.00") + ".");
            }
        }

        /// <summary>
        /// Counts journal headers rather than lines, so duplicate postings and absent journals are
        /// both visible.
        /// </summary>
        private static int CountJournal(SqlConnection connection, SqlTransaction transaction, string sourceType, string sourceId)
        {
            return Scalar(connection, transaction, "SELECT COUNT(*) FROM dbo.JournalEntriesTb WHERE SourceType=@Type AND SourceId=@Id;", "@Type", sourceType, "@Id", sourceId);
        }

        /// <summary>
        /// Matches on the item and status columns of the integrity result by exact string equality.
        /// </summary>
        private static bool ContainsStatus(DataTable issues, string medicineName, string status)
        {
            foreach (DataRow row in issues.Rows)
            {
                if (Convert.ToString(row["الصنف"]) == medicineName && Convert.ToString(row["الحالة"]) == status)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Pairs alternate parameter name and value, each bound as NVarChar(200). A trailing
        /// unpaired element is ignored by the loop condition. A null or DBNull result reads as 0.
        /// </summary>
        private static int Scalar(SqlConnection connection, SqlTransaction transaction, string sql, params object[] pairs)
        {
            using (SqlCommand command = new SqlCommand(sql, connection, transaction))
            {
                for (int index = 0; index + 1 < pairs.Length; index += 2)
                {
                    command.Parameters.Add(Convert.ToString(pairs[index]), SqlDbType.NVarChar, 200).Value = pairs[index + 1];
                }
                object value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
            }
        }

        /// <summary>
        /// Like Scalar, but DateTime values bind as DateTime and everything else as NVarChar(200).
        /// It returns the affected row count, which the closed-period scenario uses to detect
        /// whether it changed anything.
        /// </summary>
        private static int Exec(SqlConnection connection, SqlTransaction transaction, string sql, params object[] pairs)
        {
            using (SqlCommand command = new SqlCommand(sql, connection, transaction))
            {
                for (int index = 0; index + 1 < pairs.Length; index += 2)
                {
                    string name = Convert.ToString(pairs[index]);
                    object value = pairs[index + 1];
                    command.Parameters.Add(name, value is DateTime ? SqlDbType.DateTime : SqlDbType.NVarChar, 200).Value = value;
                }
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Routes each service post through PostInTransaction on the shared connection and
        /// transaction. This keeps every write inside the transaction that RunOwnedQaLive rolls
        /// back.
        /// </summary>
        private sealed class TransactionRepository : IInventoryPostRepository
        {
            private readonly SqlConnection connection;
            private readonly SqlTransaction transaction;

            internal TransactionRepository(SqlConnection connection, SqlTransaction transaction)
            {
                this.connection = connection;
                this.transaction = transaction;
            }

            public InventoryPostResult Post(InventoryPostRequest request, OperationActor actor)
            {
                return SqlInventoryPostRepository.PostInTransaction(connection, transaction, request, actor);
            }
        }
    }
}
