/*
 * Keeps a per-customer credit ledger whose rows are written only after they are checked against
 * the matching general journal entry. RecordCreditGrant adds a credit row for a commercial sales
 * return, and RecordCreditUse adds a debit row for an invoice paid with customer credit. Both end
 * without writing when a row for the same source already exists, so retries are harmless. The
 * balance is Credit minus Debit summed over a customer's rows. GetBalanceForUpdate reads it under
 * locks held until the caller's transaction ends, while GetBalance reads it unlocked and returns 0
 * when the ledger table is absent.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace telvitia
{
    internal static class CustomerAccountLedgerService
    {
        internal static void RecordCreditGrant(SqlConnection connection,
            SqlTransaction transaction, string customerId, int journalEntryId, string sourceId,
            decimal amount, DateTime entryDateUtc, string createdBy)
        {
            if (connection == null || transaction == null)
                throw new ArgumentNullException("اتصال ومعاملة SQL مطلوبان.");
            // A zero or negative amount, a non-positive journal entry id or any blank text
            // argument is rejected before the database is touched.
            if (string.IsNullOrWhiteSpace(customerId) || string.IsNullOrWhiteSpace(sourceId)
                || journalEntryId <= 0 || amount <= 0m || string.IsNullOrWhiteSpace(createdBy))
                throw new InvalidOperationException("بيانات حركة ذمة العميل غير مكتملة.");

            // The batch first requires the ledger table to exist. It then ends silently with
            // RETURN if a CreditGranted row already exists for this return. Last, it requires the
            // journal entry's customers-account lines to net to @Amount as Credit minus Debit, so
            // a 150.00 credit line matches 150.00 but not 149.99. UPDLOCK with HOLDLOCK keeps the
            // duplicate check's range locked until the transaction ends, so two concurrent grants
            // for one source cannot both insert.
            using (var command = new SqlCommand(@"
IF OBJECT_ID(N'dbo.CustomerAccountLedgerTb',N'U') IS NULL
    THROW 51000,N'ترحيل دفتر ذمم العملاء غير مثبت؛ لا يمكن منح رصيد عميل.',1;
IF EXISTS(SELECT 1 FROM dbo.CustomerAccountLedgerTb WITH(UPDLOCK,HOLDLOCK)
    WHERE SourceType=N'CommercialSalesReturn' AND SourceId=@SourceId AND EntryKind=N'CreditGranted')
    RETURN;
IF NOT EXISTS
(
    SELECT 1 FROM dbo.JournalEntriesTb e
    JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryId=e.JournalEntryId
    WHERE e.JournalEntryId=@JournalEntryId AND e.SourceType=N'CommercialSalesReturn'
      AND e.SourceId=@SourceId AND l.AccountCode=@CustomersAccount
    GROUP BY e.JournalEntryId HAVING SUM(l.Credit-l.Debit)=@Amount
)
    THROW 51000,N'حركة ذمة العميل لا تطابق قيد حساب العملاء العام.',1;
INSERT dbo.CustomerAccountLedgerTb
(LedgerEntryId,CustomerId,JournalEntryId,SourceType,SourceId,EntryKind,Debit,Credit,EntryDateUtc,CreatedBy)
VALUES(NEWID(),@CustomerId,@JournalEntryId,N'CommercialSalesReturn',@SourceId,N'CreditGranted',
    0,@Amount,@EntryDateUtc,@CreatedBy);", connection, transaction))
            {
                command.Parameters.Add("@CustomerId", System.Data.SqlDbType.NVarChar, 50).Value = customerId.Trim();
                command.Parameters.Add("@JournalEntryId", System.Data.SqlDbType.Int).Value = journalEntryId;
                command.Parameters.Add("@SourceId", System.Data.SqlDbType.NVarChar, 50).Value = sourceId.Trim();
                command.Parameters.Add("@CustomersAccount", System.Data.SqlDbType.NVarChar, 20).Value = "1100";
                // The one rounded parameter feeds both the journal comparison and the inserted
                // Credit, so the checked and stored amounts agree.
                SqlParameter amountParameter = command.Parameters.Add("@Amount", System.Data.SqlDbType.Decimal);
                amountParameter.Precision = 18; amountParameter.Scale = 2;
                amountParameter.Value = InvoiceTotalsCalculator.Round(amount);
                // ToUniversalTime leaves Utc values as they are and treats Local or Unspecified
                // values as local time before converting.
                command.Parameters.Add("@EntryDateUtc", System.Data.SqlDbType.DateTime2).Value = entryDateUtc.ToUniversalTime();
                command.Parameters.Add("@CreatedBy", System.Data.SqlDbType.NVarChar, 200).Value = createdBy.Trim();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The duplicate check comes before the balance check so that a retry after a successful
        /// write returns quietly instead of failing on the already reduced balance.
        /// </summary>
        internal static void RecordCreditUse(SqlConnection connection,
            SqlTransaction transaction, string customerId, int journalEntryId, string invoiceId,
            decimal amount, DateTime entryDateUtc, string createdBy)
        {
            if (connection == null || transaction == null)
                throw new ArgumentNullException("اتصال ومعاملة SQL مطلوبان.");
            // Rounding first makes the positivity check, the balance comparison and the stored
            // Debit all use the same value.
            amount = InvoiceTotalsCalculator.Round(amount);
            if (string.IsNullOrWhiteSpace(customerId) || string.IsNullOrWhiteSpace(invoiceId)
                || journalEntryId <= 0 || amount <= 0m || string.IsNullOrWhiteSpace(createdBy))
                throw new InvalidOperationException("بيانات استخدام رصيد العميل غير مكتملة.");

            using (var countCommand = new SqlCommand(@"
SELECT COUNT(*) FROM dbo.CustomerAccountLedgerTb WITH(UPDLOCK,HOLDLOCK)
WHERE SourceType=N'CommercialSalesInvoice' AND SourceId=@SourceId
  AND EntryKind=N'CreditUsed';", connection, transaction))
            {
                countCommand.Parameters.Add("@SourceId", System.Data.SqlDbType.NVarChar, 50).Value = invoiceId.Trim();
                if (Convert.ToInt32(countCommand.ExecuteScalar()) > 0)
                    return;
            }

            // The locked read stops a concurrent use from spending the same balance between this
            // check and the insert. For example, grants of 200.00 and an earlier use of 50.00
            // leave 150.00, which is enough for 150.00 but not for 150.01.
            if (GetBalanceForUpdate(connection, transaction, customerId) < amount)
                throw new InvalidOperationException(
                    "رصيد العميل المتاح تغير ولا يكفي لإتمام الفاتورة. حدّث بيانات العميل ثم أعد المحاولة.");

            // The batch repeats the duplicate check under lock. It then requires an Issued invoice
            // of this customer with a CustomerCredit payment of exactly @Amount, and a
            // SalesInvoice journal entry whose customers-account lines net to @Amount as Debit
            // minus Credit. TRY_CONVERT gives NULL for an invoice id that is not a GUID, so
            // nothing matches and the batch throws.
            using (var command = new SqlCommand(@"
IF EXISTS(SELECT 1 FROM dbo.CustomerAccountLedgerTb WITH(UPDLOCK,HOLDLOCK)
    WHERE SourceType=N'CommercialSalesInvoice' AND SourceId=@SourceId AND EntryKind=N'CreditUsed')
    RETURN;
IF NOT EXISTS
(
    SELECT 1 FROM dbo.SalesInvoicesTb h JOIN dbo.SalesInvoicePaymentsTb p ON p.InvoiceId=h.InvoiceId
    WHERE h.InvoiceId=TRY_CONVERT(uniqueidentifier,@SourceId) AND h.CustomerId=@CustomerId
      AND h.Status=N'Issued' AND p.PaymentMethod=N'CustomerCredit' AND p.Amount=@Amount
)
    THROW 51000,N'استخدام رصيد العميل لا يطابق دفعة الفاتورة المعتمدة.',1;
IF NOT EXISTS
(
    SELECT 1 FROM dbo.JournalEntriesTb e JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryId=e.JournalEntryId
    WHERE e.JournalEntryId=@JournalEntryId AND e.SourceType=N'SalesInvoice' AND e.SourceId=@SourceId
      AND l.AccountCode=@CustomersAccount
    GROUP BY e.JournalEntryId HAVING SUM(l.Debit-l.Credit)=@Amount
)
    THROW 51000,N'استخدام رصيد العميل لا يطابق قيد حساب العملاء العام.',1;
INSERT dbo.CustomerAccountLedgerTb
(LedgerEntryId,CustomerId,JournalEntryId,SourceType,SourceId,EntryKind,Debit,Credit,EntryDateUtc,CreatedBy)
VALUES(NEWID(),@CustomerId,@JournalEntryId,N'CommercialSalesInvoice',@SourceId,N'CreditUsed',
    @Amount,0,@EntryDateUtc,@CreatedBy);", connection, transaction))
            {
                command.Parameters.Add("@CustomerId", System.Data.SqlDbType.NVarChar, 50).Value = customerId.Trim();
                command.Parameters.Add("@JournalEntryId", System.Data.SqlDbType.Int).Value = journalEntryId;
                command.Parameters.Add("@SourceId", System.Data.SqlDbType.NVarChar, 50).Value = invoiceId.Trim();
                command.Parameters.Add("@CustomersAccount", System.Data.SqlDbType.NVarChar, 20).Value = "1100";
                SqlParameter amountParameter = command.Parameters.Add("@Amount", System.Data.SqlDbType.Decimal);
                amountParameter.Precision = 18; amountParameter.Scale = 2; amountParameter.Value = amount;
                command.Parameters.Add("@EntryDateUtc", System.Data.SqlDbType.DateTime2).Value = entryDateUtc.ToUniversalTime();
                command.Parameters.Add("@CreatedBy", System.Data.SqlDbType.NVarChar, 200).Value = createdBy.Trim();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Throws when the ledger table is absent, and ISNULL returns 0 for a customer with no
        /// rows. A null customer id is sent as an empty string.
        /// </summary>
        internal static decimal GetBalanceForUpdate(SqlConnection connection,
            SqlTransaction transaction, string customerId)
        {
            if (connection == null || transaction == null)
                throw new ArgumentNullException("اتصال ومعاملة SQL مطلوبان.");
            using (var command = new SqlCommand(@"
IF OBJECT_ID(N'dbo.CustomerAccountLedgerTb',N'U') IS NULL THROW 51000,N'ترحيل دفتر ذمم العملاء غير مثبت.',1;
SELECT ISNULL(SUM(Credit-Debit),0) FROM dbo.CustomerAccountLedgerTb WITH(UPDLOCK,HOLDLOCK)
WHERE CustomerId=@CustomerId;", connection, transaction))
            {
                command.Parameters.Add("@CustomerId", System.Data.SqlDbType.NVarChar, 50).Value = (customerId ?? string.Empty).Trim();
                return Convert.ToDecimal(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Only the connection is required, and without lock hints the sum may change before the
        /// caller acts on it.
        /// </summary>
        internal static decimal GetBalance(SqlConnection connection,
            SqlTransaction transaction, string customerId)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            using (var command = new SqlCommand(@"
IF OBJECT_ID(N'dbo.CustomerAccountLedgerTb',N'U') IS NULL SELECT CAST(0 AS DECIMAL(18,2));
ELSE SELECT ISNULL(SUM(Credit-Debit),0) FROM dbo.CustomerAccountLedgerTb
WHERE CustomerId=@CustomerId;", connection, transaction))
            {
                command.Parameters.Add("@CustomerId", System.Data.SqlDbType.NVarChar, 50).Value =
                    (customerId ?? string.Empty).Trim();
                return Convert.ToDecimal(command.ExecuteScalar());
            }
        }
    }
}
