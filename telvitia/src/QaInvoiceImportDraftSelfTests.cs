/*
 * Runs a self-test of invoice import drafts against the restricted QA database, then removes
 * everything it wrote. It first snapshots total stock quantity and the journal and audit row
 * counts. It then saves a sale and a purchase that share one source invoice id, reads them back
 * field by field, and expects a repeated save and a mixed batch to be refused with nothing kept.
 * Every draft carries a per-run source system tag, which the finally block uses to delete them
 * before comparing the snapshot with live totals.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    internal static class QaInvoiceImportDraftSelfTests
    {
        internal static void Run(string backupPath)
        {
            // Refuses to run unless the connection profile is forced at build time and points at
            // the QA database, since the test writes and deletes rows.
            if (!RuntimeSettingsStore.IsBuildConnectionProfileForced ||
                Database.GetConnectionProfile().DatabaseName != "PharmacyManagement_qa")
                throw new InvalidOperationException("اختبار مسودات الفواتير يتطلب حزمة QA مقيدة.");

            // A fresh GUID tag isolates this run's drafts, so Count and the cleanup deletes touch
            // only rows saved here.
            string source = "QA-DRAFT-" + Guid.NewGuid().ToString("N");
            long quantity;
            long journals;
            long audits;
            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                // The backup check and the three snapshots happen before any draft is saved,
                // giving the baseline that the cleanup compares against.
                QaTaxPolicySelfTests.VerifyBackup(connection, backupPath);
                quantity = Scalar(connection, "SELECT COALESCE(SUM(CONVERT(BIGINT,MedQty)),0) FROM dbo.MedicineTb1;");
                journals = Scalar(connection, "SELECT COUNT_BIG(*) FROM dbo.JournalEntriesTb;");
                audits = Scalar(connection, "SELECT COUNT_BIG(*) FROM dbo.AuditLogTb;");
            }
            var drafts = new InvoiceImportDraftService(
                new SqlInvoiceImportDraftRepository(Database.CreateConnection),
                actor => actor.UserRole == "Manager");
            var verifier = new OperationActor { UserName = "QA draft verifier", UserRole = "Manager" };
            try
            {
                // The two rows share a source id but differ in kind. They must become two separate
                // drafts, showing that sale and purchase ids do not collide.
                var rows = new[]
                {
                    Row("SAME-001", ImportedInvoiceKind.Sale, 1, 12.345678901234567890123456m),
                    Row("SAME-001", ImportedInvoiceKind.Purchase, 1, 12.345678901234567890123456m)
                };
                var candidates = InvoiceImportValidation.Validate(InvoiceImportMode.Draft, source, rows);
                var ids = drafts.SaveBatch(candidates, verifier);
                if (ids.Count != 2 || ids[0] == ids[1])
                    throw new InvalidOperationException("لم تُحفظ مسودتا البيع والشراء مستقلتين.");
                var listed = drafts.ListRecent(verifier);
                if (!listed.Any(item => item.DraftId == ids[0]) || !listed.Any(item => item.DraftId == ids[1]))
                    throw new InvalidOperationException("المسودات المحفوظة لا تظهر في قائمة المراجعة.");
                foreach (var id in ids)
                {
                    var detail = drafts.Get(id, verifier);
                    // The price has 26 significant digits and the barcode has leading zeros. Any
                    // rounding or numeric conversion during save and read therefore shows up as a
                    // mismatch.
                    if (detail == null || detail.Status != "Draft" || detail.ApprovedReference != null ||
                        detail.Candidate.Lines.Count != 1 || detail.Candidate.Lines[0].UnitPrice != 12.345678901234567890123456m ||
                        detail.Candidate.Lines[0].Barcode != "000123" || detail.Candidate.PartyReference != "C-001" ||
                        detail.Candidate.TaxRatePercent != 0m ||
                        detail.Candidate.PaymentMethod != (detail.Candidate.Kind == ImportedInvoiceKind.Sale ? "Cash" : "Payable") ||
                        detail.Candidate.Lines[0].BatchNumber != "B-01" ||
                        detail.Candidate.Lines[0].ExpiryDate != new DateTime(2027, 1, 1))
                        throw new InvalidOperationException("قراءة مسودة QA غيّرت السعر أو الباركود أو بيانات الاعتماد أو حالة المسودة.");
                }

                bool duplicateRejected = false;
                // Only an InvalidOperationException whose message contains the expected Arabic
                // phrase counts as a rejection. Any other exception escapes and fails the run.
                try { drafts.SaveBatch(candidates, verifier); }
                catch (InvalidOperationException ex) when (ex.Message.Contains("مسودة محفوظة")) { duplicateRejected = true; }
                if (!duplicateRejected) throw new InvalidOperationException("تكرار مسودة مصدر محفوظة لم يُرفض.");
                // NEW-002 is new, but SAME-001 is already saved as a sale. The whole batch must
                // fail, and NEW-002 must not be left behind.
                var mixed = InvoiceImportValidation.Validate(InvoiceImportMode.Draft, source, new[]
                {
                    Row("NEW-002", ImportedInvoiceKind.Sale, 1, 12.345678901234567890123456m),
                    Row("SAME-001", ImportedInvoiceKind.Sale, 1, 12.345678901234567890123456m)
                });
                duplicateRejected = false;
                try { drafts.SaveBatch(mixed, verifier); }
                catch (InvalidOperationException ex) when (ex.Message.Contains("مسودة محفوظة")) { duplicateRejected = true; }
                if (!duplicateRejected || Count(source, "NEW-002") != 0)
                    throw new InvalidOperationException("فشل تراجع كامل دفعة المسودات عند تكرار أحد المصادر.");
                // Exactly the two drafts from the first save must remain after both refused saves.
                if (Count(source, null) != 2)
                    throw new InvalidOperationException("تكرار المسودات غيّر العدد المحفوظ.");
                Console.WriteLine("PASS: QA draft save/read, exact decimal, sale/purchase namespace, duplicate and batch rollback.");
            }
            finally
            {
                // This block runs even when a check above throws, so test drafts are removed on
                // failure too.
                using (var connection = Database.CreateConnection())
                {
                    connection.Open();
                    using (var transaction = connection.BeginTransaction())
                    try
                    {
                        // Lines go first because they are located through the join to their draft
                        // rows. Deleting the drafts first would leave nothing to join on.
                        using (var command = new SqlCommand(@"DELETE l FROM dbo.InvoiceImportDraftLinesTb l
JOIN dbo.InvoiceImportDraftsTb d ON d.DraftId=l.DraftId WHERE d.SourceSystem=@System;", connection, transaction))
                        { command.Parameters.Add("@System", SqlDbType.NVarChar, 100).Value = source; command.ExecuteNonQuery(); }
                        using (var command = new SqlCommand("DELETE FROM dbo.InvoiceImportDraftsTb WHERE SourceSystem=@System;", connection, transaction))
                        { command.Parameters.Add("@System", SqlDbType.NVarChar, 100).Value = source; command.ExecuteNonQuery(); }
                        transaction.Commit();
                    }
                    catch { transaction.Rollback(); throw; }
                    // After cleanup, no draft may remain, and the stock total and journal and
                    // audit counts must equal the snapshot. This shows the drafts changed none of
                    // them.
                    if (Count(source, null) != 0 ||
                        Scalar(connection, "SELECT COALESCE(SUM(CONVERT(BIGINT,MedQty)),0) FROM dbo.MedicineTb1;") != quantity ||
                        Scalar(connection, "SELECT COUNT_BIG(*) FROM dbo.JournalEntriesTb;") != journals ||
                        Scalar(connection, "SELECT COUNT_BIG(*) FROM dbo.AuditLogTb;") != audits)
                        throw new InvalidOperationException("مسودات QA تركت أثرًا ماليًا أو سجلًا بعد التنظيف.");
                }
            }
            Console.WriteLine("PASS: QA draft cleanup; retained draft/stock/journal/audit changes=0.");
        }

        /// <summary>
        /// Builds one fixed line. The payment method follows the kind, matching the value the
        /// read-back check expects.
        /// </summary>
        private static InvoiceImportRow Row(string id, ImportedInvoiceKind kind, int line, decimal price)
        {
            return new InvoiceImportRow
            {
                SourceInvoiceId = id, Kind = kind, LineNumber = line, InvoiceDate = new DateTime(2026, 9, 29),
                PartyName = "عميل أو مورد QA", CurrencyCode = "YER", MedicineName = "باراسيتامول 500 mg",
                Barcode = "000123", Quantity = 1.25m, UnitPrice = price, PartyReference = "C-001",
                PartyPhone = "000000000", InvoiceDiscountPercent = 2.5m, TaxRatePercent = 0m,
                PriceTaxMode = "Inclusive", Notes = "QA review", PaymentMethod = kind == ImportedInvoiceKind.Sale ? "Cash" : "Payable",
                ProductionDate = new DateTime(2025, 1, 1), ExpiryDate = new DateTime(2027, 1, 1),
                BatchNumber = "B-01", Gtin = "01234567890128", SerialNumber = "SER-01"
            };
        }

        private static long Scalar(SqlConnection connection, string sql)
        {
            // Convert.ToInt64 takes both the BIGINT sum and COUNT_BIG results. COALESCE keeps the
            // sum from being NULL when the table is empty.
            using (var command = new SqlCommand(sql, connection)) return Convert.ToInt64(command.ExecuteScalar());
        }

        /// <summary>
        /// A null source counts every draft under the system tag, while a value narrows the count
        /// to one source invoice id. Each call opens its own connection.
        /// </summary>
        private static int Count(string system, string source)
        {
            using (var connection = Database.CreateConnection())
            using (var command = new SqlCommand(@"SELECT COUNT(*) FROM dbo.InvoiceImportDraftsTb
WHERE SourceSystem=@System AND (@Source IS NULL OR SourceInvoiceId=@Source);", connection))
            {
                command.Parameters.Add("@System", SqlDbType.NVarChar, 100).Value = system;
                // A null source is sent as DBNull so that the SQL "@Source IS NULL" test matches.
                command.Parameters.Add("@Source", SqlDbType.NVarChar, 100).Value = source ?? (object)DBNull.Value;
                connection.Open();
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }
    }
}
