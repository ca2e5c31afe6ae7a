/*
 * Records which external invoices have already been posted and checks that an imported invoice
 * still matches the live currency and tax settings before it is approved. Each registry and guard
 * method runs on the caller's connection and transaction, so its insert, update or locking read
 * commits or rolls back together with the invoice posting. The registry rejects a second posting
 * of the same source invoice. The guard compares the import's expectations against the database
 * and marks a saved draft approved. Two QA suites check that duplicates are refused, that retries
 * and re-approvals change nothing, and that cancelling restores stock and balances the journal.
 */
using System;
using System.Data.SqlClient;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// Writes one row per posted imported invoice. The database's unique key on that table is what
    /// blocks a source invoice from being imported twice.
    /// </summary>
    internal static class ImportedInvoiceSourceRegistry
    {
        /// <summary>
        /// Call inside the same transaction that posts the invoice, so a rollback also removes the
        /// source row and the invoice can be imported again.
        /// </summary>
        internal static void Record(SqlConnection connection, SqlTransaction transaction, string kind, string sourceSystem, string sourceInvoiceId, string postedReference)
        {
            // A source identity that does not normalize is not an error here: the method records
            // nothing and returns, so invoices without a source identity post with no duplicate
            // check.
            if (!InvoiceImportSourceIdentity.TryNormalize(sourceSystem, sourceInvoiceId, out sourceSystem, out sourceInvoiceId)) return;
            // The comparison is exact and case-sensitive, so "sale" is rejected. The accepted
            // values fit the 8-character @Kind parameter.
            if (kind != "Sale" && kind != "Purchase") throw new ArgumentException("Invalid imported invoice kind.", nameof(kind));
            // The 100-character limit matches the @PostedReference parameter size, so a longer
            // reference fails here instead of being cut off by the parameter.
            if (string.IsNullOrWhiteSpace(postedReference) || postedReference.Length > 100) throw new InvalidOperationException("مرجع الفاتورة المعتمدة غير صالح لاستيرادها.");

            // The QA test inserts "Sale" and "Purchase" rows with the same system and id "A-1" and
            // expects both to succeed, so uniqueness includes InvoiceKind.
            const string sql = @"INSERT dbo.ImportedInvoiceSourceTb
(SourceSystem, InvoiceKind, SourceInvoiceId, PostedReference)
VALUES (@System, @Kind, @SourceId, @PostedReference);";
            try
            {
                using (var cmd = new SqlCommand(sql, connection, transaction))
                {
                    cmd.Parameters.Add("@System", System.Data.SqlDbType.NVarChar, 100).Value = sourceSystem;
                    cmd.Parameters.Add("@Kind", System.Data.SqlDbType.NVarChar, 8).Value = kind;
                    cmd.Parameters.Add("@SourceId", System.Data.SqlDbType.NVarChar, 100).Value = sourceInvoiceId;
                    cmd.Parameters.Add("@PostedReference", System.Data.SqlDbType.NVarChar, 100).Value = postedReference;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqlException sqlException) when (sqlException.Number == 2627 || sqlException.Number == 2601)
            {
                // SQL Server errors 2627 and 2601 are unique-constraint and unique-index
                // violations, meaning this source invoice is already recorded. The QA test
                // recognises this case by a phrase in this message, so rewording it breaks that
                // test.
                throw new InvalidOperationException("هذه الفاتورة من النظام المصدر معتمدة سابقًا؛ لا يمكن استيرادها مرتين.", sqlException);
            }
            catch (SqlException sqlException) when (sqlException.Number == 208)
            {
                // Error 208 is SQL Server's invalid object name, raised here when the import table
                // does not exist in this database.
                throw new InvalidOperationException("مخطط استيراد الفواتير غير مثبت؛ تعذر اعتماد الفاتورة المستوردة.", sqlException);
            }
        }

    }

    /// <summary>
    /// Compares what an imported invoice or draft expected against the live settings, inside the
    /// approval transaction, and throws on any mismatch instead of converting values.
    /// </summary>
    internal static class ImportedInvoiceApprovalGuard
    {
        /// <summary>
        /// A blank expected code skips the check entirely, so a direct import with no currency
        /// passes whatever the system currency is.
        /// </summary>
        internal static void EnsureCurrency(SqlConnection connection, SqlTransaction transaction, string expectedCode)
        {
            if (string.IsNullOrWhiteSpace(expectedCode)) return;
            EnsureCurrencyCore(connection, transaction, expectedCode, "عملة الفاتورة المستوردة لا تطابق عملة النظام الحالية؛ لا يحدث تحويل تلقائي.");
        }

        /// <summary>
        /// Unlike EnsureCurrency, only null skips the check here. An empty, whitespace or over-long
        /// code on a draft is treated as corrupt and throws.
        /// </summary>
        internal static void EnsureDraftCurrency(SqlConnection connection, SqlTransaction transaction, string expectedCode)
        {
            if (expectedCode == null) return;
            // Length is measured after trimming, so "  USD  " counts as 3 characters and passes.
            if (string.IsNullOrWhiteSpace(expectedCode) || expectedCode.Trim().Length > 10)
                throw new InvalidOperationException("عملة مسودة البيع غير صالحة. راجع إعدادات العملات.");
            EnsureCurrencyCore(connection, transaction, expectedCode, "تغيرت عملة النظام منذ إعداد المسودة. افتح فاتورة جديدة بالعملة الصحيحة؛ لا يحدث تحويل تلقائي.");
        }

        /// <summary>
        /// Shared by both currency checks. Only the message differs, so each caller can say whether
        /// the currency changed since the draft was prepared.
        /// </summary>
        private static void EnsureCurrencyCore(SqlConnection connection, SqlTransaction transaction, string expectedCode, string mismatchMessage)
        {
            // HOLDLOCK keeps the read lock until the caller's transaction ends, so the system
            // currency cannot change between this check and the commit of the invoice it guards.
            const string sql = @"SELECT TOP (1) CurrencyCode FROM dbo.CurrencySettingsTb WITH (HOLDLOCK)
WHERE IsSystemCurrency=1 ORDER BY CurrencyId;";
            using (var cmd = new SqlCommand(sql, connection, transaction))
            {
                // No row or a NULL value both become an empty string, which never equals a trimmed
                // non-blank expected code, so a missing system currency always fails the check.
                var code = Convert.ToString(cmd.ExecuteScalar())?.Trim() ?? string.Empty;
                // Both sides are trimmed and compared ignoring case: " usd " matches "USD", but
                // "USD" does not match "EUR".
                if (!string.Equals(code, expectedCode.Trim(), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(mismatchMessage);
            }
        }

        /// <summary>
        /// A sale import must state both the tax rate and the price mode, or neither. Stating only
        /// one of them is rejected.
        /// </summary>
        internal static void EnsureSalesTax(SqlConnection connection, SqlTransaction transaction, decimal? expectedRate, string priceMode)
        {
            // With no rate and a blank mode the check is skipped. Any other combination must have
            // a rate and exactly "Inclusive".
            if (!expectedRate.HasValue && string.IsNullOrWhiteSpace(priceMode)) return;
            if (!expectedRate.HasValue || priceMode != "Inclusive")
                throw new InvalidOperationException("يجب تحديد ضريبة البيع المستورد وسعره الشامل صراحة قبل الاعتماد.");
            var current = AccountingService.GetEffectiveTaxRate(connection, transaction);
            // Decimal equality ignores scale, so an expected 15.0 matches a current 15.00, but 15
            // against 14.99 throws.
            if (expectedRate.Value != current)
                throw new InvalidOperationException("ضريبة الفاتورة المستوردة تختلف عن السياسة الفعالة؛ راجعها قبل الاعتماد دون تبديل قيمتها.");
        }

        internal static void EnsurePurchaseTax(SqlConnection connection, SqlTransaction transaction, decimal? expectedRate)
        {
            if (!expectedRate.HasValue) return;
            var current = AccountingService.GetEffectiveTaxRate(connection, transaction);
            if (expectedRate.Value != current)
                throw new InvalidOperationException("ضريبة الشراء المستورد تختلف عن السياسة الفعالة؛ لم تتغير قيم الفاتورة أو القيد.");
        }

        /// <summary>
        /// Moves a saved draft to Approved in the caller's transaction. Any failure here undoes the
        /// posting done in that same transaction.
        /// </summary>
        internal static void MarkDraftApproved(SqlConnection connection, SqlTransaction transaction, Guid? draftId, string kind, string sourceSystem, string sourceInvoiceId, string postedReference)
        {
            if (!draftId.HasValue) return;
            // A null draft id means a direct import and is skipped above. An empty GUID or a blank
            // reference is rejected before any database work.
            if (draftId.Value == Guid.Empty || string.IsNullOrWhiteSpace(postedReference)) throw new InvalidOperationException("معرّف المسودة أو مرجع اعتمادها غير صالح.");
            if (!InvoiceImportSourceIdentity.TryNormalize(sourceSystem, sourceInvoiceId, out sourceSystem, out sourceInvoiceId))
                throw new InvalidOperationException("تعذر اعتماد مسودة دون هوية فاتورة مصدر.");
            // The WHERE clause matches the draft's source identity and kind as well as its id, and
            // requires Status Draft. A draft that was already approved, or whose identity differs,
            // matches no rows.
            const string sql = @"UPDATE dbo.InvoiceImportDraftsTb
SET Status=N'Approved',ApprovedReference=@Reference,ApprovedAtUtc=SYSUTCDATETIME()
WHERE DraftId=@Id AND SourceSystem=@System AND InvoiceKind=@Kind
AND SourceInvoiceId=@SourceId AND Status=N'Draft';";
            using (var cmd = new SqlCommand(sql, connection, transaction))
            {
                cmd.Parameters.Add("@Id", System.Data.SqlDbType.UniqueIdentifier).Value = draftId.Value;
                cmd.Parameters.Add("@System", System.Data.SqlDbType.NVarChar, 100).Value = sourceSystem;
                cmd.Parameters.Add("@Kind", System.Data.SqlDbType.NVarChar, 8).Value = kind;
                cmd.Parameters.Add("@SourceId", System.Data.SqlDbType.NVarChar, 100).Value = sourceInvoiceId;
                cmd.Parameters.Add("@Reference", System.Data.SqlDbType.NVarChar, 100).Value = postedReference;
                // Any count other than exactly one throws. This is how a second ApproveDraft of
                // the same draft is refused, as the draft QA test expects.
                if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("المسودة تغيرت أو اعتُمدت سابقًا؛ أُلغيت العملية المالية كاملة.");
            }
        }

    }

    /// <summary>
    /// Checks the source registry's duplicate rejection, its per-kind keys and its rollback,
    /// without keeping any row.
    /// </summary>
    internal static class ImportedInvoiceRegistryQaSelfTests
    {
        internal static void Run()
        {
            using (var conn = Database.CreateConnection())
            {
                conn.Open();
                // Runs only when the connected database name is exactly "PharmacyManagement_qa".
                // The comparison is ordinal and case-sensitive.
                using (var db = new SqlCommand("SELECT DB_NAME()", conn))
                    if (!string.Equals(Convert.ToString(db.ExecuteScalar()), "PharmacyManagement_qa", StringComparison.Ordinal))
                        throw new InvalidOperationException("فحص الاستيراد مسموح على PharmacyManagement_qa فقط.");
                // A fresh GUID in the source system name keeps this run's rows apart from any
                // earlier rows, so the counts only see rows this run adds.
                var source = "QA-IMPORT-" + Guid.NewGuid().ToString("N");
                // Counted before the transaction opens, so the closing check can compare the
                // committed state before and after.
                var before = Count(conn, source);
                using (var tx = conn.BeginTransaction())
                {
                    try
                    {
                        ImportedInvoiceSourceRegistry.Record(conn, tx, "Sale", source, "A-1", "QA-sale");
                        ImportedInvoiceSourceRegistry.Record(conn, tx, "Purchase", source, "A-1", "QA-purchase");
                        // The transaction is passed here because a command on a connection with an
                        // open local transaction must be enlisted in it.
                        if (Count(conn, source, tx) != 2) throw new InvalidOperationException("مصدر البيع والشراء لم يُسجل داخل المعاملة.");
                        var duplicateDenied = false;
                        // Only an InvalidOperationException whose message carries Record's
                        // duplicate phrase counts as a refusal. Any other error escapes and fails
                        // the test.
                        try { ImportedInvoiceSourceRegistry.Record(conn, tx, "Sale", source, "A-1", "QA-sale-duplicate"); }
                        catch (InvalidOperationException ex) when (ex.Message.Contains("معتمدة سابقًا")) { duplicateDenied = true; }
                        if (!duplicateDenied) throw new InvalidOperationException("تكرار مصدر فاتورة البيع لم يُرفض.");
                    }
                    finally { tx.Rollback(); }
                }
                // The rollback in the finally block must have removed both rows, so the count
                // outside the transaction is back to its starting value.
                if (Count(conn, source) != before) throw new InvalidOperationException("اختبار مصدر الفاتورة ترك سجلًا دائمًا بعد التراجع.");
                Console.WriteLine("PASS: QA import source uniqueness, kind namespace and rollback; retained rows=0.");
            }
        }
        /// <summary>
        /// The transaction is optional: null for reads outside a transaction, and the open
        /// transaction for reads inside one.
        /// </summary>
        private static int Count(SqlConnection connection, string system, SqlTransaction transaction = null)
        {
            using (var cmd = new SqlCommand("SELECT COUNT(*) FROM dbo.ImportedInvoiceSourceTb WHERE SourceSystem=@Source", connection, transaction))
            {
                cmd.Parameters.Add("@Source", System.Data.SqlDbType.NVarChar, 100).Value = system;
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }
    }

    /// <summary>
    /// End-to-end QA of imported sales on an owned temporary clone. It runs a direct import with a
    /// retry, then a saved draft with a re-approval, and cancels each invoice it posts.
    /// </summary>
    internal static class QaImportedSaleSelfTests
    {
        internal static void Run(string backupPath, string ownerToken)
        {
            // Returns the expected clone database name for the owner token. The connection's
            // database must equal that name exactly.
            var expected = QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            Console.WriteLine("QA imported sale: profile accepted.");
            string medicine;
            int price;
            int originalStock;
            string currency;
            decimal tax;
            using (var conn = Database.CreateConnection())
            {
                conn.Open();
                if (!string.Equals(conn.Database, expected, StringComparison.Ordinal))
                    throw new InvalidOperationException("Connected database is not the owned QA clone.");
                QaTaxPolicySelfTests.VerifyBackup(conn, backupPath);
                using (var cmd = new SqlCommand(@"SELECT TOP (1) CurrencyCode FROM dbo.CurrencySettingsTb
WHERE IsSystemCurrency=1 ORDER BY CurrencyId;", conn))
                    currency = Convert.ToString(cmd.ExecuteScalar());
                tax = AccountingService.GetEffectiveTaxRate(conn, null);
                if (string.IsNullOrWhiteSpace(currency)) throw new InvalidOperationException("عملة النظام غير محددة في QA.");
                Console.WriteLine("QA imported sale: backup verified.");
                // Needs more than one unit in stock, a positive price and a future expiry date.
                // Ordering by name makes repeated runs on the same data pick the same item.
                using (var cmd = new SqlCommand("SELECT TOP(1) MedName,Sprice,MedQty FROM dbo.MedicineTb1 WHERE MedQty>1 AND Sprice>0 AND ExpDate>GETDATE() ORDER BY MedName", conn))
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException("لا يوجد صنف مناسب لاختبار بيع QA.");
                    medicine = Convert.ToString(reader[0]); price = Convert.ToInt32(reader[1]); originalStock = Convert.ToInt32(reader[2]);
                    Console.WriteLine("QA imported sale: stock fixture found.");
                }
            }
            var sourceSystem = "QA-ImportedSale";
            var sourceId = Guid.NewGuid().ToString("N");
            string reference = null;
            var cancelled = false;
            // Approval and cancellation read the actor from SessionContext, so the session must
            // stay open until the cleanup cancel in the finally block has run.
            SessionContext.Start("QA import verification", "Manager", null);
            try
            {
                // The invoice goes through a real XLSX write and read, so the file parser is
                // tested along with the approval service.
                var candidate = ReadInvoiceFromXlsx(sourceSystem, sourceId, medicine, price, currency, tax, InvoiceImportMode.ImportAndApprove, "QA approved import mapping test");
                Console.WriteLine("QA imported sale: issuing.");
                var result = ApplicationServices.InvoiceImportApprovals.Approve(candidate, new OperationActor { UserName = SessionContext.CurrentUser, UserRole = SessionContext.CurrentRole });
                Console.WriteLine("QA imported sale: issued.");
                reference = result.PostedReference;
                // Stock is read on a separate connection after approval, so it shows the committed
                // quantity. Exactly one unit must have left.
                if (string.IsNullOrWhiteSpace(reference) || Stock(medicine) != originalStock - 1) throw new InvalidOperationException("البيع المستورد لم يخصم وحدة واحدة.");
                if (SourceCount(sourceSystem, sourceId) != 1) throw new InvalidOperationException("هوية المصدر لم تُحفظ مع البيع.");
                // Approving the same candidate again stands in for a lost response. It must return
                // the first reference and change neither the source count nor the stock.
                var retry = ApplicationServices.InvoiceImportApprovals.Approve(candidate, new OperationActor { UserName = SessionContext.CurrentUser, UserRole = SessionContext.CurrentRole });
                if (retry.PostedReference != reference || SourceCount(sourceSystem, sourceId) != 1 || Stock(medicine) != originalStock - 1)
                    throw new InvalidOperationException("Retry after a lost import approval response did not return the original invoice exactly once.");
                VerifyJournal(reference, false);
                Cancel(reference, "QA imported sale reversal");
                cancelled = true;
                if (Stock(medicine) != originalStock) throw new InvalidOperationException("إلغاء البيع المستورد لم يُعد الرصيد.");
                // The source row must survive cancellation, so a cancelled invoice still cannot be
                // imported again under the same source identity.
                if (SourceCount(sourceSystem, sourceId) != 1) throw new InvalidOperationException("إلغاء الفاتورة أزال مانع تكرار الاستيراد.");
                VerifyJournal(reference, true);
                Console.WriteLine("Retained direct QA invoice=" + reference + "; source=" + sourceSystem + "/" + sourceId);
                Console.WriteLine("PASS: QA imported sale retry returned the original reference, cancellation restored stock; source key retained.");
                // Runs last, after the direct invoice is cancelled and the stock is back to
                // originalStock, which the draft checks take as their baseline.
                VerifyDraftApproval(medicine, price, currency, tax, originalStock);
            }
            finally
            {
                // Cancels an issued invoice only if the main path did not reach its own cancel.
                // The inner finally clears the session even if this cancel throws.
                try { if (reference != null && !cancelled) Cancel(reference, "QA imported sale cleanup"); }
                finally { SessionContext.Clear(); }
            }
        }

        /// <summary>
        /// Checks that saving a draft changes nothing, and that approving it posts the invoice,
        /// deducts stock, records the source and stamps the draft in one step.
        /// </summary>
        private static void VerifyDraftApproval(string medicine, int price, string currency, decimal tax, int originalStock)
        {
            var sourceSystem = "QA-ImportedDraft-" + Guid.NewGuid().ToString("N");
            var sourceId = "D-" + Guid.NewGuid().ToString("N");
            Guid? draftId = null;
            string reference = null;
            var cancelled = false;
            var actor = new OperationActor { UserName = SessionContext.CurrentUser, UserRole = SessionContext.CurrentRole };
            try
            {
                var candidate = ReadInvoiceFromXlsx(sourceSystem, sourceId, medicine, price, currency, tax, InvoiceImportMode.Draft, "QA draft approval transaction test");
                // SaveBatch returns ids in the order of the candidates passed in, so index 0 is
                // this draft's id.
                draftId = ApplicationServices.InvoiceImportDrafts.SaveBatch(new[] { candidate }, actor)[0];
                if (ApplicationServices.InvoiceImportDrafts.Get(draftId.Value, actor).Status != "Draft" || Stock(medicine) != originalStock)
                    throw new InvalidOperationException("حفظ المسودة غيّر الرصيد أو حالتها قبل الاعتماد.");
                var result = ApplicationServices.InvoiceImportApprovals.ApproveDraft(draftId.Value, actor);
                reference = result.PostedReference;
                if (result.DraftId != draftId || SourceCount(sourceSystem, sourceId) != 1 || Stock(medicine) != originalStock - 1)
                    throw new InvalidOperationException("اعتماد المسودة لم يسجل الفاتورة والمخزون والمصدر معًا.");
                var stored = ApplicationServices.InvoiceImportDrafts.Get(draftId.Value, actor);
                if (stored.Status != "Approved" || stored.ApprovedReference != reference)
                    throw new InvalidOperationException("لم تنتقل المسودة إلى معتمدة بنفس مرجع الفاتورة.");
                var duplicateDenied = false;
                // The second approval is expected to throw because MarkDraftApproved matches no
                // row once the status is Approved. Any InvalidOperationException counts as a
                // refusal.
                try { ApplicationServices.InvoiceImportApprovals.ApproveDraft(draftId.Value, actor); }
                catch (InvalidOperationException) { duplicateDenied = true; }
                if (!duplicateDenied || SourceCount(sourceSystem, sourceId) != 1 || Stock(medicine) != originalStock - 1)
                    throw new InvalidOperationException("إعادة اعتماد المسودة غيّرت المخزون أو أنشأت مصدرًا آخر.");
                VerifyJournal(reference, false);
                Cancel(reference, "QA imported draft reversal");
                cancelled = true;
                if (Stock(medicine) != originalStock) throw new InvalidOperationException("إلغاء الفاتورة المعتمدة من مسودة لم يعد المخزون.");
                VerifyJournal(reference, true);
                Console.WriteLine("Retained draft QA invoice=" + reference + "; source=" + sourceSystem + "/" + sourceId);
                Console.WriteLine("PASS: QA saved draft approved atomically, duplicate denied, cancellation restored stock.");
            }
            finally
            {
                try
                {
                    if (!cancelled)
                    {
                        // If no reference was captured, the source table is checked, so an invoice
                        // posted for this source before an exception is still cancelled.
                        var cleanupReference = reference ?? PostedReference(sourceSystem, sourceId);
                        if (!string.IsNullOrWhiteSpace(cleanupReference)) Cancel(cleanupReference, "QA imported draft cleanup");
                    }
                }
                finally { if (draftId != null) DeleteQaDraft(draftId.Value); }
            }
        }

        /// <summary>
        /// Builds a one-row sale workbook, saves it to a temporary file and parses it back with the
        /// production reader. The parsed invoice is returned only if it survived the trip
        /// unchanged.
        /// </summary>
        private static InvoiceImportCandidate ReadInvoiceFromXlsx(string sourceSystem, string sourceId, string medicine, int price, string currency, decimal tax, InvoiceImportMode mode, string notes)
        {
            using (var table = InvoiceImportWorkbook.CreateTemplate(false))
            {
                // Values are positional in the template's column order. Date and numbers use the
                // invariant culture, so the file does not depend on the machine's regional
                // settings.
                table.Rows.Add("بيع", sourceId, "1", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    "عميل QA نقدي", currency, medicine, "000123", "1", price.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    "0", "000000000", "0", tax.ToString(System.Globalization.CultureInfo.InvariantCulture), "شامل", notes, "", "", "", "", "", "نقدي");
                var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pharmacy-qa-invoice-import-" + Guid.NewGuid().ToString("N") + ".xlsx");
                try
                {
                    // CreateNew fails if the random path already exists rather than overwriting
                    // it. Opening with no sharing keeps the file closed to others while it is
                    // written.
                    using (var stream = new System.IO.FileStream(path, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
                        ExcelWorkbookWriter.Write(table, table.TableName, stream);
                    var invoices = InvoiceImportWorkbook.Read(path, mode, sourceSystem);
                    // The barcode is compared as the text "000123", so a reader that parsed it as
                    // a number and dropped the leading zeros ("123") fails this check.
                    if (invoices.Count != 1 || invoices[0].SourceInvoiceId != sourceId || invoices[0].Lines.Count != 1 || invoices[0].Lines[0].MedicineName != medicine || invoices[0].Lines[0].Barcode != "000123")
                        throw new InvalidOperationException("قراءة ملف XLSX الفعلي غيّرت معرف الفاتورة أو بيانات الصنف.");
                    return invoices[0];
                }
                finally { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); }
            }
        }

        /// <summary>
        /// Looks up the reference that Record stored for a sale source. The result is empty when no
        /// row exists.
        /// </summary>
        private static string PostedReference(string system, string sourceId)
        {
            using (var conn = Database.CreateConnection())
            using (var cmd = new SqlCommand(@"SELECT PostedReference FROM dbo.ImportedInvoiceSourceTb
WHERE SourceSystem=@System AND InvoiceKind=N'Sale' AND SourceInvoiceId=@SourceId;", conn))
            {
                cmd.Parameters.Add("@System", System.Data.SqlDbType.NVarChar, 100).Value = system;
                cmd.Parameters.Add("@SourceId", System.Data.SqlDbType.NVarChar, 100).Value = sourceId;
                conn.Open();
                return Convert.ToString(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Deletes the draft's lines and then its header in one transaction, so they are removed
        /// together or not at all.
        /// </summary>
        private static void DeleteQaDraft(Guid id)
        {
            using (var conn = Database.CreateConnection())
            {
                conn.Open();
                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {
                        using (var cmd = new SqlCommand("DELETE dbo.InvoiceImportDraftLinesTb WHERE DraftId=@Id;", conn, transaction))
                        { cmd.Parameters.Add("@Id", System.Data.SqlDbType.UniqueIdentifier).Value = id; cmd.ExecuteNonQuery(); }
                        using (var cmd = new SqlCommand("DELETE dbo.InvoiceImportDraftsTb WHERE DraftId=@Id;", conn, transaction))
                        { cmd.Parameters.Add("@Id", System.Data.SqlDbType.UniqueIdentifier).Value = id; cmd.ExecuteNonQuery(); }
                        transaction.Commit();
                    }
                    catch { transaction.Rollback(); throw; }
                }
            }
        }

        /// <summary>
        /// Reads five counts for one invoice reference: original entries, cancellation entries,
        /// original lines, unbalanced entries, and accounts that do not net to zero across the
        /// original and its cancellation.
        /// </summary>
        private static void VerifyJournal(string reference, bool cancelled)
        {
            using (var conn = Database.CreateConnection())
            using (var cmd = new SqlCommand(@"SELECT
(SELECT COUNT(*) FROM dbo.JournalEntriesTb WHERE SourceId=@Reference AND SourceType=N'SalesInvoice'),
(SELECT COUNT(*) FROM dbo.JournalEntriesTb WHERE SourceId=@Reference AND SourceType=N'SalesInvoiceCancellation'),
(SELECT COUNT(*) FROM dbo.JournalEntryLinesTb l JOIN dbo.JournalEntriesTb e ON e.JournalEntryId=l.JournalEntryId
 WHERE e.SourceId=@Reference AND e.SourceType=N'SalesInvoice'),
(SELECT COUNT(*) FROM (SELECT e.JournalEntryId FROM dbo.JournalEntryLinesTb l
 JOIN dbo.JournalEntriesTb e ON e.JournalEntryId=l.JournalEntryId
 WHERE e.SourceId=@Reference AND e.SourceType IN (N'SalesInvoice',N'SalesInvoiceCancellation')
 GROUP BY e.JournalEntryId HAVING SUM(l.Debit-l.Credit)<>0) entries),
(SELECT COUNT(*) FROM (SELECT l.AccountCode FROM dbo.JournalEntryLinesTb l
 JOIN dbo.JournalEntriesTb e ON e.JournalEntryId=l.JournalEntryId
 WHERE e.SourceId=@Reference AND e.SourceType IN (N'SalesInvoice',N'SalesInvoiceCancellation')
 GROUP BY l.AccountCode HAVING SUM(l.Debit-l.Credit)<>0) accounts);", conn))
            {
                cmd.Parameters.Add("@Reference", System.Data.SqlDbType.NVarChar, 200).Value = reference;
                conn.Open();
                using (var reader = cmd.ExecuteReader())
                {
                    // Requires exactly one original entry with at least two lines and no
                    // unbalanced entry. If cancelled, it also requires one cancellation entry and
                    // every account netting to zero. For example, debit A 10 and credit B 10,
                    // reversed by credit A 10 and debit B 10, leaves A and B at 0.
                    if (!reader.Read() || reader.GetInt32(0) != 1 || reader.GetInt32(1) != (cancelled ? 1 : 0) || reader.GetInt32(2) < 2 || reader.GetInt32(3) != 0 || (cancelled && reader.GetInt32(4) != 0))
                        throw new InvalidOperationException("قيود الاستيراد مفقودة أو غير متزنة أو لم يعكس الإلغاء أرصدة كل حساب.");
                }
            }
            Console.WriteLine(cancelled ? "PASS: original and cancellation reconcile to zero for every account." : "PASS: issued invoice has exactly one balanced journal with at least two lines.");
        }

        /// <summary>
        /// The actor comes from SessionContext.CurrentUser, so this works only while a session is
        /// started.
        /// </summary>
        private static void Cancel(string reference, string reason)
        {
            ApplicationServices.SalesInvoiceCancellations.Cancel(new SalesInvoiceCancellationRequest
            { InvoiceReference = reference, Reason = reason, ActorName = SessionContext.CurrentUser });
        }

        /// <summary>
        /// Looks up stock by medicine name on a new connection, outside any transaction, so only
        /// committed quantities are seen.
        /// </summary>
        private static int Stock(string medicine)
        {
            using (var conn = Database.CreateConnection())
            using (var cmd = new SqlCommand("SELECT MedQty FROM dbo.MedicineTb1 WHERE MedName=@Medicine", conn))
            { cmd.Parameters.Add("@Medicine", System.Data.SqlDbType.NVarChar, 200).Value = medicine; conn.Open(); return Convert.ToInt32(cmd.ExecuteScalar()); }
        }
        /// <summary>
        /// Counts only Sale rows for the exact system and invoice id. Each call opens its own
        /// connection and sees committed state.
        /// </summary>
        private static int SourceCount(string system, string invoice)
        {
            using (var conn = Database.CreateConnection())
            using (var cmd = new SqlCommand("SELECT COUNT(*) FROM dbo.ImportedInvoiceSourceTb WHERE SourceSystem=@System AND InvoiceKind=N'Sale' AND SourceInvoiceId=@Invoice", conn))
            { cmd.Parameters.Add("@System", System.Data.SqlDbType.NVarChar, 100).Value = system; cmd.Parameters.Add("@Invoice", System.Data.SqlDbType.NVarChar, 100).Value = invoice; conn.Open(); return Convert.ToInt32(cmd.ExecuteScalar()); }
        }
        private static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
    }
}
