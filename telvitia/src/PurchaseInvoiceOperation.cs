/*
 * Posts a supplier purchase invoice inside one SQL Server transaction. The transaction holds the
 * header row, detail rows, a stock increase per medicine, inventory movements, optional batch
 * lots, the accounting entry, an audit row and import bookkeeping, and is then committed or rolled
 * back. Identified entry points tie each attempt to a PurchaseWriteIntent and read its receipt
 * first, so a repeated attempt returns the earlier result instead of posting twice. They write the
 * new receipt in the same transaction as the invoice. Session owner and connection string are
 * captured at entry and re-checked through a predicate up to the commit, and the async path
 * repeats the sync sequence step for step.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// Holds only a connection factory; all per-call state lives in locals, so one instance can
    /// serve many calls. Each entry point opens its own connection and transaction and disposes
    /// both before returning.
    /// </summary>
    internal sealed class PurchaseInvoiceOperation : IPurchaseInvoiceOperation
    {
        /// <summary>
        /// Called once per operation; the returned connection is owned and disposed by the calling
        /// method's using block.
        /// </summary>
        private readonly Func<SqlConnection> connectionFactory;

        /// <summary>
        /// Uses Database.CreateConnection as the factory; the other constructor lets a caller
        /// supply a different connection source.
        /// </summary>
        internal PurchaseInvoiceOperation()
            : this(Database.CreateConnection)
        {
        }

        internal PurchaseInvoiceOperation(Func<SqlConnection> connectionFactory)
        {
            // Rejecting null here lets every later connectionFactory() call assume a delegate is
            // present.
            if (connectionFactory == null) throw new ArgumentNullException(nameof(connectionFactory));
            this.connectionFactory = connectionFactory;
        }

        /// <summary>
        /// Checks the post-invoice permission once at entry, then runs the full posting with commit
        /// enabled and no identity. No receipt is looked up or written, so calling this twice posts
        /// two invoices. The commit guard falls back to a snapshot of the session taken inside
        /// IssueCore.
        /// </summary>
        public PurchaseInvoiceResult Issue(PurchaseInvoiceRequest request)
        {
            if (!PermissionService.CanExecute(AppOperation.PostPurchaseInvoice))
                throw new UnauthorizedAccessException("لا تملك صلاحية اعتماد فاتورة مشتريات.");
            return IssueCore(request, true, null);
        }

        /// <summary>
        /// Runs every write of a normal posting and hands the open connection, transaction and
        /// chosen purchase id to the optional callback. It then rolls back, so the callback can
        /// query the uncommitted rows and nothing persists. No permission check is made on this
        /// path.
        /// </summary>
        internal PurchaseInvoiceResult IssueForVerificationRollback(
            PurchaseInvoiceRequest request,
            Action<SqlConnection, SqlTransaction, string> verifyBeforeRollback = null)
        {
            return IssueCore(request, false, verifyBeforeRollback);
        }

        /// <summary>
        /// Same posting as Issue, committed and without identity, but with no permission check at
        /// entry.
        /// </summary>
        internal PurchaseInvoiceResult IssueForVerificationCommitted(PurchaseInvoiceRequest request)
        {
            return IssueCore(request, true, null);
        }

        /// <summary>
        /// Posting path for an attempt with a stable identity. Before any database work it requires
        /// the intent's source fingerprint to match the current connection string, and it captures
        /// the session revision and connection string as they are now. The predicate then requires
        /// an authenticated session with the same revision and the intent's employee, user and
        /// role. It also requires the same connection string and the post-invoice permission.
        /// </summary>
        internal PurchaseInvoiceResult IssueIdentified(
            PurchaseWriteIntent identity,
            Action<PurchaseInvoiceResult> afterCommit = null)
        {
            if (identity == null) throw new ArgumentNullException(nameof(identity));
            var owner = identity.Owner;
            var revision = SessionContext.CurrentSessionRevision;
            var source = Database.ConnectionString;
            // The fingerprint comparison is ordinal, so any difference rejects the attempt with
            // UnauthorizedAccessException before a connection is created.
            if (!string.Equals(identity.SourceFingerprint, PurchaseWriteSourceFingerprint.Compute(source), StringComparison.Ordinal))
                throw new UnauthorizedAccessException("مصدر محاولة المشتريات لا يطابق الاتصال الحالي.");
            // Employee id and connection string are compared ordinally, user name and role
            // ignoring case. The lambda reads SessionContext each time it runs, so a logout,
            // re-login, revision change or lost permission between checks makes a later call
            // return false.
            Func<bool> current = () =>
                SessionContext.IsAuthenticated &&
                SessionContext.CurrentSessionRevision == revision &&
                string.Equals(SessionContext.CurrentEmployeeId, identity.OwnerEmployeeId, StringComparison.Ordinal) &&
                string.Equals(SessionContext.CurrentUser, owner.UserName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(SessionContext.CurrentRole, owner.UserRole, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Database.ConnectionString, source, StringComparison.Ordinal) &&
                PermissionService.CanExecute(AppOperation.PostPurchaseInvoice);
            // Fails fast if the session already differs from the intent's owner at entry.
            if (!current()) throw new UnauthorizedAccessException("تغير منفذ محاولة المشتريات أو صلاحياته.");
            // The request posted is identity.Snapshot(), not a caller-supplied request. The same
            // predicate serves as both the identity check and the commit guard inside IssueCore.
            var result = IssueCore(identity.Snapshot(), true, null, identity, current, source);
            // Runs only when IssueCore returns normally, which includes returning an earlier
            // recorded result for a replayed attempt. It is skipped whenever IssueCore throws.
            afterCommit?.Invoke(result);
            return result;
        }

        /// <summary>
        /// Returns the recorded invoice result for the intent, or null when nothing was recorded.
        /// The cancellation flag of the observation is dropped, so a recorded invoice that was
        /// later cancelled still returns its result here.
        /// </summary>
        internal PurchaseInvoiceResult RecoverIdentified(PurchaseWriteIntent identity)
            => ObserveIdentified(identity)?.Result;

        /// <summary>
        /// Marks an intent as abandoned when no invoice was posted for it. It uses the same owner
        /// and source checks as identified posting, but requires only permission to open the
        /// purchases screen. If a receipt already exists it rolls back and throws
        /// InvalidOperationException; otherwise it records the abandoned state, commits, and
        /// returns an observation with IsAbandoned set.
        /// </summary>
        internal PurchaseReceiptObservation AbandonUnposted(PurchaseWriteIntent identity)
        {
            if (identity == null) throw new ArgumentNullException(nameof(identity));
            var owner = identity.Owner;
            var revision = SessionContext.CurrentSessionRevision;
            var source = Database.ConnectionString;
            if (!string.Equals(identity.SourceFingerprint, PurchaseWriteSourceFingerprint.Compute(source), StringComparison.Ordinal))
                throw new UnauthorizedAccessException("مصدر محاولة المشتريات لا يطابق الاتصال الحالي.");
            Func<bool> current = () =>
                SessionContext.IsAuthenticated &&
                SessionContext.CurrentSessionRevision == revision &&
                string.Equals(SessionContext.CurrentEmployeeId, identity.OwnerEmployeeId, StringComparison.Ordinal) &&
                string.Equals(SessionContext.CurrentUser, owner.UserName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(SessionContext.CurrentRole, owner.UserRole, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Database.ConnectionString, source, StringComparison.Ordinal) &&
                PermissionService.CanOpen(AppPermission.Purchases);
            if (!current())
                throw new UnauthorizedAccessException("تغير صاحب محاولة استعادة المشتريات أو صلاحية فتح الشاشة.");

            using (var connection = connectionFactory())
            {
                // Both strings are rebuilt through SqlConnectionStringBuilder before the ordinal
                // comparison. The check runs before Open because an opened SqlConnection may drop
                // the password from ConnectionString unless Persist Security Info is set. A
                // factory pointing at a different source is rejected before any connection is
                // made.
                if (!string.Equals(new SqlConnectionStringBuilder(connection.ConnectionString).ConnectionString,
                        new SqlConnectionStringBuilder(source).ConnectionString, StringComparison.Ordinal))
                    throw new UnauthorizedAccessException("تغير مصدر استعادة المشتريات.");
                connection.Open();
                // Checked again after Open, since the session may change while the connection
                // opens.
                if (!current())
                    throw new UnauthorizedAccessException("تغيرت جلسة استعادة المشتريات.");
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // The read happens inside the transaction and before RecordAbandoned, so
                        // the abandoned marker is written only after this transaction has seen no
                        // receipt for the intent.
                        var previous = PurchaseWriteReceiptStore.AcquireAndRead(connection, transaction, identity);
                        if (previous != null)
                        {
                            transaction.Rollback();
                            throw new InvalidOperationException("اعتُمدت فاتورة مشتريات لهذه المحاولة؛ لا يمكن إغلاقها.");
                        }
                        PurchaseWriteReceiptStore.RecordAbandoned(connection, transaction, identity);
                        // The commit runs inside the gate built from the same predicate, so the
                        // session checks extend to the commit itself.
                        using (SessionCommitGate.Commit(current))
                        {
                            transaction.Commit();
                        }
                        return new PurchaseReceiptObservation { IsAbandoned = true };
                    }
                    catch
                    {
                        // Rollback errors are swallowed so the original exception reaches the
                        // caller. This includes the case where the transaction was already rolled
                        // back just before the throw above.
                        try { transaction.Rollback(); } catch { }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Read-only inspection of an intent. It returns null when no receipt exists; otherwise it
        /// returns the recorded result and whether that invoice has since been cancelled. The
        /// transaction is always rolled back, so nothing done here persists.
        /// </summary>
        internal PurchaseReceiptObservation ObserveIdentified(PurchaseWriteIntent identity)
        {
            if (identity == null) throw new ArgumentNullException(nameof(identity));
            var owner = identity.Owner;
            var revision = SessionContext.CurrentSessionRevision;
            var source = Database.ConnectionString;
            if (!string.Equals(identity.SourceFingerprint, PurchaseWriteSourceFingerprint.Compute(source), StringComparison.Ordinal))
                throw new UnauthorizedAccessException("مصدر استعادة المشتريات لا يطابق الاتصال الحالي.");
            Func<bool> current = () =>
                SessionContext.IsAuthenticated &&
                SessionContext.CurrentSessionRevision == revision &&
                string.Equals(SessionContext.CurrentEmployeeId, identity.OwnerEmployeeId, StringComparison.Ordinal) &&
                string.Equals(SessionContext.CurrentUser, owner.UserName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(SessionContext.CurrentRole, owner.UserRole, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Database.ConnectionString, source, StringComparison.Ordinal) &&
                PermissionService.CanOpen(AppPermission.Purchases);
            if (!current()) throw new UnauthorizedAccessException("تغير صاحب محاولة استعادة المشتريات أو صلاحية فتح الشاشة.");
            using (var connection = connectionFactory())
            {
                if (!string.Equals(new SqlConnectionStringBuilder(connection.ConnectionString).ConnectionString,
                        new SqlConnectionStringBuilder(source).ConnectionString, StringComparison.Ordinal))
                    throw new UnauthorizedAccessException("تغير مصدر استعادة المشتريات.");
                connection.Open();
                if (!current()) throw new UnauthorizedAccessException("تغيرت جلسة استعادة المشتريات.");
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        var result = PurchaseWriteReceiptStore.AcquireAndRead(connection, transaction, identity);
                        // Checked after the read so a session change during the query ends in an
                        // exception rather than data returned to a different owner.
                        if (!current()) throw new UnauthorizedAccessException("تغيرت جلسة استعادة المشتريات.");
                        // IsCancelled is queried only when a recorded result exists; with no
                        // result the observation stays null.
                        var observation = result == null ? null : new PurchaseReceiptObservation
                        {
                            Result = result,
                            IsCancelled = PurchaseWriteReceiptStore.IsCancelled(connection, transaction, result)
                        };
                        // Ending the transaction with a rollback keeps nothing that was read or
                        // locked during the inspection.
                        transaction.Rollback();
                        return observation;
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
        /// Async form of ObserveIdentified with the same owner, source and screen-permission
        /// checks. Cancellation checks are added around every await.
        /// </summary>
        internal async Task<PurchaseReceiptObservation> ObserveIdentifiedAsync(
            PurchaseWriteIntent identity, CancellationToken cancellationToken)
        {
            if (identity == null) throw new ArgumentNullException(nameof(identity));
            var owner = identity.Owner;
            var revision = SessionContext.CurrentSessionRevision;
            var source = Database.ConnectionString;
            if (!string.Equals(identity.SourceFingerprint, PurchaseWriteSourceFingerprint.Compute(source), StringComparison.Ordinal))
                throw new UnauthorizedAccessException("مصدر استعادة المشتريات لا يطابق الاتصال الحالي.");
            Func<bool> current = () =>
                SessionContext.IsAuthenticated &&
                SessionContext.CurrentSessionRevision == revision &&
                string.Equals(SessionContext.CurrentEmployeeId, identity.OwnerEmployeeId, StringComparison.Ordinal) &&
                string.Equals(SessionContext.CurrentUser, owner.UserName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(SessionContext.CurrentRole, owner.UserRole, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Database.ConnectionString, source, StringComparison.Ordinal) &&
                PermissionService.CanOpen(AppPermission.Purchases);
            if (!current())
                throw new UnauthorizedAccessException("تغير صاحب محاولة استعادة المشتريات أو صلاحية فتح الشاشة.");

            cancellationToken.ThrowIfCancellationRequested();
            // Task.Yield makes the method return to its caller before any database work. The token
            // and the session are checked again after resuming, because either may have changed
            // meanwhile.
            await Task.Yield();
            cancellationToken.ThrowIfCancellationRequested();
            if (!current())
                throw new UnauthorizedAccessException("تغيرت جلسة استعادة المشتريات.");
            using (var connection = connectionFactory())
            {
                if (!string.Equals(new SqlConnectionStringBuilder(connection.ConnectionString).ConnectionString,
                        new SqlConnectionStringBuilder(source).ConnectionString, StringComparison.Ordinal))
                    throw new UnauthorizedAccessException("تغير مصدر استعادة المشتريات.");
                // After this await the method may resume on a thread-pool thread, so the session
                // predicate is evaluated again right after the connection opens.
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                if (!current())
                    throw new UnauthorizedAccessException("تغيرت جلسة استعادة المشتريات.");
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        var result = await PurchaseWriteReceiptStore
                            .AcquireAndReadAsync(connection, transaction, identity, cancellationToken)
                            .ConfigureAwait(false);
                        if (!current())
                            throw new UnauthorizedAccessException("تغيرت جلسة استعادة المشتريات.");
                        var observation = result == null ? null : new PurchaseReceiptObservation
                        {
                            Result = result,
                            IsCancelled = await PurchaseWriteReceiptStore
                                .IsCancelledAsync(connection, transaction, result, cancellationToken)
                                .ConfigureAwait(false)
                        };
                        // Checked after both queries so a cancellation requested during them
                        // surfaces as OperationCanceledException instead of a returned
                        // observation.
                        cancellationToken.ThrowIfCancellationRequested();
                        if (!current())
                            throw new UnauthorizedAccessException("تغيرت جلسة استعادة المشتريات.");
                        transaction.Rollback();
                        return observation;
                    }
                    catch
                    {
                        try { transaction.Rollback(); } catch { }
                        // When cancellation was requested, any failure is reported as
                        // OperationCanceledException; otherwise the original exception is
                        // rethrown.
                        cancellationToken.ThrowIfCancellationRequested();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Shared posting body. commit chooses between committing and rolling back, and
        /// verifyBeforeRollback runs only on the rollback path. Identified callers supply identity,
        /// identityCurrent and expectedSource together; these enable the source check, the receipt
        /// lookup, commit authority and receipt recording. Without identity every write still
        /// happens in one transaction, but the attempt has no replay protection.
        /// </summary>
        private PurchaseInvoiceResult IssueCore(
            PurchaseInvoiceRequest request,
            bool commit,
            Action<SqlConnection, SqlTransaction, string> verifyBeforeRollback = null,
            PurchaseWriteIntent identity = null,
            Func<bool> identityCurrent = null,
            string expectedSource = null)
        {
            // A null request or an unset PurchaseDate (default DateTime) falls back to the local
            // clock. The full timestamp is stored on the header and the movements, while
            // normalization receives only its date part.
            var now = request == null || request.PurchaseDate == default(DateTime) ? DateTime.Now : request.PurchaseDate;
            var normalized = PurchaseInvoiceValidation.Normalize(request, now.Date);
            // Computed once from the normalized lines and reused for the header, the accounting
            // entry and the audit text, so all three carry the same amount.
            var totalAmount = PurchaseInvoiceValidation.CalculateTotal(normalized.Lines);
            // Identified callers reuse their own predicate. Others get a snapshot of the session
            // taken now, which checks revision, user, role, employee and connection string, but
            // neither authentication nor permissions.
            var commitGuard = identityCurrent ?? CaptureSessionSnapshotGuard();
            using (var connection = connectionFactory())
            {
                // Only identified calls compare the factory's connection string with the source
                // captured at entry, so expectedSource is read only on that path.
                if (identity != null &&
                    !string.Equals(new SqlConnectionStringBuilder(connection.ConnectionString).ConnectionString,
                        new SqlConnectionStringBuilder(expectedSource).ConnectionString, StringComparison.Ordinal))
                    throw new UnauthorizedAccessException("تغير مصدر محاولة المشتريات.");
                connection.Open();
                // Checked after Open and again inside the transaction before the receipt lookup.
                if (identity != null && !identityCurrent())
                    throw new UnauthorizedAccessException("تغيرت جلسة محاولة المشتريات.");
                using (var transaction = connection.BeginTransaction())
                {
                    // Set immediately before Commit, so the catch can tell a failure before the
                    // commit from one during or after it.
                    var committed = false;
                    try
                    {
                        if (identity != null)
                        {
                            if (!identityCurrent())
                                throw new UnauthorizedAccessException("تغيرت جلسة محاولة المشتريات.");
                            // A non-null result means this intent already produced an invoice. The
                            // earlier result is returned instead of posting a duplicate, after the
                            // session is confirmed and the invoice is checked for cancellation. A
                            // cancelled invoice throws InvalidOperationException rather than being
                            // posted again.
                            var previous = PurchaseWriteReceiptStore.AcquireAndRead(connection, transaction, identity);
                            if (previous != null)
                            {
                                if (!identityCurrent())
                                    throw new UnauthorizedAccessException("تغيرت جلسة استعادة المشتريات.");
                                if (PurchaseWriteReceiptStore.IsCancelled(connection, transaction, previous))
                                    throw new InvalidOperationException("تم تنفيذ محاولة المشتريات ثم إلغاء الفاتورة؛ لا يمكن إعادة اعتمادها.");
                                // Nothing has been written in this transaction yet, so it is
                                // rolled back and the stored result is returned as is.
                                transaction.Rollback();
                                return previous;
                            }
                        }
                        // These guards run before any insert. The business date must fall in an
                        // open accounting period, and the draft currency, import currency and
                        // purchase tax rate must pass the import approval checks. A failure throws
                        // and the catch rolls back an empty transaction.
                        CommercialAccountingPeriodPolicy.EnsureBusinessDateOpen(connection, transaction, now);
                        ImportedInvoiceApprovalGuard.EnsureDraftCurrency(
                            connection,
                            transaction,
                            normalized.ExpectedSystemCurrencyCode);
                        ImportedInvoiceApprovalGuard.EnsureCurrency(
                            connection,
                            transaction,
                            normalized.ImportCurrencyCode);
                        ImportedInvoiceApprovalGuard.EnsurePurchaseTax(
                            connection,
                            transaction,
                            normalized.ImportTaxRatePercent);

                        // An empty desired id, or one already present in PurchasesTb, is replaced
                        // by the next Seq_PurchaseId value converted to text. The existence check
                        // holds update and range locks, so a concurrent transaction checking the
                        // same id waits until this one ends. Example: a free desired "P-15" is
                        // kept, while "" becomes a sequence value such as "1001".
                        var purchaseId = normalized.DesiredPurchaseId;
                        if (purchaseId.Length == 0 || IdentifierExists(connection, transaction, "PurchasesTb", "PurchaseId", purchaseId))
                            purchaseId = Database.GetNextSequenceValue(connection, transaction, "Seq_PurchaseId")
                                .ToString();

                        // The header goes in first so every detail row written in the loop can
                        // carry this purchaseId.
                        InsertHeader(connection, transaction, purchaseId, normalized, now, totalAmount);
                        // Commercial (batch lot) mode is prepared and read after the header
                        // insert, in the same transaction. If it no longer matches what the screen
                        // expected, the exception also rolls back the header, so no invoice is
                        // kept.
                        CommercialSchemaInstaller.EnsureRequestedCommercialModeIsReady(connection, transaction);
                        var commercialEnabled = CommercialSchemaInstaller.IsFullCommercialMode(connection, transaction);
                        if (commercialEnabled != normalized.CommercialInventoryExpected)
                            throw new InvalidOperationException("تغير وضع مخزون الدفعات منذ فتح شاشة المشتريات. أعد فتح الشاشة ثم راجع البنود قبل الحفظ؛ لم تُسجل أي فاتورة.");
                        // Tracks detail ids already handed out in this invoice, so two lines never
                        // share an id even when both request the same one.
                        var reservedIds = new HashSet<long>();
                        var results = new List<PurchaseInvoiceLineResult>(normalized.Lines.Count);

                        foreach (var line in normalized.Lines)
                        {
                            // The quote is validated against the expected system currency, or the
                            // database's system currency when none is given. That fallback is read
                            // again for every line.
                            var detailId = ResolveDetailId(connection, transaction, line.DesiredDetailId, reservedIds);
                            MedicineUnitInvoiceBridge.ValidateQuote(
                                connection, transaction, line.MedicineName, line.Unit, false, line.Quantity,
                                normalized.ExpectedSystemCurrencyCode ?? Database.GetSystemCurrency().CurrencyCode);
                            InsertLine(connection, transaction, purchaseId, detailId, line);
                            MedicineUnitInvoiceBridge.SaveSnapshot(
                                connection, transaction, "Purchase", detailId, line.MedicineName, line.Unit);
                            // Stock must be read before UpdateStock so the movement can record the
                            // quantity before and after this line. Reading it afterwards would
                            // record the increased value as the starting point.
                            var stockBeforePurchase = InventoryMovementService.GetCurrentQuantity(
                                connection, transaction, line.MedicineName);
                            UpdateStock(connection, transaction, line);
                            // The movement records the quantity added, the stock before, and the
                            // stock after summed in a checked context. For the unit cost, a line
                            // without a unit uses BuyingPrice; a unit line uses GrossTotal divided
                            // by Quantity, rounded to 2 places away from zero. For example 10.00
                            // over 3 gives 3.33, and 0.05 over 2 gives 0.03; a zero Quantity there
                            // throws DivideByZeroException. The note formats numbers with the
                            // invariant culture so it reads the same in any locale.
                            InventoryMovementService.Record(
                                connection,
                                transaction,
                                line.MedicineName,
                                line.Quantity,
                                stockBeforePurchase,
                                checked(stockBeforePurchase + line.Quantity),
                                "PurchaseInvoice",
                                purchaseId,
                                line.Unit == null
                                    ? (decimal?)line.BuyingPrice
                                    : decimal.Round(
                                        line.Unit.GrossTotal / line.Quantity,
                                        2,
                                        MidpointRounding.AwayFromZero),
                                null,
                                line.Unit == null
                                    ? "زيادة مخزون من فاتورة مشتريات"
                                    : "زيادة مخزون بالوحدة الأساسية؛ " +
                                      line.Unit.EnteredQuantity.ToString(CultureInfo.InvariantCulture) +
                                      " " + line.Unit.Name +
                                      "؛ تكلفة البند الأصلية " +
                                      line.Unit.GrossTotal.ToString(CultureInfo.InvariantCulture),
                                normalized.EmployeeName,
                                now);
                            // Lots are created only in commercial mode. For unit-based lines the
                            // lot cost is also registered from the line's gross total and
                            // quantity.
                            if (commercialEnabled)
                            {
                                CreateCommercialLot(connection, transaction, line, detailId, normalized.SupplierName);
                                if (line.Unit != null)
                                    UnitLotCostBridge.Register(
                                        connection, transaction, detailId, line.Quantity, line.Unit.GrossTotal);
                            }
                            // Each result pairs the caller's line number with the detail id
                            // actually used, which may differ from the requested one.
                            results.Add(new PurchaseInvoiceLineResult { LineNumber = line.LineNumber, DetailId = detailId });
                        }

                        // One accounting posting covers the whole invoice. An empty payment method
                        // becomes "Cash". The currency is the expected system currency, else the
                        // import currency, else null when the import currency is blank or
                        // whitespace.
                        AccountingService.PostPurchaseInvoiceWithCurrency(
                            connection,
                            transaction,
                            purchaseId,
                            totalAmount,
                            "فاتورة شراء رقم " + purchaseId,
                            now,
                            normalized.EmployeeName,
                            normalized.ImportPaymentMethod.Length == 0 ? "Cash" : normalized.ImportPaymentMethod,
                            normalized.ExpectedSystemCurrencyCode ??
                            (string.IsNullOrWhiteSpace(normalized.ImportCurrencyCode)
                                ? null
                                : normalized.ImportCurrencyCode));
                        // The audit row, import source record and draft approval follow the
                        // accounting entry in the same transaction, so they persist only if the
                        // invoice commits.
                        InsertAudit(connection, transaction, normalized, purchaseId, totalAmount);
                        ImportedInvoiceSourceRegistry.Record(
                            connection,
                            transaction,
                            "Purchase",
                            normalized.ImportSourceSystem,
                            normalized.ImportSourceInvoiceId,
                            purchaseId);
                        ImportedInvoiceApprovalGuard.MarkDraftApproved(
                            connection,
                            transaction,
                            normalized.ImportDraftId,
                            "Purchase",
                            normalized.ImportSourceSystem,
                            normalized.ImportSourceInvoiceId,
                            purchaseId);
                        // Built before the receipt write because the receipt stores this same
                        // result, and a later replay of the intent returns it.
                        var outcome = new PurchaseInvoiceResult
                        {
                            PurchaseId = purchaseId,
                            TotalAmount = totalAmount,
                            Lines = results.AsReadOnly()
                        };
                        // For identified calls the session is checked once more, commit authority
                        // is acquired and the receipt is recorded inside the transaction. Receipt
                        // and invoice therefore commit together or not at all.
                        if (identity != null)
                        {
                            if (!identityCurrent())
                                throw new UnauthorizedAccessException("تغيرت جلسة محاولة المشتريات قبل الاعتماد.");
                            PurchaseCommitAuthority.Acquire(connection, transaction, identity, true);
                            PurchaseWriteReceiptStore.Record(connection, transaction, identity, outcome);
                        }
                        // The callback sees every uncommitted write, including the receipt when an
                        // identity is present. It runs only when commit is false.
                        if (!commit && verifyBeforeRollback != null)
                            verifyBeforeRollback(connection, transaction, purchaseId);

                        if (commit)
                        {
                            // The identified gate is checked through the last write and commit attempt.
                            using (SessionCommitGate.Commit(commitGuard))
                            {
                                // Set before Commit because a Commit that throws may still have
                                // reached the server. From here on any exception, including one
                                // raised when the gate is disposed after a successful commit, is
                                // treated as an unknown outcome.
                                committed = true;
                                transaction.Commit();
                            }
                        }
                        else
                        {
                            // Rollback path for verification calls. The outcome is still returned,
                            // but its purchase id and detail ids do not exist in the database.
                            transaction.Rollback();
                        }
                        return outcome;
                    }
                    catch (Exception ex)
                    {
                        try { transaction.Rollback(); } catch { }
                        // Once the commit has started, the exception is wrapped in
                        // PurchaseWriteOutcomeUnknownException carrying the intent's RequestId, or
                        // Guid.Empty for non-identified calls, so callers know the invoice may
                        // already exist. Before that point the original exception is rethrown
                        // after rollback.
                        if (committed)
                            throw new PurchaseWriteOutcomeUnknownException(identity?.RequestId ?? Guid.Empty, ex);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Captures session values once and returns a predicate that stays true only while they are
        /// unchanged. Every comparison here is ordinal, including user and role.
        /// </summary>
        private static Func<bool> CaptureSessionSnapshotGuard()
        {
            var revision = SessionContext.CurrentSessionRevision;
            var user = SessionContext.CurrentUser;
            var role = SessionContext.CurrentRole;
            var employee = SessionContext.CurrentEmployeeId;
            var connectionString = Database.ConnectionString;
            return () =>
                SessionContext.CurrentSessionRevision == revision &&
                string.Equals(SessionContext.CurrentUser, user, StringComparison.Ordinal) &&
                string.Equals(SessionContext.CurrentRole, role, StringComparison.Ordinal) &&
                string.Equals(SessionContext.CurrentEmployeeId, employee, StringComparison.Ordinal) &&
                string.Equals(Database.ConnectionString, connectionString, StringComparison.Ordinal);
        }

        /// <summary>
        /// Inserts the invoice header. Empty Notes are sent as NULL, so an empty string is never
        /// stored. The purchase date is sent as DateTime, which keeps its time part.
        /// </summary>
        private static void InsertHeader(
            SqlConnection connection,
            SqlTransaction transaction,
            string purchaseId,
            PurchaseInvoiceRequest request,
            DateTime purchaseDate,
            decimal totalAmount)
        {
            using (var command = new SqlCommand(@"INSERT INTO dbo.PurchasesTb
(PurchaseId, SupplierName, PurchaseDate, TotalAmount, EmployeeName, Notes)
VALUES (@PurchaseId, @SupplierName, @PurchaseDate, @TotalAmount, @EmployeeName, @Notes);",
                connection, transaction))
            {
                command.Parameters.Add("@PurchaseId", SqlDbType.NVarChar, 50).Value = purchaseId;
                command.Parameters.Add("@SupplierName", SqlDbType.NVarChar, 200).Value = request.SupplierName;
                command.Parameters.Add("@PurchaseDate", SqlDbType.DateTime).Value = purchaseDate;
                // Sent as decimal(18,2) through the Decimal helper.
                Decimal(command, "@TotalAmount", totalAmount, 2);
                command.Parameters.Add("@EmployeeName", SqlDbType.NVarChar, 200).Value = request.EmployeeName;
                command.Parameters.Add("@Notes", SqlDbType.NVarChar, 1000).Value =
                    request.Notes.Length == 0 ? (object)DBNull.Value : request.Notes;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts one detail row. For unit-based lines the stored buying price and total are the
        /// unit's UnitPrice and GrossTotal. Otherwise the total is BuyingPrice times Quantity in a
        /// checked context, for example 12 and 4 give 48.00.
        /// </summary>
        private static void InsertLine(
            SqlConnection connection,
            SqlTransaction transaction,
            string purchaseId,
            string detailId,
            PurchaseInvoiceLineRequest line)
        {
            using (var command = new SqlCommand(@"INSERT INTO dbo.PurchaseDetailsTb
(DetailId, PurchaseId, MedName, BuyingPrice, Quantity, TotalAmount, ProdDate, ExpDate)
VALUES (@DetailId, @PurchaseId, @MedName, @BuyingPrice, @Quantity, @TotalAmount, @ProdDate, @ExpDate);",
                connection, transaction))
            {
                command.Parameters.Add("@DetailId", SqlDbType.NVarChar, 50).Value = detailId;
                command.Parameters.Add("@PurchaseId", SqlDbType.NVarChar, 50).Value = purchaseId;
                command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = line.MedicineName;
                Decimal(command, "@BuyingPrice", line.Unit?.UnitPrice ?? (decimal)line.BuyingPrice, 2);
                command.Parameters.Add("@Quantity", SqlDbType.Int).Value = line.Quantity;
                Decimal(command, "@TotalAmount", line.Unit?.GrossTotal ?? (decimal)checked(line.BuyingPrice * line.Quantity), 2);
                command.Parameters.Add("@ProdDate", SqlDbType.Date).Value = line.ProductionDate;
                command.Parameters.Add("@ExpDate", SqlDbType.Date).Value = line.ExpiryDate;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds the quantity to the matching medicine and keeps the earliest production date. For
        /// expiry it takes the incoming date when stock was zero, otherwise the earlier of the two
        /// dates. Right-hand sides of SET read pre-update values, so MedQty=0 tests the stock
        /// before this purchase. Example: stock 0 with an old expiry takes the new expiry even if
        /// it is later, while stock 5 keeps the earlier of the two.
        /// </summary>
        internal const string UpdateStockSql = @"UPDATE dbo.MedicineTb1
SET MedQty=MedQty+@Quantity,
    ProdDate=CASE WHEN ProdDate IS NULL OR ProdDate>@ProdDate THEN @ProdDate ELSE ProdDate END,
    ExpDate=CASE WHEN MedQty=0 THEN @ExpDate WHEN ExpDate IS NULL OR ExpDate>@ExpDate THEN @ExpDate ELSE ExpDate END
WHERE MedName=@MedName;";

        /// <summary>
        /// Builds the parameterized command without executing it; the caller owns the returned
        /// SqlCommand and must dispose it. The sync and async stock updates both use it, so their
        /// SQL and parameter types stay identical.
        /// </summary>
        internal static SqlCommand CreateUpdateStockCommand(
            SqlConnection connection, SqlTransaction transaction,
            PurchaseInvoiceLineRequest line)
        {
            var command = new SqlCommand(UpdateStockSql,
                connection, transaction);
            command.Parameters.Add("@Quantity", SqlDbType.Int).Value = line.Quantity;
            command.Parameters.Add("@ProdDate", SqlDbType.Date).Value = line.ProductionDate;
            command.Parameters.Add("@ExpDate", SqlDbType.Date).Value = line.ExpiryDate;
            command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = line.MedicineName;
            return command;
        }

        private static void UpdateStock(SqlConnection connection, SqlTransaction transaction, PurchaseInvoiceLineRequest line)
        {
            using (var command = CreateUpdateStockCommand(connection, transaction, line))
            {
                // Exactly one MedicineTb1 row must match. Zero rows (unknown medicine) or several
                // rows with the same name throw InvalidOperationException, which rolls back the
                // whole invoice.
                if (command.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("لم يتم العثور على الدواء أثناء تحديث مخزون المشتريات: " + line.MedicineName);
            }
        }

        /// <summary>
        /// Keeps a requested detail id when it parses as a long, is not already used by an earlier
        /// line of this invoice, and is absent from PurchaseDetailsTb. Otherwise it draws from
        /// Seq_PurchaseDetailId until it gets a value not yet reserved. The parsed number is
        /// returned, not the original text, so "0042" becomes "42". Example: two lines both
        /// requesting "17" get 17 and then the next sequence value.
        /// </summary>
        private static string ResolveDetailId(
            SqlConnection connection,
            SqlTransaction transaction,
            string desiredId,
            HashSet<long> reservedIds)
        {
            long id;
            if (!long.TryParse(desiredId, out id) ||
                reservedIds.Contains(id) ||
                IdentifierExists(connection, transaction, "PurchaseDetailsTb", "DetailId", desiredId))
            {
                do
                {
                    id = Database.GetNextSequenceValue(connection, transaction, "Seq_PurchaseDetailId");
                }
                while (reservedIds.Contains(id));
            }
            reservedIds.Add(id);
            return id.ToString();
        }

        /// <summary>
        /// Counts rows whose column equals the value, under UPDLOCK and HOLDLOCK. The matched key
        /// range stays locked until the transaction ends, so a concurrent insert of the same id
        /// waits. Table and column are placed into the SQL text and come only from literals in this
        /// class, and a null value is searched as an empty string.
        /// </summary>
        private static bool IdentifierExists(
            SqlConnection connection,
            SqlTransaction transaction,
            string table,
            string column,
            string value)
        {
            using (var command = new SqlCommand(
                "SELECT COUNT(1) FROM dbo." + table + " WITH (UPDLOCK,HOLDLOCK) WHERE " + column + "=@Value;",
                connection, transaction))
            {
                command.Parameters.Add("@Value", SqlDbType.NVarChar, 50).Value = value ?? string.Empty;
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// Adds one batch lot for a received line. It first rejects a GTIN the parser refuses and a
        /// lot that already exists. The lot starts with received and remaining quantity both equal
        /// to the line quantity.
        /// </summary>
        private static void CreateCommercialLot(
            SqlConnection connection,
            SqlTransaction transaction,
            PurchaseInvoiceLineRequest line,
            string detailId,
            string supplierName)
        {
            // The GTIN is prefixed with the "(01)" application identifier and parsed. The result
            // is discarded, so the call matters only for any exception it raises.
            if (line.Gtin.Length > 0)
                Gs1DataMatrixParser.ParseHumanReadable("(01)" + line.Gtin);
            // A lot is identified by medicine, batch, expiry and serial, with a NULL serial
            // compared as an empty string. Empty serials are inserted as NULL below, so two
            // receipts with the same batch and expiry and no serial collide. The locks stop a
            // concurrent transaction from inserting the same lot between this check and the
            // insert.
            using (var duplicateCommand = new SqlCommand(@"SELECT COUNT(*) FROM dbo.InventoryLotsTb WITH (UPDLOCK,HOLDLOCK)
WHERE MedName=@MedName AND BatchNumber=@BatchNumber AND ExpiryDate=@ExpiryDate
AND ISNULL(SerialNumber,N'')=@SerialNumber;",
                connection, transaction))
            {
                duplicateCommand.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = line.MedicineName;
                duplicateCommand.Parameters.Add("@BatchNumber", SqlDbType.NVarChar, 100).Value = line.BatchNumber;
                duplicateCommand.Parameters.Add("@ExpiryDate", SqlDbType.Date).Value = line.ExpiryDate;
                duplicateCommand.Parameters.Add("@SerialNumber", SqlDbType.NVarChar, 100).Value = line.SerialNumber;
                if (Convert.ToInt32(duplicateCommand.ExecuteScalar()) > 0)
                    throw new InvalidOperationException("هذه التشغيلة مسجلة بالفعل. استخدم تسوية مخزون موثقة بدلاً من استلامها مرة أخرى.");
            }

            using (var command = new SqlCommand(@"INSERT INTO dbo.InventoryLotsTb
(LotId,MedName,Gtin,SerialNumber,BatchNumber,ProductionDate,ExpiryDate,SupplierName,PurchaseDetailId,UnitCost,QuantityReceived,QuantityRemaining)
VALUES (@LotId,@MedName,@Gtin,@SerialNumber,@BatchNumber,@ProductionDate,@ExpiryDate,@SupplierName,@PurchaseDetailId,@UnitCost,@Quantity,@Quantity);",
                connection, transaction))
            {
                command.Parameters.Add("@LotId", SqlDbType.UniqueIdentifier).Value = Guid.NewGuid();
                command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = line.MedicineName;
                command.Parameters.Add("@Gtin", SqlDbType.NVarChar, 20).Value = line.Gtin.Length == 0 ? (object)DBNull.Value : line.Gtin;
                command.Parameters.Add("@SerialNumber", SqlDbType.NVarChar, 100).Value = line.SerialNumber.Length == 0 ? (object)DBNull.Value : line.SerialNumber;
                command.Parameters.Add("@BatchNumber", SqlDbType.NVarChar, 100).Value = line.BatchNumber;
                command.Parameters.Add("@ProductionDate", SqlDbType.Date).Value = line.ProductionDate;
                command.Parameters.Add("@ExpiryDate", SqlDbType.Date).Value = line.ExpiryDate;
                command.Parameters.Add("@SupplierName", SqlDbType.NVarChar, 200).Value = supplierName;
                command.Parameters.Add("@PurchaseDetailId", SqlDbType.NVarChar, 50).Value = detailId;
                // The unit cost is BuyingPrice for plain lines, and otherwise GrossTotal over
                // Quantity rounded to 2 places away from zero, the same value written on the
                // inventory movement.
                Decimal(command,"@UnitCost",line.Unit == null ? (decimal)line.BuyingPrice : decimal.Round(line.Unit.GrossTotal/line.Quantity,2,MidpointRounding.AwayFromZero),2);
                // Quantity is sent with scale 3 here, while the detail and stock rows receive it
                // as an integer.
                Decimal(command, "@Quantity", line.Quantity, 3);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes one audit row with a fixed action and entity name. An empty ActorRole is stored
        /// as "Unknown". The details text formats the total with "N2" in the current culture, so
        /// 1234.5 becomes "1,234.50" under en-US, and it counts the normalized lines.
        /// </summary>
        private static void InsertAudit(
            SqlConnection connection,
            SqlTransaction transaction,
            PurchaseInvoiceRequest request,
            string purchaseId,
            decimal totalAmount)
        {
            using (var command = new SqlCommand(@"INSERT INTO dbo.AuditLogTb
(UserName,UserRole,ActionName,EntityName,Details)
VALUES (@UserName,@UserRole,N'PurchaseInvoiceSaved',N'Purchases',@Details);",
                connection, transaction))
            {
                command.Parameters.Add("@UserName", SqlDbType.NVarChar, 200).Value = request.EmployeeName;
                command.Parameters.Add("@UserRole", SqlDbType.NVarChar, 50).Value =
                    request.ActorRole.Length == 0 ? "Unknown" : request.ActorRole;
                command.Parameters.Add("@Details", SqlDbType.NVarChar, 1000).Value =
                    "فاتورة مشتريات محفوظة. الرقم: " + purchaseId + "، المورد: " + request.SupplierName +
                    "، الإجمالي: " + totalAmount.ToString("N2") +
                    "، عدد البنود: " + request.Lines.Count.ToString() + ".";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds a decimal parameter with precision 18 and the given scale. Money values in this
        /// class use scale 2 and the lot quantity uses scale 3.
        /// </summary>
        private static void Decimal(SqlCommand command, string name, decimal value, byte scale)
        {
            var parameter = command.Parameters.Add(name, SqlDbType.Decimal);
            parameter.Precision = 18; parameter.Scale = scale; parameter.Value = value;
        }

        /// <summary>
        /// Async form of InsertHeader with the same SQL, parameters and NULL handling; the token is
        /// passed to ExecuteNonQueryAsync.
        /// </summary>
        private static async Task InsertHeaderAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            string purchaseId,
            PurchaseInvoiceRequest request,
            DateTime purchaseDate,
            decimal totalAmount,
            CancellationToken cancellationToken)
        {
            using (var command = new SqlCommand(@"INSERT INTO dbo.PurchasesTb
(PurchaseId, SupplierName, PurchaseDate, TotalAmount, EmployeeName, Notes)
VALUES (@PurchaseId, @SupplierName, @PurchaseDate, @TotalAmount, @EmployeeName, @Notes);",
                connection, transaction))
            {
                command.Parameters.Add("@PurchaseId", SqlDbType.NVarChar, 50).Value = purchaseId;
                command.Parameters.Add("@SupplierName", SqlDbType.NVarChar, 200).Value = request.SupplierName;
                command.Parameters.Add("@PurchaseDate", SqlDbType.DateTime).Value = purchaseDate;
                Decimal(command, "@TotalAmount", totalAmount, 2);
                command.Parameters.Add("@EmployeeName", SqlDbType.NVarChar, 200).Value = request.EmployeeName;
                command.Parameters.Add("@Notes", SqlDbType.NVarChar, 1000).Value =
                    request.Notes.Length == 0 ? (object)DBNull.Value : request.Notes;
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Async form of InsertLine; the unit-based price and total rules are identical.
        /// </summary>
        private static async Task InsertLineAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            string purchaseId,
            string detailId,
            PurchaseInvoiceLineRequest line,
            CancellationToken cancellationToken)
        {
            using (var command = new SqlCommand(@"INSERT INTO dbo.PurchaseDetailsTb
(DetailId, PurchaseId, MedName, BuyingPrice, Quantity, TotalAmount, ProdDate, ExpDate)
VALUES (@DetailId, @PurchaseId, @MedName, @BuyingPrice, @Quantity, @TotalAmount, @ProdDate, @ExpDate);",
                connection, transaction))
            {
                command.Parameters.Add("@DetailId", SqlDbType.NVarChar, 50).Value = detailId;
                command.Parameters.Add("@PurchaseId", SqlDbType.NVarChar, 50).Value = purchaseId;
                command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = line.MedicineName;
                Decimal(command, "@BuyingPrice", line.Unit?.UnitPrice ?? (decimal)line.BuyingPrice, 2);
                command.Parameters.Add("@Quantity", SqlDbType.Int).Value = line.Quantity;
                Decimal(command, "@TotalAmount", line.Unit?.GrossTotal ?? (decimal)checked(line.BuyingPrice * line.Quantity), 2);
                command.Parameters.Add("@ProdDate", SqlDbType.Date).Value = line.ProductionDate;
                command.Parameters.Add("@ExpDate", SqlDbType.Date).Value = line.ExpiryDate;
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Async form of UpdateStock, using the shared command builder and the same exactly-one-row
        /// rule.
        /// </summary>
        private static async Task UpdateStockAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            PurchaseInvoiceLineRequest line,
            CancellationToken cancellationToken)
        {
            using (var command = CreateUpdateStockCommand(connection, transaction, line))
            {
                var affected = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                if (affected != 1)
                    throw new InvalidOperationException("لم يتم العثور على الدواء أثناء تحديث مخزون المشتريات: " + line.MedicineName);
            }
        }

        /// <summary>
        /// Async form of ResolveDetailId. Sequence values come from NextPurchaseSequenceAsync, with
        /// the same reservation loop and number-to-text conversion.
        /// </summary>
        private static async Task<string> ResolveDetailIdAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            string desiredId,
            HashSet<long> reservedIds,
            CancellationToken cancellationToken)
        {
            long id;
            if (!long.TryParse(desiredId, out id) ||
                reservedIds.Contains(id) ||
                await IdentifierExistsAsync(connection, transaction, "PurchaseDetailsTb", "DetailId", desiredId, cancellationToken).ConfigureAwait(false))
            {
                do
                {
                    id = await NextPurchaseSequenceAsync(connection, transaction, "Seq_PurchaseDetailId", cancellationToken).ConfigureAwait(false);
                }
                while (reservedIds.Contains(id));
            }
            reservedIds.Add(id);
            return id.ToString();
        }

        /// <summary>
        /// Async form of IdentifierExists with the same locking hints and null-to-empty handling.
        /// </summary>
        private static async Task<bool> IdentifierExistsAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            string table,
            string column,
            string value,
            CancellationToken cancellationToken)
        {
            using (var command = new SqlCommand(
                "SELECT COUNT(1) FROM dbo." + table + " WITH (UPDLOCK,HOLDLOCK) WHERE " + column + "=@Value;",
                connection, transaction))
            {
                command.Parameters.Add("@Value", SqlDbType.NVarChar, 50).Value = value ?? string.Empty;
                return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) > 0;
            }
        }

        /// <summary>
        /// Async form of CreateCommercialLot. The GTIN check stays synchronous, while the duplicate
        /// query and the insert are awaited.
        /// </summary>
        private static async Task CreateCommercialLotAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            PurchaseInvoiceLineRequest line,
            string detailId,
            string supplierName,
            CancellationToken cancellationToken)
        {
            if (line.Gtin.Length > 0)
                Gs1DataMatrixParser.ParseHumanReadable("(01)" + line.Gtin);
            using (var duplicateCommand = new SqlCommand(@"SELECT COUNT(*) FROM dbo.InventoryLotsTb WITH (UPDLOCK,HOLDLOCK)
WHERE MedName=@MedName AND BatchNumber=@BatchNumber AND ExpiryDate=@ExpiryDate
AND ISNULL(SerialNumber,N'')=@SerialNumber;",
                connection, transaction))
            {
                duplicateCommand.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = line.MedicineName;
                duplicateCommand.Parameters.Add("@BatchNumber", SqlDbType.NVarChar, 100).Value = line.BatchNumber;
                duplicateCommand.Parameters.Add("@ExpiryDate", SqlDbType.Date).Value = line.ExpiryDate;
                duplicateCommand.Parameters.Add("@SerialNumber", SqlDbType.NVarChar, 100).Value = line.SerialNumber;
                if (Convert.ToInt32(await duplicateCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) > 0)
                    throw new InvalidOperationException("هذه التشغيلة مسجلة بالفعل. استخدم تسوية مخزون موثقة بدلاً من استلامها مرة أخرى.");
            }
            using (var command = new SqlCommand(@"INSERT INTO dbo.InventoryLotsTb
(LotId,MedName,Gtin,SerialNumber,BatchNumber,ProductionDate,ExpiryDate,SupplierName,PurchaseDetailId,UnitCost,QuantityReceived,QuantityRemaining)
VALUES (@LotId,@MedName,@Gtin,@SerialNumber,@BatchNumber,@ProductionDate,@ExpiryDate,@SupplierName,@PurchaseDetailId,@UnitCost,@Quantity,@Quantity);",
                connection, transaction))
            {
                command.Parameters.Add("@LotId", SqlDbType.UniqueIdentifier).Value = Guid.NewGuid();
                command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = line.MedicineName;
                command.Parameters.Add("@Gtin", SqlDbType.NVarChar, 20).Value = line.Gtin.Length == 0 ? (object)DBNull.Value : line.Gtin;
                command.Parameters.Add("@SerialNumber", SqlDbType.NVarChar, 100).Value = line.SerialNumber.Length == 0 ? (object)DBNull.Value : line.SerialNumber;
                command.Parameters.Add("@BatchNumber", SqlDbType.NVarChar, 100).Value = line.BatchNumber;
                command.Parameters.Add("@ProductionDate", SqlDbType.Date).Value = line.ProductionDate;
                command.Parameters.Add("@ExpiryDate", SqlDbType.Date).Value = line.ExpiryDate;
                command.Parameters.Add("@SupplierName", SqlDbType.NVarChar, 200).Value = supplierName;
                command.Parameters.Add("@PurchaseDetailId", SqlDbType.NVarChar, 50).Value = detailId;
                Decimal(command,"@UnitCost",line.Unit == null ? (decimal)line.BuyingPrice : decimal.Round(line.Unit.GrossTotal/line.Quantity,2,MidpointRounding.AwayFromZero),2);
                Decimal(command, "@Quantity", line.Quantity, 3);
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Async form of InsertAudit with identical text, culture formatting and role default.
        /// </summary>
        private static async Task InsertAuditAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            PurchaseInvoiceRequest request,
            string purchaseId,
            decimal totalAmount,
            CancellationToken cancellationToken)
        {
            using (var command = new SqlCommand(@"INSERT INTO dbo.AuditLogTb
(UserName,UserRole,ActionName,EntityName,Details)
VALUES (@UserName,@UserRole,N'PurchaseInvoiceSaved',N'Purchases',@Details);",
                connection, transaction))
            {
                command.Parameters.Add("@UserName", SqlDbType.NVarChar, 200).Value = request.EmployeeName;
                command.Parameters.Add("@UserRole", SqlDbType.NVarChar, 50).Value =
                    request.ActorRole.Length == 0 ? "Unknown" : request.ActorRole;
                command.Parameters.Add("@Details", SqlDbType.NVarChar, 1000).Value =
                    "فاتورة مشتريات محفوظة. الرقم: " + purchaseId + "، المورد: " + request.SupplierName +
                    "، الإجمالي: " + totalAmount.ToString("N2") +
                    "، عدد البنود: " + request.Lines.Count.ToString() + ".";
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reads the next value from a named SQL Server sequence. The name is placed into the SQL
        /// text, so only the two sequence names used in this class are accepted; any other throws
        /// ArgumentException before a command is built.
        /// </summary>
        private static async Task<long> NextPurchaseSequenceAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            string sequenceName,
            CancellationToken cancellationToken)
        {
            if (sequenceName != "Seq_PurchaseId" && sequenceName != "Seq_PurchaseDetailId")
                throw new ArgumentException("Unknown purchase sequence.", nameof(sequenceName));
            using (var command = new SqlCommand("SELECT NEXT VALUE FOR dbo." + sequenceName, connection, transaction))
            {
                return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
            }
        }

        /// <summary>
        /// Async form of IssueIdentified with the same fingerprint check and session predicate,
        /// including the post-invoice permission. Cancellation is checked before and after
        /// Task.Yield, and the predicate once more after resuming, before any connection is
        /// created.
        /// </summary>
        internal async Task<PurchaseInvoiceResult> IssueIdentifiedAsync(
            PurchaseWriteIntent identity,
            CancellationToken cancellationToken,
            Action<PurchaseInvoiceResult> afterCommit = null)
        {
            if (identity == null) throw new ArgumentNullException(nameof(identity));
            var owner = identity.Owner;
            var revision = SessionContext.CurrentSessionRevision;
            var source = Database.ConnectionString;
            if (!string.Equals(identity.SourceFingerprint, PurchaseWriteSourceFingerprint.Compute(source), StringComparison.Ordinal))
                throw new UnauthorizedAccessException("مصدر محاولة المشتريات لا يطابق الاتصال الحالي.");
            Func<bool> current = () =>
                SessionContext.IsAuthenticated &&
                SessionContext.CurrentSessionRevision == revision &&
                string.Equals(SessionContext.CurrentEmployeeId, identity.OwnerEmployeeId, StringComparison.Ordinal) &&
                string.Equals(SessionContext.CurrentUser, owner.UserName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(SessionContext.CurrentRole, owner.UserRole, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Database.ConnectionString, source, StringComparison.Ordinal) &&
                PermissionService.CanExecute(AppOperation.PostPurchaseInvoice);
            if (!current()) throw new UnauthorizedAccessException("تغير منفذ محاولة المشتريات أو صلاحياته.");

            cancellationToken.ThrowIfCancellationRequested();
            await Task.Yield();
            cancellationToken.ThrowIfCancellationRequested();
            if (!current())
                throw new UnauthorizedAccessException("تغيرت جلسة حفظ المشتريات.");
            // afterCommit runs only when IssueCoreAsync completes normally, including a replay
            // that returns an earlier result.
            var result = await IssueCoreAsync(identity.Snapshot(), true, null, identity, current, source, cancellationToken).ConfigureAwait(false);
            afterCommit?.Invoke(result);
            return result;
        }

        /// <summary>
        /// Async form of IssueCore; its checks and writes come in the same order as the sync body.
        /// Period, import, tax, inventory mode, movement, accounting and source registry use async
        /// services. The quote check, unit snapshot, lot cost registration and commit authority
        /// stay synchronous, and commitStarted plays the role of committed.
        /// </summary>
        private async Task<PurchaseInvoiceResult> IssueCoreAsync(
            PurchaseInvoiceRequest request,
            bool commit,
            Action<SqlConnection, SqlTransaction, string> verifyBeforeRollback = null,
            PurchaseWriteIntent identity = null,
            Func<bool> identityCurrent = null,
            string expectedSource = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            var now = request == null || request.PurchaseDate == default(DateTime) ? DateTime.Now : request.PurchaseDate;
            var normalized = PurchaseInvoiceValidation.Normalize(request, now.Date);
            var totalAmount = PurchaseInvoiceValidation.CalculateTotal(normalized.Lines);
            var commitGuard = identityCurrent ?? CaptureSessionSnapshotGuard();
            using (var connection = connectionFactory())
            {
                if (identity != null &&
                    !string.Equals(new SqlConnectionStringBuilder(connection.ConnectionString).ConnectionString,
                        new SqlConnectionStringBuilder(expectedSource).ConnectionString, StringComparison.Ordinal))
                    throw new UnauthorizedAccessException("تغير مصدر محاولة المشتريات.");
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                if (identity != null && !identityCurrent())
                    throw new UnauthorizedAccessException("تغيرت جلسة محاولة المشتريات.");
                using (var transaction = connection.BeginTransaction())
                {
                    var commitStarted = false;
                    try
                    {
                        if (identity != null)
                        {
                            if (!identityCurrent())
                                throw new UnauthorizedAccessException("تغيرت جلسة محاولة المشتريات.");
                            var previous = await PurchaseWriteReceiptStore
                                .AcquireAndReadAsync(connection, transaction, identity, cancellationToken)
                                .ConfigureAwait(false);
                            if (previous != null)
                            {
                                if (!identityCurrent())
                                    throw new UnauthorizedAccessException("تغيرت جلسة استعادة المشتريات.");
                                if (await PurchaseWriteReceiptStore
                                        .IsCancelledAsync(connection, transaction, previous, cancellationToken)
                                        .ConfigureAwait(false))
                                    throw new InvalidOperationException("تم تنفيذ محاولة المشتريات ثم إلغاء الفاتورة؛ لا يمكن إعادة اعتمادها.");
                                transaction.Rollback();
                                return previous;
                            }
                        }
                        // As in the sync path, these guards run before any insert, so a failure
                        // rolls back an empty transaction.
                        await PurchaseAsyncBusinessPeriodPolicy
                            .EnsureBusinessDateOpenAsync(connection, transaction, now, cancellationToken)
                            .ConfigureAwait(false);
                        await PurchaseAsyncImportGuard.EnsureDraftCurrencyAsync(
                                connection,
                                transaction,
                                normalized.ExpectedSystemCurrencyCode,
                                cancellationToken)
                            .ConfigureAwait(false);
                        await PurchaseAsyncImportGuard.EnsureCurrencyAsync(
                                connection,
                                transaction,
                                normalized.ImportCurrencyCode,
                                cancellationToken)
                            .ConfigureAwait(false);
                        await PurchaseAsyncAccountingService.EnsurePurchaseTaxAsync(
                                connection,
                                transaction,
                                normalized.ImportTaxRatePercent,
                                cancellationToken)
                            .ConfigureAwait(false);

                        var purchaseId = normalized.DesiredPurchaseId;
                        if (purchaseId.Length == 0 ||
                            await IdentifierExistsAsync(connection, transaction, "PurchasesTb", "PurchaseId", purchaseId, cancellationToken).ConfigureAwait(false))
                        {
                            var fallback = await NextPurchaseSequenceAsync(
                                connection,
                                transaction,
                                "Seq_PurchaseId",
                                cancellationToken).ConfigureAwait(false);
                            purchaseId = fallback.ToString();
                        }

                        await InsertHeaderAsync(connection, transaction, purchaseId, normalized, now, totalAmount, cancellationToken).ConfigureAwait(false);
                        // One call both prepares the requested mode and reads it. The result is
                        // compared with the mode the draft expected, and a mismatch rolls back the
                        // header.
                        var commercialEnabled = await PurchaseAsyncInventoryMode
                            .EnsureRequestedModeAndReadAsync(connection, transaction, cancellationToken)
                            .ConfigureAwait(false);
                        if (commercialEnabled != normalized.CommercialInventoryExpected)
                            throw new InvalidOperationException("تغير وضع مخزون الدفعات منذ فتح شاشة المشتريات. أعد فتح الشاشة ثم راجع البنود قبل الحفظ؛ لم تُسجل أي فاتورة.");
                        var reservedIds = new HashSet<long>();
                        var results = new List<PurchaseInvoiceLineResult>(normalized.Lines.Count);

                        foreach (var line in normalized.Lines)
                        {
                            var detailId = await ResolveDetailIdAsync(connection, transaction, line.DesiredDetailId, reservedIds, cancellationToken).ConfigureAwait(false);
                            // Checked once per line, so a long invoice can stop between lines; the
                            // exception rolls back every earlier line.
                            cancellationToken.ThrowIfCancellationRequested();
                            MedicineUnitInvoiceBridge.ValidateQuote(
                                connection, transaction, line.MedicineName, line.Unit, false, line.Quantity,
                                normalized.ExpectedSystemCurrencyCode ?? Database.GetSystemCurrency().CurrencyCode);
                            await InsertLineAsync(connection, transaction, purchaseId, detailId, line, cancellationToken).ConfigureAwait(false);
                            MedicineUnitInvoiceBridge.SaveSnapshot(
                                connection, transaction, "Purchase", detailId, line.MedicineName, line.Unit);
                            var stockBeforePurchase =
                                await PurchaseAsyncInventoryMovementWriter
                                    .GetCurrentQuantityAsync(
                                        connection,
                                        transaction,
                                        line.MedicineName,
                                        cancellationToken).ConfigureAwait(false);
                            await UpdateStockAsync(connection, transaction, line, cancellationToken).ConfigureAwait(false);
                            // Keep the original currency/amount snapshot; a lower unit is calculated
                            // from that amount and never forced to an integral price.
                            await PurchaseAsyncInventoryMovementWriter.RecordAsync(
                                    connection,
                                    transaction,
                                    line.MedicineName,
                                    line.Quantity,
                                    stockBeforePurchase,
                                    checked(stockBeforePurchase + line.Quantity),
                                    "PurchaseInvoice",
                                    purchaseId,
                                    line.Unit == null
                                        ? (decimal?)line.BuyingPrice
                                        : decimal.Round(
                                            line.Unit.GrossTotal / line.Quantity,
                                            2,
                                            MidpointRounding.AwayFromZero),
                                    null,
                                    line.Unit == null
                                        ? "زيادة مخزون من فاتورة مشتريات"
                                        : "زيادة مخزون بالوحدة الأساسية؛ " +
                                          line.Unit.EnteredQuantity.ToString(CultureInfo.InvariantCulture) +
                                          " " + line.Unit.Name +
                                          "؛ تكلفة البند الأصلية " +
                                          line.Unit.GrossTotal.ToString(CultureInfo.InvariantCulture),
                                    normalized.EmployeeName,
                                    now,
                                    cancellationToken).ConfigureAwait(false);
                            if (commercialEnabled)
                            {
                                await CreateCommercialLotAsync(connection, transaction, line, detailId, normalized.SupplierName, cancellationToken).ConfigureAwait(false);
                                if (line.Unit != null)
                                    UnitLotCostBridge.Register(
                                        connection, transaction, detailId, line.Quantity, line.Unit.GrossTotal);
                            }
                            results.Add(new PurchaseInvoiceLineResult { LineNumber = line.LineNumber, DetailId = detailId });
                        }

                        await PurchaseAsyncAccountingService.PostPurchaseInvoiceWithCurrencyAsync(
                                connection,
                                transaction,
                                purchaseId,
                                totalAmount,
                                "فاتورة شراء رقم " + purchaseId,
                                now,
                                normalized.EmployeeName,
                                normalized.ImportPaymentMethod.Length == 0
                                    ? "Cash"
                                    : normalized.ImportPaymentMethod,
                                cancellationToken,
                                normalized.ExpectedSystemCurrencyCode ??
                                (string.IsNullOrWhiteSpace(normalized.ImportCurrencyCode)
                                    ? null
                                    : normalized.ImportCurrencyCode))
                            .ConfigureAwait(false);
                        await InsertAuditAsync(connection, transaction, normalized, purchaseId, totalAmount, cancellationToken).ConfigureAwait(false);
                        await PurchaseAsyncImportedSourceRegistry.RecordAsync(
                                connection,
                                transaction,
                                "Purchase",
                                normalized.ImportSourceSystem,
                                normalized.ImportSourceInvoiceId,
                                purchaseId,
                                cancellationToken)
                            .ConfigureAwait(false);
                        await PurchaseAsyncImportGuard.MarkDraftApprovedAsync(
                                connection,
                                transaction,
                                normalized.ImportDraftId,
                                "Purchase",
                                normalized.ImportSourceSystem,
                                normalized.ImportSourceInvoiceId,
                                purchaseId,
                                cancellationToken)
                            .ConfigureAwait(false);
                        var outcome = new PurchaseInvoiceResult
                        {
                            PurchaseId = purchaseId,
                            TotalAmount = totalAmount,
                            Lines = results.AsReadOnly()
                        };
                        // As in the sync path, receipt and invoice are committed together for
                        // identified calls.
                        if (identity != null)
                        {
                            if (!identityCurrent())
                                throw new UnauthorizedAccessException("تغيرت جلسة محاولة المشتريات قبل الاعتماد.");
                            PurchaseCommitAuthority.Acquire(connection, transaction, identity, true);
                            await PurchaseWriteReceiptStore
                                .RecordAsync(connection, transaction, identity, outcome, cancellationToken)
                                .ConfigureAwait(false);
                        }
                        if (!commit && verifyBeforeRollback != null)
                            verifyBeforeRollback(connection, transaction, purchaseId);

                        // Last cancellation point outside the gate. Inside it the token is checked
                        // once more; after commitStarted is set, cancellation can no longer stop
                        // the commit.
                        cancellationToken.ThrowIfCancellationRequested();
                        if (commit)
                        {
                            using (SessionCommitGate.Commit(commitGuard))
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                commitStarted = true;
                                transaction.Commit();
                            }
                        }
                        else
                        {
                            transaction.Rollback();
                        }
                        return outcome;
                    }
                    catch (Exception exception)
                    {
                        try { transaction.Rollback(); } catch { }
                        if (commitStarted)
                            throw new PurchaseWriteOutcomeUnknownException(identity?.RequestId ?? Guid.Empty, exception);
                        // A failure before the commit with a cancelled token surfaces as
                        // OperationCanceledException; otherwise the original exception is
                        // rethrown.
                        cancellationToken.ThrowIfCancellationRequested();
                        throw;
                    }
                }
            }
        }
    }
}
