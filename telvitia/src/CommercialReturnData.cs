/*
 * Checks that a SQL Server QA, test or sandbox database has the commercial partial-return schema
 * installed as expected, and defines the request and result shapes for a commercial sales return.
 * VerifyQaReadOnly first rejects any database whose name lacks an allowed suffix. It then runs one
 * catalog query that folds every check into a single 0 or 1, and throws unless the answer is 1.
 * The request types nest from the invoice level, through each returned line, down to the lots
 * drawn from the original sale's allocations. The result type carries the outcome back to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace telvitia
{
    /// <summary>
    /// Holds only constants and one static method, with no state kept between calls. Success is
    /// silent, and every failure surfaces as an InvalidOperationException or an exception raised by
    /// the SQL client.
    /// </summary>
    internal static class CommercialReturnSchemaVerification
    {
        /// <summary>
        /// Each Id constant pairs with the Sha256 constant after it. A pair passes only when a
        /// registry row has both that exact MigrationId and that exact ScriptSha256, so a row with
        /// the right id but a different hash fails the whole check.
        /// </summary>
        private const string MigrationId = "0008_commercial_partial_returns";
        private const string MigrationSha256 = "B9134323784F9B45154BF86F531C6B305EC3ECEEC643E4BE8982B15E441F89F0";
        private const string IntegrityMigrationId = "0010_commercial_return_integrity_hardening";
        private const string IntegrityMigrationSha256 = "8D02B0CB59FBB6FE688BA24144A78DA23EA8F8C5EC28491DC29AA1453D263161";
        private const string CustomerLedgerMigrationId = "0011_customer_account_ledger";
        private const string CustomerLedgerMigrationSha256 = "5219D4DCBD3F41144BE927FD348DEA552A8CE2A9AD9DEB078A052AA68C95B4A8";
        private const string QuarantineMigrationId = "0012_quarantine_resolution";
        private const string QuarantineMigrationSha256 = "B8D516CC4FC8AD83B69C6F8152EE61B21B8A7A0293DF859522FEED7C97FDFA8A";
        /// <summary>
        /// These two pairs cover payments. The last pair's migration also makes the query read the
        /// text of the payment-completion trigger definition, not just check that the trigger
        /// exists.
        /// </summary>
        private const string PaymentsMigrationId = "0014_sales_invoice_payments_and_credit_use";
        private const string PaymentsMigrationSha256 = "1BE98A6F198D58F14D955FF934290F3CBF5219257A44B8879994E66B9DB80846";
        private const string PaymentTriggerScopeMigrationId = "0015_sales_payment_trigger_scope";
        private const string PaymentTriggerScopeMigrationSha256 = "625ADFB7DCC87764D65765EEFB1301A0347E100AFC8CEC279FFF8415680C7F6A";

        /// <summary>
        /// The name test runs before any connection is made, so a database without an allowed
        /// suffix is never opened. The comparison ignores case. For example, "Shop_QA" and
        /// "shop_sandbox" pass, while "shop_qa_old", an empty string, whitespace and null all throw
        /// at once.
        /// </summary>
        internal static void VerifyQaReadOnly(string serverName, string databaseName)
        {
            if (string.IsNullOrWhiteSpace(databaseName)
                || !(databaseName.EndsWith("_qa", StringComparison.OrdinalIgnoreCase)
                     || databaseName.EndsWith("_test", StringComparison.OrdinalIgnoreCase)
                     || databaseName.EndsWith("_sandbox", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException(
                    "فحص ترحيل المرتجعات التجارية مسموح لقاعدة QA/Test/Sandbox فقط.");

            // Both the connection and the command are disposed by the using blocks, whether or not
            // the check passes.
            using (var connection = new SqlConnection(Database.BuildSettingsConnectionString(
                serverName, databaseName, true)))
            using (var command = connection.CreateCommand())
            {
                // The 15-second limit makes a stalled catalog query fail with a SqlException
                // instead of hanging. In the script, the early RETURN yields 0 when the registry
                // table itself is missing, so the caller sees the same failure message instead of
                // an invalid-object error. Foreign keys and check constraints must be enabled and
                // trusted (is_not_trusted=0), so a constraint re-enabled without validating
                // existing rows fails the check. Triggers need only be enabled. IX_ indexes need
                // only exist, while UX_ indexes must be unique. The payment-completion trigger's
                // definition text must match the LIKE pattern '%InvoiceType%Sale%'.
                command.CommandTimeout = 15;
                // أي جدول/قيد/فهرس/مفتاح أجنبي مفقود في QA يرفع استثناءً واضحًا.
                command.CommandText = @"
IF OBJECT_ID(N'dbo.CommercialMigrationRegistryTb', N'U') IS NULL
BEGIN
    SELECT CAST(0 AS INT);
    RETURN;
END;

SELECT CAST(CASE WHEN
    EXISTS (SELECT 1 FROM dbo.CommercialMigrationRegistryTb
            WHERE MigrationId = @MigrationId
              AND ScriptSha256 = @ScriptSha256) AND
    EXISTS (SELECT 1 FROM dbo.CommercialMigrationRegistryTb
            WHERE MigrationId = @IntegrityMigrationId
              AND ScriptSha256 = @IntegrityMigrationSha256) AND
    EXISTS (SELECT 1 FROM dbo.CommercialMigrationRegistryTb
            WHERE MigrationId = @CustomerLedgerMigrationId
              AND ScriptSha256 = @CustomerLedgerMigrationSha256) AND
    EXISTS (SELECT 1 FROM dbo.CommercialMigrationRegistryTb
            WHERE MigrationId = @QuarantineMigrationId
              AND ScriptSha256 = @QuarantineMigrationSha256) AND
    EXISTS (SELECT 1 FROM dbo.CommercialMigrationRegistryTb
            WHERE MigrationId = @PaymentsMigrationId
              AND ScriptSha256 = @PaymentsMigrationSha256) AND
    EXISTS (SELECT 1 FROM dbo.CommercialMigrationRegistryTb
            WHERE MigrationId = @PaymentTriggerScopeMigrationId
              AND ScriptSha256 = @PaymentTriggerScopeMigrationSha256) AND
    EXISTS (SELECT 1 FROM dbo.CommercialSchemaVersionsTb WHERE VersionNo = 11) AND
    OBJECT_ID(N'dbo.CommercialReturnHeadersTb', N'U') IS NOT NULL AND
    OBJECT_ID(N'dbo.CommercialReturnLinesTb', N'U') IS NOT NULL AND
    OBJECT_ID(N'dbo.CommercialReturnLotAllocationsTb', N'U') IS NOT NULL AND
    OBJECT_ID(N'dbo.CustomerAccountLedgerTb', N'U') IS NOT NULL AND
    OBJECT_ID(N'dbo.SalesInvoicePaymentsTb', N'U') IS NOT NULL AND
    OBJECT_ID(N'dbo.QuarantineResolutionEventsTb', N'U') IS NOT NULL AND
    EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name=N'FK_CommercialReturnHeadersTb_ReturnInvoice' AND parent_object_id=OBJECT_ID(N'dbo.CommercialReturnHeadersTb') AND is_disabled=0 AND is_not_trusted=0) AND
    EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name=N'FK_CommercialReturnHeadersTb_OriginalInvoice' AND parent_object_id=OBJECT_ID(N'dbo.CommercialReturnHeadersTb') AND is_disabled=0 AND is_not_trusted=0) AND
    EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name=N'FK_CommercialReturnLinesTb_Header' AND parent_object_id=OBJECT_ID(N'dbo.CommercialReturnLinesTb') AND is_disabled=0 AND is_not_trusted=0) AND
    EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name=N'FK_CommercialReturnLinesTb_ReturnInvoiceLine' AND parent_object_id=OBJECT_ID(N'dbo.CommercialReturnLinesTb') AND is_disabled=0 AND is_not_trusted=0) AND
    EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name=N'FK_CommercialReturnLinesTb_OriginalLine' AND parent_object_id=OBJECT_ID(N'dbo.CommercialReturnLinesTb') AND is_disabled=0 AND is_not_trusted=0) AND
    EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name=N'FK_CommercialReturnLotAllocationsTb_SaleAllocation' AND parent_object_id=OBJECT_ID(N'dbo.CommercialReturnLotAllocationsTb') AND is_disabled=0 AND is_not_trusted=0) AND
    EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name=N'FK_CustomerAccountLedgerTb_Customer' AND parent_object_id=OBJECT_ID(N'dbo.CustomerAccountLedgerTb') AND is_disabled=0 AND is_not_trusted=0) AND
    EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name=N'FK_CustomerAccountLedgerTb_Journal' AND parent_object_id=OBJECT_ID(N'dbo.CustomerAccountLedgerTb') AND is_disabled=0 AND is_not_trusted=0) AND
    EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name=N'FK_SalesInvoicePaymentsTb_Invoice' AND parent_object_id=OBJECT_ID(N'dbo.SalesInvoicePaymentsTb') AND is_disabled=0 AND is_not_trusted=0) AND
    EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name=N'FK_QuarantineResolutionEventsTb_Allocation' AND parent_object_id=OBJECT_ID(N'dbo.QuarantineResolutionEventsTb') AND is_disabled=0 AND is_not_trusted=0) AND
    EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name=N'FK_QuarantineResolutionEventsTb_Journal' AND parent_object_id=OBJECT_ID(N'dbo.QuarantineResolutionEventsTb') AND is_disabled=0 AND is_not_trusted=0) AND
    EXISTS (SELECT 1 FROM sys.indexes WHERE name=N'UX_CommercialReturnHeadersTb_Request' AND object_id=OBJECT_ID(N'dbo.CommercialReturnHeadersTb') AND is_unique=1) AND
    EXISTS (SELECT 1 FROM sys.indexes WHERE name=N'UX_CommercialReturnLinesTb_ReturnOriginal' AND object_id=OBJECT_ID(N'dbo.CommercialReturnLinesTb') AND is_unique=1) AND
    EXISTS (SELECT 1 FROM sys.indexes WHERE name=N'UX_CommercialReturnLotAllocationsTb_ReturnLineSaleAllocation' AND object_id=OBJECT_ID(N'dbo.CommercialReturnLotAllocationsTb') AND is_unique=1) AND
    EXISTS (SELECT 1 FROM sys.indexes WHERE name=N'UX_CustomerAccountLedgerTb_Source' AND object_id=OBJECT_ID(N'dbo.CustomerAccountLedgerTb') AND is_unique=1) AND
    EXISTS (SELECT 1 FROM sys.indexes WHERE name=N'IX_CustomerAccountLedgerTb_Customer_Date' AND object_id=OBJECT_ID(N'dbo.CustomerAccountLedgerTb')) AND
    EXISTS (SELECT 1 FROM sys.indexes WHERE name=N'UX_SalesInvoicePaymentsTb_Invoice_Method' AND object_id=OBJECT_ID(N'dbo.SalesInvoicePaymentsTb') AND is_unique=1) AND
    EXISTS (SELECT 1 FROM sys.indexes WHERE name=N'IX_SalesInvoicePaymentsTb_Invoice' AND object_id=OBJECT_ID(N'dbo.SalesInvoicePaymentsTb')) AND
    EXISTS (SELECT 1 FROM sys.indexes WHERE name=N'UX_QuarantineResolutionEventsTb_Request' AND object_id=OBJECT_ID(N'dbo.QuarantineResolutionEventsTb') AND is_unique=1) AND
    EXISTS (SELECT 1 FROM sys.indexes WHERE name=N'IX_QuarantineResolutionEventsTb_Allocation_Date' AND object_id=OBJECT_ID(N'dbo.QuarantineResolutionEventsTb')) AND
    EXISTS (SELECT 1 FROM sys.check_constraints WHERE name=N'CK_CommercialReturnHeadersTb_RefundMethod' AND parent_object_id=OBJECT_ID(N'dbo.CommercialReturnHeadersTb') AND is_disabled=0 AND is_not_trusted=0) AND
    EXISTS (SELECT 1 FROM sys.check_constraints WHERE name=N'CK_CommercialReturnLinesTb_Amounts' AND parent_object_id=OBJECT_ID(N'dbo.CommercialReturnLinesTb') AND is_disabled=0 AND is_not_trusted=0) AND
    EXISTS (SELECT 1 FROM sys.check_constraints WHERE name=N'CK_CommercialReturnLotAllocationsTb_Disposition' AND parent_object_id=OBJECT_ID(N'dbo.CommercialReturnLotAllocationsTb') AND is_disabled=0 AND is_not_trusted=0) AND
    EXISTS (SELECT 1 FROM sys.check_constraints WHERE name=N'CK_CustomerAccountLedgerTb_EntryKind' AND parent_object_id=OBJECT_ID(N'dbo.CustomerAccountLedgerTb') AND is_disabled=0 AND is_not_trusted=0) AND
    EXISTS (SELECT 1 FROM sys.check_constraints WHERE name=N'CK_CustomerAccountLedgerTb_Amounts' AND parent_object_id=OBJECT_ID(N'dbo.CustomerAccountLedgerTb') AND is_disabled=0 AND is_not_trusted=0) AND
    EXISTS (SELECT 1 FROM sys.check_constraints WHERE name=N'CK_SalesInvoicePaymentsTb_Method' AND parent_object_id=OBJECT_ID(N'dbo.SalesInvoicePaymentsTb') AND is_disabled=0 AND is_not_trusted=0) AND
    EXISTS (SELECT 1 FROM sys.check_constraints WHERE name=N'CK_SalesInvoicePaymentsTb_Amount' AND parent_object_id=OBJECT_ID(N'dbo.SalesInvoicePaymentsTb') AND is_disabled=0 AND is_not_trusted=0) AND
    EXISTS (SELECT 1 FROM sys.check_constraints WHERE name=N'CK_QuarantineResolutionEventsTb_Type' AND parent_object_id=OBJECT_ID(N'dbo.QuarantineResolutionEventsTb') AND is_disabled=0 AND is_not_trusted=0) AND
    EXISTS (SELECT 1 FROM sys.check_constraints WHERE name=N'CK_QuarantineResolutionEventsTb_Journal' AND parent_object_id=OBJECT_ID(N'dbo.QuarantineResolutionEventsTb') AND is_disabled=0 AND is_not_trusted=0) AND
    EXISTS (SELECT 1 FROM sys.triggers WHERE name=N'trg_CommercialReturnHeadersTb_AppendOnly' AND parent_id=OBJECT_ID(N'dbo.CommercialReturnHeadersTb') AND is_disabled=0) AND
    EXISTS (SELECT 1 FROM sys.triggers WHERE name=N'trg_CommercialReturnLinesTb_AppendOnly' AND parent_id=OBJECT_ID(N'dbo.CommercialReturnLinesTb') AND is_disabled=0) AND
    EXISTS (SELECT 1 FROM sys.triggers WHERE name=N'trg_CommercialReturnLotAllocationsTb_AppendOnly' AND parent_id=OBJECT_ID(N'dbo.CommercialReturnLotAllocationsTb') AND is_disabled=0) AND
    EXISTS (SELECT 1 FROM sys.triggers WHERE name=N'trg_CommercialReturnHeadersTb_InvoiceLink' AND parent_id=OBJECT_ID(N'dbo.CommercialReturnHeadersTb') AND is_disabled=0) AND
    EXISTS (SELECT 1 FROM sys.triggers WHERE name=N'trg_CommercialReturnLinesTb_InvoiceLink' AND parent_id=OBJECT_ID(N'dbo.CommercialReturnLinesTb') AND is_disabled=0) AND
    EXISTS (SELECT 1 FROM sys.triggers WHERE name=N'trg_CommercialReturnLotAllocationsTb_SourceLink' AND parent_id=OBJECT_ID(N'dbo.CommercialReturnLotAllocationsTb') AND is_disabled=0) AND
    EXISTS (SELECT 1 FROM sys.triggers WHERE name=N'trg_CustomerAccountLedgerTb_AppendOnly' AND parent_id=OBJECT_ID(N'dbo.CustomerAccountLedgerTb') AND is_disabled=0) AND
    EXISTS (SELECT 1 FROM sys.triggers WHERE name=N'trg_SalesInvoicePaymentsTb_AppendOnly' AND parent_id=OBJECT_ID(N'dbo.SalesInvoicePaymentsTb') AND is_disabled=0) AND
    EXISTS (SELECT 1 FROM sys.triggers WHERE name=N'trg_SalesInvoicePaymentsTb_Integrity' AND parent_id=OBJECT_ID(N'dbo.SalesInvoicePaymentsTb') AND is_disabled=0) AND
    EXISTS (SELECT 1 FROM sys.triggers WHERE name=N'trg_SalesInvoicesTb_PaymentCompletion' AND parent_id=OBJECT_ID(N'dbo.SalesInvoicesTb') AND is_disabled=0 AND OBJECT_DEFINITION(object_id) LIKE N'%InvoiceType%Sale%') AND
    EXISTS (SELECT 1 FROM sys.triggers WHERE name=N'trg_QuarantineResolutionEventsTb_AppendOnly' AND parent_id=OBJECT_ID(N'dbo.QuarantineResolutionEventsTb') AND is_disabled=0) AND
    EXISTS (SELECT 1 FROM sys.triggers WHERE name=N'trg_QuarantineResolutionEventsTb_Integrity' AND parent_id=OBJECT_ID(N'dbo.QuarantineResolutionEventsTb') AND is_disabled=0)
THEN 1 ELSE 0 END AS INT);";
                // These parameter names must match the @ names in the script exactly. Ids go as
                // NVarChar(200), and hashes go as Char(64), the length of each 64-digit constant.
                command.Parameters.Add("@MigrationId", SqlDbType.NVarChar, 200).Value = MigrationId;
                command.Parameters.Add("@ScriptSha256", SqlDbType.Char, 64).Value = MigrationSha256;
                command.Parameters.Add("@IntegrityMigrationId", SqlDbType.NVarChar, 200).Value = IntegrityMigrationId;
                command.Parameters.Add("@IntegrityMigrationSha256", SqlDbType.Char, 64).Value = IntegrityMigrationSha256;
                command.Parameters.Add("@CustomerLedgerMigrationId", SqlDbType.NVarChar, 200).Value = CustomerLedgerMigrationId;
                command.Parameters.Add("@CustomerLedgerMigrationSha256", SqlDbType.Char, 64).Value = CustomerLedgerMigrationSha256;
                command.Parameters.Add("@QuarantineMigrationId", SqlDbType.NVarChar, 200).Value = QuarantineMigrationId;
                command.Parameters.Add("@QuarantineMigrationSha256", SqlDbType.Char, 64).Value = QuarantineMigrationSha256;
                command.Parameters.Add("@PaymentsMigrationId", SqlDbType.NVarChar, 200).Value = PaymentsMigrationId;
                command.Parameters.Add("@PaymentsMigrationSha256", SqlDbType.Char, 64).Value = PaymentsMigrationSha256;
                command.Parameters.Add("@PaymentTriggerScopeMigrationId", SqlDbType.NVarChar, 200).Value = PaymentTriggerScopeMigrationId;
                command.Parameters.Add("@PaymentTriggerScopeMigrationSha256", SqlDbType.Char, 64).Value = PaymentTriggerScopeMigrationSha256;
                // The connection opens only after the command is fully built, so the name check
                // and the parameter setup never touch the server.
                connection.Open();
                // Every condition is joined with AND inside one CASE, so a single missing table,
                // constraint, index, trigger or registry row turns the result into 0. The message
                // therefore cannot say which check failed; finding that out means running the
                // conditions separately.
                if (Convert.ToInt32(command.ExecuteScalar()) != 1)
                    throw new InvalidOperationException(
                        "ترحيل المرتجعات التجارية الجزئية في QA غير مكتمل أو لا يطابق البصمة والقيود المتوقعة.");
            }
        }
    }

    /// <summary>
    /// Asks to return a quantity against one allocation from the original sale. Quantity is
    /// decimal, so fractional amounts are representable. The verified schema keeps a unique index
    /// over return line plus sale allocation, so one line naming the same allocation twice would
    /// collide with it if both were stored as separate rows.
    /// </summary>
    internal sealed class CommercialReturnLotRequest
    {
        public Guid OriginalSaleAllocationId { get; set; }
        public decimal Quantity { get; set; }
        /// <summary>
        /// Disposition is the per-lot choice that the verified check constraint
        /// CK_CommercialReturnLotAllocationsTb_Disposition limits at the database level.
        /// </summary>
        public CommercialReturnDisposition Disposition { get; set; }
    }

    /// <summary>
    /// Names one line of the original invoice to return. Quantity is a decimal, while BaseQuantity
    /// is a nullable int, so null is a distinct state from zero. The verified unique index on
    /// return plus original line means each original line can appear once per return.
    /// </summary>
    internal sealed class CommercialSalesReturnRequestLine
    {
        public Guid OriginalLineId { get; set; }
        public decimal Quantity { get; set; }
        public int? BaseQuantity { get; set; }
        public IReadOnlyList<CommercialReturnLotRequest> Lots { get; set; }

        /// <summary>
        /// Starting Lots as an empty list lets callers enumerate a line built without lots and see
        /// zero items instead of a null reference. The setter can still assign null afterwards.
        /// </summary>
        public CommercialSalesReturnRequestLine()
        {
            Lots = new List<CommercialReturnLotRequest>();
        }
    }

    /// <summary>
    /// Describes a whole return against one original invoice, identified by OriginalInvoiceId, with
    /// its lines beneath it. The text fields pass through unchanged here; no trimming or length
    /// checks happen in this type.
    /// </summary>
    internal sealed class CommercialSalesReturnRequest
    {
        public Guid OriginalInvoiceId { get; set; }
        public string RequestId { get; set; }
        /// <summary>
        /// RefundMethod is a free string here. The schema check only confirms that the constraint
        /// CK_CommercialReturnHeadersTb_RefundMethod exists on the headers table.
        /// </summary>
        public string RefundMethod { get; set; }
        public string ReturnReason { get; set; }
        public string IssuedBy { get; set; }
        public string Notes { get; set; }
        public IReadOnlyList<CommercialSalesReturnRequestLine> Lines { get; set; }

        /// <summary>
        /// Every string property starts non-null, RefundMethod starts as "OriginalMethod", and
        /// Lines starts as an empty list. A request created with no setters therefore has an empty
        /// RequestId and zero lines, not nulls.
        /// </summary>
        public CommercialSalesReturnRequest()
        {
            RequestId = string.Empty;
            RefundMethod = "OriginalMethod";
            ReturnReason = string.Empty;
            IssuedBy = string.Empty;
            Notes = string.Empty;
            Lines = new List<CommercialSalesReturnRequestLine>();
        }
    }

    /// <summary>
    /// Carries the outcome of one return. Money is split into CashRefunded and
    /// CustomerBalanceRestored, alongside ReturnedCost and the Totals object.
    /// ElectronicDocumentBlockReason has no initializer, so it stays null unless something sets it,
    /// even when ElectronicDocumentBlocked is true.
    /// </summary>
    internal sealed class CommercialSalesReturnResult
    {
        public Guid ReturnId { get; set; }
        public Guid ReturnInvoiceId { get; set; }
        public long ReturnInvoiceNumber { get; set; }
        public InvoiceTotals Totals { get; set; }
        public decimal ReturnedCost { get; set; }
        public decimal CashRefunded { get; set; }
        public decimal CustomerBalanceRestored { get; set; }
        /// <summary>
        /// IsDuplicate is a separate flag. A result carrying ids and totals is not necessarily a
        /// newly stored return, so callers should test this flag before treating the outcome as
        /// new.
        /// </summary>
        public bool IsDuplicate { get; set; }
        public bool ElectronicDocumentBlocked { get; set; }
        public string ElectronicDocumentBlockReason { get; set; }
    }
}
