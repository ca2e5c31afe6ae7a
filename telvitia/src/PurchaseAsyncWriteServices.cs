/*
 * Holds SQL Server helpers for purchase posting, each run on the caller's open connection and
 * transaction so that its reads, locks and writes commit or roll back with the caller's work. They
 * read and lock stock quantities, add inventory movement rows, reject closed accounting periods,
 * record imported invoice sources, check currency and tax policy, post purchase journal entries,
 * check the commercial-lot mode and run the receipt schema check. Many queries take UPDLOCK or
 * HOLDLOCK, so the rows they read stay fixed until the transaction ends. Rejections are thrown as
 * InvalidOperationException or SqlException, and the caller is expected to roll the transaction
 * back.
 */
using AntdUI;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    /// <summary>
    /// Reads medicine stock and adds rows to InventoryMovementsTb. The three public record methods
    /// differ only in how CreatedAt is set, and all of them go through RecordCoreAsync.
    /// </summary>
    internal static class PurchaseAsyncInventoryMovementWriter
    {
        /// <summary>
        /// Returns MedQty for one medicine name and holds an update row lock on it until the
        /// transaction ends. A caller can therefore read the quantity, work out the after value and
        /// record the movement without another transaction changing the row in between.
        /// </summary>
        public static async Task<int> GetCurrentQuantityAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            string medicineName,
            CancellationToken cancellationToken)
        {
            const string query = @"
SELECT MedQty
FROM dbo.MedicineTb1 WITH (UPDLOCK, ROWLOCK)
WHERE MedName = @MedName";

            using (var command = new SqlCommand(query, connection, transaction))
            {
                command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = medicineName;
                // ExecuteScalar returns the first column of the first row. If several rows share
                // the name, only one quantity is used.
                object scalar = await command.ExecuteScalarAsync(cancellationToken)
                    .ConfigureAwait(false);
                // Null means no row matched, and DBNull means the row exists but MedQty is NULL.
                // Both cases are reported as "medicine not found".
                if (scalar == null || Convert.IsDBNull(scalar))
                {
                    throw new InvalidOperationException(
                        "لم يتم العثور على الدواء أثناء فحص المخزون: " + medicineName);
                }

                return Convert.ToInt32(scalar);
            }
        }

        /// <summary>
        /// Sends no CreatedAt value, so the stored time comes from the table's own definition of
        /// that column.
        /// </summary>
        public static async Task RecordAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            string medicineName,
            int quantityDelta,
            int quantityBefore,
            int quantityAfter,
            string sourceType,
            string sourceId,
            decimal? unitCost,
            decimal? unitPrice,
            string notes,
            string createdBy,
            CancellationToken cancellationToken)
        {
            await RecordCoreAsync(connection, transaction, medicineName,
                quantityDelta, quantityBefore, quantityAfter,
                sourceType, sourceId, unitCost, unitPrice,
                notes, createdBy, createdAtUtc: null, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Records a movement using the caller's authoritative business clock so
        /// costing order matches invoice order.
        /// </summary>
        public static async Task RecordAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            string medicineName,
            int quantityDelta,
            int quantityBefore,
            int quantityAfter,
            string sourceType,
            string sourceId,
            decimal? unitCost,
            decimal? unitPrice,
            string notes,
            string createdBy,
            DateTime businessDateUtc,
            CancellationToken cancellationToken)
        {
            // ToUniversalTime treats a value of Unspecified kind as local time. For example, a
            // local 10:00 at UTC+3 is stored as 07:00.
            await RecordCoreAsync(connection, transaction, medicineName,
                quantityDelta, quantityBefore, quantityAfter,
                sourceType, sourceId, unitCost, unitPrice, notes, createdBy,
                businessDateUtc.ToUniversalTime(), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Stores databaseTime exactly as given, with no conversion of kind. It keeps whatever time
        /// base the caller read it in.
        /// </summary>
        public static async Task RecordAtDatabaseTimeAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            string medicineName,
            int quantityDelta,
            int quantityBefore,
            int quantityAfter,
            string sourceType,
            string sourceId,
            decimal? unitCost,
            decimal? unitPrice,
            string notes,
            string createdBy,
            DateTime databaseTime,
            CancellationToken cancellationToken)
        {
            await RecordCoreAsync(connection, transaction, medicineName,
                quantityDelta, quantityBefore, quantityAfter,
                sourceType, sourceId, unitCost, unitPrice, notes, createdBy,
                databaseTime, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds one of two INSERT statements, choosing by whether a CreatedAt value was supplied,
        /// and binds every parameter with an explicit SQL type and size.
        /// </summary>
        private static async Task RecordCoreAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            string medicineName,
            int quantityDelta,
            int quantityBefore,
            int quantityAfter,
            string sourceType,
            string sourceId,
            decimal? unitCost,
            decimal? unitPrice,
            string notes,
            string createdBy,
            DateTime? createdAtUtc,
            CancellationToken cancellationToken)
        {
            string sql = createdAtUtc.HasValue ? @"
INSERT INTO dbo.InventoryMovementsTb
    (MedName, QuantityDelta, QuantityBefore, QuantityAfter, SourceType, SourceId, UnitCost, UnitPrice, Notes, CreatedBy, CreatedAt)
VALUES
    (@MedName, @QuantityDelta, @QuantityBefore, @QuantityAfter, @SourceType, @SourceId, @UnitCost, @UnitPrice, @Notes, @CreatedBy, @CreatedAt);" : @"
INSERT INTO dbo.InventoryMovementsTb
    (MedName, QuantityDelta, QuantityBefore, QuantityAfter, SourceType, SourceId, UnitCost, UnitPrice, Notes, CreatedBy)
VALUES
    (@MedName, @QuantityDelta, @QuantityBefore, @QuantityAfter, @SourceType, @SourceId, @UnitCost, @UnitPrice, @Notes, @CreatedBy);";

            using (var command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = medicineName;
                command.Parameters.Add("@QuantityDelta", SqlDbType.Int).Value = quantityDelta;
                command.Parameters.Add("@QuantityBefore", SqlDbType.Int).Value = quantityBefore;
                command.Parameters.Add("@QuantityAfter", SqlDbType.Int).Value = quantityAfter;
                command.Parameters.Add("@SourceType", SqlDbType.NVarChar, 50).Value = sourceType;
                // A blank or whitespace source id is stored as NULL, not as an empty string.
                command.Parameters.Add("@SourceId", SqlDbType.NVarChar, 50).Value =
                    string.IsNullOrWhiteSpace(sourceId) ? (object)DBNull.Value : sourceId;
                // Both money parameters are sent as decimal(18,2). A null amount becomes a
                // database NULL.
                command.Parameters.Add("@UnitCost", SqlDbType.Decimal).Value =
                    unitCost.HasValue ? (object)unitCost.Value : DBNull.Value;
                command.Parameters["@UnitCost"].Precision = 18;
                command.Parameters["@UnitCost"].Scale = 2;
                command.Parameters.Add("@UnitPrice", SqlDbType.Decimal).Value =
                    unitPrice.HasValue ? (object)unitPrice.Value : DBNull.Value;
                command.Parameters["@UnitPrice"].Precision = 18;
                command.Parameters["@UnitPrice"].Scale = 2;
                command.Parameters.Add("@Notes", SqlDbType.NVarChar, 500).Value =
                    string.IsNullOrWhiteSpace(notes) ? (object)DBNull.Value : notes;
                // A blank actor name is recorded as "System".
                command.Parameters.Add("@CreatedBy", SqlDbType.NVarChar, 200).Value =
                    string.IsNullOrWhiteSpace(createdBy) ? "System" : createdBy;
                if (createdAtUtc.HasValue)
                {
                    // DateTime2 keeps the full precision of the supplied time.
                    command.Parameters.Add("@CreatedAt", SqlDbType.DateTime2).Value = createdAtUtc.Value;
                }

                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Defense-in-depth closed-period check.
    /// </summary>
    internal static class PurchaseAsyncBusinessPeriodPolicy
    {
        /// <summary>
        /// Throws when the business date falls inside any accounting period marked Closed. The
        /// check runs inside the caller's transaction, so the result still holds at commit time.
        /// </summary>
        public static async Task EnsureBusinessDateOpenAsync(SqlConnection connection,
            SqlTransaction transaction, DateTime businessDateUtc, CancellationToken cancellationToken)
        {
            if (connection == null || transaction == null)
                throw new ArgumentNullException("اتصال ومعاملة SQL مطلوبان.");
            // If the periods table is missing, the script raises error 51000, which reaches the
            // caller as a SqlException. UPDLOCK with HOLDLOCK range-locks the matching periods, so
            // no closed period covering the date can be added before this transaction ends.
            using (var c = new SqlCommand(@"
IF OBJECT_ID(N'dbo.AccountingPeriodsTb', N'U') IS NULL
    THROW 51000, N'حماية الفترات المحاسبية غير مثبتة؛ لا يمكن اعتماد مستند مالي أو مخزني جديد.', 1;
SELECT CASE WHEN EXISTS
(
    SELECT 1 FROM dbo.AccountingPeriodsTb WITH (UPDLOCK, HOLDLOCK)
    WHERE Status=N'Closed' AND @BusinessDate >= StartDate AND @BusinessDate <= EndDate
) THEN 1 ELSE 0 END;", connection, transaction))
            {
                // Only the calendar day is compared, so any time of day counts as that day. Both
                // StartDate and EndDate count as inside the period.
                c.Parameters.Add("@BusinessDate", SqlDbType.Date).Value = businessDateUtc.Date;
                if (Convert.ToInt32(await c.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) == 1)
                {
                    throw new InvalidOperationException(
                        "الفترة المحاسبية المختارة مقفلة؛ لا يمكن اعتماد مستند مالي أو مخزني جديد فيها.");
                }
            }
        }
    }


    /// <summary>
    /// Import-specific committed registry.
    /// </summary>
    internal static class PurchaseAsyncImportedSourceRegistry
    {
        /// <summary>
        /// Adds one row per imported source invoice so that the same source invoice cannot be
        /// posted twice.
        /// </summary>
        internal static async Task RecordAsync(SqlConnection connection, SqlTransaction transaction,
            string kind, string sourceSystem, string sourceInvoiceId, string postedReference,
            CancellationToken cancellationToken)
        {
            string sys, src;
            // When the source identity does not normalize, the method returns without writing
            // anything. This happens before the kind or reference is checked, so invalid values
            // pass silently in that case.
            if (!InvoiceImportSourceIdentity.TryNormalize(sourceSystem, sourceInvoiceId, out sys, out src))
            {
                return;
            }
            // The kind must be exactly "Sale" or "Purchase", with matching case. That fits the
            // 8-character @Kind parameter.
            if (kind != "Sale" && kind != "Purchase") throw new ArgumentException("Invalid imported invoice kind.", "kind");
            // The reference must be non-blank and at most 100 characters, the size of the
            // @PostedReference parameter.
            if (string.IsNullOrWhiteSpace(postedReference) || postedReference.Length > 100)
            {
                throw new InvalidOperationException("مرجع الفاتورة المعتمدة غير صالح لاستيرادها.");
            }
            try
            {
                using (var c = new SqlCommand(@"INSERT dbo.ImportedInvoiceSourceTb
(SourceSystem, InvoiceKind, SourceInvoiceId, PostedReference)
VALUES (@System, @Kind, @SourceId, @PostedReference);", connection, transaction))
                {
                    c.Parameters.Add("@System", SqlDbType.NVarChar, 100).Value = sys;
                    c.Parameters.Add("@Kind", SqlDbType.NVarChar, 8).Value = kind;
                    c.Parameters.Add("@SourceId", SqlDbType.NVarChar, 100).Value = src;
                    c.Parameters.Add("@PostedReference", SqlDbType.NVarChar, 100).Value = postedReference;
                    await c.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            catch (SqlException ex) when (ex.Number == 2627 || ex.Number == 2601)
            {
                // Errors 2627 and 2601 are SQL Server unique-key violations. Here they mean this
                // source invoice is already registered.
                throw new InvalidOperationException("هذه الفاتورة من النظام المصدر معتمدة سابقًا؛ لا يمكن استيرادها مرتين.", ex);
            }
            catch (SqlException ex) when (ex.Number == 208)
            {
                // Error 208 is SQL Server's "invalid object name", meaning the import registry
                // table does not exist.
                throw new InvalidOperationException("مخطط استيراد الفواتير غير مثبت؛ تعذر اعتماد الفاتورة المستوردة.", ex);
            }
        }
    }

    /// <summary>
    /// Checks imported and draft invoices against the current system currency and marks import
    /// drafts approved inside the posting transaction.
    /// </summary>
    internal static class PurchaseAsyncImportGuard
    {
        /// <summary>
        /// A blank expected code skips the check, so invoices that carry no currency are not
        /// compared.
        /// </summary>
        internal static async Task EnsureCurrencyAsync(SqlConnection connection,
            SqlTransaction transaction, string expectedCode, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(expectedCode)) return;
            await EnsureCurrencyCoreAsync(connection, transaction, expectedCode,
                    "عملة الفاتورة المستوردة لا تطابق عملة النظام الحالية؛ لا يحدث تحويل تلقائي.",
                    cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike EnsureCurrencyAsync, only null skips the check here. An empty or whitespace code,
        /// or one longer than 10 characters after trimming, is rejected before the database is
        /// read.
        /// </summary>
        internal static async Task EnsureDraftCurrencyAsync(SqlConnection connection,
            SqlTransaction transaction, string expectedCode, CancellationToken cancellationToken)
        {
            if (expectedCode == null) return;
            if (string.IsNullOrWhiteSpace(expectedCode) || expectedCode.Trim().Length > 10)
            {
                throw new InvalidOperationException("عملة مسودة البيع غير صالحة. راجع إعدادات العملات.");
            }
            await EnsureCurrencyCoreAsync(connection, transaction, expectedCode,
                    "تغيرت عملة النظام منذ إعداد المسودة. افتح فاتورة جديدة بالعملة الصحيحة؛ لا يحدث تحويل تلقائي.",
                    cancellationToken).ConfigureAwait(false);
        }

        private static async Task EnsureCurrencyCoreAsync(SqlConnection connection,
            SqlTransaction transaction, string expectedCode, string mismatchMessage,
            CancellationToken cancellationToken)
        {
            // Reads the first system-currency row by CurrencyId under HOLDLOCK, so the setting
            // cannot change before the transaction ends.
            using (var c = new SqlCommand(@"SELECT TOP (1) CurrencyCode FROM dbo.CurrencySettingsTb WITH (HOLDLOCK)
WHERE IsSystemCurrency=1 ORDER BY CurrencyId;", connection, transaction))
            {
                // A missing row or NULL code becomes an empty string, which never matches a
                // non-blank expected code and so always throws.
                string current = Convert.ToString(await c.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))?.Trim() ?? string.Empty;
                // Compares trimmed codes ignoring case, so " usd" matches "USD".
                if (!string.Equals(current, expectedCode.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(mismatchMessage);
                }
            }
        }

        /// <summary>
        /// Moves a draft from Draft to Approved and records the posted reference. Because it runs
        /// in the same transaction, approval commits only together with the financial posting.
        /// </summary>
        internal static async Task MarkDraftApprovedAsync(SqlConnection connection,
            SqlTransaction transaction, Guid? draftId, string kind, string sourceSystem,
            string sourceInvoiceId, string postedReference, CancellationToken cancellationToken)
        {
            // No draft id means the invoice did not come from a draft, and nothing is done.
            if (!draftId.HasValue) return;
            if (draftId.Value == Guid.Empty || string.IsNullOrWhiteSpace(postedReference))
                throw new InvalidOperationException("معرّف المسودة أو مرجع اعتمادها غير صالح.");
            string sys, src;
            if (!InvoiceImportSourceIdentity.TryNormalize(sourceSystem, sourceInvoiceId, out sys, out src))
                throw new InvalidOperationException("تعذر اعتماد مسودة دون هوية فاتورة مصدر.");
            // The WHERE clause requires the draft to match the id, source system, kind and source
            // invoice, and to still be in Draft status. ApprovedAtUtc comes from the server clock.
            using (var c = new SqlCommand(@"UPDATE dbo.InvoiceImportDraftsTb
SET Status=N'Approved',ApprovedReference=@Reference,ApprovedAtUtc=SYSUTCDATETIME()
WHERE DraftId=@Id AND SourceSystem=@System AND InvoiceKind=@Kind
AND SourceInvoiceId=@SourceId AND Status=N'Draft';", connection, transaction))
            {
                c.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = draftId.Value;
                c.Parameters.Add("@System", SqlDbType.NVarChar, 100).Value = sys;
                c.Parameters.Add("@Kind", SqlDbType.NVarChar, 8).Value = kind;
                c.Parameters.Add("@SourceId", SqlDbType.NVarChar, 100).Value = src;
                c.Parameters.Add("@Reference", SqlDbType.NVarChar, 100).Value = postedReference;
                // Any row count other than 1 means the draft is missing, its identity differs, or
                // it was already approved. The thrown error aborts the whole operation.
                if (await c.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                {
                    throw new InvalidOperationException("المسودة تغيرت أو اعتُمدت سابقًا؛ أُلغيت العملية المالية كاملة.");
                }
            }
        }
    }

    /// <summary>
    /// Reads the effective tax rate and posts balanced journal entries for purchase invoices.
    /// </summary>
    internal static class PurchaseAsyncAccountingService
    {
        /// <summary>
        /// Reads the configured country before and after reading the tax settings row, then builds
        /// a TaxPolicy from the three values. If the country changes between the two reads, the
        /// method throws rather than mix the settings.
        /// </summary>
        internal static async Task<decimal> GetEffectiveTaxRateAsync(SqlConnection connection,
            SqlTransaction transaction, CancellationToken cancellationToken)
        {
            string country;
            // Each country read is made inside a TaxSettingsRecovery scope after EnsureSettled.
            using (var recovery = TaxSettingsRecovery.Enter())
            {
                TaxSettingsRecovery.EnsureSettled();
                country = TaxPolicyService.GetConfiguredCountryCode();
            }
            // If the table has no row, the rate passes into TaxPolicy as disabled with rate 0.
            // Each NULL column keeps its default.
            bool enabled = false; decimal rate = 0m;
            // HOLDLOCK keeps the first settings row fixed until the transaction ends.
            using (var command = new SqlCommand(
                "SELECT TOP(1) IsEnabled,TaxRate FROM dbo.TaxSettingsTb WITH(HOLDLOCK) ORDER BY TaxSettingId;",
                connection, transaction))
            using (var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken).ConfigureAwait(false))
            {
                if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    enabled = !reader.IsDBNull(0) && Convert.ToBoolean(reader[0]);
                    if (!reader.IsDBNull(1)) rate = Convert.ToDecimal(reader[1]);
                }
            }
            using (var recovery = TaxSettingsRecovery.Enter())
            {
                TaxSettingsRecovery.EnsureSettled();
                if (!string.Equals(country, TaxPolicyService.GetConfiguredCountryCode(), StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("تغير بلد سياسة الضريبة أثناء الحفظ؛ لم تعتمد الفاتورة.");
                }
                return new TaxPolicy(country, enabled, rate).EffectiveRate;
            }
        }

        /// <summary>
        /// Posts with no expected currency code, by passing null through.
        /// </summary>
        internal static Task PostPurchaseInvoiceAsync(SqlConnection connection,
            SqlTransaction transaction, string purchaseId, decimal totalAmount, string description,
            DateTime entryDate, string actorName, string paymentMethod,
            CancellationToken cancellationToken)
        {
            return PostPurchaseInvoiceWithCurrencyAsync(connection, transaction, purchaseId, totalAmount,
                description, entryDate, actorName, paymentMethod, cancellationToken, null);
        }

        /// <summary>
        /// Splits a tax-inclusive total into a net line and a tax line against the settlement
        /// account chosen by payment method.
        /// </summary>
        internal static async Task PostPurchaseInvoiceWithCurrencyAsync(SqlConnection connection,
            SqlTransaction transaction, string purchaseId, decimal totalAmount, string description,
            DateTime entryDate, string actorName, string paymentMethod,
            CancellationToken cancellationToken, string expectedSystemCurrencyCode)
        {
            string settlement = AccountingService.GetPurchaseSettlementAccount(paymentMethod);
            // A non-positive total, or an existing PurchaseInvoice journal for this purchase id,
            // makes the call do nothing. Posting the same purchase again is therefore harmless.
            if (totalAmount <= 0 || await SqlJournalWriter.GetJournalEntryIdBySourceAsync(connection,
                transaction, "PurchaseInvoice", purchaseId, cancellationToken).ConfigureAwait(false) > 0)
            {
                return;
            }
            decimal rate = await GetEffectiveTaxRateAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            // Takes the tax out of a tax-inclusive total. For example, total 115 at rate 15 gives
            // 115 × 15 / 115 = 15 after InvoiceTotalsCalculator.Round.
            decimal tax = rate <= 0 ? 0m : InvoiceTotalsCalculator.Round(totalAmount * rate / (100m + rate));
            // With 115 and tax 15, account 1200 gets 100 in the first amount column and the
            // settlement account gets 115 in the second. Adding the 15 line below makes each
            // column sum to 115.
            var lines = new List<JournalLineValues>
            {
                new JournalLineValues("1200", totalAmount - tax, 0m, description),
                new JournalLineValues(settlement, 0m, totalAmount, description)
            };
            // A zero tax adds no line, which avoids an empty tax line.
            if (tax > 0) lines.Add(new JournalLineValues("1210", tax, 0m, description));
            // A blank actor is recorded as "Unknown", and any other actor name is trimmed.
            await SqlJournalWriter.CreateWithCurrencyAsync(connection, transaction, entryDate, "PurchaseInvoice",
                purchaseId, description,
                string.IsNullOrWhiteSpace(actorName) ? "Unknown" : actorName.Trim(), lines,
                expectedSystemCurrencyCode, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Rejects an imported purchase whose stated tax rate differs from the current effective
        /// rate. A null expected rate skips the check.
        /// </summary>
        internal static async Task EnsurePurchaseTaxAsync(SqlConnection connection, SqlTransaction transaction,
            decimal? expected, CancellationToken cancellationToken)
        {
            if (!expected.HasValue) return;
            decimal actual = await GetEffectiveTaxRateAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            // Decimal equality ignores scale, so 15 and 15.00 count as equal.
            if (expected.Value != actual)
                throw new InvalidOperationException("ضريبة الشراء المستورد تختلف عن السياسة الفعالة؛ لم تتغير قيم الفاتورة أو القيد.");
        }
    }

    /// <summary>
    /// Checks the guarded commercial-lot gate at the SQL write boundary.
    /// </summary>
    internal static class PurchaseAsyncInventoryMode
    {
        /// <summary>
        /// Returns true only when every mode setting and the lot reconciliation pass. The first
        /// failing condition ends the script with RETURN and no result set, so ExecuteScalar yields
        /// null.
        /// </summary>
        internal static async Task<bool> IsFullCommercialModeAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            CancellationToken cancellationToken)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            // Checks that the settings tables exist, that the mode and feature rows match, and
            // that settings row 1 has the sandbox enabled with a non-blank seller name and VAT
            // number. It also requires each medicine's MedQty to equal its lots' summed
            // QuantityRemaining. For example, MedQty 10 with lots of 6 and 4 passes, while lots of
            // 6 and 3 fail.
            using (var command = new SqlCommand(@"
IF OBJECT_ID('dbo.CommercialOperationalSettingsTb', 'U') IS NULL RETURN;
IF NOT EXISTS (SELECT 1 FROM dbo.CommercialOperationalSettingsTb WHERE SettingKey = N'Mode' AND SettingValue = N'FullCommercial') RETURN;
IF OBJECT_ID('dbo.SaudiFeatureSettingsTb', 'U') IS NULL RETURN;
IF NOT EXISTS (SELECT 1 FROM dbo.SaudiFeatureSettingsTb WHERE FeatureKey = N'CommercialSales' AND FeatureMode = N'Test') RETURN;
IF NOT EXISTS (SELECT 1 FROM dbo.SaudiFeatureSettingsTb WHERE FeatureKey = N'EInvoice' AND FeatureMode IN (N'Simulator', N'Test')) RETURN;
IF OBJECT_ID('dbo.CommercialEInvoiceSettingsTb', 'U') IS NULL RETURN;
IF NOT EXISTS (SELECT 1 FROM dbo.CommercialEInvoiceSettingsTb WHERE SettingsId = 1 AND LocalSandboxEnabled = 1 AND LEN(LTRIM(RTRIM(SellerName))) > 0 AND LEN(LTRIM(RTRIM(SellerVatNumber))) > 0) RETURN;
IF EXISTS (
    SELECT 1 FROM dbo.MedicineTb1 m
    OUTER APPLY (SELECT ISNULL(SUM(l.QuantityRemaining), 0) AS LotQuantity FROM dbo.InventoryLotsTb l WHERE l.MedName = m.MedName) lots
    WHERE CONVERT(DECIMAL(18,3), m.MedQty) <> lots.LotQuantity
) RETURN;
SELECT CAST(1 AS INT);", connection, transaction))
            {
                object scalar = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                // Only the final SELECT yields 1, so both a null and a DBNull result mean the mode
                // is not active.
                return scalar != null && scalar != DBNull.Value && Convert.ToInt32(scalar) == 1;
            }
        }

        /// <summary>
        /// Separates "full commercial mode was requested" from "full commercial mode is usable".
        /// When the mode was requested but the checks fail, the method throws instead of quietly
        /// falling back to the older sale path.
        /// </summary>
        internal static async Task<bool> EnsureRequestedModeAndReadAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            CancellationToken cancellationToken)
        {
            bool requested;
            // UPDLOCK with HOLDLOCK keeps the Mode setting fixed for the rest of the transaction.
            // A missing table counts as not requested.
            using (var requestedCommand = new SqlCommand(@"IF OBJECT_ID('dbo.CommercialOperationalSettingsTb','U') IS NULL SELECT CAST(0 AS BIT)
ELSE SELECT CAST(CASE WHEN EXISTS(SELECT 1 FROM dbo.CommercialOperationalSettingsTb WITH(UPDLOCK,HOLDLOCK) WHERE SettingKey=N'Mode' AND SettingValue=N'FullCommercial') THEN 1 ELSE 0 END AS BIT);", connection, transaction))
            {
                object scalar = await requestedCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                requested = Convert.ToBoolean(scalar);
            }
            // Runs the full check inside the same transaction, after the requested mode has been
            // locked.
            bool active = await IsFullCommercialModeAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            if (requested && !active)
                throw new InvalidOperationException("تم طلب وضع البيع التجاري، لكن تسوية الرصيد المجمع مع الدفعات غير مكتملة. أوقف البيع وصحح الجرد؛ لن يعود النظام تلقائياً إلى مسار البيع القديم.");
            return active;
        }
    }

    /// <summary>
    /// The SQL transaction may commit but the process can fail before the UI
    /// reports success.
    /// </summary>
    internal sealed class PurchaseWriteOutcomeUnknownException : WriteOutcomeUnknownException
    {
        /// <summary>
        /// Passes the operation id and the underlying exception to the base class, with nothing
        /// else added.
        /// </summary>
        internal PurchaseWriteOutcomeUnknownException(Guid id, Exception inner) : base(id, inner) { }
    }

    /// <summary>
    /// Fail fast when installation/upgrade SQL was applied partially.
    /// </summary>
    internal static class PurchaseWriteReceiptSchema
    {
        /// <summary>
        /// Reads the embedded SQL resource and keeps only the text from the validation marker
        /// onward. It runs once, from the static initializer of ValidationSql.
        /// </summary>
        private static string LoadValidation()
        {
            using (var stream = typeof(PurchaseWriteReceiptSchema).Assembly.GetManifestResourceStream(
                "telvitia.PurchaseWriteReceiptSchema.sql"))
            {
                // Because this runs during type initialization, a missing resource or marker fails
                // the first use of PurchaseWriteReceiptSchema.
                if (stream == null) throw new InvalidOperationException("Receipt schema contract resource is missing.");
                using (var reader = new StreamReader(stream))
                {
                    string contract = reader.ReadToEnd();
                    int marker = contract.IndexOf("-- Receipt compatibility validation v1", StringComparison.Ordinal);
                    if (marker < 0) throw new InvalidOperationException("Receipt schema validation marker is missing.");
                    return contract.Substring(marker);
                }
            }
        }
        /// <summary>
        /// One set-based compatibility gate for every receipt/assignment consumer.
        /// </summary>
        internal static readonly string ValidationSql = LoadValidation();

        /// <summary>
        /// Runs the validation script inside the caller's transaction. Any error the script raises
        /// surfaces from ExecuteNonQuery as a SqlException and stops the write.
        /// </summary>
        internal static void Validate(SqlConnection connection, SqlTransaction transaction)
        {
            using (var command = new SqlCommand(ValidationSql, connection, transaction))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Does the same as Validate, but asynchronously and with cancellation support.
        /// </summary>
        internal static async Task ValidateAsync(SqlConnection connection, SqlTransaction transaction,
            System.Threading.CancellationToken token)
        {
            using (var command = new SqlCommand(ValidationSql, connection, transaction))
            {
                await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
            }
        }
    }

}
