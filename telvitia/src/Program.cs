/*
 * Reports whether full commercial inventory mode is on, and runs a QA check that imported purchase
 * invoices are written atomically and leave nothing behind. Run refuses any database whose name
 * lacks a QA, test or sandbox suffix, then reads a sample medicine, employee and system currency
 * and records baseline row counts. It checks the purchase tax guard in a probe transaction and
 * builds one validated import row. It then issues four purchases: payable, cash, one with a forced
 * failure and one with a duplicate source. Each is checked inside its own transaction by
 * VerifyInTransaction, and afterwards every table is compared against the baselines on a fresh
 * connection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// Opens a new connection on each call; any exception while opening or querying yields false,
    /// so an unreachable server reads the same as a non-commercial database.
    /// </summary>
    internal sealed class PurchaseInventoryModeProvider : IPurchaseInventoryModeProvider
    {
        public bool IsCommercialInventoryEnabled()
        {
            using (var connection = Database.CreateConnection())
            {
                try
                {
                    connection.Open();
                    return CommercialSchemaInstaller.IsFullCommercialMode(connection, null);
                }
                catch
                {
                    return false;
                }
                finally
                {
                    // Closes only when open; the using block still disposes the connection on
                    // every path.
                    if (connection.State == System.Data.ConnectionState.Open)
                        connection.Close();
                }
            }
        }
    }

    /// <summary>
    /// Throws on the first mismatch and writes a PASS line to the console as each stage succeeds;
    /// no state is kept between runs.
    /// </summary>
    internal static class QaPurchaseInvoiceRollbackVerification
    {
        /// <summary>
        /// Order matters here: the database name is guarded before any connection is made,
        /// baselines are read before any purchase is issued, and the closing checks compare against
        /// those baselines.
        /// </summary>
        internal static void Run(string serverName, string databaseName)
        {
            EnsureQa(databaseName);
            string connectionString = Database.BuildSettingsConnectionString(
                serverName,
                databaseName,
                true);
            // "QA-PUR-" is 7 characters and is followed by 20 upper-case hex digits, 27 in all,
            // which fits the NVarChar(50) id parameters and gives the batch number's Substring(7,
            // 12) twelve GUID digits.
            string purchaseId = "QA-PUR-" + Guid.NewGuid().ToString("N").Substring(0, 20).ToUpperInvariant();
            string medicine;
            string supplier;
            string user;
            string currency;
            int stockBefore;
            bool commercial;
            // The detail id is the current UTC tick count as all-digit text; the cash run requests
            // this value plus one.
            string firstDetailId = DateTime.UtcNow.Ticks.ToString();
            // Baseline counts, each compared after all four runs; lots are counted only in
            // commercial mode and stay 0 otherwise.
            int auditBefore, journalBefore, movementBefore, purchasesBefore, detailsBefore, importSourcesBefore, lotsBefore;
            object prodBefore, expBefore;
            using (var setup = new SqlConnection(connectionString))
            {
                setup.Open();
                // Takes the alphabetically first named medicine; its company name serves as the
                // supplier and its quantity as the stock that each run must raise by exactly one.
                using (var medicineCommand = new SqlCommand(
                    "SELECT TOP(1) m.MedName,m.CompName,m.MedQty\r\n" +
                    "FROM dbo.MedicineTb1 m WHERE m.MedName IS NOT NULL ORDER BY m.MedName;",
                    setup))
                using (var reader = medicineCommand.ExecuteReader())
                {
                    if (!reader.Read())
                        throw new InvalidOperationException("لا يوجد دواء في QA لاختبار المشتريات.");
                    medicine = Convert.ToString(reader[0]);
                    supplier = Convert.ToString(reader[1]);
                    stockBefore = Convert.ToInt32(reader[2]);
                }
                user = ScalarText(setup, "SELECT TOP(1) EmpName FROM dbo.EmployeeTb1 ORDER BY EmpId;");
                currency = ScalarText(setup,
                    "SELECT TOP(1) CurrencyCode FROM dbo.CurrencySettingsTb WHERE IsSystemCurrency=1 ORDER BY CurrencyId;");
                // Convert.ToString turns a missing row or a NULL into empty text, which these
                // checks reject before any purchase is attempted.
                if (string.IsNullOrWhiteSpace(currency))
                    throw new InvalidOperationException("عملة النظام غير محددة في QA.");
                if (string.IsNullOrWhiteSpace(user))
                    throw new InvalidOperationException("لا يوجد موظف في QA لاختبار المشتريات.");
                // This flag decides whether a batch number is sent, whether lots are baselined and
                // whether each run must produce exactly one lot.
                commercial = CommercialSchemaInstaller.IsFullCommercialMode(setup, null);

                auditBefore = Count(setup, "SELECT COUNT(1) FROM dbo.AuditLogTb;");
                journalBefore = Count(setup, "SELECT COUNT(1) FROM dbo.JournalEntriesTb;");
                movementBefore = Count(setup, "SELECT COUNT(1) FROM dbo.InventoryMovementsTb;");
                purchasesBefore = Count(setup, "SELECT COUNT(*) FROM dbo.PurchasesTb;");
                detailsBefore = Count(setup, "SELECT COUNT(*) FROM dbo.PurchaseDetailsTb;");
                importSourcesBefore = Count(setup, "SELECT COUNT(*) FROM dbo.ImportedInvoiceSourceTb;");
                lotsBefore = commercial ? Count(setup, "SELECT COUNT(*) FROM dbo.InventoryLotsTb;") : 0;
                // The dates are kept as raw objects, so the later Equals also matches a NULL date,
                // read as DBNull, against itself.
                prodBefore = Scalar(setup, "SELECT ProdDate FROM dbo.MedicineTb1 WHERE MedName=@Value;", medicine);
                expBefore = Scalar(setup, "SELECT ExpDate FROM dbo.MedicineTb1 WHERE MedName=@Value;", medicine);

                // The effective rate must pass the tax guard, and a different rate must be
                // rejected; the rollback runs before the outcome is judged, so the probe never
                // commits.
                using (var probe = setup.BeginTransaction())
                {
                    decimal effectiveTax = AccountingService.GetEffectiveTaxRate(setup, probe);
                    ImportedInvoiceApprovalGuard.EnsurePurchaseTax(setup, probe, effectiveTax);
                    bool taxRejected = false;
                    try
                    {
                        // This picks a rate that differs from the effective one: 0 tests 1, and
                        // any other rate tests 0. Only InvalidOperationException counts as a
                        // rejection; any other exception escapes Run.
                        ImportedInvoiceApprovalGuard.EnsurePurchaseTax(setup, probe, effectiveTax == 0m ? 1m : 0m);
                    }
                    catch (InvalidOperationException)
                    {
                        taxRejected = true;
                    }
                    probe.Rollback();
                    if (!taxRejected)
                        throw new InvalidOperationException("اختبار QA قبل ضريبة شراء مستورد لا تطابق السياسة الفعالة.");
                }
            }
            // One row of quantity 1 at unit price 1, with no discount or tax, so the expected
            // total and every journal amount checked below is 1.
            var candidate = InvoiceImportValidation.Validate(
                InvoiceImportMode.ImportAndApprove,
                "QA-PurchaseRollback",
                new[]
                {
                    new InvoiceImportRow
                    {
                        // The purchase id doubles as the source invoice id, which the registry and
                        // the final cleanup lookup use. In commercial mode the batch number is
                        // "QA-" plus twelve GUID digits; otherwise it is empty.
                        SourceInvoiceId = purchaseId,
                        LineNumber = 1,
                        Kind = ImportedInvoiceKind.Purchase,
                        InvoiceDate = DateTime.Now,
                        PartyName = supplier,
                        CurrencyCode = currency,
                        MedicineName = medicine,
                        Quantity = 1m,
                        UnitPrice = 1m,
                        InvoiceDiscountPercent = 0m,
                        TaxRatePercent = 0m,
                        PriceTaxMode = "Inclusive",
                        PaymentMethod = "Payable",
                        Notes = "QA rollback purchase verification",
                        ProductionDate = DateTime.Today.AddDays(-1),
                        ExpiryDate = DateTime.Today.AddYears(1),
                        BatchNumber = commercial ? "QA-" + purchaseId.Substring(7, 12) : string.Empty
                    }
                })[0];
            // Maps the validated candidate using the commercial flag; the desired ids are set next
            // so that checks inside and after the transaction can find rows by known keys.
            var request = InvoiceImportApprovalMapping.Purchase(
                candidate,
                new OperationActor { UserName = user, UserRole = "QAVerifier" },
                commercial);
            request.DesiredPurchaseId = purchaseId;
            request.Lines[0].DesiredDetailId = firstDetailId;
            // Gets a connection factory rather than a connection, so each issue opens its own
            // connection.
            var operation = new PurchaseInvoiceOperation(() => new SqlConnection(connectionString));
            // The callback receives the operation's connection, its transaction and the posted id,
            // and checks the writes before the transaction ends. The same purchase id is reused by
            // all four runs, and the closing checks require that none of them left rows behind.
            var result = operation.IssueForVerificationRollback(request, (connection, transaction, id) =>
            {
                VerifyInTransaction(connection, transaction, id, medicine, stockBefore, commercial, "Payable");
            });
            // The result must echo the requested id under ordinal comparison and report a total of
            // exactly 1.
            if (!string.Equals(result.PurchaseId, purchaseId, StringComparison.Ordinal) ||
                result.TotalAmount != 1m)
                throw new InvalidOperationException("نتيجة عملية المشتريات المتراجعة لم تحفظ هوية الطلب أو الإجمالي المتوقع.");
            // Reuses the validated line with only its payment method switched, and validates it
            // again so the cash request goes through the same mapping path.
            var cashCandidate = candidate.Lines[0];
            cashCandidate.PaymentMethod = "Cash";
            var cashCandidateSet = InvoiceImportValidation.Validate(
                InvoiceImportMode.ImportAndApprove,
                "QA-PurchaseRollback",
                new[] { cashCandidate });
            var cashRequest = InvoiceImportApprovalMapping.Purchase(
                cashCandidateSet[0],
                new OperationActor { UserName = user, UserRole = "QAVerifier" },
                commercial);
            cashRequest.DesiredPurchaseId = purchaseId;
            // Uses the payable run's detail id plus one; long.Parse succeeds because the tick text
            // holds only digits.
            cashRequest.Lines[0].DesiredDetailId = (long.Parse(firstDetailId) + 1L).ToString();
            var cashResult = operation.IssueForVerificationRollback(cashRequest, (connection, transaction, id) =>
                VerifyInTransaction(connection, transaction, id, medicine, stockBefore, commercial, "Cash"));
            if (cashResult.TotalAmount != 1m)
                throw new InvalidOperationException("نتيجة شراء Cash المستورد المتراجع غير صحيحة.");
            // Repeats the payable request but throws a known message once the in-transaction
            // checks pass. Only that exact message counts as success; any other exception
            // propagates out of Run.
            var inducedFailureRejected = false;
            try
            {
                operation.IssueForVerificationRollback(request, (connection, transaction, id) =>
                {
                    VerifyInTransaction(connection, transaction, id, medicine, stockBefore, commercial, "Payable");
                    throw new InvalidOperationException("QA induced purchase failure before commit");
                });
            }
            catch (InvalidOperationException exception) when (exception.Message == "QA induced purchase failure before commit")
            {
                inducedFailureRejected = true;
            }
            if (!inducedFailureRejected)
                throw new InvalidOperationException("QA induced failure did not reject the purchase.");
            Console.WriteLine("PASS: exception after stock/journal/source writes rejected the entire purchase.");

            // Records the same source identity a second time inside the transaction. Success
            // requires an InvalidOperationException whose message contains the phrase matched in
            // the filter.
            var duplicateSourceRejected = false;
            try
            {
                operation.IssueForVerificationRollback(request, (connection, transaction, id) =>
                {
                    VerifyInTransaction(connection, transaction, id, medicine, stockBefore, commercial, "Payable");
                    ImportedInvoiceSourceRegistry.Record(
                        connection,
                        transaction,
                        "Purchase",
                        "QA-PurchaseRollback",
                        purchaseId,
                        id);
                });
            }
            catch (InvalidOperationException exception) when (exception.Message.Contains("معتمدة سابقًا"))
            {
                duplicateSourceRejected = true;
            }
            if (!duplicateSourceRejected)
                throw new InvalidOperationException("QA duplicate import source was accepted.");
            Console.WriteLine("PASS: duplicate source identity in SQL rejected and the purchase rolled back.");

            // A fresh connection after all runs: the per-id lookups must find no header, line or
            // source row, and the table totals must equal the baselines.
            using (var check = new SqlConnection(connectionString))
            {
                check.Open();
                if (CountByValue(check, "SELECT COUNT(1) FROM dbo.PurchasesTb WHERE PurchaseId=@Value;", purchaseId) != 0 ||
                    CountByValue(check, "SELECT COUNT(1) FROM dbo.PurchaseDetailsTb WHERE PurchaseId=@Value;", purchaseId) != 0)
                    throw new InvalidOperationException("فشل تراجع اختبار فاتورة المشتريات؛ بقي رأس أو بند في QA.");
                if (CountByValue(check, "SELECT COUNT(1) FROM dbo.ImportedInvoiceSourceTb WHERE SourceInvoiceId=@Value;", purchaseId) != 0)
                    throw new InvalidOperationException("فشل تراجع سجل مصدر فاتورة المشتريات المستوردة.");
                // Stock must be back at the baseline, although each run saw baseline plus one
                // inside its transaction.
                if (Convert.ToInt32(Scalar(check, "SELECT MedQty FROM dbo.MedicineTb1 WHERE MedName=@Value;", medicine)) != stockBefore)
                    throw new InvalidOperationException("فشل تراجع اختبار المشتريات؛ تغير رصيد الدواء.");
                if (!Equals(prodBefore, Scalar(check, "SELECT ProdDate FROM dbo.MedicineTb1 WHERE MedName=@Value;", medicine)) ||
                    !Equals(expBefore, Scalar(check, "SELECT ExpDate FROM dbo.MedicineTb1 WHERE MedName=@Value;", medicine)))
                    throw new InvalidOperationException("Purchase rollback changed medicine production/expiry dates.");
                if (Count(check, "SELECT COUNT(*) FROM dbo.PurchasesTb;") != purchasesBefore ||
                    Count(check, "SELECT COUNT(*) FROM dbo.PurchaseDetailsTb;") != detailsBefore ||
                    Count(check, "SELECT COUNT(*) FROM dbo.ImportedInvoiceSourceTb;") != importSourcesBefore ||
                    (commercial && Count(check, "SELECT COUNT(*) FROM dbo.InventoryLotsTb;") != lotsBefore))
                    throw new InvalidOperationException("Purchase rollback left a header, line, source identity or inventory lot.");
                // These totals cover whole tables, so any other writer to the QA database during
                // the run also fails these comparisons.
                if (Count(check, "SELECT COUNT(1) FROM dbo.AuditLogTb;") != auditBefore ||
                    Count(check, "SELECT COUNT(1) FROM dbo.JournalEntriesTb;") != journalBefore ||
                    Count(check, "SELECT COUNT(1) FROM dbo.InventoryMovementsTb;") != movementBefore)
                    throw new InvalidOperationException("فشل تراجع اختبار المشتريات؛ بقي قيد أو حركة أو سجل تدقيق.");
                Console.WriteLine("PASS: stock, medicine dates, headers, lines, sources, lots, journals, movements and audit rows restored.");
            }
        }

        /// <summary>
        /// Runs on the operation's connection and transaction, so it sees uncommitted writes. It
        /// checks the journal split first, then reads eight values in one batch. Example: with
        /// stock 10, MedQty must be 11, one movement must go from 10 to 11, and the journal needs
        /// at least two lines netting to zero.
        /// </summary>
        private static void VerifyInTransaction(
            SqlConnection connection,
            SqlTransaction transaction,
            string purchaseId,
            string medicine,
            int originalStock,
            bool commercial,
            string paymentMethod)
        {
            VerifyPurchaseJournal(connection, transaction, purchaseId, 1m, paymentMethod);
            using (var command = new SqlCommand(
                "SELECT\r\n" +
                "(SELECT COUNT(*) FROM dbo.PurchasesTb WHERE PurchaseId=@Id AND TotalAmount=1),\r\n" +
                "(SELECT COUNT(*) FROM dbo.PurchaseDetailsTb WHERE PurchaseId=@Id AND MedName=@Medicine AND Quantity=1 AND BuyingPrice=1 AND TotalAmount=1),\r\n" +
                "(SELECT MedQty FROM dbo.MedicineTb1 WHERE MedName=@Medicine),\r\n" +
                "(SELECT COUNT(*) FROM dbo.ImportedInvoiceSourceTb WHERE SourceSystem=N'QA-PurchaseRollback' AND InvoiceKind=N'Purchase' AND SourceInvoiceId=@Id AND PostedReference=@Id),\r\n" +
                "(SELECT COUNT(*) FROM dbo.InventoryMovementsTb WHERE SourceType=N'PurchaseInvoice' AND SourceId=@Id AND MedName=@Medicine AND QuantityDelta=1 AND QuantityBefore=@Before AND QuantityAfter=@After),\r\n" +
                "(SELECT COUNT(*) FROM dbo.JournalEntriesTb WHERE SourceType=N'PurchaseInvoice' AND SourceId=@Id),\r\n" +
                "(SELECT COUNT(*) FROM dbo.JournalEntryLinesTb l JOIN dbo.JournalEntriesTb e ON e.JournalEntryId=l.JournalEntryId WHERE e.SourceType=N'PurchaseInvoice' AND e.SourceId=@Id),\r\n" +
                "(SELECT COALESCE(SUM(l.Debit-l.Credit),0) FROM dbo.JournalEntryLinesTb l JOIN dbo.JournalEntriesTb e ON e.JournalEntryId=l.JournalEntryId WHERE e.SourceType=N'PurchaseInvoice' AND e.SourceId=@Id);",
                connection, transaction))
            {
                command.Parameters.Add("@Id", System.Data.SqlDbType.NVarChar, 50).Value = purchaseId;
                command.Parameters.Add("@Medicine", System.Data.SqlDbType.NVarChar, 200).Value = medicine;
                command.Parameters.Add("@Before", System.Data.SqlDbType.Int).Value = originalStock;
                // checked makes a stock of int.MaxValue throw OverflowException instead of
                // wrapping around.
                command.Parameters.Add("@After", System.Data.SqlDbType.Int).Value = checked(originalStock + 1);
                using (var reader = command.ExecuteReader())
                {
                    // Columns in query order: header count, line count, new stock, source count,
                    // movement count, journal entry count, journal line count (at least two), and
                    // net debit minus credit (zero means balanced).
                    if (!reader.Read() || Convert.ToInt32(reader[0]) != 1 || Convert.ToInt32(reader[1]) != 1 ||
                        Convert.ToInt32(reader[2]) != originalStock + 1 || Convert.ToInt32(reader[3]) != 1 ||
                        Convert.ToInt32(reader[4]) != 1 || Convert.ToInt32(reader[5]) != 1 ||
                        Convert.ToInt32(reader[6]) < 2 || Convert.ToDecimal(reader[7]) != 0m)
                        throw new InvalidOperationException("Imported purchase did not atomically write its header, line, stock, movement, balanced journal and source identity.");
                }
            }
            // Lots are joined through detail id to this purchase's lines; exactly one lot must
            // have received quantity, remaining quantity and unit cost all equal to 1.
            if (commercial)
            {
                using (var check = new SqlCommand(
                    "SELECT COUNT(*) FROM dbo.InventoryLotsTb l\r\n" +
                    "JOIN dbo.PurchaseDetailsTb d ON d.DetailId=l.PurchaseDetailId\r\n" +
                    "WHERE d.PurchaseId=@Id AND l.MedName=@Medicine AND l.QuantityReceived=1 AND l.QuantityRemaining=1 AND l.UnitCost=1;",
                    connection, transaction))
                {
                    check.Parameters.Add("@Id", System.Data.SqlDbType.NVarChar, 50).Value = purchaseId;
                    check.Parameters.Add("@Medicine", System.Data.SqlDbType.NVarChar, 200).Value = medicine;
                    if (Convert.ToInt32(check.ExecuteScalar()) != 1)
                        throw new InvalidOperationException("Imported commercial purchase did not create exactly one matching lot.");
                }
            }
            Console.WriteLine("PASS: " + paymentMethod + " purchase transaction: header, line, stock +1, movement, balanced journal, source and commercial lot=" + commercial);
        }

        /// <summary>
        /// Sums three columns over every line of the purchase's journal entries: credits to 2000,
        /// credits to 1000 and debits to 1200. With amount 1, Payable expects (1, 0, 1) and Cash
        /// expects (0, 1, 1). Any other method text expects both credits to be 0.
        /// </summary>
        private static void VerifyPurchaseJournal(
            SqlConnection connection,
            SqlTransaction transaction,
            string purchaseId,
            decimal expectedAmount,
            string paymentMethod)
        {
            using (var journal = new SqlCommand(
                "SELECT\r\n" +
                "COALESCE(SUM(CASE WHEN l.AccountCode=N'2000' THEN l.Credit ELSE 0 END),0),\r\n" +
                "COALESCE(SUM(CASE WHEN l.AccountCode=N'1000' THEN l.Credit ELSE 0 END),0),\r\n" +
                "COALESCE(SUM(CASE WHEN l.AccountCode=N'1200' THEN l.Debit ELSE 0 END),0)\r\n" +
                "FROM dbo.JournalEntriesTb e\r\n" +
                "JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryId=e.JournalEntryId\r\n" +
                "WHERE e.SourceType=N'PurchaseInvoice' AND e.SourceId=@SourceId;",
                connection,
                transaction))
            {
                journal.Parameters.Add("@SourceId", SqlDbType.NVarChar, 50).Value = purchaseId;
                using (var reader = journal.ExecuteReader())
                {
                    decimal expectedPayable = paymentMethod == "Payable" ? expectedAmount : 0m;
                    decimal expectedCredit = paymentMethod == "Cash" ? expectedAmount : 0m;
                    if (!reader.Read() ||
                        Convert.ToDecimal(reader[0]) != expectedPayable ||
                        Convert.ToDecimal(reader[1]) != expectedCredit ||
                        Convert.ToDecimal(reader[2]) != expectedAmount)
                        throw new InvalidOperationException("قيد المشتريات لم يطابق طريقة السداد المستوردة والمخزون.");
                }
            }
        }

        /// <summary>
        /// These helpers attach no transaction, so they run only while no transaction is open on
        /// the connection, as in setup outside the probe and on the check connection.
        /// </summary>
        private static int Count(SqlConnection connection, string sql)
        {
            using (var command = new SqlCommand(sql, connection))
                return Convert.ToInt32(command.ExecuteScalar());
        }

        private static int CountByValue(SqlConnection connection, string sql, string value)
        {
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.Add("@Value", SqlDbType.NVarChar, 50).Value = value;
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        private static object Scalar(SqlConnection connection, string sql, string value)
        {
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.Add("@Value", SqlDbType.NVarChar, 200).Value = value;
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Returns empty text when the query yields no row or a NULL, which Run treats as missing
        /// data.
        /// </summary>
        private static string ScalarText(SqlConnection connection, string sql)
        {
            using (var command = new SqlCommand(sql, connection))
                return Convert.ToString(command.ExecuteScalar());
        }

        /// <summary>
        /// A name passes only if it ends in _qa, _test or _sandbox, in any letter case; null
        /// becomes empty text and fails. Example: Pharmacy_QA passes and Pharmacy throws.
        /// </summary>
        private static void EnsureQa(string databaseName)
        {
            string value = databaseName ?? string.Empty;
            if (!value.EndsWith("_qa", StringComparison.OrdinalIgnoreCase) &&
                !value.EndsWith("_test", StringComparison.OrdinalIgnoreCase) &&
                !value.EndsWith("_sandbox", StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("اختبار المشتريات المتراجع مسموح على QA/Test/Sandbox فقط.");
        }
    }

    /// <summary>
    /// Properties are set only by the constructor. A null bill line list becomes an empty list, so
    /// BillLineIds is never null, but a list that is passed in is stored as the same reference and
    /// can still be changed by the caller.
    /// </summary>
    internal sealed class LegacyMappedSalesInvoice
    {
        public LegacyMappedSalesInvoice(
            string invoiceReference,
            decimal totalAmount,
            System.Collections.Generic.List<string> billLineIds)
        {
            InvoiceReference = invoiceReference;
            TotalAmount = totalAmount;
            BillLineIds = billLineIds ?? new System.Collections.Generic.List<string>();
        }

        public string InvoiceReference { get; private set; }
        public decimal TotalAmount { get; private set; }
        public System.Collections.Generic.List<string> BillLineIds { get; private set; }
    }
}
