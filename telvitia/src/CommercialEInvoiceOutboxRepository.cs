/*
 * Queues a locally built e-invoice artifact into an outbox table as the next link of a
 * counter-and-hash chain, all inside the caller's SQL transaction. The draft overload checks the
 * document kind and forwards to the full overload. That overload validates its inputs, checks the
 * feature mode, loads the seller settings and reads the last outbox counter and hash under lock.
 * It then has LocalZatcaSandboxProvider build the artifact and inserts the result. Every failed
 * check throws before the insert, so rolling back is left to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace telvitia
{
    internal static class CommercialEInvoiceOutboxRepository
    {
        /// <summary>
        /// Holds the trimmed settings row; only LoadConfiguration creates it.
        /// </summary>
        private sealed class CommercialEInvoiceConfiguration
        {
            public string SellerName { get; set; }
            public string SellerVatNumber { get; set; }
            /// <summary>
            /// When false, queueing throws right after loading, and the seller fields may then be
            /// empty because LoadConfiguration checks them only when this is true.
            /// </summary>
            public bool LocalSandboxEnabled { get; set; }
        }

        /// <summary>
        /// Sales drafts may only queue simplified invoices; any other kind is refused before
        /// anything is written.
        /// </summary>
        public static void QueueLocalSandboxArtifact(SqlConnection connection, SqlTransaction transaction, Guid invoiceId, long invoiceNumber, CommercialSaleDraft draft, InvoiceTotals totals, DateTime issueDateUtc)
        {
            if (connection == null || transaction == null) throw new ArgumentNullException("اتصال ومعاملة SQL مطلوبان.");
            if (draft == null) throw new ArgumentNullException("draft");
            if (draft.EInvoiceKind != EInvoiceDocumentKind.SimplifiedB2C)
                throw new InvalidOperationException("المسار الحالي ينشئ فاتورة مبسطة B2C فقط؛ لا يجوز إنشاء B2B دون اسم المشتري ورقمه الضريبي.");
            // No original invoice id or adjustment reason is passed and exactLines stays null,
            // which the credit-note checks would refuse but a simplified invoice does not need.
            QueueLocalSandboxArtifact(connection, transaction, invoiceId, invoiceNumber, draft.EInvoiceKind, draft.CurrencyCode, draft.InvoiceDiscountPercent, draft.Lines, totals, issueDateUtc, null, null);
        }

        /// <summary>
        /// Writes the next record in the outbox hash chain. Must run inside the caller's
        /// transaction so the chain read and the insert commit together.
        /// </summary>
        public static void QueueLocalSandboxArtifact(SqlConnection connection, SqlTransaction transaction, Guid invoiceId, long invoiceNumber, EInvoiceDocumentKind kind, string currencyCode, decimal invoiceDiscountPercent, IReadOnlyList<CommercialInvoiceLine> lines, InvoiceTotals totals, DateTime issueDateUtc, Guid? originalInvoiceId, string adjustmentReason, IReadOnlyList<EInvoiceLineSnapshot> exactLines = null)
        {
            if (connection == null || transaction == null)
                throw new ArgumentNullException("اتصال ومعاملة SQL مطلوبان.");
            // The block is read before the lines, totals and original invoice are checked, so a
            // blocked credit note reports the block message even if its other inputs are also
            // invalid.
            if (kind == EInvoiceDocumentKind.CreditNote)
            {
                // A non-empty block message on the invoice stops a credit note, and the message
                // itself is what gets thrown.
                string electronicBlock = CommercialSalesReturnRepository.ReadElectronicBlock(connection, transaction, invoiceId);
                if (!string.IsNullOrWhiteSpace(electronicBlock)) throw new InvalidOperationException(electronicBlock);
            }
            if (lines == null || lines.Count == 0 || totals == null)
                throw new InvalidOperationException("لا يمكن إنشاء أثر إلكتروني بلا بنود وإجماليات.");
            if (kind == EInvoiceDocumentKind.CreditNote && (!originalInvoiceId.HasValue
                || originalInvoiceId.Value == Guid.Empty || string.IsNullOrWhiteSpace(adjustmentReason)))
                throw new InvalidOperationException("الإشعار الدائن يتطلب الفاتورة الأصلية وسبب التعديل.");
            // The e-invoice feature must be at least in simulator mode before anything is queued.
            SaudiCommercialFeatureSettings.EnsureModeAtLeast(connection, transaction, "EInvoice", SaudiFeatureMode.Simulator);

            // Loading the settings also locks the settings row until the caller's transaction
            // ends.
            CommercialEInvoiceConfiguration configuration = LoadConfiguration(connection, transaction);
            if (!configuration.LocalSandboxEnabled)
            {
                throw new InvalidOperationException("لا يمكن اعتماد البيع التجاري قبل تفعيل وإكمال إعداد الأثر الإلكتروني المحلي في قاعدة الاختبار.");
            }

            // These defaults stand when the outbox has no rows.
            long previousCounter = 0;
            string previousHash = string.Empty;
            // UPDLOCK and HOLDLOCK keep the last counter locked until commit, so two concurrent
            // sales cannot both take the same next counter and previous hash. An empty outbox
            // starts at counter 1 with an empty previous hash.
            using (SqlCommand previousCommand = new SqlCommand(@"
SELECT TOP (1) CounterValue, DocumentHash
FROM dbo.EInvoiceOutboxTb WITH (UPDLOCK, HOLDLOCK)
ORDER BY CounterValue DESC;", connection, transaction))
            using (SqlDataReader reader = previousCommand.ExecuteReader())
            {
                if (reader.Read())
                {
                    // CounterValue must be a bigint column for GetInt64 to succeed.
                    previousCounter = reader.GetInt64(0);
                    previousHash = reader.GetString(1);
                }
            }

            // The previous counter and hash are passed together with the next counter, so for a
            // last counter of 41 the provider receives 41 and 42. The stored counter and previous
            // hash are taken from the returned artifact, not from these locals.
            EInvoiceArtifact artifact = new LocalZatcaSandboxProvider().Create(
                new EInvoiceRequest
                {
                    InvoiceId = invoiceId,
                    InvoiceNumber = invoiceNumber,
                    Kind = kind,
                    SellerName = configuration.SellerName,
                    SellerVatNumber = configuration.SellerVatNumber,
                    IssueDateUtc = issueDateUtc.ToUniversalTime(),
                    CurrencyCode = currencyCode,
                    InvoiceDiscountPercent = invoiceDiscountPercent,
                    Totals = totals,
                    Lines = lines,
                    ExactLines = exactLines,
                    OriginalInvoiceId = originalInvoiceId,
                    AdjustmentReason = adjustmentReason
                },
                previousCounter,
                previousHash,
                previousCounter + 1,
                previousHash);

            using (SqlCommand command = new SqlCommand(@"
INSERT INTO dbo.EInvoiceOutboxTb
(OutboxId, InvoiceId, Uuid, CounterValue, PreviousHash, DocumentHash, XmlPayload, QrTlvBase64, Status, AttemptCount)
VALUES
(@OutboxId, @InvoiceId, @Uuid, @CounterValue, @PreviousHash, @DocumentHash, @XmlPayload, @QrTlvBase64, @Status, 0);", connection, transaction))
            {
                // Each queued record gets a fresh outbox key that is separate from the artifact's
                // Uuid.
                command.Parameters.Add("@OutboxId", SqlDbType.UniqueIdentifier).Value = Guid.NewGuid();
                command.Parameters.Add("@InvoiceId", SqlDbType.UniqueIdentifier).Value = invoiceId;
                // The artifact's Uuid must be GUID text, otherwise Guid.Parse throws a
                // FormatException before the insert runs.
                command.Parameters.Add("@Uuid", SqlDbType.UniqueIdentifier).Value = Guid.Parse(artifact.Uuid);
                command.Parameters.Add("@CounterValue", SqlDbType.BigInt).Value = artifact.Counter;
                // An empty previous hash, as on the first record, is stored as NULL.
                command.Parameters.Add("@PreviousHash", SqlDbType.NVarChar, 200).Value = string.IsNullOrWhiteSpace(artifact.PreviousHash) ? (object)DBNull.Value : artifact.PreviousHash;
                command.Parameters.Add("@DocumentHash", SqlDbType.NVarChar, 200).Value = artifact.DocumentHash;
                command.Parameters.Add("@XmlPayload", SqlDbType.NVarChar).Value = artifact.Xml;
                command.Parameters.Add("@QrTlvBase64", SqlDbType.NVarChar).Value = artifact.QrTlvBase64;
                // The status is stored as its enum name and must fit in 30 characters.
                command.Parameters.Add("@Status", SqlDbType.NVarChar, 30).Value = artifact.Status.ToString();
                // AttemptCount is fixed at 0 by the SQL text, so a new record always starts with
                // no attempts.
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the single settings row with id 1; a missing row, or sandbox enabled without
        /// seller name and VAT number, throws. Values are trimmed and NULL becomes empty.
        /// </summary>
        private static CommercialEInvoiceConfiguration LoadConfiguration(SqlConnection connection, SqlTransaction transaction)
        {
            // The same locking hints as the outbox read keep the settings row fixed for the rest
            // of the transaction, so the seller details used cannot change before commit.
            using (SqlCommand command = new SqlCommand(@"
SELECT TOP (1) SellerName, SellerVatNumber, LocalSandboxEnabled
FROM dbo.CommercialEInvoiceSettingsTb WITH (UPDLOCK, HOLDLOCK)
WHERE SettingsId = 1;", connection, transaction))
            using (SqlDataReader reader = command.ExecuteReader())
            {
                // A missing settings row is an error rather than a set of defaults.
                if (!reader.Read()) throw new InvalidOperationException("إعداد الأثر الإلكتروني المحلي غير موجود.");
                CommercialEInvoiceConfiguration configuration = new CommercialEInvoiceConfiguration
                {
                    SellerName = reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim(),
                    SellerVatNumber = reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim(),
                    LocalSandboxEnabled = reader.GetBoolean(2)
                };
                // The seller name and VAT number are checked after trimming, so values made only
                // of spaces fail the same way as NULL.
                if (configuration.LocalSandboxEnabled && (string.IsNullOrWhiteSpace(configuration.SellerName) || string.IsNullOrWhiteSpace(configuration.SellerVatNumber)))
                    throw new InvalidOperationException("اسم البائع والرقم الضريبي مطلوبان قبل إنشاء الأثر الإلكتروني المحلي.");
                return configuration;
            }
        }
    }
}
