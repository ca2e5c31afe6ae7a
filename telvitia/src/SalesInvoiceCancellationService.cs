/*
 * Cancels a recorded sales invoice in one serializable transaction. It checks that the caller's
 * session is unchanged, then locks and reloads the original journal entry and the bill lines, and
 * cross-checks them against the mapped invoice record. It then returns the sold quantities to
 * stock with movement records, lowers the customer's total spent, posts a cancellation journal
 * entry and writes an audit row. There are two entry paths, one by bill line ids and one by
 * invoice reference, and both run the shared private CancelLegacySale with the same commit and
 * rollback pattern. SalesInvoiceCancellationOperation validates the request, builds the session
 * delegate and picks the path by whether a reference is given.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace telvitia
{
    /// <summary>
    /// Holds what a finished cancellation reports. TotalAmount is the total posted in the original
    /// journal, not the sum of the bill lines. RestoredQuantity is the sum of the quantities put
    /// back into stock.
    /// </summary>
    internal sealed class SalesInvoiceCancellationResult
    {
        public string OriginalInvoiceReference { get; private set; }
        public decimal TotalAmount { get; private set; }
        public int RestoredQuantity { get; private set; }

        public SalesInvoiceCancellationResult(string originalInvoiceReference, decimal totalAmount, int restoredQuantity)
        {
            OriginalInvoiceReference = originalInvoiceReference;
            TotalAmount = totalAmount;
            RestoredQuantity = restoredQuantity;
        }
    }

    internal static class SalesInvoiceCancellationService
    {
        /// <summary>
        /// Uses the signed-in user from SessionContext as the actor name.
        /// </summary>
        public static SalesInvoiceCancellationResult CancelCurrentLegacySale(IEnumerable<string> billLineIds, string reason)
        {
            return CancelCurrentLegacySale(billLineIds, reason, SessionContext.CurrentUser);
        }

        /// <summary>
        /// Captures the current role and a session snapshot at call time, so later checks compare
        /// the live session against this moment. It passes no before-commit hook.
        /// </summary>
        public static SalesInvoiceCancellationResult CancelCurrentLegacySale(IEnumerable<string> billLineIds, string reason, string actorName)
        {
            string actorRole = SessionContext.CurrentRole;
            var current = CaptureSessionCurrent(actorName, actorRole);
            return CancelCurrentLegacySale(billLineIds, reason, actorName, actorRole, current, null);
        }

        /// <summary>
        /// Core of the bill-line path. The hook, when given, runs after every write and the audit
        /// row but before the commit, so anything it throws rolls all of them back.
        /// </summary>
        internal static SalesInvoiceCancellationResult CancelCurrentLegacySale(
            IEnumerable<string> billLineIds, string reason, string actorName, string actorRole,
            Func<bool> current, Action beforeCommitForVerification)
        {
            // The session check runs before any input is examined or any connection is opened. A
            // null delegate counts as a changed session.
            if (current == null || !current())
                throw new UnauthorizedAccessException("تغيرت جلسة إلغاء فاتورة البيع.");
            // The list can be empty even when ids were passed, for example when every id is blank
            // or starts with "DRAFT-" or "C-".
            var ids = NormalizeIds(billLineIds);
            if (ids.Count == 0)
                throw new UiValidationException("لا توجد بنود فاتورة معتمدة لإلغائها.");

            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                // Serializable isolation, together with the UPDLOCK and HOLDLOCK hints in the
                // queries, keeps every row read for validation locked until the transaction ends.
                // A second cancellation of the same invoice therefore blocks on those rows instead
                // of passing the already-cancelled check at the same time.
                using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        // A null archived total tells CancelLegacySale to compare the posted total
                        // against the mapped invoice's own total.
                        var result = CancelLegacySale(connection, transaction, ids, null, reason, actorName);
                        WriteAudit(connection, transaction, actorName, actorRole, result.OriginalInvoiceReference, result.TotalAmount, result.RestoredQuantity, reason);
                        if (beforeCommitForVerification != null)
                            beforeCommitForVerification();
                        // The commit runs while the scope returned by SessionCommitGate.Commit for
                        // this session delegate is held. That scope is disposed as soon as the
                        // commit returns.
                        using (SessionCommitGate.Commit(current))
                            transaction.Commit();
                        return result;
                    }
                    catch
                    {
                        // A failure during rollback is swallowed, so the bare throw re-raises the
                        // original exception with its stack trace intact.
                        try { transaction.Rollback(); } catch { }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the signed-in user from SessionContext as the actor name.
        /// </summary>
        public static SalesInvoiceCancellationResult CancelMappedLegacySale(string invoiceReference, string reason)
        {
            return CancelMappedLegacySale(invoiceReference, reason, SessionContext.CurrentUser);
        }

        /// <summary>
        /// Snapshots the role and session the same way as the bill-line overload.
        /// </summary>
        public static SalesInvoiceCancellationResult CancelMappedLegacySale(string invoiceReference, string reason, string actorName)
        {
            string actorRole = SessionContext.CurrentRole;
            var current = CaptureSessionCurrent(actorName, actorRole);
            return CancelMappedLegacySale(invoiceReference, reason, actorName, actorRole, current, null);
        }

        /// <summary>
        /// Core of the reference path. It follows the same check, write, audit, hook and commit
        /// sequence as the bill-line path, but the line ids come from the mapped invoice record
        /// instead of the caller.
        /// </summary>
        internal static SalesInvoiceCancellationResult CancelMappedLegacySale(
            string invoiceReference, string reason, string actorName, string actorRole,
            Func<bool> current, Action beforeCommitForVerification)
        {
            if (current == null || !current())
                throw new UnauthorizedAccessException("تغيرت جلسة إلغاء فاتورة البيع.");
            if (string.IsNullOrWhiteSpace(invoiceReference))
                throw new UiValidationException("مرجع الفاتورة غير صالح للإلغاء.");

            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        // Resolves the reference to its bill line ids and archived total. That
                        // total is passed on, so the journal comparison uses the value read at
                        // this point.
                        var mapped = LegacySalesInvoiceRepository.GetMappedInvoice(connection, transaction, invoiceReference);
                        var result = CancelLegacySale(connection, transaction, mapped.BillLineIds, mapped.TotalAmount, reason, actorName);
                        WriteAudit(connection, transaction, actorName, actorRole, result.OriginalInvoiceReference, result.TotalAmount, result.RestoredQuantity, reason);
                        if (beforeCommitForVerification != null)
                            beforeCommitForVerification();
                        using (SessionCommitGate.Commit(current))
                            transaction.Commit();
                        return result;
                    }
                    catch
                    {
                        try { transaction.Rollback(); } catch { }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Every validation read happens before the first write, which is the stock restore. A
        /// failure after that point depends on the caller rolling back the transaction.
        /// </summary>
        private static SalesInvoiceCancellationResult CancelLegacySale(
            SqlConnection connection, SqlTransaction transaction, IList<string> ids, decimal? archivedTotalAmount, string reason, string actorName)
        {
            if (string.IsNullOrWhiteSpace(actorName))
                throw new UnauthorizedAccessException("هوية منفذ إلغاء الفاتورة مطلوبة.");
            // Passes the policy whether full commercial mode is requested on this connection. The
            // cancellation continues only if the call returns normally.
            CommercialInventoryOperationPolicy.EnsureLegacyAggregateOperationAllowed(
                CommercialSchemaInstaller.IsFullCommercialModeRequested(connection, transaction));
            // All given ids together must lead to exactly one journal reference. That reference
            // then keys every later lookup.
            var originalReference = FindOriginalAccountingReference(connection, transaction, ids);
            if (IsCancellationAlreadyPosted(connection, transaction, originalReference))
                throw new UiValidationException("تم إلغاء هذه الفاتورة مسبقاً، ولا يمكن تكرار الإلغاء.");

            var originalJournalLines = LoadOriginalJournalLines(connection, transaction, originalReference);
            if (originalJournalLines.Count == 0)
                throw new UiValidationException("لا يوجد قيد أصلي كامل لهذه الفاتورة، لذلك أُوقف الإلغاء الآلي حفاظاً على سلامة الحسابات.");

            // LoadSaleLines skips ids with no row, so a count mismatch reveals lines that have
            // since been deleted.
            var saleLines = LoadSaleLines(connection, transaction, ids);
            if (saleLines.Count != ids.Count)
                throw new UiValidationException("بعض بنود الفاتورة لم تعد موجودة؛ أُوقف الإلغاء لمنع عكس جزئي.");

            // A null customer becomes an empty string, and duplicates collapse without regard to
            // case. For example, "K1" and "k1" become one entry, while "K1" and "K2" make
            // SingleOrDefault throw because the invoice spans two customers.
            var uniqueCustomers = saleLines.Select(line => line.CustomerId ?? string.Empty)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            string customerId = uniqueCustomers.SingleOrDefault();
            // This also rejects lines whose customer column was NULL, because those were mapped to
            // an empty string.
            if (string.IsNullOrWhiteSpace(customerId))
                throw new UiValidationException("لا يمكن إلغاء فاتورة بلا عميل مسجل.");

            // The line sum serves only as a sanity check. The amount actually reversed comes from
            // the journal.
            var invoiceTotal = saleLines.Sum(line => line.TotalAmount);
            if (invoiceTotal <= 0m)
                throw new UiValidationException("إجمالي الفاتورة غير صالح للإلغاء.");

            // Example: provided ids {A, B} against mapped ids {A, B, C} fail the coverage check.
            // With matching ids, an archived total of 120.00 against posted debits of 119.50 stops
            // the cancellation. Equality must be exact.
            var postedSalesTotal = GetPostedSalesTotal(originalJournalLines);
            var mapped = LegacySalesInvoiceRepository.GetMappedInvoice(connection, transaction, originalReference);
            if (!BillLineIdsCoverAll(ids, mapped.BillLineIds))
                throw new UiValidationException(
                    "بنود الفاتورة المحددة لا تغطي كل بنود الفاتورة الأصلية الموثقة؛ "
                    + "أُوقف الإلغاء لمنع عكس مالي كامل مع إعادة مخزون جزئية.");
            if ((archivedTotalAmount ?? mapped.TotalAmount) != postedSalesTotal)
                throw new UiValidationException("إجمالي الفاتورة المؤرشف لا يطابق القيد الأصلي؛ أُوقف الإلغاء لمنع عكس مالي غير صحيح.");
            // Returns the total units restored. The actor name is trimmed before it reaches the
            // movement records.
            int restoredQuantity = RestoreStockAndRecordMovements(connection, transaction, saleLines, originalReference, reason, actorName.Trim());
            // The customer is reduced by the posted journal total, not by the bill line sum.
            ReverseCustomerTotal(connection, transaction, customerId, postedSalesTotal);

            string description = "إلغاء فاتورة بيع رقم " + originalReference;
            if (!string.IsNullOrWhiteSpace(reason))
                description += " - " + reason.Trim();

            // Hands the original journal lines to AccountingService to post the cancellation entry
            // under the original reference. The entry is stamped with local time.
            AccountingService.PostSalesInvoiceCancellation(
                connection,
                transaction,
                originalReference,
                description,
                originalJournalLines,
                DateTime.Now);

            return new SalesInvoiceCancellationResult(originalReference, postedSalesTotal, restoredQuantity);
        }

        /// <summary>
        /// True only when both lists are non-null, the mapped list is non-empty, the counts match
        /// and the sets match without regard to case. For example, ["A", "a"] against ["A", "B"]
        /// has equal counts, but the sets hold 1 and 2 entries, so the result is false.
        /// </summary>
        internal static bool BillLineIdsCoverAll(IList<string> providedIds, IList<string> mappedIds)
        {
            if (providedIds == null || mappedIds == null || mappedIds.Count == 0 || providedIds.Count != mappedIds.Count)
                return false;
            var provided = new HashSet<string>(providedIds, StringComparer.OrdinalIgnoreCase);
            var mapped = new HashSet<string>(mappedIds, StringComparer.OrdinalIgnoreCase);
            return provided.Count == mapped.Count && provided.SetEquals(mapped);
        }

        /// <summary>
        /// Sums only the debit side of lines on account code "1000", compared without regard to
        /// case. A sum of zero or below stops the cancellation.
        /// </summary>
        private static decimal GetPostedSalesTotal(IEnumerable<JournalLineInput> originalJournalLines)
        {
            var postedSalesTotal = originalJournalLines
                .Where(line => string.Equals(line.AccountCode, "1000", StringComparison.OrdinalIgnoreCase))
                .Sum(line => line.Debit);
            if (postedSalesTotal <= 0m)
                throw new UiValidationException("القيد الأصلي لا يتضمن مبلغ بيع نقدي صالحاً؛ أُوقف الإلغاء للحفاظ على سلامة الحسابات.");
            return postedSalesTotal;
        }

        /// <summary>
        /// Null input becomes an empty list. Blank ids are dropped, the rest are trimmed, ids
        /// starting with "DRAFT-" or "C-" are excluded in any case, and duplicates are removed
        /// without regard to case, keeping the first. For example, [" 12 ", "12", "draft-3", null]
        /// becomes ["12"].
        /// </summary>
        private static List<string> NormalizeIds(IEnumerable<string> billLineIds)
        {
            return (billLineIds ?? Enumerable.Empty<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Where(id => !id.StartsWith("DRAFT-", StringComparison.OrdinalIgnoreCase)
                          && !id.StartsWith("C-", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Runs one locked query per id, matching bill line ids against journal SourceId values for
        /// sales invoices. Ids with no entry add nothing. For example, ids [A, B] where only A has
        /// an entry yield A, while entries for both yield two references and are rejected.
        /// </summary>
        private static string FindOriginalAccountingReference(SqlConnection connection, SqlTransaction transaction, IList<string> ids)
        {
            var references = new List<string>();
            foreach (var id in ids)
            {
                const string sql = @"
SELECT TOP (1) SourceId
FROM dbo.JournalEntriesTb WITH (UPDLOCK, HOLDLOCK)
WHERE SourceType = N'SalesInvoice' AND SourceId = @SourceId;";
                using (var command = new SqlCommand(sql, connection, transaction))
                {
                    command.Parameters.Add("@SourceId", SqlDbType.NVarChar, 50).Value = id;
                    var result = command.ExecuteScalar();
                    if (result != null && result != DBNull.Value)
                        references.Add(Convert.ToString(result));
                }
            }

            if (references.Count != 1)
                throw new UiValidationException("لم يمكن تحديد قيد واحد للفواتير المحددة. الإلغاء متاح للفواتورة الحالية فقط.");

            return references[0];
        }

        private static bool IsCancellationAlreadyPosted(SqlConnection connection, SqlTransaction transaction, string originalReference)
        {
            // Also takes locks when no row exists, so a concurrent check for the same reference
            // waits instead of also seeing nothing.
            const string sql = @"
SELECT TOP (1) 1
FROM dbo.JournalEntriesTb WITH (UPDLOCK, HOLDLOCK)
WHERE SourceType = N'SalesInvoiceCancellation' AND SourceId = @SourceId;";
            using (var command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add("@SourceId", SqlDbType.NVarChar, 50).Value = originalReference;
                // ExecuteScalar returns null when no row matches, which means no cancellation has
                // been posted yet.
                return command.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Returns the lines in JournalEntryLineId order. A NULL description becomes an empty
        /// string and a NULL cost center becomes null. If several sales-invoice entries share the
        /// SourceId, the lines of all of them are returned together.
        /// </summary>
        private static List<JournalLineInput> LoadOriginalJournalLines(
            SqlConnection connection, SqlTransaction transaction, string originalReference)
        {
            var lines = new List<JournalLineInput>();
            const string sql = @"
SELECT l.AccountCode, l.Debit, l.Credit, l.LineDescription, l.CostCenterId
FROM dbo.JournalEntriesTb e WITH (UPDLOCK, HOLDLOCK)
INNER JOIN dbo.JournalEntryLinesTb l WITH (UPDLOCK, HOLDLOCK) ON l.JournalEntryId = e.JournalEntryId
WHERE e.SourceType = N'SalesInvoice' AND e.SourceId = @SourceId
ORDER BY l.JournalEntryLineId;";

            using (var command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add("@SourceId", SqlDbType.NVarChar, 50).Value = originalReference;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        lines.Add(new JournalLineInput
                        {
                            AccountCode = Convert.ToString(reader["AccountCode"]),
                            Debit = Convert.ToDecimal(reader["Debit"]),
                            Credit = Convert.ToDecimal(reader["Credit"]),
                            Description = reader["LineDescription"] == DBNull.Value ? string.Empty : Convert.ToString(reader["LineDescription"]),
                            CostCenterId = reader["CostCenterId"] == DBNull.Value ? (int?)null : Convert.ToInt32(reader["CostCenterId"])
                        });
                    }
                }
            }

            return lines;
        }

        /// <summary>
        /// Loads and locks one bill row per id. A missing row is skipped, not reported, so the
        /// caller detects it by comparing counts.
        /// </summary>
        private static List<SaleLine> LoadSaleLines(SqlConnection connection, SqlTransaction transaction, IList<string> ids)
        {
            var lines = new List<SaleLine>();
            foreach (var id in ids)
            {
                const string sql = @"
SELECT BillId, MedName, Sprice, Quantity, TotalAmount, CustomerId
FROM dbo.BillsTb1 WITH (UPDLOCK, HOLDLOCK)
WHERE BillId = @BillId;";

                using (var command = new SqlCommand(sql, connection, transaction))
                {
                    command.Parameters.Add("@BillId", SqlDbType.NVarChar, 50).Value = id;
                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                            continue;
                        int quantity = Convert.ToInt32(reader["Quantity"]);
                        decimal totalAmount = Convert.ToDecimal(reader["TotalAmount"]);
                        // One line with a quantity or total of zero or below stops the whole
                        // cancellation before any stock changes.
                        if (quantity <= 0 || totalAmount <= 0m)
                            throw new UiValidationException("يوجد بند بيع غير صالح للإلغاء.");

                        lines.Add(new SaleLine
                        {
                            BillId = Convert.ToString(reader["BillId"]),
                            MedicineName = Convert.ToString(reader["MedName"]),
                            SellingPrice = Convert.ToDecimal(reader["Sprice"]),
                            Quantity = quantity,
                            TotalAmount = totalAmount,
                            CustomerId = reader["CustomerId"] == DBNull.Value ? string.Empty : Convert.ToString(reader["CustomerId"])
                        });
                    }
                }
            }

            return lines;
        }

        /// <summary>
        /// Each line first reads the current quantity, then adds the sold quantity by medicine
        /// name, then records a movement with the before and after values. For example, before 7
        /// plus 3 gives after 10, and 3 is added to the running total. Checked arithmetic throws
        /// OverflowException instead of wrapping.
        /// </summary>
        private static int RestoreStockAndRecordMovements(
            SqlConnection connection,
            SqlTransaction transaction,
            IEnumerable<SaleLine> saleLines,
            string originalReference,
            string reason,
            string actorName)
        {
            int restoredQuantity = 0;
            foreach (var line in saleLines)
            {
                // The quantity is read in the same transaction just before the update, so the
                // recorded before and after values bracket this exact change.
                int before = InventoryMovementService.GetCurrentQuantity(connection, transaction, line.MedicineName);
                const string sql = @"
UPDATE dbo.MedicineTb1
SET MedQty = MedQty + @Quantity
WHERE MedName = @MedName;";

                using (var command = new SqlCommand(sql, connection, transaction))
                {
                    command.Parameters.Add("@Quantity", SqlDbType.Int).Value = line.Quantity;
                    command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = line.MedicineName;
                    // The update must touch exactly one row. No matching medicine, or several rows
                    // with the same name, stops the cancellation.
                    if (command.ExecuteNonQuery() != 1)
                        throw new UiValidationException("تعذر إعادة المخزون للدواء: {0}", line.MedicineName);
                }

                InventoryMovementService.Record(
                    connection,
                    transaction,
                    line.MedicineName,
                    line.Quantity,
                    before,
                    checked(before + line.Quantity),
                    "SalesInvoiceCancellation",
                    originalReference,
                    null,
                    line.SellingPrice,
                    string.IsNullOrWhiteSpace(reason) ? "إعادة مخزون بسبب إلغاء فاتورة بيع" : "إعادة مخزون بسبب إلغاء فاتورة بيع: " + reason.Trim(),
                    actorName);
                restoredQuantity = checked(restoredQuantity + line.Quantity);
            }

            return restoredQuantity;
        }

        /// <summary>
        /// The condition keeps TotalSpent from going below zero, and exactly one row must change.
        /// For example, TotalSpent 80 with an invoice of 100 updates 0 rows and raises an error. A
        /// missing or duplicated customer row also fails.
        /// </summary>
        private static void ReverseCustomerTotal(SqlConnection connection, SqlTransaction transaction, string customerId, decimal invoiceTotal)
        {
            const string sql = @"
UPDATE dbo.CustomersBillsTb WITH (UPDLOCK, HOLDLOCK)
SET TotalSpent = TotalSpent - @InvoiceTotal
WHERE CustomerId = @CustomerId AND TotalSpent >= @InvoiceTotal;";

            using (var command = new SqlCommand(sql, connection, transaction))
            {
                var amount = command.Parameters.Add("@InvoiceTotal", SqlDbType.Decimal);
                amount.Precision = 18;
                amount.Scale = 2;
                amount.Value = invoiceTotal;
                command.Parameters.Add("@CustomerId", SqlDbType.NVarChar, 50).Value = customerId;
                if (command.ExecuteNonQuery() != 1)
                    throw new UiValidationException("رصيد العميل لا يسمح بعكس الفاتورة بأمان.");
            }
        }

        /// <summary>
        /// Takes a snapshot of the session revision, employee id and connection string now. The
        /// returned delegate re-reads the live values on every call and is true only if all of
        /// them, plus the actor name and role, still match and a fresh permission check passes.
        /// Names, role and employee id compare without regard to case, while the connection string
        /// must match exactly.
        /// </summary>
        private static Func<bool> CaptureSessionCurrent(string actorName, string actorRole)
        {
            long sessionRevision = SessionContext.CurrentSessionRevision;
            string employeeId = SessionContext.CurrentEmployeeId;
            string databaseSource = Database.ConnectionString;
            return delegate
            {
                return SessionContext.IsAuthenticated
                    && SessionContext.CurrentSessionRevision == sessionRevision
                    && string.Equals(SessionContext.CurrentUser,
                                     actorName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(SessionContext.CurrentRole,
                                     actorRole, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(SessionContext.CurrentEmployeeId,
                                     employeeId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Database.ConnectionString,
                                     databaseSource, StringComparison.Ordinal)
                    && PermissionService.CanExecuteFresh(AppOperation.CancelSalesInvoice);
            };
        }

        /// <summary>
        /// Writes the audit row in the same transaction, so it commits or rolls back together with
        /// the cancellation. A blank role is stored as "Unknown" and a blank reason gets a
        /// placeholder. The total is formatted with N2 in the current culture.
        /// </summary>
        private static void WriteAudit(
            SqlConnection connection,
            SqlTransaction transaction,
            string actorName,
            string actorRole,
            string originalReference,
            decimal totalAmount,
            int restoredQuantity,
            string reason)
        {
            const string sql = @"INSERT INTO dbo.AuditLogTb
(UserName,UserRole,ActionName,EntityName,Details)
VALUES(@User,@Role,N'SalesInvoiceCancelled',N'Billing',@Details);";

            using (var command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add("@User", SqlDbType.NVarChar, 200).Value = actorName.Trim();
                command.Parameters.Add("@Role", SqlDbType.NVarChar, 50).Value =
                    string.IsNullOrWhiteSpace(actorRole) ? "Unknown" : actorRole.Trim();
                command.Parameters.Add("@Details", SqlDbType.NVarChar, 1000).Value =
                    "تم إلغاء فاتورة بيع مرجعها " + originalReference + "؛ الإجمالي المعكوس: " +
                    totalAmount.ToString("N2") + "؛ الكمية المعادة: " +
                    restoredQuantity.ToString() + "؛ السبب: " +
                    (string.IsNullOrWhiteSpace(reason) ? "غير محدد" : reason.Trim()) + ".";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// One locked row of BillsTb1, holding the values used to restore stock and to check the
        /// customer and totals.
        /// </summary>
        private sealed class SaleLine
        {
            public string BillId { get; set; }
            public string MedicineName { get; set; }
            public int Quantity { get; set; }
            public decimal SellingPrice { get; set; }
            public decimal TotalAmount { get; set; }
            public string CustomerId { get; set; }
        }
    }

    /// <summary>
    /// Request-level entry point. It validates the request, snapshots the session and sends the
    /// work to the bill-line or reference path of the service.
    /// </summary>
    internal sealed class SalesInvoiceCancellationOperation
        : PharmacyManagement.Application.ISalesInvoiceCancellationOperation
    {
        /// <summary>
        /// Passed to the service unchanged and run after every write but before the commit.
        /// </summary>
        internal Action BeforeCommitForVerification { get; set; }

        public PharmacyManagement.Application.SalesInvoiceCancellationOutcome Cancel(
            PharmacyManagement.Application.SalesInvoiceCancellationRequest request)
        {
            if (!PermissionService.CanExecute(AppOperation.CancelSalesInvoice))
                throw new UnauthorizedAccessException("لا تملك صلاحية إلغاء فاتورة بيع.");
            if (request == null) throw new ArgumentNullException("request");
            if (string.IsNullOrWhiteSpace(request.ActorName))
                throw new UnauthorizedAccessException("هوية منفذ إلغاء الفاتورة مطلوبة.");
            // A null reason counts as empty, and the length is measured after trimming. For
            // example, 500 characters padded with spaces still pass.
            if ((request.Reason ?? string.Empty).Trim().Length > 500)
                throw new UiValidationException("سبب الإلغاء يتجاوز الحد المسموح (500).");
            // These values are captured once, and the delegate below compares the live session
            // against them on every call.
            long sessionRevision = SessionContext.CurrentSessionRevision;
            string user = SessionContext.CurrentUser,
                   role = SessionContext.CurrentRole,
                   employeeId = SessionContext.CurrentEmployeeId,
                   source = Database.ConnectionString;
            // The actor named in the request must be the signed-in user, compared without regard
            // to case.
            if (!string.Equals(user, request.ActorName, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException(
                    "تغير منفذ إلغاء فاتورة البيع؛ أعد فتح سجل الفواتير قبل المتابعة.");
            // Mirrors CaptureSessionCurrent, but uses the user read here instead of the request's
            // actor name, and calls CanExecute rather than CanExecuteFresh.
            Func<bool> current = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == sessionRevision
                && string.Equals(SessionContext.CurrentUser, user, StringComparison.OrdinalIgnoreCase)
                && string.Equals(SessionContext.CurrentRole, role, StringComparison.OrdinalIgnoreCase)
                && string.Equals(SessionContext.CurrentEmployeeId, employeeId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Database.ConnectionString, source, StringComparison.Ordinal)
                && PermissionService.CanExecute(AppOperation.CancelSalesInvoice);
            // Checked once now so an already invalid session fails before the service opens a
            // connection. The service checks the delegate again.
            if (!current()) throw new UnauthorizedAccessException(
                "لا تملك صلاحية إلغاء فاتورة بيع أو تغيرت الجلسة.");

            // A blank InvoiceReference selects the bill-line path, and any other value selects the
            // reference path. The role captured above is passed as the actor role.
            var result = string.IsNullOrWhiteSpace(request.InvoiceReference)
                ? SalesInvoiceCancellationService.CancelCurrentLegacySale(
                    request.BillLineIds, request.Reason, request.ActorName, role, current, BeforeCommitForVerification)
                : SalesInvoiceCancellationService.CancelMappedLegacySale(
                    request.InvoiceReference, request.Reason, request.ActorName, role, current, BeforeCommitForVerification);

            // Copies the service result into the application-layer outcome type field by field.
            return new PharmacyManagement.Application.SalesInvoiceCancellationOutcome
            {
                OriginalInvoiceReference = result.OriginalInvoiceReference,
                TotalAmount = result.TotalAmount,
                RestoredQuantity = result.RestoredQuantity
            };
        }
    }

    /// <summary>Indeterminate domain write outcome wrapper for sales cancellation.</summary>
    internal sealed class SalesWriteOutcomeUnknownException
        : PharmacyManagement.Application.WriteOutcomeUnknownException
    {
        /// <summary>
        /// Passes the identifier and the inner exception directly to the base constructor. Because
        /// the constructor is internal, only this assembly can create the exception.
        /// </summary>
        internal SalesWriteOutcomeUnknownException(Guid id, Exception inner)
            : base(id, inner) { }
    }
}
