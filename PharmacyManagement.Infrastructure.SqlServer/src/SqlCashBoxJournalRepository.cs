/*
 * Records which cashier cash box owns a journal line with account code 1000, working inside a
 * connection and transaction supplied by the caller and never committing or rolling back itself.
 * LinkSaleCash runs after a sale entry is written: it finds the cashier's active box, checks the
 * sale's single 1000 line against the expected amount, and links that line to the box.
 * LinkSaleCancellationCash follows the original sale line's link and links the cancellation line
 * to the same box and cashier, pointing back at the original line. Journal and link reads use
 * UPDLOCK,HOLDLOCK, so checked rows and key ranges stay locked until the caller's transaction
 * ends.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    /// <summary>
    /// يعتمد قيود بيع نقدية قابلة للتدقيق داخل المعاملة الجارية ويربطها بصندوق الكاشير.
    /// </summary>
    public static class SqlCashBoxJournalRepository
    {
        /// <summary>
        /// The cancellation entry for the same source id must already exist in this transaction; if
        /// it does not, the method throws once the original sale proves to be box-linked.
        /// </summary>
        public static void LinkSaleCancellationCash(SqlConnection connection, SqlTransaction transaction, string originalInvoiceSourceId)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            if (transaction == null) throw new ArgumentNullException("transaction");
            if (string.IsNullOrWhiteSpace(originalInvoiceSourceId) || originalInvoiceSourceId.Length > 50)
                throw new InvalidOperationException("مرجع البيع الأصلي غير صالح لربط إلغاء النقد.");
            int linksMissing;
            // No link table means no linking at all, so the method returns without error.
            using (var schema = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo.CashBoxJournalLinksTb',N'U') IS NULL THEN 1 ELSE 0 END;", connection, transaction))
                linksMissing = Convert.ToInt32(schema.ExecuteScalar());
            if (linksMissing == 1) return;

            int originalLine;
            int cancellationLine;
            Guid boxId;
            string cashierEmployeeId;
            decimal originalDebit, originalCredit;
            // The LEFT JOIN keeps unlinked sale lines. A null CashBoxId therefore means a sale
            // that was never attributed to a box, while no row at all means the sale has no
            // account 1000 line.
            const string originalSql = @"SELECT l.JournalEntryLineId,k.CashBoxId,k.CashierEmployeeId,l.Debit,l.Credit
FROM dbo.JournalEntriesTb e WITH(UPDLOCK,HOLDLOCK)
JOIN dbo.JournalEntryLinesTb l WITH(UPDLOCK,HOLDLOCK) ON l.JournalEntryId=e.JournalEntryId
LEFT JOIN dbo.CashBoxJournalLinksTb k WITH(UPDLOCK,HOLDLOCK) ON k.JournalEntryLineId=l.JournalEntryLineId
WHERE e.SourceType=N'SalesInvoice' AND e.SourceId=@Source AND l.AccountCode=N'1000';";
            using (var find = new SqlCommand(originalSql, connection, transaction))
            {
                find.Parameters.Add("@Source", SqlDbType.NVarChar, 50).Value = originalInvoiceSourceId;
                using (var reader = find.ExecuteReader())
                {
                    if (!reader.Read()) return;
                    originalLine = reader.GetInt32(0);
                    bool missingCashLink = reader.IsDBNull(1);
                    boxId = missingCashLink ? Guid.Empty : reader.GetGuid(1);
                    cashierEmployeeId = missingCashLink ? null : reader.GetString(2);
                    originalDebit = reader.GetDecimal(3); originalCredit = reader.GetDecimal(4);
                    // This second Read runs before the unlinked check, so two or more account 1000
                    // lines throw even when none of them is linked.
                    if (reader.Read()) throw new InvalidOperationException("قيد البيع يحوي أكثر من سطر نقد؛ أُوقف إسناد الإلغاء للمراجعة.");
                    // An unlinked sale leaves its cancellation unlinked as well, and the column
                    // check below is skipped.
                    if (missingCashLink) return;
                }
            }

            // Only a box-linked sale reaches this point. Without the ReversesJournalEntryLineId
            // column the back-reference cannot be stored, so the cancellation is refused rather
            // than linked without it.
            using (var schema = new SqlCommand("SELECT CASE WHEN COL_LENGTH(N'dbo.CashBoxJournalLinksTb',N'ReversesJournalEntryLineId') IS NULL THEN 0 ELSE 1 END;", connection, transaction))
                if (Convert.ToInt32(schema.ExecuteScalar()) == 0)
                    throw new InvalidOperationException("يتطلب إلغاء بيع منسوب لصندوق ترحيل 0022؛ لم تُعتمد عملية الإلغاء.");

            using (var find = new SqlCommand(@"SELECT l.JournalEntryLineId,l.Debit,l.Credit
FROM dbo.JournalEntriesTb e WITH(UPDLOCK,HOLDLOCK)
JOIN dbo.JournalEntryLinesTb l WITH(UPDLOCK,HOLDLOCK) ON l.JournalEntryId=e.JournalEntryId
WHERE e.SourceType=N'SalesInvoiceCancellation' AND e.SourceId=@Source AND l.AccountCode=N'1000';", connection, transaction))
            {
                find.Parameters.Add("@Source", SqlDbType.NVarChar, 50).Value = originalInvoiceSourceId;
                using (var reader = find.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException("لا يوجد سطر إلغاء نقد مطابق لقيد البيع الأصلي.");
                    cancellationLine = reader.GetInt32(0);
                    // The cancellation line must mirror the original with its sides swapped. An
                    // original with Debit 120.00 and Credit 0 requires Debit 0 and Credit 120.00;
                    // Credit 119.99 or a second line throws.
                    if (reader.GetDecimal(1) != originalCredit || reader.GetDecimal(2) != originalDebit || reader.Read())
                        throw new InvalidOperationException("سطر إلغاء النقد لا يعكس قيمة البيع الأصلية؛ لم يُعتمد الإلغاء.");
                }
            }

            // An existing link for the cancellation line passes only if it names the same box,
            // cashier and original line, so a retried call does nothing. Any other existing link
            // raises error 51014, which surfaces as a SqlException. HOLDLOCK stops a concurrent
            // call from inserting the same line between the check and the insert.
            using (var link = new SqlCommand(@"IF EXISTS
    (SELECT 1 FROM dbo.CashBoxJournalLinksTb WITH(UPDLOCK,HOLDLOCK) WHERE JournalEntryLineId=@Line)
BEGIN
    IF NOT EXISTS(SELECT 1 FROM dbo.CashBoxJournalLinksTb WHERE JournalEntryLineId=@Line AND CashBoxId=@Box
        AND CashierEmployeeId=@Cashier AND ReversesJournalEntryLineId=@Original)
        THROW 51014,N'إلغاء النقد منسوب إلى صندوق أو قيد مختلف.',1;
END
ELSE
    INSERT dbo.CashBoxJournalLinksTb(JournalEntryLineId,CashBoxId,CashierEmployeeId,ReversesJournalEntryLineId)
    VALUES(@Line,@Box,@Cashier,@Original);", connection, transaction))
            {
                link.Parameters.Add("@Line", SqlDbType.Int).Value = cancellationLine;
                link.Parameters.Add("@Box", SqlDbType.UniqueIdentifier).Value = boxId;
                // Box and cashier come from the original line's link row, so the cancellation is
                // charged to the box linked to the sale.
                link.Parameters.Add("@Cashier", SqlDbType.NVarChar, 50).Value = cashierEmployeeId;
                link.Parameters.Add("@Original", SqlDbType.Int).Value = originalLine;
                link.ExecuteNonQuery();
            }
        }

        public static void LinkSaleCash(SqlConnection connection, SqlTransaction transaction,
            string invoiceSourceId, string cashierEmployeeId, string cashierName, decimal expectedCash)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            if (transaction == null) throw new ArgumentNullException("transaction");
            if (expectedCash < 0m) throw new InvalidOperationException("تحصيل البيع لا يمكن أن يكون سالبًا.");
            string cashier = (cashierEmployeeId ?? string.Empty).Trim();
            // Negative cash throws first. A blank cashier or zero cash then returns without
            // linking, before the length and source id checks can fail.
            if (cashier.Length == 0 || expectedCash == 0m) return;
            if (cashier.Length > 50 || string.IsNullOrWhiteSpace(invoiceSourceId))
                throw new InvalidOperationException("هوية الكاشير أو مرجع البيع غير صالح لربط الصندوق.");

            int schemaReady;
            using (var schema = new SqlCommand(@"SELECT CASE WHEN OBJECT_ID(N'dbo.CashBoxJournalLinksTb',N'U') IS NULL THEN 0 ELSE 1 END;", connection, transaction))
                schemaReady = Convert.ToInt32(schema.ExecuteScalar());
            if (schemaReady == 0) return;

            Guid boxId;
            // If no row comes back, whether because there is no assignment, the box is inactive or
            // the employee is unknown, the method returns without linking. Only the first row is
            // read.
            using (var command = new SqlCommand(@"SELECT b.CashBoxId,e.EmpName
FROM dbo.CashBoxAssignmentsTb a WITH(UPDLOCK,HOLDLOCK)
JOIN dbo.CashBoxesTb b WITH(UPDLOCK,HOLDLOCK) ON b.CashBoxId=a.CashBoxId
JOIN dbo.EmployeeTb1 e WITH(UPDLOCK,HOLDLOCK) ON e.EmpId=a.EmpId
WHERE a.EmpId=@Cashier AND b.IsActive=1;", connection, transaction))
            {
                command.Parameters.Add("@Cashier", SqlDbType.NVarChar, 50).Value = cashier;
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return;
                    boxId = reader.GetGuid(0);
                    // The caller's name is trimmed and compared ignoring case. A null cashierName
                    // becomes empty and fails the check unless the stored name is also empty.
                    if (!string.Equals(reader.GetString(1), (cashierName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("اسم الكاشير لا يطابق رقمه عند ربط الصندوق؛ حدّث اختيار الكاشير.");
                }
            }

            int cashLineId = 0;
            decimal cashDebit = 0m;
            const string lineSql = @"SELECT l.JournalEntryLineId,l.Debit,l.Credit
FROM dbo.JournalEntriesTb e WITH(UPDLOCK,HOLDLOCK)
JOIN dbo.JournalEntryLinesTb l WITH(UPDLOCK,HOLDLOCK) ON l.JournalEntryId=e.JournalEntryId
WHERE e.SourceType=N'SalesInvoice' AND e.SourceId=@Source AND l.AccountCode=N'1000';";
            using (var line = new SqlCommand(lineSql, connection, transaction))
            {
                line.Parameters.Add("@Source", SqlDbType.NVarChar, 50).Value = invoiceSourceId;
                using (var reader = line.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException("قيد البيع لا يحوي سطر التحصيل المتوقع للصندوق.");
                    cashLineId = reader.GetInt32(0); cashDebit = reader.GetDecimal(1);
                    decimal cashCredit = reader.GetDecimal(2);
                    // Exactly one account 1000 line is allowed, with Credit 0 and Debit equal to
                    // expectedCash. For example, expectedCash 75.50 accepts Debit 75.50, while
                    // Debit 75.00, any credit or a second line throws.
                    if (reader.Read() || cashCredit != 0m || cashDebit != expectedCash)
                        throw new InvalidOperationException("سطر نقد البيع لا يطابق التحصيل المعتمد؛ أُلغي ربط الصندوق والفاتورة.");
                }
            }

            // This is the same idempotent check as the cancellation link, raising error 51011 on a
            // conflicting existing link. The insert names no ReversesJournalEntryLineId, so this
            // path does not depend on that column.
            const string sql = @"IF EXISTS
    (SELECT 1 FROM dbo.CashBoxJournalLinksTb WITH(UPDLOCK,HOLDLOCK) WHERE JournalEntryLineId=@LineId)
BEGIN
    IF NOT EXISTS (SELECT 1 FROM dbo.CashBoxJournalLinksTb WHERE JournalEntryLineId=@LineId AND CashBoxId=@BoxId AND CashierEmployeeId=@Cashier)
        THROW 51011,N'سطر النقد مربوط بصندوق آخر؛ أُوقف تكرار الاعتماد.',1;
END
ELSE
    INSERT dbo.CashBoxJournalLinksTb(JournalEntryLineId,CashBoxId,CashierEmployeeId)
    VALUES(@LineId,@BoxId,@Cashier);";
            using (var command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add("@LineId", SqlDbType.Int).Value=cashLineId;
                command.Parameters.Add("@BoxId", SqlDbType.UniqueIdentifier).Value=boxId;
                command.Parameters.Add("@Cashier", SqlDbType.NVarChar, 50).Value=cashier;
                command.ExecuteNonQuery();
            }
        }
    }
}
