/*
 * Issues a partial commercial sales return against an issued sale invoice, entirely inside a SQL
 * transaction that the caller supplies. Issue checks and fingerprints the request and replays any
 * committed result with the same request id. It then loads the original invoice, its lines,
 * earlier returns and sold lot allocations under update locks and computes each returned line.
 * Next it writes a draft credit-note invoice, the return header, lines and lot allocations, and
 * restocks eligible lots. After that it either blocks or queues the electronic credit note, posts
 * the journal, adjusts customer balance, cash-box link and total spent, and marks the credit note
 * issued as the last write.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace telvitia
{
    /// <summary>
    /// Stateless helpers that share only the connection and transaction passed into each call.
    /// Every write in Issue uses the same transaction, so a throw at any step leaves the caller
    /// able to roll back the whole return.
    /// </summary>
    internal static class CommercialSalesReturnRepository
    {
        /// <summary>
        /// Reason text for the electronic-document block. RecordElectronicBlock stores it whenever
        /// any line of a return used a base quantity, and Issue also returns it on the result in
        /// that case. ReadElectronicBlock later reads the stored copy back for duplicate replays.
        /// </summary>
        internal const string BaseReturnElectronicReason =
            "إرسال هذا المرتجع إلكترونياً موقوف: العدد الأساسي يستخدم أساس سعر العبوة الأصلي، ويجب أن يدعم مزود الفوترة هذا الأساس وفروق التقريب أولاً. الإشعار المحلي والمخزون والقيد محفوظة.";

        /// <summary>
        /// Public entry point. It runs the full issue with no callback between the inventory writes
        /// and the accounting writes.
        /// </summary>
        public static CommercialSalesReturnResult Issue(SqlConnection connection,
            SqlTransaction transaction, CommercialSalesReturnRequest request, DateTime businessDateUtc)
        {
            return Issue(connection, transaction, request, businessDateUtc, null);
        }

        /// <summary>
        /// Step order matters. The invoice and return rows are written as a draft, inventory is
        /// changed, accounting is posted, and MarkIssued runs last. Only credit notes with Issued
        /// status are seen by FindDuplicate and by the prior-return totals in ReadPaymentOrigin, so
        /// a half-finished return is never replayed or counted.
        /// </summary>
        internal static CommercialSalesReturnResult Issue(SqlConnection connection,
            SqlTransaction transaction, CommercialSalesReturnRequest request, DateTime businessDateUtc,
            Action afterInventoryBeforeAccounting)
        {
            // ValidateRequest runs before any database access, so a malformed request fails
            // without touching the connection.
            if (connection == null || transaction == null)
                throw new ArgumentNullException("اتصال ومعاملة SQL مطلوبان."); ValidateRequest(request);
            // The fingerprint is computed once. The duplicate check compares against it, and
            // InsertReturnHeader stores the same value for later retries.
            EnsureReady(connection, transaction); string fingerprint = Fingerprint(request);
            // Runs before the duplicate lookup and before GetNextInvoiceNumber, so both happen
            // after this call inside the same transaction.
            CommercialSalesRepository.LockInvoiceNumberSequence(connection, transaction);
            // When the same request id was already committed with the same content, the stored
            // result is returned and nothing else is written. The same id with different content
            // throws inside FindDuplicate.
            CommercialSalesReturnResult duplicate = FindDuplicate(connection, transaction,
                request.RequestId, fingerprint); if (duplicate != null) return duplicate;
            SourceInvoice original = LoadOriginalInvoice(connection, transaction, request.OriginalInvoiceId);
            // Gets the original invoice's customer id. LoadOriginalInvoice maps a NULL customer to
            // an empty string, so this check sees an empty value for invoices that have no
            // customer.
            CommercialReturnCreditPolicy.EnsureCustomerIsIdentified(request.RefundMethod,
                original.CustomerId);
            var prepared = new List<PreparedLine>();
            foreach (CommercialSalesReturnRequestLine item in request.Lines)
            {
                CommercialReturnSourceLine source = LoadSourceLine(connection, transaction,
                    original.InvoiceId, item.OriginalLineId, original.PriceTaxMode);
                // Earlier returns of the same original line feed the calculator, so the remaining
                // returnable quantity and amounts account for what was already credited.
                List<CommercialReturnPostedLine> previous = LoadPreviousReturns(connection, transaction,
                    source.OriginalLineId); List<PreparedLot> lots = PrepareLots(connection,
                    transaction, source, item, businessDateUtc);
                // The returned cost is the rounded sum of the per-lot costs from PrepareLots. It
                // is not derived from the source line's average cost.
                decimal returnedCost = InvoiceTotalsCalculator.Round(lots.Sum(x => x.CostTotal));
                // A line takes the base-quantity path if this request gives a base quantity or if
                // any earlier return of the same original line was recorded in base units. Once a
                // line has been returned in base units, every later return of it follows that
                // path.
                bool usesBaseReturn = item.BaseQuantity.HasValue || previous.Any(x => x.BaseQuantity.HasValue);
                if (usesBaseReturn)
                    EnsureBaseReturnSchema(connection, transaction);
                // Base quantity in priority order: the explicit request value, then the truncated
                // Quantity when the sale had no unit snapshot, then the base quantity the unit
                // snapshot reports for the entered quantity. For example, Quantity 3 with no unit
                // gives 3.
                int baseQuantity = item.BaseQuantity ?? (source.Unit == null
                    ? (int)item.Quantity : source.Unit.WithQuantity(item.Quantity).BaseQuantity);
                // The base path calculates from base units and the package price basis. The
                // ordinary path calculates from the entered quantity. Both receive the same
                // lot-derived cost.
                CommercialReturnCalculatedLine calculated = usesBaseReturn
                    ? CommercialReturnCalculator.CalculateBaseLine(source, previous, baseQuantity, returnedCost)
                    : CommercialReturnCalculator.CalculateLine(source, previous, item.Quantity, returnedCost);
                prepared.Add(new PreparedLine { Calculated = calculated, Lots = lots });
            }
            // Document totals are summed from the calculated lines, and the header insert,
            // e-invoice queue, refund split and journal all use them.
            InvoiceTotals totals = CommercialReturnCalculator.CalculateTotals(
                prepared.Select(x => x.Calculated));
            var returnInvoiceId = Guid.NewGuid(); var returnId = Guid.NewGuid();
            // The number is allocated only after all lines have been validated and calculated, so
            // a rejected line never consumes a number.
            long number = CommercialSalesRepository.GetNextInvoiceNumber(connection, transaction);
            // The header is inserted with Draft status and keeps that status until MarkIssued at
            // the end of Issue.
            InsertCreditInvoiceHeader(connection, transaction, returnInvoiceId, number, original, request,
                totals, businessDateUtc);
            // Line numbers on the credit note start at 1 and follow the order of the request's
            // lines.
            InsertReturnHeader(connection, transaction, returnId, returnInvoiceId, request, fingerprint,
                businessDateUtc); int line = 1;
            foreach (PreparedLine item in prepared)
            {
                var id = Guid.NewGuid(); var returnLineId = Guid.NewGuid();
                // Each credit-invoice line id is also passed to the return line, the base snapshot
                // and the unit snapshot, which links the four records together.
                InsertCreditInvoiceLine(connection, transaction, id, returnInvoiceId, line++,
                    item.Calculated); InsertReturnLine(connection, transaction, returnLineId, returnId,
                    id, item.Calculated);
                // Only base-quantity lines get a base snapshot. SaveBaseSnapshot checks the base
                // schema again before inserting.
                if (item.Calculated.UsesBaseQuantity)
                    SaveBaseSnapshot(connection, transaction, id, item.Calculated);
                // The unit snapshot is stored under the "CommercialReturn" key and the credit line
                // id. This mirrors how LoadSourceLine reads the sale's snapshot under
                // "CommercialSale".
                if (item.Calculated.Unit != null)
                    MedicineUnitInvoiceBridge.SaveSnapshot(connection, transaction, "CommercialReturn",
                        id.ToString("D"), item.Calculated.MedicineName, item.Calculated.Unit);
                // Lot allocation rows are written for every lot. Only lots with Restock
                // disposition also change stock quantities and movements.
                InsertReturnLotsAndRestock(connection, transaction, returnLineId, returnInvoiceId, item,
                    request.IssuedBy, number, businessDateUtc);
            }
            // Optional callback that runs after all inventory writes and before any accounting
            // write, within the same transaction. If it throws, no journal has been posted yet.
            if (afterInventoryBeforeAccounting != null)
                afterInventoryBeforeAccounting();
            // One base-quantity line is enough to block the whole credit note from electronic
            // queueing; in that case only the block row is recorded. Otherwise a credit-note
            // artifact is queued with per-line snapshots, where the taxable amount is the rounded
            // net total minus tax.
            bool baseReturnBlocked = prepared.Any(x => x.Calculated.UsesBaseQuantity);
            if (baseReturnBlocked)
                RecordElectronicBlock(connection, transaction, returnInvoiceId);
            else
                CommercialEInvoiceOutboxRepository.QueueLocalSandboxArtifact(connection, transaction,
                    returnInvoiceId, number, EInvoiceDocumentKind.CreditNote, original.CurrencyCode,
                    decimal.Zero, prepared.Select(x => x.Calculated.ToCreditNoteLine()).ToList(), totals,
                    businessDateUtc, original.InvoiceId, request.ReturnReason, prepared.Select(x =>
                        new EInvoiceLineSnapshot { MedicineName = x.Calculated.MedicineName,
                            Quantity = x.Calculated.Quantity, UnitPrice = x.Calculated.UnitPrice,
                            GrossAmount = x.Calculated.GrossTotal, DiscountAmount = x.Calculated.DiscountTotal,
                            TaxableAmount = InvoiceTotalsCalculator.Round(x.Calculated.NetTotal - x.Calculated.TaxTotal),
                            TaxRatePercent = x.Calculated.TaxRate, TaxAmount = x.Calculated.TaxTotal,
                            LineTotal = x.Calculated.NetTotal, PriceTaxMode = x.Calculated.PriceTaxMode
                        }).ToList());
            // Only lots whose disposition restores inventory value add to the restocked cost
            // passed to the journal. Lots with other dispositions still count toward ReturnedCost
            // on the result.
            decimal restocked = InvoiceTotalsCalculator.Round(prepared
                .SelectMany(line => line.Lots.Where(lot => CommercialReturnDispositionPolicy
                    .RestoresInventoryValue(lot.Disposition))).Sum(lot => lot.CostTotal));
            // Read after the return header is inserted but before the journal is posted. The new
            // credit note is still Draft and has no journal lines, so it adds nothing to
            // PriorReturnsNetTotal or CashAlreadyRefunded.
            AccountingService.CommercialReturnPaymentOrigin paymentOrigin =
                ReadPaymentOrigin(connection, transaction, original.InvoiceId);
            // The refund is split between cash and customer balance from the refund method, this
            // return's net total and the original payment history.
            AccountingService.CommercialReturnRefundAllocation refundSplit =
                AccountingService.CommercialReturnRefundSplit.Allocate(request.RefundMethod,
                    totals.NetTotal, paymentOrigin);
            // The journal's source id is the credit-invoice id as a "D"-formatted string.
            // LinkReturnCashOutflow later searches with exactly that string.
            int journalEntryId = AccountingService.PostSalesReturnCreditNote(connection, transaction,
                returnInvoiceId.ToString("D"), totals, restocked, request.RefundMethod,
                "إشعار دائن للفاتورة التجارية " + original.InvoiceNumber.ToString(),
                businessDateUtc, refundSplit);
            // Customer balance is credited only for a positive customer-balance share. The journal
            // entry id links the ledger row to the posting.
            if (refundSplit.CustomerBalanceAmount > decimal.Zero)
                CustomerAccountLedgerService.RecordCreditGrant(connection, transaction, original.CustomerId,
                    journalEntryId, returnInvoiceId.ToString("D"), refundSplit.CustomerBalanceAmount,
                    businessDateUtc, request.IssuedBy);
            // Cash-box linking runs only for a positive cash share settled to account code 1000.
            // It must follow PostSalesReturnCreditNote because it reads the return's journal line.
            if (refundSplit.CashAmount > decimal.Zero &&
                string.Equals(refundSplit.CashSettlementAccount, "1000", StringComparison.Ordinal))
                LinkReturnCashOutflow(connection, transaction, original.InvoiceId, returnInvoiceId,
                    refundSplit.CashAmount);
            // The customer's total spent is reduced by the full net total, whatever the refund
            // split.
            ReduceCustomerTotalSpent(connection, transaction, original.CustomerId, totals.NetTotal);
            // Flipping the credit note from Draft to Issued is the last write. From this point
            // FindDuplicate and ReadPaymentOrigin include this return.
            MarkIssued(connection, transaction, returnInvoiceId);
            // CashRefunded and CustomerBalanceRestored come from the split, and ReturnedCost is
            // the rounded sum of the calculated lines' costs.
            return new CommercialSalesReturnResult { ReturnId = returnId,
                ReturnInvoiceId = returnInvoiceId, ReturnInvoiceNumber = number, Totals = totals,
                ReturnedCost = InvoiceTotalsCalculator.Round(prepared.Sum(x => x.Calculated.CostTotal)),
                CashRefunded = refundSplit.CashAmount,
                CustomerBalanceRestored = refundSplit.CustomerBalanceAmount,
                ElectronicDocumentBlocked = baseReturnBlocked,
                ElectronicDocumentBlockReason = baseReturnBlocked ? BaseReturnElectronicReason : null };
        }

        /// <summary>
        /// Attributes the return's cash journal line to the cash box and cashier that took the
        /// original sale's cash. It returns without linking when the link table is missing, the
        /// sale has no cash line, that line has no box link, or the cashier is no longer assigned
        /// to an active box. It throws when the data is ambiguous or the amounts do not match.
        /// </summary>
        private static void LinkReturnCashOutflow(SqlConnection connection, SqlTransaction transaction,
            Guid originalInvoiceId, Guid returnInvoiceId, decimal cashPayout)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            if (transaction == null) throw new ArgumentNullException("transaction");
            if (cashPayout <= decimal.Zero) return;
            const string EnvironmentSql = @"SELECT CASE WHEN OBJECT_ID(N'dbo.CashBoxJournalLinksTb',N'U') IS NULL THEN 0 ELSE 1 END;";
            using (var cmd = new SqlCommand(EnvironmentSql, connection, transaction))
                if (Convert.ToInt32(cmd.ExecuteScalar()) == 0) return;
            // Bind through the single source cash debit on the original invoice.
            const string SourceSql = @"SELECT k.CashBoxId,k.CashierEmployeeId,l.Debit
FROM dbo.JournalEntriesTb e WITH(UPDLOCK,HOLDLOCK)
JOIN dbo.JournalEntryLinesTb l WITH(UPDLOCK,HOLDLOCK) ON l.JournalEntryId=e.JournalEntryId
LEFT JOIN dbo.CashBoxJournalLinksTb k WITH(UPDLOCK,HOLDLOCK) ON k.JournalEntryLineId=l.JournalEntryLineId
WHERE e.SourceType=N'SalesInvoice' AND e.SourceId=@Original AND l.AccountCode=N'1000';";
            Guid cashBoxId; string cashierId; decimal originalCash;
            // The original sale must have at most one line with account code 1000. A second row
            // throws rather than choosing between boxes.
            using (var cmd = new SqlCommand(SourceSql, connection, transaction))
            {
                cmd.Parameters.Add("@Original", SqlDbType.NVarChar, 50).Value = originalInvoiceId.ToString("D");
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read()) return;
                    // A NULL CashBoxId means the LEFT JOIN found no box link for the sale's cash
                    // line, so there is nothing to follow.
                    if (reader.IsDBNull(0)) return;
                    cashBoxId = reader.GetGuid(0); cashierId = reader.GetString(1);
                    originalCash = reader.GetDecimal(2);
                    if (reader.Read())
                        throw new InvalidOperationException("قيد البيع الأصلي يحوي أكثر من سطر نقد؛ أُوقف إسناد نقد المرتجع للمراجعة.");
                }
            }
            // The payout is compared with that single debit. For example, a 40.00 cash debit with
            // a 50.00 payout throws.
            if (cashPayout > originalCash)
                throw new InvalidOperationException("نفاد نقد المرتجع يتجاوز التحصيل النقدي المسجَّل للفاتورة الأصلية؛ أُوقف الإسناد للمراجعة.");
            // The box must still be active and assigned to the same cashier. Otherwise the method
            // returns and leaves the return's cash line unlinked.
            const string OwnerSql = @"SELECT CASE WHEN EXISTS (
    SELECT 1 FROM dbo.CashBoxesTb b WITH(UPDLOCK,HOLDLOCK)
    JOIN dbo.CashBoxAssignmentsTb a WITH(UPDLOCK,HOLDLOCK) ON a.CashBoxId=b.CashBoxId
    WHERE b.CashBoxId=@Box AND a.EmpId=@Cashier AND b.IsActive=1) THEN 1 ELSE 0 END;";
            bool readyCashier;
            using (var cmd = new SqlCommand(OwnerSql, connection, transaction))
            {
                cmd.Parameters.Add("@Box", SqlDbType.UniqueIdentifier).Value = cashBoxId;
                cmd.Parameters.Add("@Cashier", SqlDbType.NVarChar, 50).Value = cashierId;
                readyCashier = Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }
            if (!readyCashier) return;
            // Looks for the return's own cash line using the credit-invoice id string that was
            // passed to PostSalesReturnCreditNote.
            const string ReturnCashSql = @"SELECT l.JournalEntryLineId,l.Debit,l.Credit
FROM dbo.JournalEntriesTb e WITH(UPDLOCK,HOLDLOCK)
JOIN dbo.JournalEntryLinesTb l WITH(UPDLOCK,HOLDLOCK) ON l.JournalEntryId=e.JournalEntryId
WHERE e.SourceType=N'CommercialSalesReturn' AND e.SourceId=@Return AND l.AccountCode=N'1000';";
            int cashLine;
            using (var cmd = new SqlCommand(ReturnCashSql, connection, transaction))
            {
                cmd.Parameters.Add("@Return", SqlDbType.NVarChar, 50).Value = returnInvoiceId.ToString("D");
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        throw new InvalidOperationException("لا يوجد سطر نقد مطابق لاسترداد المرتجع؛ أُوقف الإسناد للمراجعة.");
                    cashLine = reader.GetInt32(0);
                    // The line must be a pure credit equal to the payout, with zero debit, and it
                    // must be the only match. For example, a credit of 25.00 against a payout of
                    // 25.00 passes.
                    if (reader.GetDecimal(1) != decimal.Zero || reader.GetDecimal(2) != cashPayout || reader.Read())
                        throw new InvalidOperationException("سطر نقد المرتجع لا يطابق المبلغ المقسَّم؛ أُوقف إسناد الصندوق.");
                }
            }
            // Repeat runs are tolerated: an existing link to the same box and cashier is accepted
            // unchanged, and a link to a different box or cashier raises error 51015 from the
            // server.
            const string WriteSql = @"IF EXISTS
    (SELECT 1 FROM dbo.CashBoxJournalLinksTb WITH(UPDLOCK,HOLDLOCK) WHERE JournalEntryLineId=@Line)
BEGIN
    IF NOT EXISTS(SELECT 1 FROM dbo.CashBoxJournalLinksTb WHERE JournalEntryLineId=@Line AND CashBoxId=@Box
        AND CashierEmployeeId=@Cashier)
        THROW 51015,N'نقد المرتجع منسوب إلى صندوق أو كاشير مختلف.',1;
END
ELSE
    INSERT dbo.CashBoxJournalLinksTb(JournalEntryLineId,CashBoxId,CashierEmployeeId)
    VALUES(@Line,@Box,@Cashier);";
            using (var cmd = new SqlCommand(WriteSql, connection, transaction))
            {
                cmd.Parameters.Add("@Line", SqlDbType.Int).Value = cashLine;
                cmd.Parameters.Add("@Box", SqlDbType.UniqueIdentifier).Value = cashBoxId;
                cmd.Parameters.Add("@Cashier", SqlDbType.NVarChar, 50).Value = cashierId;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Skips a blank customer id and a zero or negative net total. The new value comes from
        /// TotalSpentAfterReturn applied to the value read under lock.
        /// </summary>
        private static void ReduceCustomerTotalSpent(SqlConnection connection, SqlTransaction transaction,
            string customerId, decimal returnNetTotal)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            if (transaction == null) throw new ArgumentNullException("transaction");
            if (string.IsNullOrWhiteSpace(customerId) || returnNetTotal <= decimal.Zero) return;
            const string Sql = @"UPDATE dbo.CustomersBillsTb SET TotalSpent=@Next WHERE CustomerId=@CustomerId;";
            decimal after = AccountingService.CommercialReturnRefundSplit.TotalSpentAfterReturn(
                ReadCustomerTotalSpent(connection, transaction, customerId), returnNetTotal);
            using (var cmd = new SqlCommand(Sql, connection, transaction))
            {
                SqlParameter amount = cmd.Parameters.Add("@Next", SqlDbType.Decimal);
                amount.Precision = 18; amount.Scale = 2; amount.Value = after;
                cmd.Parameters.Add("@CustomerId", SqlDbType.NVarChar, 50).Value = customerId.Trim();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Uses UPDLOCK and HOLDLOCK, so the row stays locked between this read and the UPDATE in
        /// ReduceCustomerTotalSpent. A missing customer row or a NULL value reads as zero.
        /// </summary>
        private static decimal ReadCustomerTotalSpent(SqlConnection connection, SqlTransaction transaction,
            string customerId)
        {
            const string Sql = @"SELECT ISNULL(TotalSpent,0) FROM dbo.CustomersBillsTb WITH(UPDLOCK,HOLDLOCK) WHERE CustomerId=@CustomerId;";
            using (var cmd = new SqlCommand(Sql, connection, transaction))
            {
                cmd.Parameters.Add("@CustomerId", SqlDbType.NVarChar, 50).Value =
                    (customerId ?? string.Empty).Trim();
                object value = cmd.ExecuteScalar();
                return value == null || value == DBNull.Value ? decimal.Zero : Convert.ToDecimal(value);
            }
        }

        /// <summary>
        /// Checks the shape of the request only. Original lines, lots and quantities are checked
        /// against the database later in LoadSourceLine and PrepareLots.
        /// </summary>
        internal static void ValidateRequest(CommercialSalesReturnRequest request)
        {
            // Refund methods are matched ordinally, so case must match exactly; a null method is
            // compared as an empty string and fails.
            string[] methods = new[] { "Cash", "Card", "Credit", "OriginalMethod" };
            // Text fields are limited after trimming: request id 100, reason 500, issuer 200,
            // notes 1000. A line needs a positive BaseQuantity, or a positive Quantity with at
            // most three decimals: 2.5 passes and 2.5004 fails. Each line needs at least one lot.
            if (request == null || request.OriginalInvoiceId == Guid.Empty ||
                string.IsNullOrWhiteSpace(request.RequestId) || request.RequestId.Trim().Length > 100 ||
                string.IsNullOrWhiteSpace(request.ReturnReason) || request.ReturnReason.Trim().Length > 500 ||
                string.IsNullOrWhiteSpace(request.IssuedBy) || request.IssuedBy.Trim().Length > 200 ||
                (request.Notes ?? string.Empty).Trim().Length > 1000 || request.Lines == null ||
                request.Lines.Count == 0 ||
                request.Lines.Any(x => x == null || x.OriginalLineId == Guid.Empty || (x.BaseQuantity.HasValue ? x.BaseQuantity.Value <= 0 :
                    (x.Quantity <= 0 || x.Quantity != decimal.Round(x.Quantity, 3))) || x.Lots == null ||
                    x.Lots.Count == 0) ||
                !methods.Contains(request.RefundMethod ?? string.Empty, StringComparer.Ordinal))
                throw new InvalidOperationException("طلب المرتجع التجاري غير مكتمل أو غير صالح.");
            // Each original line may appear only once per request, so its returned quantity comes
            // from one entry.
            if (request.Lines.GroupBy(x => x.OriginalLineId).Any(x => x.Count() != 1))
                throw new InvalidOperationException("لا يجوز تكرار سطر البيع الأصلي في طلب مرتجع واحد.");
            foreach (CommercialSalesReturnRequestLine line in request.Lines)
            {
                // Lot quantities must be whole positive numbers, and each sale allocation may
                // appear once per line. With a BaseQuantity, the lots must add up to it exactly:
                // base 12 split as 5 and 7 passes, while 5 and 6 fails.
                if (line.Lots.Any(x => x == null || x.OriginalSaleAllocationId == Guid.Empty ||
                    !Whole(x.Quantity)) || line.Lots.GroupBy(x => x.OriginalSaleAllocationId)
                    .Any(x => x.Count() != 1) ||
                    (line.BaseQuantity.HasValue &&
                     line.Lots.Sum(x => x.Quantity) != line.BaseQuantity.Value))
                    throw new InvalidOperationException("توزيع دفعات المرتجع يجب أن يساوي كمية السطر كاملة وبعبوات صحيحة.");
            }
        }

        /// <summary>
        /// Probes for the return tables and FullCommercial mode before anything is locked or
        /// written. Either one missing throws.
        /// </summary>
        private static void EnsureReady(SqlConnection c, SqlTransaction t)
        {
            using (var q = new SqlCommand(@"SELECT CASE WHEN OBJECT_ID(N'dbo.CommercialReturnHeadersTb', N'U') IS NULL OR OBJECT_ID(N'dbo.CommercialReturnLotAllocationsTb', N'U') IS NULL THEN 0 ELSE 1 END", c, t))
            {
                if (Convert.ToInt32(q.ExecuteScalar()) != 1)
                    throw new InvalidOperationException("ترحيل المرتجعات التجارية الجزئية غير مثبت على قاعدة الاختبار.");
            }
            if (!CommercialSchemaInstaller.IsFullCommercialMode(c, t))
                throw new InvalidOperationException("المرتجعات التجارية مقفلة حتى تكتمل تسوية الدفعات في وضع FullCommercial.");
        }

        /// <summary>
        /// Reads a committed result for a request outside any transaction. FindDuplicate runs with
        /// a null transaction and without lock hints, and the method returns null when no issued
        /// return carries that request id.
        /// </summary>
        internal static CommercialSalesReturnResult ReadCommittedResult(
            SqlConnection connection, CommercialSalesReturnRequest request)
        {
            ValidateRequest(request);
            return FindDuplicate(connection, null, request.RequestId, Fingerprint(request), true);
        }

        /// <summary>
        /// Returns the stored result for an issued return with this request id. The join on Status
        /// 'Issued' hides draft credit notes. Cost is the sum over return lines, or zero when there
        /// are none.
        /// </summary>
        private static CommercialSalesReturnResult FindDuplicate(SqlConnection c, SqlTransaction t,
            string requestId, string fingerprint, bool readOnly = false)
        {
            const string Sql = @"SELECT h.ReturnId, h.ReturnInvoiceId, i.InvoiceNumber, i.GrossTotal, i.DiscountTotal, i.TaxTotal, i.NetTotal, i.PriceTaxMode,
 ISNULL(SUM(l.CostTotal), 0), h.RequestFingerprint
FROM dbo.CommercialReturnHeadersTb h WITH (UPDLOCK, HOLDLOCK)
JOIN dbo.SalesInvoicesTb i ON i.InvoiceId=h.ReturnInvoiceId
LEFT JOIN dbo.CommercialReturnLinesTb l ON l.ReturnId=h.ReturnId
WHERE h.RequestId=@RequestId AND i.Status=N'Issued'
GROUP BY h.ReturnId, h.ReturnInvoiceId, i.InvoiceNumber, i.GrossTotal, i.DiscountTotal, i.TaxTotal, i.NetTotal, i.PriceTaxMode, h.RequestFingerprint;";
            // Read-only mode removes the only lock hint in the query, the one on the header table.
            using (var q = new SqlCommand(readOnly ? Sql.Replace(" WITH (UPDLOCK, HOLDLOCK)", "") : Sql, c, t))
            {
                q.Parameters.Add("@RequestId", SqlDbType.NVarChar, 100).Value = requestId.Trim();
                using (var r = q.ExecuteReader())
                {
                    if (!r.Read()) return null;
                    // Fingerprints are compared ordinally. The same request id with any change to
                    // the hashed content throws instead of returning the earlier result.
                    if (!string.Equals(r.GetString(9), fingerprint, StringComparison.Ordinal))
                        throw new InvalidOperationException("تم استخدام معرّف طلب المرتجع سابقاً بمحتوى مختلف.");
                    InvoiceTotals totals = Totals(r.GetDecimal(3), r.GetDecimal(4), r.GetDecimal(5), r.GetDecimal(6),
                        (CommercialPriceTaxMode)Enum.Parse(typeof(CommercialPriceTaxMode), r.GetString(7)));
                    // Cash and customer-balance amounts are not stored on this path, so they keep
                    // their default values on a replayed result.
                    var duplicateResult = new CommercialSalesReturnResult { ReturnId = r.GetGuid(0),
                        ReturnInvoiceId = r.GetGuid(1), ReturnInvoiceNumber = r.GetInt64(2), Totals = totals,
                        ReturnedCost = r.GetDecimal(8), IsDuplicate = true };
                    // The reader is closed before ReadElectronicBlock runs more commands on the
                    // same connection, because ADO.NET allows only one open reader per connection
                    // unless multiple active result sets are enabled.
                    r.Close();
                    duplicateResult.ElectronicDocumentBlockReason = ReadElectronicBlock(c, t, duplicateResult.ReturnInvoiceId);
                    duplicateResult.ElectronicDocumentBlocked = !string.IsNullOrEmpty(duplicateResult.ElectronicDocumentBlockReason);
                    return duplicateResult;
                }
            }
        }

        /// <summary>
        /// Loads the header the return is credited against, under update locks. Only an issued
        /// invoice of type Sale qualifies, so a credit note cannot be returned against.
        /// </summary>
        private static SourceInvoice LoadOriginalInvoice(SqlConnection c, SqlTransaction t, Guid id)
        {
            const string Sql = @"SELECT InvoiceId, InvoiceNumber, CurrencyCode, ExchangeRate, PriceTaxMode, CustomerId, CustomerNameSnapshot, CustomerPhoneSnapshot, CustomerAddressSnapshot, PatientId, NetTotal
FROM dbo.SalesInvoicesTb WITH (UPDLOCK, HOLDLOCK) WHERE InvoiceId=@Id AND InvoiceType=N'Sale' AND Status=N'Issued';";
            using (var q = new SqlCommand(Sql, c, t))
            {
                q.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = id;
                using (var r = q.ExecuteReader())
                {
                    if (!r.Read()) throw new InvalidOperationException("الفاتورة الأصلية ليست فاتورة بيع تجارية معتمدة.");
                    return new SourceInvoice { InvoiceId = r.GetGuid(0), InvoiceNumber = r.GetInt64(1),
                        CurrencyCode = r.GetString(2), ExchangeRate = r.GetDecimal(3),
                        PriceTaxMode = (CommercialPriceTaxMode)Enum.Parse(typeof(CommercialPriceTaxMode), r.GetString(4)),
                        CustomerId = Text(r, 5), CustomerName = Text(r, 6), CustomerPhone = Text(r, 7),
                        CustomerAddress = Text(r, 8), PatientId = Text(r, 9), NetTotal = r.GetDecimal(10) };
                }
            }
        }

        /// <summary>
        /// Collects five aggregates for the refund split: the invoice net total, cash collected,
        /// customer credit used, the net of earlier issued credit notes, and the net credit posted
        /// to account codes 1000 and 1010 by earlier return journals. Each aggregate defaults to
        /// zero through ISNULL.
        /// </summary>
        internal static AccountingService.CommercialReturnPaymentOrigin ReadPaymentOrigin(
            SqlConnection connection, SqlTransaction transaction, Guid originalInvoiceId)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            const string Sql = @"
SELECT h.NetTotal,
       ISNULL((SELECT SUM(p.Amount) FROM dbo.SalesInvoicePaymentsTb p WHERE p.InvoiceId=h.InvoiceId AND p.PaymentMethod=N'Cash'),0) AS CashCollected,
       ISNULL((SELECT SUM(p.Amount) FROM dbo.SalesInvoicePaymentsTb p WHERE p.InvoiceId=h.InvoiceId AND p.PaymentMethod=N'CustomerCredit'),0) AS CustomerCreditUsed,
       ISNULL((SELECT SUM(credit.NetTotal) FROM dbo.CommercialReturnHeadersTb prior
               JOIN dbo.SalesInvoicesTb credit ON credit.InvoiceId=prior.ReturnInvoiceId AND credit.Status=N'Issued'
               WHERE prior.OriginalInvoiceId=h.InvoiceId),0) AS PriorReturnsNetTotal,
       ISNULL((SELECT SUM(l.Credit-l.Debit) FROM dbo.CommercialReturnHeadersTb prior
               JOIN dbo.JournalEntriesTb e ON e.SourceType=N'CommercialSalesReturn' AND e.SourceId=CONVERT(nvarchar(50),prior.ReturnInvoiceId)
               JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryId=e.JournalEntryId
               WHERE prior.OriginalInvoiceId=h.InvoiceId AND l.AccountCode IN (N'1000',N'1010')),0) AS CashAlreadyRefunded
FROM dbo.SalesInvoicesTb h
WHERE h.InvoiceId=@Id AND h.InvoiceType=N'Sale' AND h.Status=N'Issued';";
            var origin = new AccountingService.CommercialReturnPaymentOrigin();
            using (var cmd = new SqlCommand(Sql, connection, transaction))
            {
                cmd.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = originalInvoiceId;
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        throw new InvalidOperationException("تعذر قراءة أصول دفع الفاتورة الأصلية لتقسيم الاسترداد.");
                    origin.InvoiceNetTotal = reader.GetDecimal(0);
                    origin.CashCollected = reader.GetDecimal(1);
                    origin.CustomerCreditUsed = reader.GetDecimal(2);
                    origin.PriorReturnsNetTotal = reader.GetDecimal(3);
                    origin.CashAlreadyRefunded = reader.GetDecimal(4);
                }
            }
            return origin;
        }

        /// <summary>UI read for preview heading only; the repository re-reads under transaction locks
        /// when the return is actually issued, so a stale preview cannot change the refund.</summary>
        internal static AccountingService.CommercialReturnPaymentOrigin ReadPaymentOriginForDisplay(
            Guid originalInvoiceId)
        {
            // Opens its own connection and passes a null transaction, so no locks outlast the
            // statement.
            using (SqlConnection connection = Database.CreateConnection())
            {
                connection.Open();
                return ReadPaymentOrigin(connection, null, originalInvoiceId);
            }
        }

        /// <summary>
        /// Loads the original line and fails unless it belongs to the given invoice. The discount
        /// field combines the line discount with the invoice-level discount allocation, a NULL unit
        /// cost becomes zero, and the price/tax mode comes from the invoice header.
        /// </summary>
        private static CommercialReturnSourceLine LoadSourceLine(SqlConnection c, SqlTransaction t,
            Guid invoiceId, Guid lineId, CommercialPriceTaxMode mode)
        {
            const string Sql = @"SELECT LineId, MedName, Quantity, UnitPrice, DiscountAmount + InvoiceDiscountAllocation, TaxRate, TaxAmount, LineTotal, UnitCost, CostTotal
FROM dbo.SalesInvoiceLinesTb WITH (UPDLOCK, HOLDLOCK) WHERE LineId=@LineId AND InvoiceId=@InvoiceId;";
            CommercialReturnSourceLine line;
            using (var q = new SqlCommand(Sql, c, t))
            {
                q.Parameters.Add("@LineId", SqlDbType.UniqueIdentifier).Value = lineId;
                q.Parameters.Add("@InvoiceId", SqlDbType.UniqueIdentifier).Value = invoiceId;
                using (var r = q.ExecuteReader())
                {
                    if (!r.Read()) throw new InvalidOperationException("سطر المرتجع لا ينتمي إلى الفاتورة الأصلية.");
                    line = new CommercialReturnSourceLine { OriginalLineId = r.GetGuid(0), MedicineName = r.GetString(1),
                        Quantity = r.GetDecimal(2), UnitPrice = r.GetDecimal(3), DiscountTotal = r.GetDecimal(4),
                        TaxRate = r.GetDecimal(5), TaxTotal = r.GetDecimal(6), NetTotal = r.GetDecimal(7),
                        UnitCost = r.IsDBNull(8) ? decimal.Zero : r.GetDecimal(8), CostTotal = r.GetDecimal(9),
                        PriceTaxMode = mode };
                }
            }
            // May be null when the sale line had no unit snapshot. Callers then treat the entered
            // quantity as base units.
            line.Unit = MedicineUnitInvoiceBridge.ReadSnapshot(c, t, "CommercialSale", lineId.ToString("D"));
            return line;
        }

        /// <summary>
        /// Returns every recorded return of the original line, with no status filter on the credit
        /// note.
        /// </summary>
        private static List<CommercialReturnPostedLine> LoadPreviousReturns(SqlConnection c, SqlTransaction t,
            Guid originalLineId)
        {
            const string Sql = @"SELECT ReturnQuantity, GrossTotal, DiscountTotal, TaxTotal, NetTotal, CostTotal
FROM dbo.CommercialReturnLinesTb WITH (UPDLOCK, HOLDLOCK) WHERE OriginalLineId=@OriginalLineId;";
            // The ReturnBaseQuantity column is added to the select only when it exists. Reading it
            // is guarded by FieldCount, so on an older schema BaseQuantity stays null.
            string sql = Sql; using (var has = new SqlCommand(@"SELECT CASE WHEN COL_LENGTH(N'dbo.CommercialReturnLinesTb',N'ReturnBaseQuantity') IS NULL THEN 0 ELSE 1 END", c, t)) if (Convert.ToInt32(has.ExecuteScalar()) == 1) sql = sql.Replace("NetTotal, CostTotal", "NetTotal, CostTotal, ReturnBaseQuantity");
            var result = new List<CommercialReturnPostedLine>();
            using (var q = new SqlCommand(sql, c, t))
            {
                q.Parameters.Add("@OriginalLineId", SqlDbType.UniqueIdentifier).Value = originalLineId;
                using (var r = q.ExecuteReader()) while (r.Read()) result.Add(new CommercialReturnPostedLine { Quantity = r.GetDecimal(0), GrossTotal = r.GetDecimal(1), DiscountTotal = r.GetDecimal(2), TaxTotal = r.GetDecimal(3), NetTotal = r.GetDecimal(4), CostTotal = r.GetDecimal(5), BaseQuantity = r.FieldCount > 6 && !r.IsDBNull(6) ? (int?)r.GetInt32(6) : null });
            }
            return result;
        }

        /// <summary>
        /// For each requested lot, checks that it belongs to the sale line, fits within what
        /// remains unreturned, may be restocked if so requested, and gets its returned cost. Exact
        /// costing is used when the allocation table has a CostTotal column.
        /// </summary>
        private static List<PreparedLot> PrepareLots(SqlConnection c, SqlTransaction t,
            CommercialReturnSourceLine source, CommercialSalesReturnRequestLine request, DateTime businessDateUtc)
        {
            // The probe decides both the query text and the column indexes used when reading.
            bool hasExactLotCost;
            using (var check = new SqlCommand(@"SELECT CASE WHEN COL_LENGTH(N'dbo.LotAllocationsTb',N'CostTotal') IS NULL THEN 0 ELSE 1 END", c, t))
                hasExactLotCost = Convert.ToInt32(check.ExecuteScalar()) == 1;
            const string BaseSql = @"SELECT a.AllocationId, a.LotId, a.Quantity, a.UnitCost, l.ExpiryDate, l.IsRecalled,
 ISNULL((SELECT SUM(x.Quantity) FROM dbo.CommercialReturnLotAllocationsTb x WITH (UPDLOCK, HOLDLOCK) WHERE x.OriginalSaleAllocationId=a.AllocationId),0)
FROM dbo.LotAllocationsTb a WITH (UPDLOCK, HOLDLOCK) JOIN dbo.InventoryLotsTb l WITH (UPDLOCK, HOLDLOCK) ON l.LotId=a.LotId
WHERE a.InvoiceLineId=@LineId AND a.MovementType=N'Sale';";
            // With exact cost, two columns are inserted after IsRecalled. The sold CostTotal sits
            // at index 6, the cost already returned at index 7, and the quantity already returned
            // moves from index 6 to index 8.
            string sql = BaseSql.Replace("l.IsRecalled,", hasExactLotCost ? "l.IsRecalled, a.CostTotal, ISNULL((SELECT SUM(x.CostTotal) FROM dbo.CommercialReturnLotAllocationsTb x WITH (UPDLOCK,HOLDLOCK) WHERE x.OriginalSaleAllocationId=a.AllocationId),0)," : "l.IsRecalled,");
            var byId = new Dictionary<Guid, SaleLot>();
            using (var q = new SqlCommand(sql, c, t))
            {
                q.Parameters.Add("@LineId", SqlDbType.UniqueIdentifier).Value = source.OriginalLineId;
                // The dictionary is keyed by allocation id. Already-returned quantities and costs
                // include every earlier return allocation row for that sale allocation.
                using (var r = q.ExecuteReader()) while (r.Read()) byId.Add(r.GetGuid(0), new SaleLot { AllocationId = r.GetGuid(0), LotId = r.GetGuid(1), Quantity = r.GetDecimal(2), UnitCost = r.GetDecimal(3),
                    Returned = r.GetDecimal(hasExactLotCost ? 8 : 6), CostTotal = hasExactLotCost && !r.IsDBNull(6) ? (decimal?)r.GetDecimal(6) : null, ReturnedCost = hasExactLotCost ? r.GetDecimal(7) : decimal.Zero,
                    Expiry = r.GetDateTime(4), Recalled = r.GetBoolean(5) });
            }
            var result = new List<PreparedLot>();
            foreach (CommercialReturnLotRequest lot in request.Lots)
            {
                SaleLot sold;
                // An allocation from another line or from a non-sale movement is not in the
                // dictionary and fails here. For example, sold 10 with 7 returned accepts up to 3
                // more.
                if (!byId.TryGetValue(lot.OriginalSaleAllocationId, out sold) || sold.Returned + lot.Quantity > sold.Quantity)
                    throw new InvalidOperationException("كمية دفعة المرتجع تتجاوز ما صُرف فعلاً أو سبق إرجاعه.");
                // Restock is refused for recalled lots and for lots whose expiry date is on or
                // before the business date. A lot expiring that same day is refused.
                if (lot.Disposition == CommercialReturnDisposition.Restock &&
                    (sold.Recalled || sold.Expiry.Date <= businessDateUtc.Date))
                    throw new InvalidOperationException("لا يمكن إعادة دفعة مستدعاة أو منتهية إلى الرصيد المتاح؛ اختر حجر أو تالف.");
                // Exact cost spreads what remains of the sold cost over the remaining units. For
                // example, sold 10 at 12.50 with 4 returned at 5.00 passes 7.50, 6 and the lot
                // quantity to AllocateRemaining. Without exact cost, the value is the rounded
                // product of quantity and unit cost.
                result.Add(new PreparedLot { OriginalAllocationId = sold.AllocationId, LotId = sold.LotId,
                    Quantity = lot.Quantity, UnitCost = sold.UnitCost, CostTotal = sold.CostTotal.HasValue ? PharmacyManagement.Domain.MedicineUnitCostCalculator.AllocateRemaining(sold.CostTotal.Value - sold.ReturnedCost,(int)(sold.Quantity-sold.Returned),(int)lot.Quantity) : InvoiceTotalsCalculator.Round(lot.Quantity*sold.UnitCost), HasExactCost=sold.CostTotal.HasValue, Disposition = lot.Disposition });
            }
            // The lot quantities must match the line's base quantity: the explicit value, the
            // unit-converted quantity, or the plain Quantity when there is no unit.
            if (result.Sum(x => x.Quantity) != (request.BaseQuantity ?? (source.Unit==null ? request.Quantity : (decimal)source.Unit.WithQuantity(request.Quantity).BaseQuantity)))
                throw new InvalidOperationException("توزيع دفعات المرتجع لا يطابق كمية السطر.");
            return result;
        }

        /// <summary>
        /// Writes the credit note as a Draft CreditNote that points at the original invoice. It
        /// copies the customer, patient, currency, rate and tax-mode snapshots from the original so
        /// the credit note matches the sale it reverses.
        /// </summary>
        private static void InsertCreditInvoiceHeader(SqlConnection c, SqlTransaction t, Guid id, long number,
            SourceInvoice source, CommercialSalesReturnRequest request, InvoiceTotals totals, DateTime when)
        {
            const string Sql = @"INSERT INTO dbo.SalesInvoicesTb (InvoiceId,InvoiceNumber,InvoiceType,Status,OriginalInvoiceId,CustomerId,CustomerNameSnapshot,CustomerPhoneSnapshot,CustomerAddressSnapshot,PatientId,CurrencyCode,ExchangeRate,PriceTaxMode,GrossTotal,DiscountTotal,TaxTotal,NetTotal,IssuedAtUtc,IssuedBy,Notes)
VALUES (@Id,@Number,N'CreditNote',N'Draft',@Original,@CustomerId,@CustomerName,@CustomerPhone,@CustomerAddress,@PatientId,@Currency,@Rate,@Mode,@Gross,@Discount,@Tax,@Net,@At,@By,@Notes);";
            using (var q = new SqlCommand(Sql, c, t))
            {
                q.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = id;
                q.Parameters.Add("@Number", SqlDbType.BigInt).Value = number;
                q.Parameters.Add("@Original", SqlDbType.UniqueIdentifier).Value = source.InvoiceId;
                AddText(q, "@CustomerId", 50, source.CustomerId);
                AddText(q, "@CustomerName", 200, source.CustomerName);
                AddText(q, "@CustomerPhone", 50, source.CustomerPhone);
                AddText(q, "@CustomerAddress", 300, source.CustomerAddress);
                AddText(q, "@PatientId", 50, source.PatientId);
                AddText(q, "@Currency", 10, source.CurrencyCode);
                Decimal(q, "@Rate", 18, 6, source.ExchangeRate);
                AddText(q, "@Mode", 20, source.PriceTaxMode.ToString());
                Decimal(q, "@Gross", 18, 2, totals.GrossTotal);
                Decimal(q, "@Discount", 18, 2, totals.DiscountTotal);
                Decimal(q, "@Tax", 18, 2, totals.TaxTotal);
                Decimal(q, "@Net", 18, 2, totals.NetTotal);
                // ToUniversalTime leaves a Utc-kind value unchanged and converts Local or
                // Unspecified values as local time.
                q.Parameters.Add("@At", SqlDbType.DateTime2).Value = when.ToUniversalTime();
                AddText(q, "@By", 200, request.IssuedBy.Trim()); AddText(q, "@Notes", 1000, request.Notes);
                q.ExecuteNonQuery();
            }
        }

        private static void InsertCreditInvoiceLine(SqlConnection c, SqlTransaction t, Guid id, Guid invoiceId, int number, CommercialReturnCalculatedLine line)
        {
            // InvoiceDiscountAllocation is fixed at zero because the calculated discount already
            // includes the original invoice-level share.
            const string Sql = @"INSERT INTO dbo.SalesInvoiceLinesTb (LineId,InvoiceId,LineNumber,MedName,Quantity,UnitPrice,DiscountAmount,InvoiceDiscountAllocation,TaxRate,TaxAmount,LineTotal,UnitCost,CostTotal)
VALUES (@Id,@InvoiceId,@Number,@Name,@Quantity,@UnitPrice,@Discount,0,@TaxRate,@Tax,@Total,@UnitCost,@Cost);";
            using (var q = new SqlCommand(Sql, c, t))
            {
                q.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = id;
                q.Parameters.Add("@InvoiceId", SqlDbType.UniqueIdentifier).Value = invoiceId;
                q.Parameters.Add("@Number", SqlDbType.Int).Value = number;
                AddText(q, "@Name", 200, line.MedicineName); Decimal(q, "@Quantity", 18, 3, line.Quantity);
                Decimal(q, "@UnitPrice", 18, 2, line.UnitPrice); Decimal(q, "@Discount", 18, 2, line.DiscountTotal);
                Decimal(q, "@TaxRate", 9, 4, line.TaxRate); Decimal(q, "@Tax", 18, 2, line.TaxTotal);
                // The unit cost is derived from the line's cost total, and a zero quantity gives 0
                // to avoid dividing by zero. For example, cost 7.50 for quantity 3 gives 2.50.
                Decimal(q, "@Total", 18, 2, line.NetTotal); Decimal(q, "@UnitCost", 18, 2, line.Quantity == 0 ? 0 : InvoiceTotalsCalculator.Round(line.CostTotal / line.Quantity));
                Decimal(q, "@Cost", 18, 2, line.CostTotal); q.ExecuteNonQuery();
            }
        }

        private static void InsertReturnHeader(SqlConnection c, SqlTransaction t, Guid id, Guid invoiceId,
            CommercialSalesReturnRequest request, string fingerprint, DateTime when)
        {
            // Stores the request id and fingerprint that FindDuplicate later matches.
            const string Sql = @"INSERT INTO dbo.CommercialReturnHeadersTb (ReturnId,ReturnInvoiceId,OriginalInvoiceId,RequestId,RequestFingerprint,RefundMethod,ReturnReason,IssuedAtUtc,IssuedBy,Notes) VALUES (@Id,@Invoice,@Original,@Request,@Fingerprint,@Method,@Reason,@At,@By,@Notes);";
            using (var q = new SqlCommand(Sql, c, t))
            {
                q.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = id;
                q.Parameters.Add("@Invoice", SqlDbType.UniqueIdentifier).Value = invoiceId;
                q.Parameters.Add("@Original", SqlDbType.UniqueIdentifier).Value = request.OriginalInvoiceId;
                AddText(q, "@Request", 100, request.RequestId.Trim()); AddText(q, "@Fingerprint", 64, fingerprint);
                AddText(q, "@Method", 30, request.RefundMethod); AddText(q, "@Reason", 500, request.ReturnReason.Trim());
                q.Parameters.Add("@At", SqlDbType.DateTime2).Value = when.ToUniversalTime();
                AddText(q, "@By", 200, request.IssuedBy.Trim()); AddText(q, "@Notes", 1000, request.Notes);
                q.ExecuteNonQuery();
            }
        }

        private static void InsertReturnLine(SqlConnection c, SqlTransaction t, Guid id, Guid returnId,
            Guid invoiceLineId, CommercialReturnCalculatedLine line)
        {
            string sql = @"INSERT INTO dbo.CommercialReturnLinesTb (ReturnLineId,ReturnId,ReturnInvoiceLineId,OriginalLineId,ReturnQuantity,GrossTotal,DiscountTotal,TaxRate,TaxTotal,NetTotal,UnitCost,CostTotal) VALUES (@Id,@Return,@InvoiceLine,@Original,@Quantity,@Gross,@Discount,@Rate,@Tax,@Net,@UnitCost,@Cost);";
            // Base lines add ReturnBaseQuantity and the 'Base' basis by rewriting the SQL text.
            // LoadPreviousReturns and ReadElectronicBlock read these columns back.
            if (line.UsesBaseQuantity)
                sql = sql.Replace("UnitCost,CostTotal)", "UnitCost,CostTotal,ReturnBaseQuantity,ReturnQuantityBasis)")
                    .Replace("@UnitCost,@Cost);", "@UnitCost,@Cost,@Base,N'Base');");
            using (var q = new SqlCommand(sql, c, t))
            {
                if (line.UsesBaseQuantity) q.Parameters.Add("@Base", SqlDbType.Int).Value = line.BaseQuantity;
                q.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = id;
                q.Parameters.Add("@Return", SqlDbType.UniqueIdentifier).Value = returnId;
                q.Parameters.Add("@InvoiceLine", SqlDbType.UniqueIdentifier).Value = invoiceLineId;
                q.Parameters.Add("@Original", SqlDbType.UniqueIdentifier).Value = line.OriginalLineId;
                Decimal(q, "@Quantity", 18, 3, line.Quantity); Decimal(q, "@Gross", 18, 2, line.GrossTotal);
                Decimal(q, "@Discount", 18, 2, line.DiscountTotal); Decimal(q, "@Rate", 9, 4, line.TaxRate);
                Decimal(q, "@Tax", 18, 2, line.TaxTotal); Decimal(q, "@Net", 18, 2, line.NetTotal);
                Decimal(q, "@UnitCost", 18, 2, line.Quantity == 0 ? 0 : InvoiceTotalsCalculator.Round(line.CostTotal / line.Quantity));
                Decimal(q, "@Cost", 18, 2, line.CostTotal); q.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Every lot's allocation row raises the already-returned totals that later PrepareLots
        /// calls read. Restock lots also update the lot, the unit-cost record, the aggregate
        /// medicine quantity and the movement history, in that order.
        /// </summary>
        private static void InsertReturnLotsAndRestock(SqlConnection c, SqlTransaction t, Guid returnLineId,
            Guid returnInvoiceId, PreparedLine item, string issuedBy, long invoiceNumber, DateTime when)
        {
            foreach (PreparedLot lot in item.Lots)
            {
                string sql = @"INSERT INTO dbo.CommercialReturnLotAllocationsTb (ReturnLotAllocationId,ReturnLineId,OriginalSaleAllocationId,LotId,Quantity,UnitCost,Disposition) VALUES (@Id,@ReturnLine,@Sale,@Lot,@Quantity,@Cost,@Disposition);";
                // The CostTotal column is written only for lots costed exactly, matching the probe
                // used in PrepareLots.
                if (lot.HasExactCost)
                    sql = sql.Replace("UnitCost,Disposition)","UnitCost,Disposition,CostTotal)").Replace("@Cost,@Disposition);","@Cost,@Disposition,@CostTotal);");
                using (var q = new SqlCommand(sql, c, t))
                {
                    if (lot.HasExactCost) Decimal(q,"@CostTotal",18,2,lot.CostTotal);
                    q.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = Guid.NewGuid();
                    q.Parameters.Add("@ReturnLine", SqlDbType.UniqueIdentifier).Value = returnLineId;
                    q.Parameters.Add("@Sale", SqlDbType.UniqueIdentifier).Value = lot.OriginalAllocationId;
                    q.Parameters.Add("@Lot", SqlDbType.UniqueIdentifier).Value = lot.LotId;
                        Decimal(q, "@Quantity", 18, 3, lot.Quantity);
                        Decimal(q, "@Cost", 18, 2, lot.UnitCost);
                        AddText(q, "@Disposition", 20, lot.Disposition.ToString());
                    q.ExecuteNonQuery();
                }
                if (lot.Disposition == CommercialReturnDisposition.Restock)
                {
                    // The aggregate quantity is read before either update, so the movement records
                    // a before and after that differ by exactly the lot quantity.
                    int before = InventoryMovementService.GetCurrentQuantity(c,t,item.Calculated.MedicineName);
                    // The update is guarded again in SQL: the lot must not be recalled, must
                    // expire after today, and must not exceed its received quantity. Any other
                    // result than one affected row throws.
                    using (var q = new SqlCommand(@"UPDATE dbo.InventoryLotsTb SET QuantityRemaining=QuantityRemaining+@Quantity WHERE LotId=@Lot AND IsRecalled=0 AND ExpiryDate>@Today AND QuantityRemaining+@Quantity<=QuantityReceived;", c, t))
                    {
                        q.Parameters.Add("@Lot", SqlDbType.UniqueIdentifier).Value = lot.LotId;
                        Decimal(q, "@Quantity", 18, 3, lot.Quantity);
                        q.Parameters.Add("@Today", SqlDbType.Date).Value = when.Date;
                        if (q.ExecuteNonQuery() != 1) throw new InvalidOperationException("تعذر إعادة الدفعة إلى الرصيد المتاح؛ قد تكون منتهية أو مستدعاة.");
                    }
                    if (lot.HasExactCost) UnitLotCostBridge.Restore(c,t,lot.LotId,(int)lot.Quantity,lot.CostTotal);
                    // The aggregate stock is matched by medicine name and must update exactly one
                    // row.
                    using (var q = new SqlCommand(@"UPDATE dbo.MedicineTb1 SET MedQty=MedQty+@Quantity WHERE MedName=@Name;", c, t))
                    {
                        q.Parameters.Add("@Quantity", SqlDbType.Int).Value = Convert.ToInt32(lot.Quantity);
                        AddText(q, "@Name", 200, item.Calculated.MedicineName);
                        if (q.ExecuteNonQuery() != 1) throw new InvalidOperationException("تعذر تحديث الرصيد المجمع للمرتجع.");
                    }
                    // Unit cost here is the lot cost divided by its quantity, which
                    // ValidateRequest keeps above zero. The price is per base unit: pack price
                    // over PriceBaseQuantity on the base path, or over BaseUnitsPerUnit with a
                    // unit. For example, 30.00 over 10 gives 3.00. Base returns add a note that
                    // the shown price is an estimate.
                    InventoryMovementService.Record(c,t,item.Calculated.MedicineName,Convert.ToInt32(lot.Quantity),before,before+Convert.ToInt32(lot.Quantity),"CommercialSalesReturn",returnInvoiceId.ToString("D"),InvoiceTotalsCalculator.Round(lot.CostTotal/lot.Quantity),item.Calculated.UsesBaseQuantity ? InvoiceTotalsCalculator.Round(item.Calculated.UnitPrice/item.Calculated.PriceBaseQuantity) : (item.Calculated.Unit==null?(decimal?)item.Calculated.UnitPrice:InvoiceTotalsCalculator.Round(item.Calculated.UnitPrice/item.Calculated.Unit.BaseUnitsPerUnit)),"إعادة للرصيد من إشعار دائن "+invoiceNumber.ToString()+(item.Calculated.UsesBaseQuantity ? "؛ السعر المعروض تقديري للأساس؛ سعر العبوة="+item.Calculated.UnitPrice.ToString()+" لكل "+item.Calculated.PriceBaseQuantity.ToString() : string.Empty),issuedBy,when);
                }
            }
        }

        /// <summary>
        /// Requires the snapshot table, the block table, both base columns on return lines, and a
        /// database extended property with value 1. Any missing piece throws before a base return
        /// is written.
        /// </summary>
        private static void EnsureBaseReturnSchema(SqlConnection c, SqlTransaction t)
        {
            using (var q=new SqlCommand(@"SELECT CASE WHEN OBJECT_ID(N'dbo.CommercialReturnUnitSnapshotsTb',N'U') IS NOT NULL
AND OBJECT_ID(N'dbo.CommercialReturnEInvoiceBlocksTb',N'U') IS NOT NULL
AND COL_LENGTH(N'dbo.CommercialReturnLinesTb',N'ReturnBaseQuantity') IS NOT NULL
AND COL_LENGTH(N'dbo.CommercialReturnLinesTb',N'ReturnQuantityBasis') IS NOT NULL
AND EXISTS(SELECT 1 FROM sys.extended_properties WHERE class=0 AND name=N'PharmacyManagement.BaseReturnVersion' AND CONVERT(nvarchar(20),value)=N'1') THEN 1 ELSE 0 END",c,t))
                if (Convert.ToInt32(q.ExecuteScalar())!=1) throw new InvalidOperationException("ترحيل المرتجع الأساسي 0030 غير جاهز؛ لم يعتمد المرتجع.");
        }
        /// <summary>
        /// Saves the sale-time unit facts next to the returned base quantity, then marks the credit
        /// line as requiring a unit snapshot. If no credit line is updated, the batch raises error
        /// 51000, so the snapshot and the flag are written together or the command fails.
        /// </summary>
        private static void SaveBaseSnapshot(SqlConnection c,SqlTransaction t,Guid creditLine,CommercialReturnCalculatedLine line)
        {
            EnsureBaseReturnSchema(c,t); var u=line.OriginalUnit;
            using (var q=new SqlCommand(@"INSERT dbo.CommercialReturnUnitSnapshotsTb
(ReturnInvoiceLineId,OriginalLineId,MedName,OriginalUnitId,OriginalCatalogRevision,OriginalUnitName,OriginalFactor,OriginalEnteredQuantity,OriginalBaseQuantity,OriginalUnitPrice,OriginalCatalogPrice,CurrencyCode,ReturnBaseQuantity)
VALUES(@line,@source,@m,@unit,@rev,@name,@factor,@entered,@originalBase,@price,@catalogPrice,@currency,@returned);
UPDATE dbo.SalesInvoiceLinesTb SET UnitSnapshotRequired=1 WHERE LineId=@line;IF @@ROWCOUNT<>1 THROW 51000,N'سطر الإشعار غير موجود لحفظ الوحدة.',1;",c,t))
            { q.Parameters.Add("@line",SqlDbType.UniqueIdentifier).Value=creditLine; q.Parameters.Add("@source",SqlDbType.UniqueIdentifier).Value=line.OriginalLineId; AddText(q,"@m",200,line.MedicineName); q.Parameters.Add("@unit",SqlDbType.UniqueIdentifier).Value=u.UnitId; q.Parameters.Add("@rev",SqlDbType.BigInt).Value=u.CatalogRevision; AddText(q,"@name",50,u.Name); q.Parameters.Add("@factor",SqlDbType.Int).Value=u.BaseUnitsPerUnit; Decimal(q,"@entered",18,3,u.EnteredQuantity); q.Parameters.Add("@originalBase",SqlDbType.Int).Value=u.BaseQuantity; Decimal(q,"@price",18,2,u.UnitPrice); Decimal(q,"@catalogPrice",18,2,u.CatalogPrice); AddText(q,"@currency",10,u.CurrencyCode); q.Parameters.Add("@returned",SqlDbType.Int).Value=line.BaseQuantity; q.ExecuteNonQuery(); }
        }
        /// <summary>
        /// Returns null when the snapshot table or row is absent. Otherwise it checks the snapshot
        /// against the return line, the credit note, the original sale line and the sale's unit
        /// snapshot, and throws on any mismatch.
        /// </summary>
        internal static CommercialReturnBaseSnapshot ReadBaseSnapshot(SqlConnection c,SqlTransaction t,Guid creditLine)
        {
            if (!MedicineUnitInvoiceBridge.Exists(c,t,"CommercialReturnUnitSnapshotsTb")) return null;
            // Checks that the rebuilt original base quantity, the original line ids, the non-null
            // base quantity and the 'Base' basis all agree. It then checks the medicine name and,
            // after closing the reader, each field of the sale's unit snapshot.
            using (var q=new SqlCommand(@"SELECT u.OriginalLineId,u.MedName,u.OriginalUnitId,u.OriginalCatalogRevision,u.OriginalUnitName,u.OriginalFactor,u.OriginalEnteredQuantity,u.OriginalBaseQuantity,u.OriginalUnitPrice,u.OriginalCatalogPrice,u.CurrencyCode,u.ReturnBaseQuantity,
r.OriginalLineId,r.ReturnBaseQuantity,r.ReturnQuantityBasis,original.MedName
FROM dbo.CommercialReturnUnitSnapshotsTb u JOIN dbo.CommercialReturnLinesTb r ON r.ReturnInvoiceLineId=u.ReturnInvoiceLineId
JOIN dbo.SalesInvoiceLinesTb credit ON credit.LineId=u.ReturnInvoiceLineId
JOIN dbo.SalesInvoicesTb header ON header.InvoiceId=credit.InvoiceId AND header.InvoiceType=N'CreditNote'
JOIN dbo.SalesInvoiceLinesTb original ON original.LineId=u.OriginalLineId AND original.InvoiceId=header.OriginalInvoiceId
WHERE u.ReturnInvoiceLineId=@line",c,t))
            { q.Parameters.Add("@line",SqlDbType.UniqueIdentifier).Value=creditLine; using (var r=q.ExecuteReader()) { if(!r.Read())return null; var u=new PharmacyManagement.Domain.MedicineUnitSelection(r.GetGuid(2),r.GetInt64(3),r.GetString(4),r.GetInt32(5),r.GetDecimal(6),r.GetDecimal(8),r.GetDecimal(9),r.GetString(10)); if(u.BaseQuantity!=r.GetInt32(7)||r.GetGuid(0)!=r.GetGuid(12)||r.IsDBNull(13)||r.GetInt32(11)!=r.GetInt32(13)||r.GetString(14)!="Base")throw new InvalidOperationException("لقطة المرتجع الأساسي لا تطابق مستنده."); var b=new CommercialReturnBaseSnapshot(r.GetGuid(0),r.GetString(1),u,r.GetInt32(11)); if(b.MedicineName!=r.GetString(15))throw new InvalidOperationException("اسم المرتجع الأساسي لا يطابق البيع الأصلي."); r.Close(); var original=MedicineUnitInvoiceBridge.ReadSnapshot(c,t,"CommercialSale",b.OriginalLineId.ToString("D")); if(original==null||original.UnitId!=u.UnitId||original.CatalogRevision!=u.CatalogRevision||original.Name!=u.Name||original.BaseUnitsPerUnit!=u.BaseUnitsPerUnit||original.EnteredQuantity!=u.EnteredQuantity||original.UnitPrice!=u.UnitPrice||original.CatalogPrice!=u.CatalogPrice||original.CurrencyCode!=u.CurrencyCode)throw new InvalidOperationException("أساس المرتجع لا يطابق لقطة وحدة البيع الأصلية."); return b; } }
        }
        /// <summary>
        /// Writes one block row per credit invoice, storing the constant reason text.
        /// </summary>
        private static void RecordElectronicBlock(SqlConnection c,SqlTransaction t,Guid invoice)
        {
            using(var q=new SqlCommand(@"INSERT dbo.CommercialReturnEInvoiceBlocksTb(InvoiceId,BlockReason) VALUES(@id,@reason);",c,t)){q.Parameters.Add("@id",SqlDbType.UniqueIdentifier).Value=invoice;AddText(q,"@reason",500,BaseReturnElectronicReason);q.ExecuteNonQuery();}
        }
        /// <summary>
        /// Returns the stored block reason, or null for ordinary returns or when no row exists. It
        /// throws when the credit note has a base line but no reason is stored, so a base return
        /// cannot be read as unblocked.
        /// </summary>
        internal static string ReadElectronicBlock(SqlConnection c,SqlTransaction t,Guid invoice)
        {
            bool hasBaseLine = false;
            using (var q = new SqlCommand(@"SELECT CASE WHEN COL_LENGTH(N'dbo.CommercialReturnLinesTb',N'ReturnQuantityBasis') IS NULL THEN 0 ELSE 1 END", c, t))
                if (Convert.ToInt32(q.ExecuteScalar()) == 1)
                    using (var det = new SqlCommand(@"SELECT CASE WHEN EXISTS(SELECT 1 FROM dbo.CommercialReturnLinesTb r JOIN dbo.SalesInvoiceLinesTb l ON l.LineId=r.ReturnInvoiceLineId WHERE l.InvoiceId=@id AND r.ReturnQuantityBasis=N'Base') THEN 1 ELSE 0 END", c, t))
                    { det.Parameters.Add("@id", SqlDbType.UniqueIdentifier).Value = invoice; hasBaseLine = Convert.ToInt32(det.ExecuteScalar()) == 1; }
            // The block table may be absent on older schemas. In that case block stays null, which
            // is fine unless a base line was found.
            string block = null;
            if (MedicineUnitInvoiceBridge.Exists(c, t, "CommercialReturnEInvoiceBlocksTb"))
                using (var q = new SqlCommand(@"SELECT BlockReason FROM dbo.CommercialReturnEInvoiceBlocksTb WHERE InvoiceId=@id;", c, t))
                { q.Parameters.Add("@id", SqlDbType.UniqueIdentifier).Value = invoice; block = q.ExecuteScalar() as string; }
            if (hasBaseLine && string.IsNullOrWhiteSpace(block))
                throw new InvalidOperationException("سجل منع الإرسال الإلكتروني للمرتجع الأساسي مفقود؛ أوقف الإرسال والمراجعة حتى استعادة السجل الصحيح.");
            return block;
        }
        /// <summary>
        /// Only a Draft row is flipped to Issued. Exactly one row must change, so calling this
        /// twice throws.
        /// </summary>
        private static void MarkIssued(SqlConnection c, SqlTransaction t, Guid id)
        {
            using (var q = new SqlCommand(@"UPDATE dbo.SalesInvoicesTb SET Status=N'Issued' WHERE InvoiceId=@Id AND Status=N'Draft';", c, t))
            {
                q.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = id;
                if (q.ExecuteNonQuery() != 1) throw new InvalidOperationException("تعذر اعتماد إشعار المرتجع التجاري.");
            }
        }

        /// <summary>
        /// Rebuilds totals from the stored header values for replayed results. Taxable total is the
        /// rounded net minus tax, for example 115.00 and 15.00 give 100.00, and the result must
        /// pass the totals contract.
        /// </summary>
        private static InvoiceTotals Totals(decimal gross, decimal discount, decimal tax, decimal net, CommercialPriceTaxMode mode)
        {
            var result = new InvoiceTotals { PriceTaxMode=mode, GrossTotal=gross, DiscountTotal=discount, TaxTotal=tax, NetTotal=net, TaxableTotal=InvoiceTotalsCalculator.Round(net-tax) };
            InvoiceTotalsContract.Validate(result); return result;
        }
        private static string Text(SqlDataReader r, int index) { return r.IsDBNull(index) ? string.Empty : r.GetString(index); }
        private static void Decimal(SqlCommand c, string name, byte p, byte s, decimal value) { var x=c.Parameters.Add(name,SqlDbType.Decimal); x.Precision=p; x.Scale=s; x.Value=value; }
        /// <summary>
        /// Blank text is sent as NULL, and other text is trimmed before binding.
        /// </summary>
        private static void AddText(SqlCommand c, string name, int len, string value)
        { var x=c.Parameters.Add(name,SqlDbType.NVarChar,len); x.Value=string.IsNullOrWhiteSpace(value)?(object)DBNull.Value:value.Trim(); }
        /// <summary>
        /// Accepts only positive integers held as decimals: 3 passes, while 2.5 and 0 fail.
        /// </summary>
        private static bool Whole(decimal value) { return value > decimal.Zero && value == decimal.Truncate(value); }
        /// <summary>
        /// RequestId is not part of the hash, so the fingerprint covers only the content that must
        /// match on a retry. Notes are trimmed and treated as empty when null.
        /// </summary>
        private static string Fingerprint(CommercialSalesReturnRequest request)
        {
            var b = new StringBuilder().Append(request.OriginalInvoiceId.ToString("D")).Append('|').Append(request.RefundMethod)
                .Append('|').Append(request.ReturnReason.Trim()).Append('|').Append(request.IssuedBy.Trim())
                .Append('|').Append((request.Notes ?? string.Empty).Trim());
            // Lines and lots are sorted by id, so reordering them in a retried request gives the
            // same hash. The "0.###" invariant format makes 2 and 2.000 hash the same.
            foreach (var line in request.Lines.OrderBy(x => x.OriginalLineId))
            {
                b.Append('|').Append(line.OriginalLineId.ToString("D")).Append('|')
                    .Append(line.Quantity.ToString("0.###", CultureInfo.InvariantCulture));
                if(line.BaseQuantity.HasValue)b.Append("|Base:").Append(line.BaseQuantity.Value.ToString(CultureInfo.InvariantCulture));
                foreach (var lot in line.Lots.OrderBy(x => x.OriginalSaleAllocationId))
                    b.Append('|').Append(lot.OriginalSaleAllocationId.ToString("D")).Append('|')
                        .Append(lot.Quantity.ToString("0.###", CultureInfo.InvariantCulture)).Append('|').Append(lot.Disposition);
            }
            // A SHA-256 hash is 32 bytes, which gives 64 uppercase hex characters with the dashes
            // removed. This matches the 64-character fingerprint parameter.
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(b.ToString()))).Replace("-", string.Empty);
        }

        /// <summary>
        /// Header fields from the original invoice. They are copied onto the credit note and used
        /// for the customer checks and the refund.
        /// </summary>
        private sealed class SourceInvoice
        {
            public Guid InvoiceId; public long InvoiceNumber; public string CurrencyCode;
            public decimal ExchangeRate; public CommercialPriceTaxMode PriceTaxMode;
            public string CustomerId, CustomerName, CustomerPhone, CustomerAddress;
            public string PatientId; public decimal NetTotal;
        }
        /// <summary>
        /// One sold lot allocation, together with what earlier returns already took from it.
        /// CostTotal is null when the exact-cost column is absent or NULL.
        /// </summary>
        private sealed class SaleLot { public Guid AllocationId, LotId; public decimal Quantity, UnitCost, Returned, ReturnedCost; public decimal? CostTotal; public DateTime Expiry; public bool Recalled; }
        /// <summary>
        /// One validated lot of this return, carrying its derived cost and disposition until
        /// InsertReturnLotsAndRestock writes it.
        /// </summary>
        private sealed class PreparedLot { public Guid OriginalAllocationId, LotId; public decimal Quantity, UnitCost, CostTotal; public bool HasExactCost; public CommercialReturnDisposition Disposition; }
        /// <summary>
        /// Pairs a calculated line with its prepared lots between the calculation loop and the
        /// write loop in Issue.
        /// </summary>
        private sealed class PreparedLine { public CommercialReturnCalculatedLine Calculated; public List<PreparedLot> Lots; }
    }
}
