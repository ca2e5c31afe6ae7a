/*
 * Reverses a recorded purchase invoice inside one serializable SQL transaction. It validates the
 * request, then locks and reloads the invoice header, lines and original purchase journal. It
 * refuses when a cancellation entry already exists or when the supplier account shows later
 * movement. It then removes the received stock, posts a reversing journal through
 * AccountingService and writes an audit row. Cancel is the public path: it checks permission,
 * captures the session identity and connection string, and commits only inside SessionCommitGate
 * with a closure that rechecks them. CancelForVerificationRollback runs the same steps but always
 * rolls back, letting a caller inspect the open transaction first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// Apart from the two injected delegates and the BeforeCommitForVerification hook, instances
    /// keep no state between calls.
    /// </summary>
    internal sealed class PurchaseInvoiceCancellationOperation : IPurchaseInvoiceCancellationOperation
    {
        /// <summary>
        /// EnsurePayableHasNoLaterActivity throws this text as a UiValidationException; as an
        /// internal const, other code in the assembly can match the exact message.
        /// </summary>
        internal const string SupplierLaterActivityRejectionMessage =
            "تعذر إثبات أن رصيد المورد لم يتأثر بحركات لاحقة؛ أوقف الإلغاء وراجع حساب المورد أولاً. " +
            "رُصدت حركة لاحقة على حساب الموردين (2000) — السداد أو الاعتماد — بعد قيد هذه الفاتورة؛ " +
            "الإلغاء بعد سداد المورد يترك مبلغًا مستحقًا للاسترداد من المورد دون تغطية.";

        /// <summary>
        /// Called once per CancelCore run; CancelCore opens the returned connection and disposes it
        /// at the end of that run.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Evaluated at the start of Cancel and again inside the closure handed to
        /// SessionCommitGate.Commit, so permission is checked twice, not once.
        /// </summary>
        private readonly Func<bool> _isAuthorized;
        /// <summary>
        /// Invoked only on the commit path, after every write and after the verify callback,
        /// immediately before the commit gate is entered.
        /// </summary>
        internal Action BeforeCommitForVerification { get; set; }

        /// <summary>
        /// Default wiring takes connections from Database.CreateConnection and authorization from
        /// PermissionService for the CancelPurchaseInvoice operation.
        /// </summary>
        internal PurchaseInvoiceCancellationOperation()
            : this(Database.CreateConnection, () => PermissionService.CanExecute(AppOperation.CancelPurchaseInvoice))
        { }

        internal PurchaseInvoiceCancellationOperation(
            Func<SqlConnection> connectionFactory,
            Func<bool> isAuthorized)
        {
            // Both delegates are required, so a null fails at construction rather than during the
            // first cancellation.
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _isAuthorized = isAuthorized ?? throw new ArgumentNullException(nameof(isAuthorized));
        }

        public PurchaseInvoiceCancellationOutcome Cancel(PurchaseInvoiceCancellationRequest request)
        {
            // Authorization is checked before the request is looked at, so an unauthorized caller
            // gets UnauthorizedAccessException even when the request is null.
            if (!_isAuthorized())
            {
                throw new UnauthorizedAccessException("لا تملك صلاحية إلغاء فاتورة المشتريات.");
            }

            // Session values are captured once here; the closure below compares the live
            // SessionContext against this snapshot at commit time.
            bool authenticated = SessionContext.IsAuthenticated;
            long sessionRevision = SessionContext.CurrentSessionRevision;
            string user = SessionContext.CurrentUser;
            string role = SessionContext.CurrentRole;
            string employeeId = SessionContext.CurrentEmployeeId;
            string source = Database.ConnectionString;
            // With an authenticated session, the request's ActorName and ActorRole must equal the
            // session user and role, ignoring case: user "admin" with ActorName "ADMIN" passes. A
            // null request compares as null and fails here with UnauthorizedAccessException unless
            // user and role are also null. With no authenticated session, the actor fields are not
            // matched at all.
            if (authenticated &&
                (!string.Equals(user, request?.ActorName, StringComparison.OrdinalIgnoreCase) ||
                 !string.Equals(role, request?.ActorRole, StringComparison.OrdinalIgnoreCase)))
            {
                throw new UnauthorizedAccessException("تغير منفذ إلغاء المشتريات؛ أعد فتح سجل الفواتير قبل المتابعة.");
            }

            // If the snapshot was unauthenticated, only the permission delegate matters. Otherwise
            // revision, user, role, employee id (ignoring case) and connection string (exact
            // ordinal) must all still match. A re-login that raises CurrentSessionRevision makes
            // this false even for the same user and role.
            Func<bool> current = () => _isAuthorized() && (
                !authenticated
                    || (SessionContext.IsAuthenticated &&
                        SessionContext.CurrentSessionRevision == sessionRevision &&
                        string.Equals(SessionContext.CurrentUser, user, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(SessionContext.CurrentRole, role, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(SessionContext.CurrentEmployeeId, employeeId, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(Database.ConnectionString, source, StringComparison.Ordinal)));
            return CancelCore(
                request,
                commit: true,
                verifyBeforeRollback: null,
                current: current);
        }

        /// <summary>
        /// Performs every read, check and write, then rolls back instead of committing.
        /// verifyBeforeRollback sees the connection and transaction with all changes applied. The
        /// session closure is replaced by one that is always true, and BeforeCommitForVerification
        /// is not invoked.
        /// </summary>
        internal PurchaseInvoiceCancellationOutcome CancelForVerificationRollback(
            PurchaseInvoiceCancellationRequest request,
            Action<SqlConnection, SqlTransaction, PurchaseInvoiceCancellationOutcome> verifyBeforeRollback = null)
        {
            return CancelCore(request, commit: false, verifyBeforeRollback, () => true);
        }

        private PurchaseInvoiceCancellationOutcome CancelCore(
            PurchaseInvoiceCancellationRequest request,
            bool commit,
            Action<SqlConnection, SqlTransaction, PurchaseInvoiceCancellationOutcome> verifyBeforeRollback,
            Func<bool> current)
        {
            // This null check is the first one on the verification path; Cancel only reaches it
            // when no session was authenticated.
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Required trims both values, so "  P-17 " becomes "P-17", and the trimmed id is the
            // one used in every query and in the outcome.
            string purchaseId = Required(request.PurchaseId, 50, "رقم فاتورة المشتريات مطلوب.", "رقم فاتورة المشتريات يتجاوز الحد المسموح ({0}).");
            string actor = Required(request.ActorName, 200, "منفذ الإلغاء مطلوب.", "منفذ الإلغاء يتجاوز الحد المسموح ({0}).");
            // The reason is optional: null becomes empty. An empty reason drops the " - reason"
            // suffix from the journal description and the reason from movement notes.
            string reason = (request.Reason ?? string.Empty).Trim();
            if (reason.Length > 500)
            {
                throw new UiValidationException("سبب الإلغاء يتجاوز الحد المسموح (500).");
            }

            using (SqlConnection connection = _connectionFactory())
            {
                connection.Open();
                // Serializable isolation plus the UPDLOCK/HOLDLOCK hints keep every row and range
                // read here locked until the transaction ends. A second run for the same invoice
                // therefore waits on these locks before it can read the same rows.
                using (SqlTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        // One local timestamp serves as the period check date, the reversal
                        // journal date and the movement business date, so all three agree.
                        DateTime reversalDate = DateTime.Now;
                        // The period check runs before any invoice row is read or locked.
                        CommercialAccountingPeriodPolicy.EnsureBusinessDateOpen(connection, transaction, reversalDate);

                        // LoadHeader throws for an unknown id, so a missing invoice is reported
                        // before the already-cancelled check.
                        PurchaseHeader header = LoadHeader(connection, transaction, purchaseId);
                        // A PurchaseInvoiceCancellation journal entry for this id is the only
                        // marker of a prior cancellation checked here. The later-activity query
                        // and the legacy date query also key on that source type.
                        if (HasCancellation(connection, transaction, purchaseId))
                        {
                            throw new UiValidationException("تم إلغاء فاتورة المشتريات مسبقاً.");
                        }

                        List<PurchaseLine> lines = LoadLines(connection, transaction, purchaseId);
                        // The list must be non-empty, and every line needs a positive quantity and
                        // a positive unit cost; one bad line rejects the whole invoice.
                        if (lines.Count == 0 || lines.Any(line => line.Quantity <= 0 || line.UnitCost <= 0m))
                        {
                            throw new UiValidationException("لا توجد بنود صالحة وكاملة لعكس فاتورة المشتريات.");
                        }
                        // Exact decimal equality with no tolerance: lines of 10.00 and 5.50
                        // against a header of 15.49 stop the cancellation.
                        if (lines.Sum(line => line.TotalAmount) != header.TotalAmount)
                        {
                            throw new UiValidationException(
                                "إجمالي الفاتورة لا يطابق تفاصيلها؛ أوقف الإلغاء حفاظاً على سلامة البيانات.");
                        }

                        List<JournalLineInput> originalJournal = LoadOriginalJournal(connection, transaction, purchaseId);
                        // At least two lines, a positive debit total and debits equal to credits:
                        // debit 100 with credit 100 passes; debit 100 with credit 99.99 is
                        // rejected.
                        if (originalJournal.Count < 2 ||
                            originalJournal.Sum(line => line.Debit) <= 0m ||
                            originalJournal.Sum(line => line.Debit) != originalJournal.Sum(line => line.Credit))
                        {
                            throw new UiValidationException("لا يوجد قيد شراء كامل ومتوازن لهذه الفاتورة؛ أوقف الإلغاء.");
                        }
                        // Runs after the journal is loaded because it decides from those lines
                        // whether the supplier account was credited at all.
                        EnsurePayableHasNoLaterActivity(connection, transaction, purchaseId, originalJournal);

                        // Chooses the inventory route: lot-based reversal in full commercial mode,
                        // otherwise the summary-date check on the medicine row.
                        bool commercialMode = CommercialSchemaInstaller.IsFullCommercialMode(connection, transaction);
                        int removedQuantity = RemoveInventory(
                            connection,
                            transaction,
                            purchaseId,
                            lines,
                            commercialMode,
                            actor,
                            reversalDate,
                            reason);
                        string description = "إلغاء فاتورة مشتريات رقم " + purchaseId +
                            (reason.Length == 0 ? string.Empty : " - " + reason);
                        // Comes from the earliest PurchaseInvoice entry by id and may be null when
                        // that entry has no currency code.
                        string originalCurrency = LoadOriginalCurrency(connection, transaction, purchaseId);
                        // Posted after stock removal, so a failure in either step reaches the
                        // catch block and rolls both back.
                        AccountingService.PostPurchaseInvoiceCancellation(
                            connection,
                            transaction,
                            purchaseId,
                            description,
                            originalJournal,
                            reversalDate,
                            actor,
                            originalCurrency);
                        // The audit row is written in the same transaction, so any later failure
                        // or the verification rollback removes it too.
                        WriteAudit(connection, transaction, request, purchaseId, header, removedQuantity);

                        PurchaseInvoiceCancellationOutcome outcome = new PurchaseInvoiceCancellationOutcome
                        {
                            PurchaseId = purchaseId,
                            TotalAmount = header.TotalAmount,
                            RemovedQuantity = removedQuantity
                        };
                        // Runs before commit or rollback; an exception thrown from the callback is
                        // handled like any other failure and rolls everything back.
                        verifyBeforeRollback?.Invoke(connection, transaction, outcome);

                        if (commit)
                        {
                            BeforeCommitForVerification?.Invoke();
                            // The commit happens only inside the scope returned by
                            // SessionCommitGate.Commit, which receives the session closure built
                            // in Cancel.
                            using (SessionCommitGate.Commit(current))
                            {
                                transaction.Commit();
                            }
                        }
                        else
                        {
                            // On the verification path the rollback happens here and the outcome
                            // is still returned to the caller.
                            transaction.Rollback();
                        }

                        return outcome;
                    }
                    catch
                    {
                        // Errors from the rollback attempt are swallowed so that the original
                        // exception is the one rethrown.
                        try { transaction.Rollback(); } catch { }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Holds only the header fields read by LoadHeader; TotalAmount is compared with the line
        /// sum and reported in the audit text.
        /// </summary>
        private sealed class PurchaseHeader
        {
            public string SupplierName;
            public DateTime PurchaseDate;
            public decimal TotalAmount;
        }

        /// <summary>
        /// One purchase detail row. HasUnitSnapshot is filled after the reader closes and controls
        /// how the movement unit cost is derived.
        /// </summary>
        private sealed class PurchaseLine
        {
            public string DetailId;
            public string MedicineName;
            public decimal UnitCost;
            public int Quantity;
            public decimal TotalAmount;
            public DateTime? ProductionDate;
            public DateTime? ExpiryDate;
            public bool HasUnitSnapshot;
        }

        /// <summary>
        /// Locks the header row until the transaction ends; a missing row becomes a validation
        /// error rather than a null header.
        /// </summary>
        private static PurchaseHeader LoadHeader(SqlConnection connection, SqlTransaction transaction, string purchaseId)
        {
            const string sql = @"SELECT SupplierName, PurchaseDate, TotalAmount
FROM dbo.PurchasesTb WITH (UPDLOCK, HOLDLOCK) WHERE PurchaseId=@PurchaseId;";
            using (SqlCommand command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add("@PurchaseId", SqlDbType.NVarChar, 50).Value = purchaseId;
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        throw new UiValidationException("فاتورة المشتريات المحددة غير موجودة.");
                    }

                    // A NULL supplier name becomes empty, so the audit text then shows nothing
                    // after the supplier label.
                    return new PurchaseHeader
                    {
                        SupplierName = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                        PurchaseDate = reader.GetDateTime(1),
                        TotalAmount = reader.GetDecimal(2)
                    };
                }
            }
        }

        /// <summary>
        /// Lines come back ordered by DetailId, compared as strings, and that order is the order in
        /// which stock is removed.
        /// </summary>
        private static List<PurchaseLine> LoadLines(SqlConnection connection, SqlTransaction transaction, string purchaseId)
        {
            const string sql = @"SELECT DetailId, MedName, BuyingPrice, Quantity, TotalAmount, ProdDate, ExpDate
FROM dbo.PurchaseDetailsTb WITH (UPDLOCK, HOLDLOCK) WHERE PurchaseId=@PurchaseId ORDER BY DetailId;";
            List<PurchaseLine> lines = new List<PurchaseLine>();
            using (SqlCommand command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add("@PurchaseId", SqlDbType.NVarChar, 50).Value = purchaseId;
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        lines.Add(new PurchaseLine
                        {
                            DetailId = reader.GetString(0),
                            MedicineName = reader.GetString(1),
                            UnitCost = Convert.ToDecimal(reader[2]),
                            Quantity = Convert.ToInt32(reader[3]),
                            TotalAmount = Convert.ToDecimal(reader[4]),
                            ProductionDate = reader.IsDBNull(5) ? (DateTime?)null : reader.GetDateTime(5),
                            ExpiryDate = reader.IsDBNull(6) ? (DateTime?)null : reader.GetDateTime(6)
                        });
                    }
                }
            }

            // Snapshots are looked up only after the reader is disposed, because the connection
            // cannot run another command while a data reader is open on it.
            foreach (PurchaseLine line in lines)
            {
                line.HasUnitSnapshot = MedicineUnitInvoiceBridge.ReadSnapshot(
                    connection,
                    transaction,
                    "Purchase",
                    line.DetailId) != null;
            }

            return lines;
        }

        private static string LoadOriginalCurrency(SqlConnection connection, SqlTransaction transaction, string purchaseId)
        {
            // Takes the currency of the earliest PurchaseInvoice entry for this invoice.
            const string sql = @"SELECT TOP(1) e.SystemCurrencyCode
FROM dbo.JournalEntriesTb e WITH (UPDLOCK, HOLDLOCK)
WHERE e.SourceType=N'PurchaseInvoice' AND e.SourceId=@PurchaseId ORDER BY e.JournalEntryId;";
            using (SqlCommand command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add("@PurchaseId", SqlDbType.NVarChar, 50).Value = purchaseId;
                object value = command.ExecuteScalar();
                // Both no row and a NULL column yield null.
                return value == null || value == DBNull.Value ? null : Convert.ToString(value);
            }
        }

        private static List<JournalLineInput> LoadOriginalJournal(
            SqlConnection connection,
            SqlTransaction transaction,
            string purchaseId)
        {
            // Collects lines from every PurchaseInvoice entry for this id, not just one, and also
            // locks the entry rows and their lines.
            const string sql = @"SELECT l.AccountCode,l.Debit,l.Credit,l.LineDescription,l.CostCenterId
FROM dbo.JournalEntriesTb e WITH (UPDLOCK, HOLDLOCK)
JOIN dbo.JournalEntryLinesTb l WITH (UPDLOCK, HOLDLOCK) ON l.JournalEntryId=e.JournalEntryId
WHERE e.SourceType=N'PurchaseInvoice' AND e.SourceId=@PurchaseId ORDER BY l.JournalEntryLineId;";
            List<JournalLineInput> lines = new List<JournalLineInput>();
            using (SqlCommand command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add("@PurchaseId", SqlDbType.NVarChar, 50).Value = purchaseId;
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        lines.Add(new JournalLineInput
                        {
                            AccountCode = reader.GetString(0),
                            Debit = Convert.ToDecimal(reader[1]),
                            Credit = Convert.ToDecimal(reader[2]),
                            Description = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                            CostCenterId = reader.IsDBNull(4) ? (int?)null : Convert.ToInt32(reader[4])
                        });
                    }
                }
            }
            return lines;
        }

        /// <summary>
        /// Any cancellation entry for this id counts, whatever its lines contain.
        /// </summary>
        private static bool HasCancellation(SqlConnection connection, SqlTransaction transaction, string purchaseId)
        {
            using (SqlCommand command = new SqlCommand(
                @"SELECT TOP(1) 1 FROM dbo.JournalEntriesTb WITH (UPDLOCK,HOLDLOCK)
WHERE SourceType=N'PurchaseInvoiceCancellation' AND SourceId=@PurchaseId;",
                connection,
                transaction))
            {
                command.Parameters.Add("@PurchaseId", SqlDbType.NVarChar, 50).Value = purchaseId;
                return command.ExecuteScalar() != null;
            }
        }

        private static void EnsurePayableHasNoLaterActivity(
            SqlConnection connection,
            SqlTransaction transaction,
            string purchaseId,
            IEnumerable<JournalLineInput> originalJournal)
        {
            // An invoice whose original journal never credits account 2000 skips the query
            // entirely and is not checked for later activity.
            bool recordedSupplierLiability = originalJournal.Any(line =>
                string.Equals(line.AccountCode, "2000", StringComparison.OrdinalIgnoreCase)
                && line.Credit > 0m);
            if (!recordedSupplierLiability)
            {
                return;
            }

            // Finds any line on the bound supplier account with a net amount (Credit<>Debit) in an
            // entry whose id is above the latest PurchaseInvoice entry for this invoice, ignoring
            // cancellation entries. The later entry need not belong to this invoice. With the
            // invoice entry at id 40, entry 41 crediting 2000 by 300 rejects the cancellation; a
            // line with equal debit and credit is ignored.
            const string sql = @"SELECT TOP(1) 1
FROM dbo.JournalEntriesTb e WITH (UPDLOCK,HOLDLOCK)
JOIN dbo.JournalEntryLinesTb l WITH (UPDLOCK,HOLDLOCK) ON l.JournalEntryId=e.JournalEntryId
WHERE e.JournalEntryId > (SELECT MAX(JournalEntryId) FROM dbo.JournalEntriesTb WHERE SourceType=N'PurchaseInvoice' AND SourceId=@PurchaseId)
  AND l.AccountCode=@SupplierAccount AND l.Credit<>l.Debit AND e.SourceType<>N'PurchaseInvoiceCancellation';";
            using (SqlCommand command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add("@PurchaseId", SqlDbType.NVarChar, 50).Value = purchaseId;
                command.Parameters.Add("@SupplierAccount", SqlDbType.NVarChar, 50)
                    .Value = "2000";
                if (command.ExecuteScalar() != null)
                {
                    throw new UiValidationException(SupplierLaterActivityRejectionMessage);
                }
            }
        }

        /// <summary>
        /// Returns the total quantity removed across all lines; stock counts are only changed after
        /// the per-route checks for each line pass.
        /// </summary>
        private static int RemoveInventory(
            SqlConnection connection,
            SqlTransaction transaction,
            string purchaseId,
            IList<PurchaseLine> lines,
            bool commercialMode,
            string actor,
            DateTime businessDate,
            string reason)
        {
            // In legacy mode every medicine is checked before any quantity is changed.
            if (!commercialMode)
            {
                EnsureLegacyDateSummaryUnaffected(connection, transaction, lines);
            }

            int removedTotal = 0;
            foreach (PurchaseLine line in lines)
            {
                // The quantity read here becomes the before value and the base of the after value
                // written by InventoryMovementService.Record.
                int currentQuantity = InventoryMovementService.GetCurrentQuantity(
                    connection,
                    transaction,
                    line.MedicineName);
                if (currentQuantity < line.Quantity)
                {
                    throw new UiValidationException("لا يكفي المخزون الحالي لإلغاء كمية {0}.", line.MedicineName);
                }

                // In commercial mode the lot is zeroed before the medicine total is reduced, and a
                // consumed lot stops the run first.
                if (commercialMode)
                {
                    MarkUnusedLotCancelled(connection, transaction, line);
                }

                // The MedQty>=@Quantity guard makes lines for the same medicine share one running
                // balance: with MedQty 10 and lines of 6 and 4, the first leaves 4 and the second
                // leaves 0. A third line of 1 would match no row and stop the run.
                const string updateSql = @"UPDATE dbo.MedicineTb1 SET MedQty=MedQty-@Quantity
WHERE MedName=@MedName AND MedQty>=@Quantity;";
                using (SqlCommand command = new SqlCommand(updateSql, connection, transaction))
                {
                    command.Parameters.Add("@Quantity", SqlDbType.Int).Value = line.Quantity;
                    command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = line.MedicineName;
                    // Requires exactly one affected row; zero happens when the name is missing or
                    // stock is too low for the guard.
                    if (command.ExecuteNonQuery() != 1)
                    {
                        throw new UiValidationException("تغير رصيد المخزون؛ أُوقف الإلغاء.");
                    }
                }

                // With a unit snapshot, unit cost is the line total divided by quantity, rounded
                // half away from zero to two places: total 10.00 over 3 units gives 3.33. Without
                // one, the stored BuyingPrice is used.
                InventoryMovementService.Record(
                    connection,
                    transaction,
                    line.MedicineName,
                    -line.Quantity,
                    currentQuantity,
                    currentQuantity - line.Quantity,
                    "PurchaseInvoiceCancellation",
                    purchaseId,
                    unitCost: line.HasUnitSnapshot
                        ? Math.Round(line.TotalAmount / line.Quantity, 2, MidpointRounding.AwayFromZero)
                        : line.UnitCost,
                    notes: reason.Length == 0 ? "عكس استلام فاتورة مشتريات" : "عكس استلام فاتورة مشتريات: " + reason,
                    unitPrice: null,
                    createdBy: actor,
                    businessDateUtc: businessDate);
                // A checked sum, so an overflowing total throws OverflowException and the
                // transaction rolls back.
                removedTotal = checked(removedTotal + line.Quantity);
            }

            // Dates are recomputed after every lot is zeroed, once per medicine name compared
            // without case.
            if (commercialMode)
            {
                foreach (string medicineName in lines.Select(line => line.MedicineName).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    RecomputeMedicineDates(connection, transaction, purchaseId, medicineName, commercialMode: true);
                }
            }

            return removedTotal;
        }

        /// <summary>
        /// For each medicine, the summary row must have both dates, each line must have both dates,
        /// and each line's dates must be strictly later than the stored ones. A line with an expiry
        /// later than the summary's passes; one equal to it fails. Such a line is taken as not
        /// having set the summary dates.
        /// </summary>
        private static void EnsureLegacyDateSummaryUnaffected(
            SqlConnection connection,
            SqlTransaction transaction,
            IEnumerable<PurchaseLine> lines)
        {
            // Lines are grouped by name ignoring case, so each medicine row is read and locked
            // once.
            foreach (var group in lines.GroupBy(line => line.MedicineName, StringComparer.OrdinalIgnoreCase))
            {
                object production;
                object expiry;
                using (SqlCommand command = new SqlCommand(
                    @"SELECT ProdDate,ExpDate FROM dbo.MedicineTb1 WITH (UPDLOCK,HOLDLOCK)
WHERE MedName=@MedName;",
                    connection,
                    transaction))
                {
                    command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = group.Key;
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        // A medicine with no summary row stops the cancellation.
                        if (!reader.Read())
                        {
                            throw new UiValidationException("تعذر التحقق من تواريخ الصنف قبل عكس المشتريات.");
                        }

                        production = reader.IsDBNull(0) ? DBNull.Value : (object)reader.GetDateTime(0);
                        expiry = reader.IsDBNull(1) ? DBNull.Value : (object)reader.GetDateTime(1);
                    }
                }

                if (production == DBNull.Value ||
                    expiry == DBNull.Value ||
                    group.Any(line =>
                        !line.ProductionDate.HasValue ||
                        !line.ExpiryDate.HasValue ||
                        line.ProductionDate.Value <= Convert.ToDateTime(production) ||
                        line.ExpiryDate.Value <= Convert.ToDateTime(expiry)))
                {
                    throw new UiValidationException(
                        "لا يمكن إلغاء هذه الفاتورة في وضع المخزون المجمع؛ قد تكون قد غيّرت تواريخ ملخص الصنف ولا توجد لقطة سابقة محفوظة. راجع الصنف يدويًا.");
                }
            }
        }

        /// <summary>
        /// Rebuilds ProdDate and ExpDate on the medicine row. The commercial query takes the
        /// minimum dates over lots that still hold stock. The other query takes the minimum over
        /// detail rows of other invoices that have no cancellation entry.
        /// </summary>
        private static void RecomputeMedicineDates(
            SqlConnection connection,
            SqlTransaction transaction,
            string purchaseId,
            string medicineName,
            bool commercialMode)
        {
            object production;
            object expiry;
            string sql = commercialMode
                ? @"SELECT MIN(ProductionDate),MIN(ExpiryDate) FROM dbo.InventoryLotsTb WITH (UPDLOCK,HOLDLOCK)
WHERE MedName=@MedName AND QuantityRemaining>0;"
                : @"SELECT MIN(d.ProdDate),MIN(d.ExpDate) FROM dbo.PurchaseDetailsTb d WITH (UPDLOCK,HOLDLOCK)
JOIN dbo.PurchasesTb p WITH (UPDLOCK,HOLDLOCK) ON p.PurchaseId=d.PurchaseId
WHERE d.MedName=@MedName AND d.PurchaseId<>@PurchaseId
AND NOT EXISTS (SELECT 1 FROM dbo.JournalEntriesTb c WHERE c.SourceType=N'PurchaseInvoiceCancellation' AND c.SourceId=p.PurchaseId);";
            using (SqlCommand command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = medicineName;
                if (!commercialMode)
                {
                    command.Parameters.Add("@PurchaseId", SqlDbType.NVarChar, 50).Value = purchaseId;
                }
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    // An aggregate without GROUP BY returns one row even with no matches, with
                    // NULL minima that arrive here as DBNull.
                    if (!reader.Read())
                    {
                        throw new UiValidationException("تعذر إعادة اشتقاق تواريخ المخزون بعد الإلغاء.");
                    }
                    production = reader.IsDBNull(0) ? DBNull.Value : (object)reader.GetDateTime(0);
                    expiry = reader.IsDBNull(1) ? DBNull.Value : (object)reader.GetDateTime(1);
                }
            }

            // When no expiry can be derived, the medicine keeps its current ExpDate; if that is
            // also NULL the run stops. ProdDate is not given this fallback and may be set to NULL.
            if (expiry == DBNull.Value)
            {
                using (SqlCommand command = new SqlCommand(
                    "SELECT ExpDate FROM dbo.MedicineTb1 WITH (UPDLOCK,HOLDLOCK) WHERE MedName=@MedName;",
                    connection,
                    transaction))
                {
                    command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = medicineName;
                    object currentExpiry = command.ExecuteScalar();
                    if (currentExpiry == null || currentExpiry == DBNull.Value)
                    {
                        throw new UiValidationException("تعذر الحفاظ على تاريخ انتهاء الدواء بعد الإلغاء.");
                    }
                    expiry = currentExpiry;
                }
            }

            using (SqlCommand command = new SqlCommand(
                "UPDATE dbo.MedicineTb1 SET ProdDate=@ProductionDate,ExpDate=@ExpiryDate WHERE MedName=@MedName;",
                connection,
                transaction))
            {
                command.Parameters.Add("@ProductionDate", SqlDbType.DateTime).Value = production;
                command.Parameters.Add("@ExpiryDate", SqlDbType.DateTime).Value = expiry;
                command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = medicineName;
                // Exactly one medicine row must be updated, or the run stops.
                if (command.ExecuteNonQuery() != 1)
                {
                    throw new UiValidationException("تعذر تحديث تواريخ الدواء بعد إلغاء فاتورة الشراء.");
                }
            }
        }

        /// <summary>
        /// Demands exactly one lot per detail line, untouched since receipt: received 12, remaining
        /// 12 and line quantity 12 passes; remaining 11 means stock was used and the cancellation
        /// is refused.
        /// </summary>
        private static void MarkUnusedLotCancelled(SqlConnection connection, SqlTransaction transaction, PurchaseLine line)
        {
            Guid lotId;
            decimal received;
            decimal remaining;
            using (SqlCommand command = new SqlCommand(
                @"SELECT LotId,QuantityReceived,QuantityRemaining
FROM dbo.InventoryLotsTb WITH (UPDLOCK,HOLDLOCK) WHERE PurchaseDetailId=@DetailId;",
                connection,
                transaction))
            {
                command.Parameters.Add("@DetailId", SqlDbType.NVarChar, 50).Value = line.DetailId;
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        throw new UiValidationException("التشغيلة المرتبطة ببند الشراء مفقودة؛ أوقف الإلغاء.");
                    }
                    lotId = reader.GetGuid(0);
                    received = reader.GetDecimal(1);
                    remaining = reader.GetDecimal(2);
                    if (reader.Read()) throw new UiValidationException("وجدت أكثر من تشغيلة للبند الواحد؛ أوقف الإلغاء للمراجعة.");
                }
            }

            if (received != line.Quantity || remaining != received)
            {
                throw new UiValidationException("لا يمكن إلغاء فاتورة استُهلكت تشغيلتها كليًا أو جزئيًا.");
            }
            // When the cost bridge reports a remaining cost, the full remaining quantity and cost
            // are consumed. The (int) cast truncates any fractional part of the decimal quantity.
            decimal? remainingValue = UnitLotCostBridge.GetRemainingCost(connection, transaction, lotId, (int)remaining);
            if (remainingValue.HasValue)
            {
                UnitLotCostBridge.Consume(connection, transaction, lotId, (int)remaining, remainingValue.Value);
            }
            // The QuantityRemaining=QuantityReceived guard re-checks that the lot is still
            // untouched; exactly one row must change.
            using (SqlCommand command = new SqlCommand(
                @"UPDATE dbo.InventoryLotsTb SET QuantityRemaining=0
WHERE LotId=@LotId AND QuantityRemaining=QuantityReceived;",
                connection,
                transaction))
            {
                command.Parameters.Add("@LotId", SqlDbType.UniqueIdentifier).Value = lotId;
                if (command.ExecuteNonQuery() != 1)
                {
                    throw new UiValidationException("تغير رصيد التشغيلة أثناء الإلغاء؛ أعد المحاولة.");
                }
            }
        }

        /// <summary>
        /// Uses the request fields directly, trimmed. A blank role is stored as "Unknown", and a
        /// blank reason gets a fixed placeholder.
        /// </summary>
        private static void WriteAudit(
            SqlConnection connection,
            SqlTransaction transaction,
            PurchaseInvoiceCancellationRequest request,
            string purchaseId,
            PurchaseHeader header,
            int removedQuantity)
        {
            const string sql = @"INSERT INTO dbo.AuditLogTb(UserName,UserRole,ActionName,EntityName,Details)
VALUES(@UserName,@UserRole,N'PurchaseInvoiceCancelled',N'Purchases',@Details);";
            using (SqlCommand command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add("@UserName", SqlDbType.NVarChar, 200).Value = request.ActorName.Trim();
                command.Parameters.Add("@UserRole", SqlDbType.NVarChar, 50)
                    .Value = string.IsNullOrWhiteSpace(request.ActorRole) ? "Unknown" : request.ActorRole.Trim();
                // The amount is formatted with N2 under the current culture, so separators in the
                // stored text follow the running thread.
                command.Parameters.Add("@Details", SqlDbType.NVarChar, 1000).Value =
                    "فاتورة مشتريات " + purchaseId +
                    " للمورد " + header.SupplierName +
                    "؛ المبلغ المعكوس " + header.TotalAmount.ToString("N2") +
                    "؛ الكمية المعكوسة " + removedQuantity +
                    "؛ السبب: " + (string.IsNullOrWhiteSpace(request.Reason) ? "غير محدد" : request.Reason.Trim());
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Trims, rejects an empty result, and rejects anything longer than maximum with maximum as
        /// the format argument: a 51-character purchase id fails against the limit of 50.
        /// </summary>
        private static string Required(string value, int maximum, string requiredTemplate, string lengthTemplate)
        {
            string trimmed = (value ?? string.Empty).Trim();
            if (trimmed.Length == 0) throw new UiValidationException(requiredTemplate);
            if (trimmed.Length > maximum) throw new UiValidationException(lengthTemplate, maximum);
            return trimmed;
        }
    }
}
