/*
 * Posts a sales invoice inside one SQL transaction. It runs permission checks, request validation
 * and customer resolution first, then takes either a commercial path (commercial sale repository
 * with per-line tax and customer credit) or a legacy path (per-line bill rows, direct stock
 * decrement and inventory movements). Issue runs this without a write identity, while
 * IssueIdentified and the ISalesWriteRecoveryPort members run it under a SalesWriteIntent, whose
 * stored receipt makes a repeated request return the earlier result instead of posting again. A
 * session guard closure is captured up front, rechecked at several points and passed to
 * SessionCommitGate, so a session change stops the commit. ObserveIdentified and AbandonUnposted
 * read or close an intent's receipt without posting a sale.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    internal sealed class SalesInvoiceOperation : ISalesInvoiceOperation, ISalesWriteRecoveryPort
    {
        /// <summary>
        /// Optional hooks called at fixed points near the commit and skipped when null. This one
        /// runs after the audit row is written. The disconnect hook receives the live connection
        /// and transaction. The in-gate hook runs inside the gate but before the day check and
        /// Commit, so an exception it raises is rethrown as is, not reported as an unknown outcome.
        /// </summary>
        internal Action BeforeCommitGateForVerification { get; set; }
        internal Action<SqlConnection, SqlTransaction> DisconnectConnectionBeforeCommitForVerification { get; set; }
        internal Action InCommitGateForVerification { get; set; }
        /// <summary>
        /// Plain entry point: no intent, no precomputed session check and no fixed source, so
        /// IssueCore captures a fresh session snapshot and uses the default connection.
        /// </summary>
        public SalesInvoiceIssueResult Issue(SalesInvoiceIssueRequest request)
        { return IssueCore(request, null, null, null); }
        /// <summary>
        /// identity, current and expectedSource are either all null (Issue) or all supplied
        /// (IssueIdentified). The identified branches call current() without a null check, so a
        /// non-null identity requires a non-null current.
        /// </summary>
        private SalesInvoiceIssueResult IssueCore(SalesInvoiceIssueRequest request, SalesWriteIntent identity, Func<bool> current, string expectedSource)
        {
            // The actor is built before the permission check so a denial can be recorded against
            // it. It is also the audit actor whenever no intent owner is present.
            OperationActor actor = new OperationActor { UserName = SessionContext.CurrentUser, UserRole = SessionContext.CurrentRole };
            if (!PermissionService.CanExecute(AppOperation.PostSalesInvoice))
            {
                AppOperation operation = AppOperation.PostSalesInvoice;
                PermissionService.RecordDenied(operation.ToString(), actor);
                throw new UnauthorizedAccessException("لا تملك صلاحية اعتماد فاتورة بيع.");
            }
            // Validation runs before any connection is opened. It also trims each line's medicine
            // name in place, so every later query sees the trimmed name.
            Validate(request);
            // On the identified path the intent's own check is reused. Otherwise a snapshot of
            // revision, user, role, employee and connection string is taken now, and any later
            // change to them makes SessionCommitGate refuse the commit.
            Func<bool> sessionSnapshot = current ?? CaptureSessionSnapshotGuard();
            // The identified path opens the exact connection string that was captured and
            // fingerprint-checked for the intent, rather than whatever Database currently points
            // at.
            using (SqlConnection connection = expectedSource == null ? Database.CreateConnection() : new SqlConnection(expectedSource))
            {
                connection.Open();
                // The session is rechecked after Open because opening the connection can take
                // time, during which the session may have changed.
                if (current != null && !current()) throw new UnauthorizedAccessException("تغيرت جلسة محاولة البيع.");
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    // Set just before Commit; from that point a failure may mean the commit
                    // reached the server, which the catch block reports differently.
                    bool committedAttempt = false;
                    try
                    {
                        if (identity != null)
                        {
                            // The commit authority is acquired before the receipt is read, so
                            // concurrent attempts for the same intent are serialised. If a receipt
                            // exists, it is verified against stored data, this read-only
                            // transaction is rolled back, and the earlier result is returned
                            // unchanged.
                            SalesCommitAuthority.Acquire(connection, transaction, identity, true);
                            SalesInvoiceIssueResult existing = SalesWriteReceiptStore.AcquireAndRead(connection, transaction, identity);
                            if (!current()) throw new UnauthorizedAccessException("تغيرت جلسة محاولة البيع.");
                            if (existing != null) { SalesWriteReceiptStore.VerifyPersisted(connection, transaction, identity, existing); transaction.Rollback(); return existing; }
                        }
                        // The business-settings lock is taken only for identified writes.
                        if (identity != null) SalesWriteReceiptStore.AcquireBusinessSettings(connection, transaction);
                        // The business date must fall in an open period, and the import draft
                        // currency, import currency and sales-tax settings must pass their guards.
                        // All of these checks run before the customer row is locked or anything is
                        // written.
                        CommercialAccountingPeriodPolicy.EnsureBusinessDateOpen(connection, transaction, request.InvoiceDate);
                        ImportedInvoiceApprovalGuard.EnsureDraftCurrency(connection, transaction, request.ExpectedCurrencyCode);
                        ImportedInvoiceApprovalGuard.EnsureCurrency(connection, transaction, request.ImportCurrencyCode);
                        ImportedInvoiceApprovalGuard.EnsureSalesTax(connection, transaction, request.ImportTaxRatePercent, request.ImportPriceTaxMode);
                        // Resolves and locks the customer row. The resulting id, not the request's
                        // raw CustomerId, is used by every later write.
                        string customerId = ResolveCustomerId(connection, transaction, request.CustomerId, request.PhoneNumber);
                        CommercialSchemaInstaller.EnsureRequestedCommercialModeIsReady(connection, transaction);
                        bool commercial = CommercialSchemaInstaller.IsFullCommercialMode(connection, transaction);
                        // For an identified write, the inventory mode must still match the one
                        // recorded when the intent was prepared, so a retry cannot post under a
                        // different mode.
                        if (identity != null && commercial != identity.CommercialExpected) throw new InvalidOperationException("تغير نمط المخزون منذ تجهيز محاولة البيع؛ تحقق قبل المتابعة.");
                        // The legacy path carries no per-line tax. A non-zero import tax rate is
                        // rejected there, and a null rate counts as zero through
                        // GetValueOrDefault.
                        if (!commercial && request.ImportTaxRatePercent.GetValueOrDefault() != 0m)
                            throw new InvalidOperationException("البيع المستورد الخاضع للضريبة يحتاج مسار الفواتير التجارية قبل الاعتماد.");
                        // The local day is captured before posting. The commercial path compares
                        // it with the day at commit time.
                        DateTime dispensingDayStart = DateTime.Today;
                        SalesInvoiceIssueResult result = commercial ? IssueCommercial(connection, transaction, request, customerId) : IssueLegacy(connection, transaction, request, customerId);
                        // The import registry, draft approval and cash-box link all key on
                        // AccountingSourceId. That is the invoice GUID string on the commercial
                        // path and the first bill id on the legacy path.
                        ImportedInvoiceSourceRegistry.Record(connection, transaction, "Sale", request.ImportSourceSystem, request.ImportSourceInvoiceId, result.AccountingSourceId);
                        ImportedInvoiceApprovalGuard.MarkDraftApproved(connection, transaction, request.ImportDraftId, "Sale", request.ImportSourceSystem, request.ImportSourceInvoiceId, result.AccountingSourceId);
                        SqlCashBoxJournalRepository.LinkSaleCash(connection, transaction, result.AccountingSourceId, request.CashierEmployeeId, request.EmployeeName, result.CashCollected);
                        // The receipt write is bracketed by session checks, so a session change
                        // just before or just after recording it aborts the whole transaction.
                        if (identity != null) { if (!current()) throw new UnauthorizedAccessException("تغيرت جلسة اعتماد البيع."); SalesWriteReceiptStore.Record(connection, transaction, identity, result); if (!current()) throw new UnauthorizedAccessException("تغيرت جلسة اعتماد البيع."); }
                        // Audits under the intent's owner when one exists, otherwise under the
                        // actor captured at entry.
                        WriteAudit(connection, transaction, request, result, identity?.Owner ?? actor);
                        BeforeCommitGateForVerification?.Invoke();
                        DisconnectConnectionBeforeCommitForVerification?.Invoke(connection, transaction);
                        // SessionCommitGate.Commit receives the session guard and is held around
                        // the final checks and the Commit call.
                        using (SessionCommitGate.Commit(sessionSnapshot))
                        {
                            InCommitGateForVerification?.Invoke();
                            // Example: the work starts at 23:59:58 on day D and reaches this line
                            // at 00:00:01 on D+1, so this throws. Because committedAttempt is
                            // still false, the transaction is rolled back and the original
                            // InvalidOperationException propagates. This check applies only to
                            // commercial sales.
                            if (commercial) EnsureDispensingDayUnchanged(dispensingDayStart, DateTime.Today);
                            committedAttempt = true;
                            transaction.Commit();
                        }
                        return result;
                    }
                    catch (Exception caught) { try { transaction.Rollback(); } catch { } if (committedAttempt) throw new SalesWriteOutcomeUnknownException(identity?.RequestId ?? Guid.Empty, caught); throw; }
                }
            }
        }
        /// <summary>
        /// Only the Date parts are compared, so any two times on the same calendar day pass.
        /// Example: 08:00 and 23:59 on the same date pass.
        /// </summary>
        internal static void EnsureDispensingDayUnchanged(DateTime startLocal, DateTime endLocal)
        {
            if (startLocal.Date != endLocal.Date) throw new InvalidOperationException("تغير اليوم. أعد المحاولة.");
        }

        /// <summary>
        /// All comparisons here are ordinal and case-sensitive. The intent-based check in
        /// CaptureSalesIntentContext instead compares user and role ignoring case, and also
        /// requires authentication and permission.
        /// </summary>
        private static Func<bool> CaptureSessionSnapshotGuard()
        {
            long revision = SessionContext.CurrentSessionRevision;
            string user = SessionContext.CurrentUser, role = SessionContext.CurrentRole, employee = SessionContext.CurrentEmployeeId, source = Database.ConnectionString;
            return () => SessionContext.CurrentSessionRevision == revision && string.Equals(SessionContext.CurrentUser, user, StringComparison.Ordinal) && string.Equals(SessionContext.CurrentRole, role, StringComparison.Ordinal) && string.Equals(SessionContext.CurrentEmployeeId, employee, StringComparison.Ordinal) && string.Equals(Database.ConnectionString, source, StringComparison.Ordinal);
        }

        /// <summary>
        /// The customer summary is updated with the displayed net before any line is priced. On the
        /// legacy path it is updated only after all lines succeed.
        /// </summary>
        private static SalesInvoiceIssueResult IssueCommercial(SqlConnection connection, SqlTransaction transaction, SalesInvoiceIssueRequest request, string customerId)
        {
            UpsertCustomerSummary(connection, transaction, customerId, request, request.DisplayedNetTotal);
            decimal credit = 0m;
            // Credit is used only if the credit customer still matches the resolved one, ignoring
            // case. The balance is read under lock and the credit is capped at the net total.
            // Example: balance 80 and net 50 gives credit 50; balance 30 and net 50 gives credit
            // 30.
            if (request.UseCustomerCredit)
            {
                if (!string.Equals(request.CreditCustomerId, customerId, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("تغير العميل بعد اختيار استخدام الرصيد. أعد اختيار العميل ثم حاول مرة أخرى.");
                decimal available = CustomerAccountLedgerService.GetBalanceForUpdate(connection, transaction, customerId);
                if (available <= 0m) throw new InvalidOperationException("لم يعد للعميل رصيد متاح. حدّث بيانات العميل ثم أعد المحاولة.");
                credit = InvoiceTotalsCalculator.Round(Math.Min(available, request.DisplayedNetTotal));
            }
            // One effective tax rate is read once and applied to every line, and every line is
            // marked as tax-inclusive.
            decimal tax = AccountingService.GetEffectiveTaxRate(connection, transaction);
            var lines = new List<CommercialInvoiceLine>();
            foreach (SalesInvoiceLineRequest line in request.Lines)
            {
                // The price comes from the chosen unit, or otherwise from MedicineTb1's selling
                // price. Only unit-less lines must match the displayed price exactly. A unit
                // line's quantity is the unit's entered quantity, while stock stays in base units,
                // which Validate has tied to line.Quantity.
                decimal unitPrice = line.Unit?.UnitPrice ?? GetCurrentSellingPrice(connection, transaction, line.MedicineName);
                if (unitPrice <= 0m || (line.Unit == null && unitPrice != line.DisplayedSellingPrice) || line.Quantity <= 0)
                    throw new InvalidOperationException("تغير سعر أو كمية بند منذ إضافته إلى السلة. حدّث السلة ثم أعد الحفظ.");
                lines.Add(new CommercialInvoiceLine { MedicineName = line.MedicineName, Quantity = line.Unit?.EnteredQuantity ?? line.Quantity, Unit = line.Unit, UnitPrice = unitPrice, LineDiscount = 0m, TaxRatePercent = tax, PriceTaxMode = CommercialPriceTaxMode.Inclusive });
            }
            var currency = Database.GetSystemCurrency();
            // A blank system currency code falls back to "SAR". The exchange rate is fixed at 1.
            var draft = new CommercialSaleDraft { CustomerId = customerId, CustomerName = request.CustomerName, CustomerPhone = request.PhoneNumber, CustomerAddress = request.CustomerAddress, CurrencyCode = string.IsNullOrWhiteSpace(currency.CurrencyCode) ? "SAR" : currency.CurrencyCode, ExchangeRate = 1m, InvoiceDiscountPercent = request.DiscountPercent, IssuedBy = request.EmployeeName, Notes = request.Notes, CustomerCreditApplied = credit, Lines = lines };
            // The repository receives the invoice date in UTC, while the accounting and ledger
            // calls below receive request.InvoiceDate unchanged.
            CommercialSaleResult saved = CommercialSalesRepository.Issue(connection, transaction, draft, request.InvoiceDate.ToUniversalTime());
            // The saved totals must match the UI exactly. Example: displayed gross 100 and net 90
            // give a requested discount of 10, so the repository must return gross 100, discount
            // 10 and net 90, or the sale throws and rolls back. The net is compared without
            // rounding.
            decimal grossRequested = InvoiceTotalsCalculator.Round(request.DisplayedGrossTotal);
            decimal discountRequested = InvoiceTotalsCalculator.Round(grossRequested - request.DisplayedNetTotal);
            if (saved.Totals.GrossTotal != grossRequested || saved.Totals.DiscountTotal != discountRequested || saved.Totals.NetTotal != request.DisplayedNetTotal) throw new InvalidOperationException("إجمالي البيع التجاري لا يطابق إجمالي الواجهة. راجع إعداد الضريبة قبل الاعتماد.");
            // The "D" format gives the hyphenated GUID text, which is used as the accounting
            // source id everywhere downstream.
            string accountingSourceId = saved.InvoiceId.ToString("D");
            int journalId = AccountingService.PostSalesInvoice(connection, transaction, accountingSourceId, saved.Totals, "فاتورة تجارية رقم " + saved.InvoiceNumber, saved.CostOfGoods, request.InvoiceDate, saved.CustomerCreditApplied);
            // A credit-use ledger entry is written only when the repository actually applied
            // positive credit, and it is linked to the journal just posted.
            if (saved.CustomerCreditApplied > 0m)
                CustomerAccountLedgerService.RecordCreditUse(connection, transaction, customerId, journalId, accountingSourceId, saved.CustomerCreditApplied, request.InvoiceDate, request.EmployeeName);
            return new SalesInvoiceIssueResult { IsCommercial = true, CustomerId = customerId, CommercialInvoiceId = saved.InvoiceId, CommercialInvoiceNumber = saved.InvoiceNumber, AccountingSourceId = accountingSourceId, BillLineIds = Array.Empty<string>(), GrossTotal = saved.Totals.GrossTotal, DiscountTotal = saved.Totals.DiscountTotal, TaxTotal = saved.Totals.TaxTotal, NetTotal = saved.Totals.NetTotal, CostOfGoods = saved.CostOfGoods, CustomerCreditApplied = saved.CustomerCreditApplied, CashCollected = saved.CashCollected };
        }

        /// <summary>
        /// billIds holds sequence values already used for this invoice, so two lines never share a
        /// bill id.
        /// </summary>
        private static SalesInvoiceIssueResult IssueLegacy(SqlConnection connection, SqlTransaction transaction, SalesInvoiceIssueRequest request, string customerId)
        {
            var billIds = new HashSet<long>(); var issuedIds = new List<string>(); decimal gross = 0m, cost = 0m;
            foreach (SalesInvoiceLineRequest line in request.Lines)
            {
                int movementPrice, currentQty; decimal lineTotal, moneyPrice, buyingPrice;
                if (line.Unit != null)
                {
                    // A unit line's quote is revalidated against the expected currency, or the
                    // system currency when none is given. Cost is the unit buying price, read
                    // under an update lock, times the entered quantity. movementPrice is set to 0
                    // because the base-price read is skipped.
                    MedicineUnitInvoiceBridge.ValidateQuote(connection, transaction, line.MedicineName, line.Unit, true, line.Quantity, request.ExpectedCurrencyCode ?? Database.GetSystemCurrency().CurrencyCode);
                    moneyPrice = line.Unit.UnitPrice; lineTotal = line.Unit.GrossTotal; movementPrice = 0;
                    using (var selectCommand = new SqlCommand("SELECT U.BuyingPrice FROM dbo.MedicineUnitsTb U WITH(UPDLOCK,HOLDLOCK) WHERE U.UnitId=@id", connection, transaction)) { selectCommand.Parameters.Add("@id", SqlDbType.UniqueIdentifier).Value = line.Unit.UnitId; buyingPrice = InvoiceTotalsCalculator.Round(Convert.ToDecimal(selectCommand.ExecuteScalar()) * line.Unit.EnteredQuantity); }
                }
                else
                {
                    // The selling price must equal the displayed price. The line total is computed
                    // in checked int arithmetic, so an overflow throws instead of wrapping.
                    // Example: price 12 and quantity 3 give total 36 and cost Bprice × 3.
                    moneyPrice = GetCurrentPrices(connection, transaction, line.MedicineName, out movementPrice);
                    if ((decimal)line.DisplayedSellingPrice != moneyPrice) throw new InvalidOperationException("تغير سعر الدواء منذ إضافته؛ حدّث البند.");
                    lineTotal = checked((int)moneyPrice * line.Quantity); buyingPrice = (decimal)movementPrice * (decimal)line.Quantity;
                }
                // GetCurrentPrices returns 0 for an unknown medicine, so a missing medicine is
                // rejected here.
                if (moneyPrice <= 0 || line.Quantity <= 0 || lineTotal <= 0) throw new InvalidOperationException("يوجد بند بسعر أو كمية غير صحيحة.");
                gross += lineTotal; cost += buyingPrice;
                // The stock read here feeds both the early shortage message and the before/after
                // quantities recorded in the movement. DecrementLegacyStock enforces quantity and
                // expiry again in SQL.
                currentQty = InventoryMovementService.GetCurrentQuantity(connection, transaction, line.MedicineName);
                if (currentQty < line.Quantity) throw new InvalidOperationException("المخزون غير كاف للدواء " + line.MedicineName + ". المتاح " + currentQty + " والمطلوب " + line.Quantity + ".");
                string billId = NextBillId(connection, transaction, billIds); DecrementLegacyStock(connection, transaction, line.MedicineName, line.Quantity);
                InsertLegacyLine(connection, transaction, billId, line.MedicineName, moneyPrice, line.Quantity, lineTotal, customerId);
                MedicineUnitInvoiceBridge.SaveSnapshot(connection, transaction, "Sale", billId, line.MedicineName, line.Unit);
                // The movement's unit price is the selling price for base lines. For unit lines it
                // is lineTotal / quantity rounded to 2 places away from zero; for example, 10 over
                // 3 gives 3.33.
                InventoryMovementService.Record(connection, transaction, line.MedicineName, -line.Quantity, currentQty, currentQty - line.Quantity, "SalesInvoice", billId, null, line.Unit == null ? moneyPrice : decimal.Round(lineTotal / line.Quantity, 2, MidpointRounding.AwayFromZero), line.Unit == null ? "خصم مخزون من فاتورة بيع" : "خصم مخزون بالوحدة الأساسية؛ " + line.Unit.EnteredQuantity.ToString(CultureInfo.InvariantCulture) + " " + line.Unit.Name + "؛ إجمالي البند " + lineTotal.ToString(CultureInfo.InvariantCulture), request.EmployeeName, request.InvoiceDate); issuedIds.Add(billId);
            }
            // Net is gross minus the rounded discount. Example: gross 250 at 10% gives a discount
            // of 25 and a net of 225. Both gross and net must equal the displayed values exactly.
            decimal net = InvoiceTotalsCalculator.Round(gross - InvoiceTotalsCalculator.Round(gross * request.DiscountPercent / 100m));
            if (gross != request.DisplayedGrossTotal || net != request.DisplayedNetTotal) throw new InvalidOperationException("صافي الفاتورة بعد الخصم غير صحيح.");
            UpsertCustomerSummary(connection, transaction, customerId, request, request.DisplayedNetTotal);
            // Validate guarantees at least one line, so issuedIds[0] exists. The first bill id
            // becomes the invoice and accounting reference.
            string mainId = issuedIds[0];
            LegacySalesInvoiceRepository.RecordIssuedInvoice(connection, transaction, mainId, issuedIds, customerId, request.CustomerName, request.PhoneNumber, request.DisplayedNetTotal, request.EmployeeName, request.InvoiceDate, request.Notes);
            string description = "فاتورة بيع رقم " + mainId; if (cost > 0) description += " (تكلفة تقديرية حتى تفعيل الدفعات)";
            // Tax is derived from the displayed net as an amount already contained in it, and the
            // same figure is posted and returned as TaxTotal.
            decimal includedTax = AccountingService.CalculateIncludedTax(connection, transaction, request.DisplayedNetTotal);
            AccountingService.PostSalesInvoice(connection, transaction, mainId, request.DisplayedNetTotal, description, cost, request.ExpectedCurrencyCode, request.InvoiceDate, includedTax);
            // The legacy path applies no customer credit, so the full net is reported as cash
            // collected. The discount total is gross minus net.
            return new SalesInvoiceIssueResult { IsCommercial = false, CustomerId = customerId, AccountingSourceId = mainId, BillLineIds = issuedIds.AsReadOnly(), GrossTotal = gross, DiscountTotal = gross - request.DisplayedNetTotal, TaxTotal = includedTax, NetTotal = request.DisplayedNetTotal, CostOfGoods = cost, CashCollected = request.DisplayedNetTotal };
        }

        /// <summary>
        /// Validate rejects bad input before any database work. Discount must lie in [0, 100), both
        /// totals must be positive, and length limits apply to trimmed values with null treated as
        /// empty. It also mutates the request by trimming line names.
        /// </summary>
        private static void Validate(SalesInvoiceIssueRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (request.Lines == null || request.Lines.Count == 0) throw new InvalidOperationException("لا توجد بنود في الفاتورة.");
            if (request.InvoiceDate == default(DateTime)) throw new InvalidOperationException("تاريخ الفاتورة غير صالح.");
            if (string.IsNullOrWhiteSpace(request.CustomerName)) throw new InvalidOperationException("اسم العميل مطلوب.");
            if (string.IsNullOrWhiteSpace(request.EmployeeName)) throw new InvalidOperationException("اسم الموظف مطلوب.");
            if (request.DiscountPercent < 0m || request.DiscountPercent >= 100m) throw new InvalidOperationException("نسبة الخصم غير صالحة.");
            if (request.DisplayedGrossTotal <= 0m || request.DisplayedNetTotal <= 0m) throw new InvalidOperationException("إجمالي الفاتورة يجب أن يكون أكبر من صفر.");
            EnsureLength(request.CustomerId, 50, "رقم العميل");
            EnsureLength(request.CustomerName, 200, "اسم العميل");
            EnsureLength(request.PhoneNumber, 50, "رقم الهاتف");
            EnsureLength(request.CustomerAddress, 300, "عنوان العميل");
            EnsureLength(request.EmployeeName, 200, "اسم الموظف");
            EnsureLength(request.CashierEmployeeId, 50, "رقم الكاشير");
            EnsureCashierSelection(request.CashierEmployeeId);
            EnsureLength(request.Notes, 1000, "ملاحظات الفاتورة");
            foreach (SalesInvoiceLineRequest line in request.Lines)
            {
                if (line == null || string.IsNullOrWhiteSpace(line.MedicineName) || line.MedicineName.Trim().Length > 200)
                    throw new InvalidOperationException("يوجد بند بدون اسم دواء صالح.");
                // Stock is counted in base units, so a chosen unit's base quantity must equal the
                // line quantity that drives the stock decrement.
                if (line.Unit != null && line.Unit.BaseQuantity != line.Quantity)
                    throw new InvalidOperationException("كمية المخزون لا تطابق الوحدة المختارة.");
                line.MedicineName = line.MedicineName.Trim();
            }
        }

        /// <summary>
        /// An empty cashier id is allowed. Manager roles may name any employee; other roles may
        /// name only themselves, compared trimmed and ignoring case.
        /// </summary>
        internal static void EnsureCashierSelection(string cashierEmployeeId)
        {
            if (!string.IsNullOrWhiteSpace(cashierEmployeeId) && !PermissionService.IsManagerRole(SessionContext.CurrentRole)
                && !string.Equals(cashierEmployeeId.Trim(), SessionContext.CurrentEmployeeId, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("لا يمكن للكاشير نسبة فاتورة البيع إلى موظف آخر.");
        }

        /// <summary>
        /// The id comes from the request or, when blank, from a phone lookup. The phone "000000000"
        /// with no id resolves to "0" without a table read. An existing customer row is locked
        /// until commit, and its stored phone must equal the trimmed request phone exactly.
        /// </summary>
        private static string ResolveCustomerId(SqlConnection connection, SqlTransaction transaction, string requestedId, string phoneNumber)
        {
            string trimmedId = (requestedId ?? string.Empty).Trim(); string trimmedPhone = (phoneNumber ?? string.Empty).Trim();
            if (trimmedId.Length == 0) trimmedId = CustomerLookupService.FindCustomerIdByPhone(connection, transaction, trimmedPhone);
            if (trimmedId.Length == 0 && string.Equals(trimmedPhone, "000000000", StringComparison.Ordinal)) return "0";
            if (trimmedId.Length == 0) throw new InvalidOperationException("العميل غير مسجل. أضفه من شاشة إدارة العملاء والموردين ثم اختره في الفاتورة.");
            using (var command = new SqlCommand("SELECT PhoneNumber FROM dbo.CustomersBillsTb WITH (UPDLOCK, HOLDLOCK) WHERE CustomerId=@CustomerId;", connection, transaction))
            {
                command.Parameters.Add("@CustomerId", SqlDbType.NVarChar, 50).Value = trimmedId; object value = command.ExecuteScalar();
                if (value == null || value == DBNull.Value)
                {
                    // Id "0" with the phone "000000000" is accepted even when no such row exists.
                    if (trimmedId == "0" && trimmedPhone == "000000000") return "0";
                    throw new InvalidOperationException("معرّف العميل غير موجود. حدّث قائمة العملاء ثم أعد اختيار العميل.");
                }
                if (!string.Equals(Convert.ToString(value).Trim(), trimmedPhone, StringComparison.Ordinal)) throw new InvalidOperationException("بيانات العميل المختار تغيرت. أعد اختياره من قائمة العملاء قبل إصدار الفاتورة.");
            }
            return trimmedId;
        }

        private static int GetCurrentSellingPrice(SqlConnection connection, SqlTransaction transaction, string medicineName)
        {
            // Only the selling price is needed, so the buying price from the shared query is
            // discarded.
            int unused; return GetCurrentPrices(connection, transaction, medicineName, out unused);
        }

        private static int GetCurrentPrices(SqlConnection connection, SqlTransaction transaction, string medicineName, out int buyingPrice)
        {
            // TOP (1) takes the first row with this name. No row yields 0 for both prices, and a
            // null buying price reads as 0.
            const string commandText = "SELECT TOP (1) Sprice, ISNULL(Bprice, 0) AS Bprice FROM dbo.MedicineTb1 WHERE MedName = @MedName";
            using (var command = new SqlCommand(commandText, connection, transaction))
            {
                command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = medicineName;
                using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                {
                    if (!reader.Read()) { buyingPrice = 0; return 0; }
                    buyingPrice = Convert.ToInt32(reader["Bprice"]);
                    return Convert.ToInt32(reader["Sprice"]);
                }
            }
        }

        private static string NextBillId(SqlConnection connection, SqlTransaction transaction, ISet<long> reserved)
        {
            // The loop skips any sequence value already used for this invoice before reserving the
            // new one.
            long id = Database.GetNextSequenceValue(connection, transaction, "Seq_BillId");
            while (reserved.Contains(id)) id = Database.GetNextSequenceValue(connection, transaction, "Seq_BillId");
            reserved.Add(id);
            return id.ToString();
        }

        private static void DecrementLegacyStock(SqlConnection connection, SqlTransaction transaction, string medicineName, int quantity)
        {
            // The update succeeds only if exactly one row changed. It requires enough stock and an
            // expiry date no earlier than today.
            const string updateText = "UPDATE dbo.MedicineTb1 SET MedQty = MedQty - @Quantity\r\nWHERE MedName = @MedName AND MedQty >= @Quantity AND ExpDate >= CAST(GETDATE() AS DATE);";
            using (var update = new SqlCommand(updateText, connection, transaction))
            {
                update.Parameters.Add("@Quantity", SqlDbType.Int).Value = quantity;
                update.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = medicineName;
                if (update.ExecuteNonQuery() == 1) return;
            }
            // The diagnostic read always ends in an exception. It reports a missing medicine, an
            // expired one with its date, a shortage, or a generic failure, in that order.
            const string diagnosticText = "SELECT MedQty,\r\n       CASE WHEN ExpDate < CAST(GETDATE() AS DATE) THEN 1 ELSE 0 END,\r\n       ExpDate\r\nFROM dbo.MedicineTb1 WHERE MedName = @MedName;";
            using (var diagnostic = new SqlCommand(diagnosticText, connection, transaction))
            {
                diagnostic.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = medicineName;
                using (SqlDataReader reader = diagnostic.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException("تعذر خصم المخزون للدواء " + medicineName + ".");
                    int currentQuantity = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader[0]);
                    if (!reader.IsDBNull(1) && Convert.ToInt32(reader[1]) == 1)
                    { DateTime expiry = reader.IsDBNull(2) ? DateTime.MinValue : Convert.ToDateTime(reader[2]); throw new InvalidOperationException("لا يمكن بيع " + medicineName + " لأن صلاحيته منتهية بتاريخ " + expiry.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "."); }
                    if (currentQuantity < quantity) throw new InvalidOperationException("المخزون غير كاف للدواء " + medicineName + ". المتاح " + currentQuantity + " والمطلوب " + quantity + ".");
                    throw new InvalidOperationException("تعذر خصم المخزون للدواء " + medicineName + ".");
                }
            }
        }

        private static void InsertLegacyLine(SqlConnection connection, SqlTransaction transaction, string billId, string medicineName, decimal price, int quantity, decimal total, string customerId)
        {
            const string commandText = "INSERT INTO dbo.BillsTb1 (BillId, MedName, Sprice, Quantity, TotalAmount, CustomerId)\r\nVALUES (@BillId, @MedName, @Sprice, @Quantity, @TotalAmount, @CustomerId);";
            using (var command = new SqlCommand(commandText, connection, transaction))
            {
                command.Parameters.Add("@BillId", SqlDbType.NVarChar, 50).Value = billId;
                command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = medicineName;
                // Money values go through the bridge helper at scale 2, while ids and quantity use
                // typed parameters.
                MedicineUnitInvoiceBridge.Money(command, "@Sprice", price, 2);
                command.Parameters.Add("@Quantity", SqlDbType.Int).Value = quantity;
                MedicineUnitInvoiceBridge.Money(command, "@TotalAmount", total, 2);
                command.Parameters.Add("@CustomerId", SqlDbType.NVarChar, 50).Value = customerId;
                command.ExecuteNonQuery();
            }
        }

        private static void UpsertCustomerSummary(SqlConnection connection, SqlTransaction transaction, string customerId, SalesInvoiceIssueRequest request, decimal total)
        {
            // An existing customer gets the total added to TotalSpent and its details overwritten;
            // a new customer row starts with the total. Blank notes are stored as NULL.
            const string commandText = "IF EXISTS (SELECT 1 FROM dbo.CustomersBillsTb WHERE CustomerId = @CustomerId)\r\nUPDATE dbo.CustomersBillsTb SET CustomerName = @CustomerName, TotalSpent = TotalSpent + @TotalAmount, EmployeeName = @EmployeeName, InvoiceDate = @InvoiceDate, PhoneNumber = @PhoneNumber, CustomerAddress = @CustomerAddress, InvoiceNotes = @InvoiceNotes WHERE CustomerId = @CustomerId;\r\nELSE INSERT INTO dbo.CustomersBillsTb (CustomerId, CustomerName, PhoneNumber, TotalSpent, EmployeeName, InvoiceDate, CustomerAddress, InvoiceNotes) VALUES (@CustomerId, @CustomerName, @PhoneNumber, @TotalAmount, @EmployeeName, @InvoiceDate, @CustomerAddress, @InvoiceNotes);";
            using (var command = new SqlCommand(commandText, connection, transaction))
            {
                command.Parameters.Add("@CustomerId", SqlDbType.NVarChar, 50).Value = customerId;
                command.Parameters.Add("@CustomerName", SqlDbType.NVarChar, 200).Value = request.CustomerName.Trim();
                command.Parameters.Add("@PhoneNumber", SqlDbType.NVarChar, 50).Value = (request.PhoneNumber ?? string.Empty).Trim();
                SqlParameter totalParameter = command.Parameters.Add("@TotalAmount", SqlDbType.Decimal); totalParameter.Precision = 18; totalParameter.Scale = 2; totalParameter.Value = total;
                command.Parameters.Add("@EmployeeName", SqlDbType.NVarChar, 200).Value = request.EmployeeName.Trim();
                command.Parameters.Add("@InvoiceDate", SqlDbType.DateTime).Value = request.InvoiceDate;
                command.Parameters.Add("@CustomerAddress", SqlDbType.NVarChar, 300).Value = (request.CustomerAddress ?? string.Empty).Trim();
                SqlParameter notesParameter = command.Parameters.Add("@InvoiceNotes", SqlDbType.NVarChar, 1000); notesParameter.Value = string.IsNullOrWhiteSpace(request.Notes) ? (object)DBNull.Value : request.Notes.Trim();
                command.ExecuteNonQuery();
            }
        }

        private static void EnsureLength(string value, int maximum, string fieldName)
        { if ((value ?? string.Empty).Trim().Length > maximum) throw new InvalidOperationException(fieldName + " يتجاوز الحد المسموح (" + maximum + ")."); }

        private static void WriteAudit(SqlConnection connection, SqlTransaction transaction, SalesInvoiceIssueRequest request, SalesInvoiceIssueResult result, OperationActor actor)
        {
            string actionName = result.IsCommercial ? "CommercialSalesInvoiceIssued" : "SalesInvoiceSaved";
            // Totals are formatted with "N2" in the current culture.
            string details = "فاتورة بيع معتمدة. المرجع: " + result.AccountingSourceId + "، العميل: " + request.CustomerName + "، الإجمالي: " + result.NetTotal.ToString("N2") + "، التكلفة: " + result.CostOfGoods.ToString("N2") + ".";
            const string commandText = "INSERT INTO dbo.AuditLogTb (UserName, UserRole, ActionName, EntityName, Details)\r\nVALUES (@UserName, @UserRole, @ActionName, @EntityName, @Details);";
            using (var command = new SqlCommand(commandText, connection, transaction))
            {
                command.Parameters.Add("@UserName", SqlDbType.NVarChar, 200).Value = actor?.UserName ?? string.Empty;
                command.Parameters.Add("@UserRole", SqlDbType.NVarChar, 50).Value = actor?.UserRole ?? string.Empty;
                command.Parameters.Add("@ActionName", SqlDbType.NVarChar, 100).Value = actionName;
                command.Parameters.Add("@EntityName", SqlDbType.NVarChar, 100).Value = "Billing";
                command.Parameters.Add("@Details", SqlDbType.NVarChar, 1000).Value = details.Trim();
                command.ExecuteNonQuery();
            }
        }

        private Func<bool> CaptureSalesIntentContext(SalesWriteIntent intent, bool writing, out string source, SalesWriteExecutionContext execution = null)
        {
            // The source comes from the execution context, or else the current connection string.
            // It must match the fingerprint stored in the intent.
            if (intent == null) throw new ArgumentNullException(nameof(intent)); source = execution?.Source ?? Database.ConnectionString;
            string capturedSource = source; long revision = execution?.Revision ?? SessionContext.CurrentSessionRevision; OperationActor owner = intent.Owner;
            if (intent.SourceFingerprint != SalesWriteSourceFingerprint.Compute(source)) throw new UnauthorizedAccessException("تغير مصدر محاولة البيع.");
            // The returned check requires authentication, the same revision and source, the same
            // employee id compared case-sensitively, and user and role compared ignoring case. It
            // also requires post permission when writing, or Sales open permission when only
            // reading. It is evaluated once here before being returned.
            Func<bool> check = () => SessionContext.IsAuthenticated && SessionContext.CurrentSessionRevision == revision && Database.ConnectionString == capturedSource
                && SessionContext.CurrentEmployeeId == intent.OwnerEmployeeId && string.Equals(SessionContext.CurrentUser, owner.UserName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(SessionContext.CurrentRole, owner.UserRole, StringComparison.OrdinalIgnoreCase) && (writing ? PermissionService.CanExecute(AppOperation.PostSalesInvoice) : PermissionService.CanOpen(AppPermission.Sales));
            if (!check()) throw new UnauthorizedAccessException("تغير صاحب محاولة البيع أو صلاحياته.");
            return check;
        }
        internal SalesInvoiceIssueResult IssueIdentified(SalesWriteIntent intent, Action<SalesInvoiceIssueResult> afterCommit = null, SalesWriteExecutionContext execution = null)
        { string source; Func<bool> current = CaptureSalesIntentContext(intent, true, out source, execution); SalesInvoiceIssueResult result = IssueCore(intent.Snapshot(), intent, current, source); if (!current()) throw new UnauthorizedAccessException("تغيرت الجلسة بعد حفظ البيع؛ تحقق من المحاولة الأصلية."); if (afterCommit != null) afterCommit(result); return result; }
        internal SalesReceiptObservation ObserveIdentified(SalesWriteIntent intent, SalesWriteExecutionContext execution = null)
        { string source; Func<bool> current = CaptureSalesIntentContext(intent, false, out source, execution); using (var c = new SqlConnection(source)) { c.Open(); if (!current()) throw new UnauthorizedAccessException("تغيرت جلسة استرجاع البيع."); using (var tx = c.BeginTransaction()) { SalesCommitAuthority.Acquire(c, tx, intent, false); try { SalesInvoiceIssueResult r = null; SalesReceiptObservation observation = null; try { r = SalesWriteReceiptStore.AcquireAndRead(c, tx, intent); } catch (SalesAttemptAbandonedException e) when (e.RequestId == intent.RequestId) { observation = new SalesReceiptObservation { RequestId = intent.RequestId, IsAbandoned = true }; } if (!current()) { throw new UnauthorizedAccessException("تغيرت جلسة استرجاع البيع."); } if (r != null) observation = ObserveSavedResult(c, tx, intent, r); if (!current()) { throw new UnauthorizedAccessException("تغيرت جلسة استرجاع البيع."); } tx.Rollback(); return observation; } catch { try { tx.Rollback(); } catch { } throw; } } } }
        static SalesReceiptObservation ObserveSavedResult(SqlConnection c, SqlTransaction tx, SalesWriteIntent intent, SalesInvoiceIssueResult result)
        { SalesWriteReceiptStore.VerifyPersisted(c, tx, intent, result); using (var exists = new SqlCommand("SELECT TOP(1) 1 FROM dbo.JournalEntriesTb WITH(HOLDLOCK) WHERE SourceType=N'SalesInvoiceCancellation' AND SourceId=@Ref", c, tx)) { exists.Parameters.AddWithValue("@Ref", result.AccountingSourceId); return new SalesReceiptObservation { RequestId = intent.RequestId, Result = result, IsCancelled = exists.ExecuteScalar() != null }; } }
        internal SalesReceiptObservation AbandonUnposted(SalesWriteIntent intent, Action afterCommit = null, SalesWriteExecutionContext execution = null)
        { string source; Func<bool> current = CaptureSalesIntentContext(intent, false, out source, execution); using (var c = new SqlConnection(source)) { c.Open(); if (!current()) throw new UnauthorizedAccessException("تغيرت جلسة إغلاق المحاولة."); using (var tx = c.BeginTransaction()) { SalesCommitAuthority.Acquire(c, tx, intent, false); try { SalesInvoiceIssueResult result = null; try { result = SalesWriteReceiptStore.AcquireAndRead(c, tx, intent); } catch (SalesAttemptAbandonedException e) when (e.RequestId == intent.RequestId) { if (!current()) throw new UnauthorizedAccessException("تغيرت جلسة إغلاق المحاولة."); tx.Rollback(); return new SalesReceiptObservation { RequestId = intent.RequestId, IsAbandoned = true }; } if (!current()) throw new UnauthorizedAccessException("تغيرت جلسة إغلاق المحاولة."); if (result != null) { var saved = ObserveSavedResult(c, tx, intent, result); if (!current()) throw new UnauthorizedAccessException("تغيرت جلسة إغلاق المحاولة."); tx.Rollback(); return saved; } SalesWriteReceiptStore.RecordAbandoned(c, tx, intent); if (!current()) throw new UnauthorizedAccessException("تغيرت جلسة إغلاق المحاولة."); using (SessionCommitGate.Commit(current)) tx.Commit(); if (afterCommit != null) afterCommit(); return new SalesReceiptObservation { RequestId = intent.RequestId, IsAbandoned = true }; } catch { try { tx.Rollback(); } catch { } throw; } } } }
        /// <summary>
        /// Recovery-port calls must supply an execution context; the internal methods would
        /// otherwise fall back to the current session and connection.
        /// </summary>
        static SalesWriteExecutionContext RequiredSalesExecution(SalesWriteExecutionContext execution) => execution ?? throw new ArgumentNullException(nameof(execution));
        /// <summary>
        /// The port routes to the internal methods without post-commit callbacks.
        /// </summary>
        SalesInvoiceIssueResult ISalesWriteRecoveryPort.Issue(SalesWriteIntent i, SalesWriteExecutionContext execution) => IssueIdentified(i, null, RequiredSalesExecution(execution));
        SalesReceiptObservation ISalesWriteRecoveryPort.Observe(SalesWriteIntent i, SalesWriteExecutionContext execution) => ObserveIdentified(i, RequiredSalesExecution(execution));
        SalesReceiptObservation ISalesWriteRecoveryPort.Abandon(SalesWriteIntent i, SalesWriteExecutionContext execution) => AbandonUnposted(i, null, RequiredSalesExecution(execution));

        }
}
