/*
 * Issues one Saudi-riyal simplified B2C sale inside a SQL transaction that the caller supplies. It
 * validates the draft, confirms the commercial tables exist and FullCommercial mode is on,
 * computes totals and reserves the next invoice number. It then writes a Draft header and its
 * payment rows. For each line it allocates lots FEFO, decrements lot and aggregate stock, records
 * an inventory movement and builds a print line. Finally it queues an e-invoice outbox artifact
 * and moves the header from Draft to Issued. Every command runs on the same connection and
 * transaction, and nothing here commits or rolls back, so the caller's transaction decides what a
 * thrown exception leaves behind.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace telvitia
{
    /// <summary>
    /// Stateless helpers. Every database method takes the caller's connection and transaction, so
    /// all reads, locks and writes of one sale share a single transaction scope.
    /// </summary>
    internal static class CommercialSalesRepository
    {
        /// <summary>
        /// Returns the later of the two calendar days, with the time dropped. An invoice dated
        /// tomorrow gives tomorrow; an invoice dated yesterday gives today. The result is the
        /// expiry cutoff for lot selection and for the lot update guard, so stock can never be
        /// dispensed with an expiry before the current local day.
        /// </summary>
        internal static DateTime ResolveDispensingDate(DateTime invoiceLocal, DateTime currentLocal)
        {
            return invoiceLocal.Date > currentLocal.Date ? invoiceLocal.Date : currentLocal.Date;
        }

        /// <summary>
        /// Order matters here. The number is reserved and the header is inserted as Draft before
        /// any line is written, the lines need the invoice id, and MarkIssued runs last, so the
        /// header only reads Issued once every line, lot, stock and outbox step has succeeded. Any
        /// exception stops the sequence midway, with the partial writes left in the caller's
        /// transaction.
        /// </summary>
        public static CommercialSaleResult Issue(
            SqlConnection connection,
            SqlTransaction transaction,
            CommercialSaleDraft draft,
            DateTime businessDateUtc)
        {
            if (connection == null || transaction == null)
            {
                throw new ArgumentNullException("اتصال ومعاملة SQL مطلوبان.");
            }

            // The draft is validated before any database access, so a bad draft throws without
            // touching the schema or the counters.
            ValidateDraft(draft);
            EnsureCommercialSchemaInstalled(connection, transaction);
            // The sale is refused unless FullCommercial mode is reported, even when the tables
            // exist.
            if (!CommercialSchemaInstaller.IsFullCommercialMode(connection, transaction))
            {
                throw new InvalidOperationException(
                    "مسار البيع التجاري مقفل حتى تكتمل تسوية الدفعات والمخزون في وضع FullCommercial.");
            }

            // The customer credit is rounded before its range check. With a net total of 100.00, a
            // credit of 30.00 is accepted and leaves 70.00 cash. A negative credit, or one above
            // 100.00, is rejected. A credit of zero needs no customer.
            InvoiceTotals totals = InvoiceTotalsCalculator.Calculate(draft.Lines, draft.InvoiceDiscountPercent);
            decimal customerCredit = InvoiceTotalsCalculator.Round(draft.CustomerCreditApplied);
            if (customerCredit < 0 || customerCredit > totals.NetTotal)
            {
                throw new InvalidOperationException("رصيد العميل المستخدم يجب أن يكون بين صفر وإجمالي الفاتورة.");
            }
            if (customerCredit > 0 && string.IsNullOrWhiteSpace(draft.CustomerId))
            {
                throw new InvalidOperationException("لا يمكن استخدام رصيد عميل دون عميل محدد.");
            }
            // Both arrays are indexed like draft.Lines, so element index of each belongs to the
            // line read at the same index in the loop below.
            var allocatedDiscounts = InvoiceTotalsCalculator.CalculateAllocatedInvoiceDiscounts(draft.Lines, draft.InvoiceDiscountPercent);
            var taxAmounts = InvoiceTotalsCalculator.CalculateLineTaxAmounts(draft.Lines, draft.InvoiceDiscountPercent);
            Guid invoiceId = Guid.NewGuid();
            // The counter UPDATE keeps its lock until the transaction ends, so concurrent issues
            // wait here and cannot receive the same number.
            long invoiceNumber = GetNextInvoiceNumber(connection, transaction);

            InsertInvoiceHeader(connection, transaction, invoiceId, invoiceNumber, draft, totals, businessDateUtc);
            // The payments are written before any line, using the header net total, not a sum of
            // the stored lines.
            InsertPaymentAllocations(connection, transaction, invoiceId, totals.NetTotal, customerCredit, draft.IssuedBy, businessDateUtc);

            decimal costOfGoods = 0m;
            var printLines = new List<CommercialInvoicePrintLine>();
            for (int index = 0; index < draft.Lines.Count; index++)
            {
                CommercialInvoiceLine line = draft.Lines[index];
                Guid lineId = Guid.NewGuid();
                // A line without a unit uses its entered quantity as the stock count;
                // ValidateDraft has already required that quantity to be whole and at most
                // int.MaxValue, so the cast keeps the value. A line with a unit uses the
                // snapshot's BaseQuantity instead.
                int baseQuantity = line.Unit == null ? (int)line.Quantity : line.Unit.BaseQuantity;
                if (line.Unit != null)
                {
                    // The entered quantity and price must equal the unit snapshot exactly, and the
                    // quote is then checked again against the database for this currency, so a
                    // stale or edited snapshot aborts the sale.
                    if (line.Quantity != line.Unit.EnteredQuantity || line.UnitPrice != line.Unit.UnitPrice)
                    {
                        throw new InvalidOperationException("بند البيع لا يطابق لقطة الوحدة المختارة.");
                    }
                    MedicineUnitInvoiceBridge.ValidateQuote(
                        connection, transaction, line.MedicineName, line.Unit, true, baseQuantity, draft.CurrencyCode);
                }
                // Read before this line's lot and aggregate decrements, so the movement below
                // records the stock level before and after this line.
                int qtyBefore = InventoryMovementService.GetCurrentQuantity(connection, transaction, line.MedicineName);
                // Worked example: 2 × 12.50 = 25.00, minus a line discount of 1.00 and an
                // allocated invoice share of 0.50, gives 23.50. In Inclusive mode the tax is
                // already inside that 23.50, so it is the line total. Otherwise a tax of 3.53 is
                // added, giving 27.03.
                decimal taxableAmount = InvoiceTotalsCalculator.Round(
                    InvoiceTotalsCalculator.Round(line.Quantity * line.UnitPrice) - line.LineDiscount - allocatedDiscounts[index]);
                decimal lineTotal = line.PriceTaxMode == CommercialPriceTaxMode.Inclusive
                    ? taxableAmount
                    : InvoiceTotalsCalculator.Round(taxableAmount + taxAmounts[index]);
                // Computed per line from the business timestamp converted to local time and the
                // machine clock.
                DateTime dispensingDate = ResolveDispensingDate(businessDateUtc.ToLocalTime(), DateTime.Now);
                IReadOnlyList<LotAllocation> lotAllocations = AllocateAndDecrementLots(
                    connection,
                    transaction,
                    line.MedicineName,
                    baseQuantity,
                    dispensingDate);
                // An allocation that carries CostTotal uses it; otherwise its cost is
                // Round(quantity × unit cost). Example: 4 @ 2.50 without CostTotal gives 10.00;
                // adding an allocation with CostTotal 6.00 makes the line cost 16.00.
                decimal lineCost = lotAllocations.Sum(x => x.CostTotal ?? InvoiceTotalsCalculator.Round(x.Quantity * x.UnitCost));

                // Line numbers are 1-based, following draft order.
                InsertInvoiceLine(
                    connection,
                    transaction,
                    lineId,
                    invoiceId,
                    index + 1,
                    line,
                    allocatedDiscounts[index],
                    taxAmounts[index],
                    lineTotal,
                    lineCost);
                // Inserted after the line row because each allocation references lineId.
                InsertLotAllocations(connection, transaction, lineId, lotAllocations);
                if (line.Unit != null)
                {
                    // The unit snapshot is stored under the line id in "D" format, tagged as a
                    // CommercialSale source.
                    MedicineUnitInvoiceBridge.SaveSnapshot(
                        connection, transaction, "CommercialSale", lineId.ToString("D"), line.MedicineName, line.Unit);
                }
                // The aggregate medicine quantity is decremented by the same base quantity as the
                // lots, and it throws if the two disagree.
                DecrementAggregateStock(connection, transaction, line.MedicineName, baseQuantity);
                // The per-base cost is Round(lineCost / baseQuantity). With a unit, the per-base
                // price is the package price divided by BaseUnitsPerUnit: 30.00 for 10 units gives
                // 3.00. The note then marks that price as an estimate and appends the package
                // price, the units per package and the package count in invariant culture.
                InventoryMovementService.Record(
                    connection,
                    transaction,
                    line.MedicineName,
                    -baseQuantity,
                    qtyBefore,
                    qtyBefore - baseQuantity,
                    "CommercialSalesInvoice",
                    invoiceId.ToString("D"),
                    InvoiceTotalsCalculator.Round(lineCost / baseQuantity),
                    line.Unit == null ? line.UnitPrice : InvoiceTotalsCalculator.Round(line.UnitPrice / line.Unit.BaseUnitsPerUnit),
                    "صرف FEFO - فاتورة تجارية " + invoiceNumber.ToString() +
                    (line.Unit == null ? string.Empty :
                        "؛ السعر المعروض تقديري للأساس؛ سعر العبوة=" + line.UnitPrice.ToString(CultureInfo.InvariantCulture) +
                        " لكل " + line.Unit.BaseUnitsPerUnit.ToString() + "؛ كمية العبوات=" + line.Quantity.ToString(CultureInfo.InvariantCulture)),
                    draft.IssuedBy,
                    businessDateUtc);
                // actualGross is passed as null, so the print line recomputes its gross as
                // Round(quantity × price). priceBaseQuantity is 1, so the displayed price carries
                // no " / n" suffix.
                printLines.Add(new CommercialInvoicePrintLine(
                    line.MedicineName,
                    line.Quantity,
                    line.UnitPrice,
                    line.LineDiscount,
                    allocatedDiscounts[index],
                    line.TaxRatePercent,
                    taxAmounts[index],
                    lineTotal,
                    line.Unit == null ? string.Empty : line.Unit.Name,
                    null,
                    1));
                // The line costs add up without rounding; the sum is rounded once, in the result.
                costOfGoods += lineCost;
            }

            // Queued inside the same transaction after all lines succeed and before the status
            // change, so an outbox failure also keeps the invoice from reaching Issued.
            CommercialEInvoiceOutboxRepository.QueueLocalSandboxArtifact(
                connection,
                transaction,
                invoiceId,
                invoiceNumber,
                draft,
                totals,
                businessDateUtc);
            MarkIssued(connection, transaction, invoiceId);
            // CashCollected uses the same formula as the Cash payment row, so the returned figure
            // matches what was stored.
            return new CommercialSaleResult
            {
                InvoiceId = invoiceId,
                InvoiceNumber = invoiceNumber,
                Totals = totals,
                CostOfGoods = InvoiceTotalsCalculator.Round(costOfGoods),
                CustomerCreditApplied = customerCredit,
                CashCollected = InvoiceTotalsCalculator.Round(totals.NetTotal - customerCredit),
                PrintSnapshot = new CommercialInvoicePrintSnapshot(
                    invoiceId,
                    invoiceNumber,
                    businessDateUtc,
                    draft.CurrencyCode,
                    draft.ExchangeRate,
                    draft.CustomerId,
                    draft.CustomerName,
                    draft.CustomerPhone,
                    draft.CustomerAddress,
                    draft.IssuedBy,
                    draft.Notes,
                    totals,
                    printLines)
            };
        }

        /// <summary>
        /// Throws InvalidOperationException on the first rule that fails; none of these checks
        /// touch the database.
        /// </summary>
        private static void ValidateDraft(CommercialSaleDraft draft)
        {
            // The length test uses the untrimmed code, so " SAR" (four characters) fails here
            // before the trimmed SAR comparison below is reached.
            if (draft == null || draft.Lines == null || draft.Lines.Count == 0 ||
                string.IsNullOrWhiteSpace(draft.IssuedBy) || string.IsNullOrWhiteSpace(draft.CurrencyCode) ||
                draft.CurrencyCode.Length != 3 || draft.ExchangeRate <= 0m)
            {
                throw new InvalidOperationException("مسودة البيع التجاري غير مكتملة.");
            }
            // The code is trimmed and compared case-insensitively, so "sar" passes. The exchange
            // rate must be exactly 1.
            if (!string.Equals(draft.CurrencyCode.Trim(), "SAR", StringComparison.OrdinalIgnoreCase) ||
                draft.ExchangeRate != 1m)
            {
                throw new InvalidOperationException(
                    "المسار التجاري الحالي مخصص للسعودية فقط: العملة يجب أن تكون SAR وسعر الصرف 1.");
            }
            // Only simplified B2C documents are accepted on this path.
            if (draft.EInvoiceKind != EInvoiceDocumentKind.SimplifiedB2C)
            {
                throw new InvalidOperationException(
                    "واجهة البيع الحالية لا تجمع بيانات المشتري اللازمة للفاتورة الضريبية B2B؛ استخدم مسار B2B المخصص بعد تفعيله.");
            }
            // Rejects any null line. A line without a unit must have a whole quantity no larger
            // than int.MaxValue: 3.0 passes and 2.5 throws. A line with a unit is not checked
            // here, because its stock count comes from the snapshot.
            if (draft.Lines.Any(x => x == null || (x.Unit == null && (x.Quantity != decimal.Truncate(x.Quantity) || x.Quantity > int.MaxValue))))
            {
                throw new InvalidOperationException(
                    "المخزون المجمع الحالي يدعم عبوات كاملة فقط؛ لا يمكن صرف كمية كسرية قبل ترقية رصيد الصنف.");
            }
        }

        private static void EnsureCommercialSchemaInstalled(SqlConnection connection, SqlTransaction transaction)
        {
            // OBJECT_ID with type 'U' looks up user tables. The query yields 1 only when the
            // invoice, lot and payment tables all exist.
            const string sql = @"SELECT CASE WHEN OBJECT_ID('dbo.SalesInvoicesTb', 'U') IS NULL OR OBJECT_ID('dbo.InventoryLotsTb', 'U') IS NULL OR OBJECT_ID('dbo.SalesInvoicePaymentsTb', 'U') IS NULL THEN 0 ELSE 1 END";
            using (SqlCommand command = new SqlCommand(sql, connection, transaction))
            {
                if (Convert.ToInt32(command.ExecuteScalar()) != 1)
                {
                    throw new InvalidOperationException("مخطط البيع التجاري غير مثبت على قاعدة الاختبار.");
                }
            }
        }

        /// <summary>
        /// Reads the SalesInvoice counter row under UPDLOCK and HOLDLOCK, so the row stays locked
        /// against other writers until the transaction ends, without changing the value. It throws
        /// when the row is missing.
        /// </summary>
        internal static void LockInvoiceNumberSequence(SqlConnection connection, SqlTransaction transaction)
        {
            const string sql = @"
SELECT NextValue FROM dbo.CommercialCountersTb WITH (UPDLOCK, HOLDLOCK)
WHERE CounterKey = N'SalesInvoice';";
            using (SqlCommand command = new SqlCommand(sql, connection, transaction))
            {
                object value = command.ExecuteScalar();
                if (value == null || value == DBNull.Value)
                {
                    throw new InvalidOperationException("عداد الفواتير التجارية غير مهيأ.");
                }
            }
        }

        /// <summary>
        /// Returns the counter value from before the increment via OUTPUT deleted. If NextValue is
        /// 1005, this returns 1005 and leaves 1006. A missing counter row produces no output row,
        /// so ExecuteScalar yields null and the method throws.
        /// </summary>
        internal static long GetNextInvoiceNumber(SqlConnection connection, SqlTransaction transaction)
        {
            const string sql = @"
UPDATE dbo.CommercialCountersTb WITH (UPDLOCK, HOLDLOCK)
SET NextValue = NextValue + 1
OUTPUT deleted.NextValue
WHERE CounterKey = N'SalesInvoice';";
            using (SqlCommand command = new SqlCommand(sql, connection, transaction))
            {
                object value = command.ExecuteScalar();
                if (value == null || value == DBNull.Value)
                {
                    throw new InvalidOperationException("عداد الفواتير التجارية غير مهيأ.");
                }
                return Convert.ToInt64(value);
            }
        }

        private static void InsertInvoiceHeader(
            SqlConnection connection,
            SqlTransaction transaction,
            Guid invoiceId,
            long invoiceNumber,
            CommercialSaleDraft draft,
            InvoiceTotals totals,
            DateTime issuedAtUtc)
        {
            // The header is always inserted with Status Draft and type Sale. MarkIssued relies on
            // that Draft status to finalize it.
            const string sql = @"
INSERT INTO dbo.SalesInvoicesTb
(InvoiceId, InvoiceNumber, InvoiceType, Status, CustomerId, CustomerNameSnapshot, CustomerPhoneSnapshot,
 CustomerAddressSnapshot, PatientId, CurrencyCode, ExchangeRate, PriceTaxMode, GrossTotal, DiscountTotal,
 TaxTotal, NetTotal, IssuedAtUtc, IssuedBy, Notes)
VALUES (@InvoiceId, @InvoiceNumber, N'Sale', N'Draft', @CustomerId, @CustomerNameSnapshot, @CustomerPhoneSnapshot,
        @CustomerAddressSnapshot, @PatientId, @CurrencyCode, @ExchangeRate, @PriceTaxMode, @GrossTotal,
        @DiscountTotal, @TaxTotal, @NetTotal, @IssuedAtUtc, @IssuedBy, @Notes);";
            using (SqlCommand command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add("@InvoiceId", SqlDbType.UniqueIdentifier).Value = invoiceId;
                command.Parameters.Add("@InvoiceNumber", SqlDbType.BigInt).Value = invoiceNumber;
                // Blank or whitespace strings are stored as NULL, and other strings are trimmed.
                command.Parameters.Add("@CustomerId", SqlDbType.NVarChar, 50).Value = DbValue(draft.CustomerId);
                command.Parameters.Add("@CustomerNameSnapshot", SqlDbType.NVarChar, 200).Value = DbValue(draft.CustomerName);
                command.Parameters.Add("@CustomerPhoneSnapshot", SqlDbType.NVarChar, 50).Value = DbValue(draft.CustomerPhone);
                command.Parameters.Add("@CustomerAddressSnapshot", SqlDbType.NVarChar, 300).Value = DbValue(draft.CustomerAddress);
                command.Parameters.Add("@PatientId", SqlDbType.NVarChar, 50).Value = DbValue(draft.PatientId);
                command.Parameters.Add("@CurrencyCode", SqlDbType.NVarChar, 10).Value = draft.CurrencyCode.Trim().ToUpperInvariant();
                AddDecimal(command, "@ExchangeRate", 18, 6, draft.ExchangeRate);
                // The header's tax mode is taken from the first line; ValidateDraft guarantees
                // that at least one line exists.
                command.Parameters.Add("@PriceTaxMode", SqlDbType.NVarChar, 20).Value = draft.Lines[0].PriceTaxMode.ToString();
                AddDecimal(command, "@GrossTotal", 18, 2, totals.GrossTotal);
                AddDecimal(command, "@DiscountTotal", 18, 2, totals.DiscountTotal);
                AddDecimal(command, "@TaxTotal", 18, 2, totals.TaxTotal);
                AddDecimal(command, "@NetTotal", 18, 2, totals.NetTotal);
                // ToUniversalTime treats a value of Unspecified kind as local time and leaves a
                // Utc value unchanged.
                command.Parameters.Add("@IssuedAtUtc", SqlDbType.DateTime2).Value = issuedAtUtc.ToUniversalTime();
                command.Parameters.Add("@IssuedBy", SqlDbType.NVarChar, 200).Value = draft.IssuedBy.Trim();
                command.Parameters.Add("@Notes", SqlDbType.NVarChar, 1000).Value = DbValue(draft.Notes);
                command.ExecuteNonQuery();
            }
        }

        private static void InsertPaymentAllocations(
            SqlConnection connection,
            SqlTransaction transaction,
            Guid invoiceId,
            decimal netTotal,
            decimal customerCreditApplied,
            string createdBy,
            DateTime createdAtUtc)
        {
            // Cash is the rounded remainder after credit. Net 100.00 with credit 100.00 gives cash
            // 0.00, so only a CustomerCredit row is written. Net 0.00 with no credit writes no
            // payment rows at all.
            decimal cashAmount = InvoiceTotalsCalculator.Round(netTotal - customerCreditApplied);
            Action<string, decimal> insert = (method, amount) =>
            {
                // A zero or negative amount writes no row, so each method appears at most once and
                // only with a positive amount.
                if (amount <= 0m)
                {
                    return;
                }

                const string sql = @"
INSERT dbo.SalesInvoicePaymentsTb(PaymentId,InvoiceId,PaymentMethod,Amount,CreatedAtUtc,CreatedBy)
VALUES(NEWID(),@InvoiceId,@PaymentMethod,@Amount,@CreatedAtUtc,@CreatedBy);";
                using (SqlCommand command = new SqlCommand(sql, connection, transaction))
                {
                    command.Parameters.Add("@InvoiceId", SqlDbType.UniqueIdentifier).Value = invoiceId;
                    command.Parameters.Add("@PaymentMethod", SqlDbType.NVarChar, 30).Value = method;
                    AddDecimal(command, "@Amount", 18, 2, amount);
                    command.Parameters.Add("@CreatedAtUtc", SqlDbType.DateTime2).Value = createdAtUtc.ToUniversalTime();
                    command.Parameters.Add("@CreatedBy", SqlDbType.NVarChar, 200).Value = createdBy.Trim();
                    command.ExecuteNonQuery();
                }
            };
            insert("Cash", cashAmount);
            insert("CustomerCredit", customerCreditApplied);
        }

        private static IReadOnlyList<LotAllocation> AllocateAndDecrementLots(
            SqlConnection connection,
            SqlTransaction transaction,
            string medicineName,
            decimal quantity,
            DateTime dispensingDate)
        {
            // Every lot of the medicine is read, including recalled or expired ones. UPDLOCK with
            // HOLDLOCK keeps those rows and the key range locked until the transaction ends, so no
            // other sale can change them between selection and decrement. Filtering is left to
            // FefoAllocator and to the guarded UPDATE below.
            const string select = @"
SELECT LotId, MedName, BatchNumber, ExpiryDate, CreatedAtUtc, QuantityRemaining, UnitCost, IsRecalled
FROM dbo.InventoryLotsTb WITH (UPDLOCK, HOLDLOCK)
WHERE MedName = @MedName";
            var lots = new List<InventoryLotSnapshot>();
            using (SqlCommand command = new SqlCommand(select, connection, transaction))
            {
                command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = medicineName;
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        lots.Add(new InventoryLotSnapshot
                        {
                            LotId = reader.GetGuid(0),
                            MedicineName = reader.GetString(1),
                            BatchNumber = reader.GetString(2),
                            ExpiryDate = reader.GetDateTime(3),
                            ReceivedAt = reader.GetDateTime(4),
                            RemainingQuantity = reader.GetDecimal(5),
                            UnitCost = reader.GetDecimal(6),
                            IsRecalled = reader.GetBoolean(7)
                        });
                    }
                }
            }
            foreach (InventoryLotSnapshot lot in lots)
            {
                // The remaining quantity is cast to int before the cost lookup, which drops any
                // fraction.
                lot.RemainingCost = UnitLotCostBridge.GetRemainingCost(
                    connection, transaction, lot.LotId, (int)lot.RemainingQuantity);
            }
            // FefoAllocator chooses which lots to draw from for the requested quantity, using the
            // loaded snapshots and the dispensing date.
            IReadOnlyList<LotAllocation> allocations = FefoAllocator.Allocate(medicineName, quantity, lots, dispensingDate);
            foreach (LotAllocation allocation in allocations)
            {
                // A cost layer is consumed only when the allocator attached a CostTotal to the
                // allocation.
                if (allocation.CostTotal.HasValue)
                {
                    UnitLotCostBridge.Consume(
                        connection, transaction, allocation.LotId, (int)allocation.Quantity, allocation.CostTotal.Value);
                }
                // The guard accepts the row only when it still has enough quantity, is not
                // recalled and has not expired before the dispensing day. Anything other than
                // exactly one affected row aborts the sale.
                const string update = @"
UPDATE dbo.InventoryLotsTb SET QuantityRemaining = QuantityRemaining - @Quantity
WHERE LotId = @LotId AND QuantityRemaining >= @Quantity AND IsRecalled = 0 AND ExpiryDate >= @BusinessDate;";
                using (SqlCommand command = new SqlCommand(update, connection, transaction))
                {
                    AddDecimal(command, "@Quantity", 18, 3, allocation.Quantity);
                    command.Parameters.Add("@LotId", SqlDbType.UniqueIdentifier).Value = allocation.LotId;
                    command.Parameters.Add("@BusinessDate", SqlDbType.Date).Value = dispensingDate.Date;
                    if (command.ExecuteNonQuery() != 1)
                    {
                        throw new InvalidOperationException("تغير رصيد الدفعة أثناء البيع؛ أعد المحاولة.");
                    }
                }
            }
            return allocations;
        }

        /// <summary>
        /// The unitCost argument receives the whole line cost. The UnitCost column stores it
        /// divided by the entered quantity: a cost of 30.00 over quantity 3 gives 10.00. For a line
        /// with a unit, that quantity counts packages, not base units.
        /// </summary>
        private static void InsertInvoiceLine(
            SqlConnection connection,
            SqlTransaction transaction,
            Guid lineId,
            Guid invoiceId,
            int lineNumber,
            CommercialInvoiceLine line,
            decimal allocatedInvoiceDiscount,
            decimal taxAmount,
            decimal lineTotal,
            decimal unitCost)
        {
            const string sql = @"
INSERT INTO dbo.SalesInvoiceLinesTb
(LineId, InvoiceId, LineNumber, MedName, Quantity, UnitPrice, DiscountAmount, InvoiceDiscountAllocation,
 TaxRate, TaxAmount, LineTotal, UnitCost, CostTotal)
VALUES (@LineId, @InvoiceId, @LineNumber, @MedName, @Quantity, @UnitPrice, @DiscountAmount,
        @InvoiceDiscountAllocation, @TaxRate, @TaxAmount, @LineTotal, @UnitCost, @CostTotal);";
            using (SqlCommand command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add("@LineId", SqlDbType.UniqueIdentifier).Value = lineId;
                command.Parameters.Add("@InvoiceId", SqlDbType.UniqueIdentifier).Value = invoiceId;
                command.Parameters.Add("@LineNumber", SqlDbType.Int).Value = lineNumber;
                command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = line.MedicineName;
                AddDecimal(command, "@Quantity", 18, 3, line.Quantity);
                AddDecimal(command, "@UnitPrice", 18, 2, line.UnitPrice);
                AddDecimal(command, "@DiscountAmount", 18, 2, line.LineDiscount);
                AddDecimal(command, "@InvoiceDiscountAllocation", 18, 2, allocatedInvoiceDiscount);
                AddDecimal(command, "@TaxRate", 9, 4, line.TaxRatePercent);
                AddDecimal(command, "@TaxAmount", 18, 2, taxAmount);
                AddDecimal(command, "@LineTotal", 18, 2, lineTotal);
                AddDecimal(command, "@UnitCost", 18, 2, unitCost / line.Quantity);
                AddDecimal(command, "@CostTotal", 18, 2, unitCost);
                command.ExecuteNonQuery();
            }
        }

        private static void InsertLotAllocations(
            SqlConnection connection,
            SqlTransaction transaction,
            Guid lineId,
            IReadOnlyList<LotAllocation> allocations)
        {
            foreach (LotAllocation allocation in allocations)
            {
                // Two statements are kept: the one without CostTotal omits that column entirely
                // when the allocation has no cost total.
                const string sql = @"INSERT INTO dbo.LotAllocationsTb (AllocationId, InvoiceLineId, LotId, MovementType, Quantity, UnitCost) VALUES (@AllocationId, @InvoiceLineId, @LotId, N'Sale', @Quantity, @UnitCost);";
                const string sqlWithCost = @"INSERT INTO dbo.LotAllocationsTb (AllocationId, InvoiceLineId, LotId, MovementType, Quantity, UnitCost, CostTotal) VALUES (@AllocationId, @InvoiceLineId, @LotId, N'Sale', @Quantity, @UnitCost, @CostTotal);";
                using (SqlCommand command = new SqlCommand(
                    allocation.CostTotal.HasValue ? sqlWithCost : sql, connection, transaction))
                {
                    if (allocation.CostTotal.HasValue)
                    {
                        AddDecimal(command, "@CostTotal", 18, 2, allocation.CostTotal.Value);
                    }
                    command.Parameters.Add("@AllocationId", SqlDbType.UniqueIdentifier).Value = Guid.NewGuid();
                    command.Parameters.Add("@InvoiceLineId", SqlDbType.UniqueIdentifier).Value = lineId;
                    command.Parameters.Add("@LotId", SqlDbType.UniqueIdentifier).Value = allocation.LotId;
                    AddDecimal(command, "@Quantity", 18, 3, allocation.Quantity);
                    AddDecimal(command, "@UnitCost", 18, 2, allocation.UnitCost);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The aggregate row must have at least the quantity being removed. Anything other than one
        /// affected row throws, and that includes several rows sharing the name.
        /// </summary>
        private static void DecrementAggregateStock(
            SqlConnection connection,
            SqlTransaction transaction,
            string medicineName,
            decimal quantity)
        {
            const string sql = @"
UPDATE dbo.MedicineTb1 SET MedQty = MedQty - @Quantity WHERE MedName = @MedName AND MedQty >= @Quantity;";
            using (SqlCommand command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add("@Quantity", SqlDbType.Int).Value = Convert.ToInt32(quantity);                command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = medicineName;
                if (command.ExecuteNonQuery() != 1)
                {
                    throw new InvalidOperationException("الرصيد المجمع لا يطابق الدفعات؛ أوقف البيع وصحح الجرد.");
                }
            }
        }

        private static void MarkIssued(SqlConnection connection, SqlTransaction transaction, Guid invoiceId)
        {
            // Only a Draft row can move to Issued. If the row is already Issued or missing, zero
            // rows change and the method throws.
            const string sql = @"UPDATE dbo.SalesInvoicesTb SET Status = N'Issued' WHERE InvoiceId = @InvoiceId AND Status = N'Draft';";
            using (SqlCommand command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add("@InvoiceId", SqlDbType.UniqueIdentifier).Value = invoiceId;
                if (command.ExecuteNonQuery() != 1)
                {
                    throw new InvalidOperationException("تعذر اعتماد الفاتورة التجارية.");
                }
            }
        }

        /// <summary>
        /// Sets the precision and scale explicitly for each decimal parameter, instead of leaving
        /// them to be inferred from the value.
        /// </summary>
        private static void AddDecimal(
            SqlCommand command,
            string name,
            byte precision,
            byte scale,
            decimal value)
        {
            SqlParameter parameter = command.Parameters.Add(name, SqlDbType.Decimal);
            parameter.Precision = precision;
            parameter.Scale = scale;
            parameter.Value = value;
        }

        private static object DbValue(string value)
        {
            // Blank or whitespace input becomes DBNull; other input is trimmed.
            return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        }
    }

    /// <summary>نسخة إدارية ثابتة للفاتورة المثبتة؛ لا تعتمد على إعادة حساب أو قراءة شاشة بعد الإغلاق.</summary>
    internal sealed class CommercialInvoicePrintSnapshot
    {
        /// <summary>
        /// A private copy of the totals. The constructor copies them in and the Totals getter
        /// copies them out, so neither the caller's object nor a returned one can alter the stored
        /// values.
        /// </summary>
        private readonly InvoiceTotals totals;
        public Guid InvoiceId { get; private set; }
        public long InvoiceNumber { get; private set; }
        public DateTime IssuedAtUtc { get; private set; }
        public string CurrencyCode { get; private set; }
        public decimal ExchangeRate { get; private set; }
        public CommercialPriceTaxMode PriceTaxMode { get; private set; }
        public string CustomerId { get; private set; }
        public string CustomerName { get; private set; }
        public string CustomerPhone { get; private set; }
        public string CustomerAddress { get; private set; }
        public string IssuedBy { get; private set; }
        public string Notes { get; private set; }
        /// <summary>
        /// Each read returns a fresh copy, so changing a returned object does not affect the
        /// snapshot.
        /// </summary>
        public InvoiceTotals Totals { get { return CopyTotals(totals); } }
        public IReadOnlyList<CommercialInvoicePrintLine> Lines { get; private set; }

        /// <summary>
        /// Throws on null totals. Null strings become empty, the currency is trimmed and
        /// upper-cased, the timestamp is normalized to UTC, and the tax mode comes from the totals.
        /// The lines are copied into a new list behind a read-only wrapper, and null lines give an
        /// empty list.
        /// </summary>
        public CommercialInvoicePrintSnapshot(
            Guid invoiceId,
            long invoiceNumber,
            DateTime issuedAtUtc,
            string currencyCode,
            decimal exchangeRate,
            string customerId,
            string customerName,
            string customerPhone,
            string customerAddress,
            string issuedBy,
            string notes,
            InvoiceTotals invoiceTotals,
            IEnumerable<CommercialInvoicePrintLine> lines)
        {
            if (invoiceTotals == null)
            {
                throw new ArgumentNullException("invoiceTotals");
            }
            InvoiceId = invoiceId;
            InvoiceNumber = invoiceNumber;
            IssuedAtUtc = issuedAtUtc.ToUniversalTime();
            CurrencyCode = string.IsNullOrWhiteSpace(currencyCode) ? string.Empty : currencyCode.Trim().ToUpperInvariant();
            ExchangeRate = exchangeRate;
            PriceTaxMode = invoiceTotals.PriceTaxMode;
            CustomerId = customerId ?? string.Empty;
            CustomerName = customerName ?? string.Empty;
            CustomerPhone = customerPhone ?? string.Empty;
            CustomerAddress = customerAddress ?? string.Empty;
            IssuedBy = issuedBy ?? string.Empty;
            Notes = notes ?? string.Empty;
            totals = CopyTotals(invoiceTotals);
            Lines = new System.Collections.ObjectModel.ReadOnlyCollection<CommercialInvoicePrintLine>(
                new List<CommercialInvoicePrintLine>(lines ?? new CommercialInvoicePrintLine[0]));
        }

        private static InvoiceTotals CopyTotals(InvoiceTotals value)
        {
            // A field-by-field copy of all six totals fields; a field added to InvoiceTotals later
            // would not be copied unless it is added here.
            return new InvoiceTotals
            {
                PriceTaxMode = value.PriceTaxMode,
                GrossTotal = value.GrossTotal,
                DiscountTotal = value.DiscountTotal,
                TaxableTotal = value.TaxableTotal,
                TaxTotal = value.TaxTotal,
                NetTotal = value.NetTotal
            };
        }
    }

    /// <summary>سطر طباعة محسوب مسبقاً من السطر المثبت نفسه.</summary>
    internal sealed class CommercialInvoicePrintLine
    {
        public string MedicineName { get; private set; }
        public decimal Quantity { get; private set; }
        public decimal UnitPrice { get; private set; }
        public string Unit { get; private set; }
        public decimal LineDiscount { get; private set; }
        public decimal AllocatedInvoiceDiscount { get; private set; }
        public decimal TaxRatePercent { get; private set; }
        public decimal TaxAmount { get; private set; }
        public decimal LineTotal { get; private set; }
        public decimal GrossTotal { get; private set; }
        public int PriceBaseQuantity { get; private set; }
        public string UnitPriceDisplay
        {
            get
            {
                // The "0.##" format drops trailing zeros: 12.50 shows as "12.5", and with a
                // PriceBaseQuantity of 10 it shows as "12.5 / 10".
                return UnitPrice.ToString("0.##", CultureInfo.InvariantCulture) +
                    (PriceBaseQuantity > 1 ? " / " + PriceBaseQuantity.ToString(CultureInfo.InvariantCulture) : string.Empty);
            }
        }

        public CommercialInvoicePrintLine(
            string medicineName,
            decimal quantity,
            decimal unitPrice,
            decimal lineDiscount,
            decimal allocatedInvoiceDiscount,
            decimal taxRatePercent,
            decimal taxAmount,
            decimal lineTotal,
            string unit = null,
            decimal? actualGross = null,
            int priceBaseQuantity = 1)
        {
            // The base quantity must be positive; zero or negative values throw
            // ArgumentOutOfRangeException.
            if (priceBaseQuantity <= 0)
            {
                throw new ArgumentOutOfRangeException("priceBaseQuantity");
            }
            PriceBaseQuantity = priceBaseQuantity;
            MedicineName = medicineName ?? string.Empty;
            Quantity = quantity;
            UnitPrice = unitPrice;
            Unit = unit ?? string.Empty;
            LineDiscount = lineDiscount;
            AllocatedInvoiceDiscount = allocatedInvoiceDiscount;
            TaxRatePercent = taxRatePercent;
            TaxAmount = taxAmount;
            LineTotal = lineTotal;
            // When no actual gross is given, it is Round(quantity × unit price): 2 × 12.50 gives
            // 25.00.
            GrossTotal = actualGross ?? InvoiceTotalsCalculator.Round(quantity * unitPrice);
        }
    }
}
