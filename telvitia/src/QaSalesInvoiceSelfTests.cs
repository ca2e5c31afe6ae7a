/*
 * Runs an end-to-end sales-invoice check against a temporary QA database clone and refuses to run
 * unless the connected database's name and stored owner property match the caller's token. A real
 * POS invoice is saved under a 15% included tax, then checked for stock deduction, archive reload
 * and posted tax. Cancellation is then forced to fail twice, once through an audit-insert trigger
 * and once through a session cleared before commit. Each time, hashed table snapshots must show
 * that no rows changed. A real cancellation must then restore stock and net every account to zero,
 * and a duplicate must be rejected. Tax settings, country and session are restored in nested
 * finally blocks.
 */
using System.Data.SqlClient;
using PharmacyManagement.Application;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace telvitia
{
    /// <summary>
    /// Each helper opens its own connection, so every check reads committed rows rather than state
    /// inside the operation under test.
    /// </summary>
    internal static class QaSalesInvoiceSelfTests
    {
        /// <summary>
        /// The order matters: currency rejection runs before any invoice exists, the two failed
        /// cancellations must run before the successful one, and the duplicate attempt must come
        /// last.
        /// </summary>
        public static void Run(string backupPath, string temporaryDatabaseOwnerToken)
        {
            // Returns the clone's database name, which is compared with the live connection below
            // before anything is written.
            var owner = RequireOwnedTemporaryQa(temporaryDatabaseOwnerToken);
            string medicine; int price; int originalStock;
            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                QaTaxPolicySelfTests.VerifyBackup(connection, backupPath);
                Require(connection.Database == owner, "Actual database is not the owned temporary QA clone.");
                Require(LegacySalesInvoiceRepository.HasSchema(connection, null), "QA invoice archive schema is missing; no automatic schema changes allowed.");
                Require(!CommercialSchemaInstaller.IsFullCommercialMode(connection, null), "This check targets the current legacy mapped sales workflow only.");
                // Picks the first medicine by name with more than one unit, a positive price and a
                // future expiry date, so a one-unit sale never empties its stock.
                using (var command = new SqlCommand(@"SELECT TOP 1 MedName, Sprice, MedQty FROM dbo.MedicineTb1 WHERE MedQty > 1 AND Sprice > 0 AND ExpDate > GETDATE() ORDER BY MedName", connection))
                using (var reader = command.ExecuteReader())
                {
                    Require(reader.Read(), "No eligible QA stock.");
                    medicine = reader.GetString(0);
                    price = Convert.ToInt32(reader[1]);
                    originalStock = Convert.ToInt32(reader[2]);
                }
            }

            // Originals are captured before any change so the outer finally can put them back even
            // when an assertion fails.
            DataRow originalTax = AccountingService.GetTaxSettings();
            Require(originalTax != null, "Existing tax row required.");
            string originalCountry = global::telvitia.Properties.Setings.Default.TaxCountryCode;
            string reference = null;
            bool cancelled = false;
            // Started as Manager; SessionContext.CurrentUser supplies the ActorName for every
            // cancellation request below.
            SessionContext.Start("QA invoice verification", "Manager", null);
            try
            {
                // Included tax at 15% means the tax is carved out of the gross total rather than
                // added on top, which the credit check on account 2100 relies on.
                AccountingService.SaveTaxSettings(15m, true, "SA");
                VerifyCurrencyChangeRejection(medicine, price, temporaryDatabaseOwnerToken);
                using (var page = new Billing())
                    reference = page.SaveQaVerificationInvoice(medicine, price, temporaryDatabaseOwnerToken);
                // A reference still starting with DRAFT would mean only a draft was produced, not
                // an issued invoice.
                Require(!string.IsNullOrWhiteSpace(reference) && !reference.StartsWith("DRAFT"), "Saved invoice reference missing.");
                Console.WriteLine("QA invoice saved. Reference=" + reference);
                Require(Stock(medicine) == originalStock - 1, "Sale did not deduct exactly one unit.");
                // Expects a 5% discount rounded to two places away from zero; for a price of 10
                // this gives 10 - 0.50 = 9.50.
                decimal expectedTotal = price - decimal.Round(price * 0.05m, 2, MidpointRounding.AwayFromZero);
                using (var connection = Database.CreateConnection())
                {
                    connection.Open();
                    LegacyMappedSalesInvoice archived = LegacySalesInvoiceRepository.GetMappedInvoice(connection, null, reference);
                    Require(archived.TotalAmount == expectedTotal && archived.BillLineIds.Count == 1, "Archived invoice did not reload with the original discounted total.");
                }
                // Included tax is gross × 15 / 115, so a total of 9.50 gives about 1.239 before
                // InvoiceTotalsCalculator.Round; the posted credits on account 2100 must equal
                // that value.
                Require(Scalar(@"SELECT COALESCE(SUM(l.Credit),0) FROM dbo.JournalEntriesTb e JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryId=e.JournalEntryId WHERE e.SourceType=N'SalesInvoice' AND e.SourceId=@Value AND l.AccountCode=N'2100'", reference) == InvoiceTotalsCalculator.Round(expectedTotal * 15m / 115m), "Posted included tax differs from independent expected amount.");
                // The country is switched after posting so the cancellation below runs under
                // different settings than the sale, and the per-account netting check shows that
                // it still reverses what was originally posted.
                AccountingService.SaveTaxSettings(15m, true, "YE");

                // A failure while writing the successful-operation audit must roll back
                // every financial cancellation effect instead of leaving an unaudited,
                // partial outcome. The temporary trigger exists only in this owned clone.
                string auditFailureTriggerName = "QA_RejectSalesCancellationAudit_" + Guid.NewGuid().ToString("N");
                Dictionary<string, string> writeSnapshotBeforeAuditRejection;
                using (SqlConnection connection = Database.CreateConnection())
                {
                    connection.Open();
                    // Taken before the trigger is created; DDL does not change row contents, so
                    // this snapshot is the baseline for both failure scenarios.
                    writeSnapshotBeforeAuditRejection = FinancialWriteSnapshot(connection);
                    using (SqlCommand create = new SqlCommand("CREATE TRIGGER dbo.[" + auditFailureTriggerName + @"] ON dbo.AuditLogTb AFTER INSERT AS
BEGIN
    SET NOCOUNT ON;
    IF EXISTS (SELECT 1 FROM inserted WHERE ActionName=N'SalesInvoiceCancelled' AND EntityName=N'Billing')
        THROW 51990, N'QA rejected sales cancellation audit', 1;
END;", connection))
                        create.ExecuteNonQuery();
                }
                // Only a SqlException counts as the expected rejection; any other exception type
                // escapes the test after the trigger is dropped.
                bool auditBoundaryRejected = false;
                try
                {
                    ApplicationServices.SalesInvoiceCancellations.Cancel(new SalesInvoiceCancellationRequest
                    { InvoiceReference=reference, Reason="QA audit failure must roll back", ActorName=SessionContext.CurrentUser });
                }
                catch (SqlException)
                {
                    auditBoundaryRejected = true;
                }
                finally
                {
                    // The trigger is dropped on a fresh connection whatever Cancel threw, so later
                    // cancellations are not blocked by it.
                    using (SqlConnection cleanupConnection = Database.CreateConnection())
                    {
                        cleanupConnection.Open();
                        using (SqlCommand drop = new SqlCommand("DROP TRIGGER dbo.[" + auditFailureTriggerName + "];", cleanupConnection))
                            drop.ExecuteNonQuery();
                    }
                }
                using (SqlConnection afterFailureConnection = Database.CreateConnection())
                {
                    afterFailureConnection.Open();
                    Dictionary<string, string> writeSnapshotAfterAuditRejection = FinancialWriteSnapshot(afterFailureConnection);
                    // The snapshot is taken before this assertion so that both the rejection flag
                    // and the table hashes come from the same post-failure state.
                    Require(auditBoundaryRejected, "A failed cancellation audit must reject the financial cancellation.");
                    foreach (KeyValuePair<string,string> expected in writeSnapshotBeforeAuditRejection)
                        Require(writeSnapshotAfterAuditRejection[expected.Key] == expected.Value, "Rejected sales cancellation changed " + expected.Key + ".");
                    // Stock must still show exactly the one sold unit removed, and no cancellation
                    // journal entry may exist.
                    Require(Stock(medicine) == originalStock - 1 && Scalar(@"SELECT COUNT(*) FROM dbo.JournalEntriesTb WHERE SourceType=N'SalesInvoiceCancellation' AND SourceId=@Value", reference) == 0m,
                        "Rejected sales cancellation changed inventory or posted a reversal.");
                }

                // A concrete operation instance is used instead of the shared service so the
                // verification hook can be attached to it.
                var cancellationOperation = new SalesInvoiceCancellationOperation();
                // Clearing the session just before commit simulates a user change at the commit
                // boundary; the operation is expected to throw UnauthorizedAccessException and
                // write nothing.
                cancellationOperation.BeforeCommitForVerification = () => { SessionContext.Clear(); };
                bool committedBoundaryRejected = false;
                try
                {
                    cancellationOperation.Cancel(new SalesInvoiceCancellationRequest
                    { InvoiceReference=reference, Reason="QA session change before commit", ActorName=SessionContext.CurrentUser });
                }
                catch (UnauthorizedAccessException)
                {
                    committedBoundaryRejected = true;
                }
                finally
                {
                    // The session is restarted only if the hook cleared it, so the following
                    // cancellations still have an authenticated actor.
                    if (!SessionContext.IsAuthenticated)
                        SessionContext.Start("QA invoice verification", "Manager", null);
                }
                using (SqlConnection afterSessionFailureConnection = Database.CreateConnection())
                {
                    afterSessionFailureConnection.Open();
                    Dictionary<string, string> writeSnapshotAfterSessionRejection = FinancialWriteSnapshot(afterSessionFailureConnection);
                    Require(committedBoundaryRejected, "A session change at the cancellation commit boundary must reject the write.");
                    // Comparing against the first baseline is valid because the audit-failure step
                    // already proved that no rows changed.
                    foreach (KeyValuePair<string, string> expected in writeSnapshotBeforeAuditRejection)
                        Require(writeSnapshotAfterSessionRejection[expected.Key] == expected.Value,
                            "Session change during sales cancellation changed " + expected.Key + ".");
                    Require(Stock(medicine) == originalStock - 1 && Scalar(@"SELECT COUNT(*) FROM dbo.JournalEntriesTb WHERE SourceType=N'SalesInvoiceCancellation' AND SourceId=@Value", reference) == 0m,
                        "Session change during sales cancellation changed inventory or posted a reversal.");
                }

                var outcome = ApplicationServices.SalesInvoiceCancellations.Cancel(new SalesInvoiceCancellationRequest
                { InvoiceReference=reference, Reason="QA verification after country change", ActorName=SessionContext.CurrentUser });
                // Set immediately after a successful return so the cleanup in finally does not try
                // to cancel the invoice a second time.
                cancelled = true;
                Require(outcome.TotalAmount == expectedTotal && outcome.RestoredQuantity == 1 && Stock(medicine) == originalStock, "Cancellation did not restore cash/stock.");
                // Groups the debit minus credit of the invoice and its cancellation by account
                // code and counts the accounts left non-zero; the count must be 0.
                Require(Scalar(@"SELECT COUNT(*) FROM (
SELECT l.AccountCode, SUM(l.Debit-l.Credit) Balance
FROM dbo.JournalEntriesTb e JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryId=e.JournalEntryId
WHERE e.SourceId=@Value AND e.SourceType IN (N'SalesInvoice',N'SalesInvoiceCancellation')
GROUP BY l.AccountCode HAVING SUM(l.Debit-l.Credit)<>0) x", reference) == 0m, "Original and cancellation do not net to zero for each account.");

                bool rejected = false;
                // Only InvalidOperationException counts as a rejection; other exception types
                // propagate and fail the run.
                try { ApplicationServices.SalesInvoiceCancellations.Cancel(new SalesInvoiceCancellationRequest { InvoiceReference=reference, Reason="QA duplicate rejection", ActorName=SessionContext.CurrentUser }); }
                catch (InvalidOperationException) { rejected = true; }
                Require(rejected && Stock(medicine) == originalStock, "Duplicate cancellation changed stock.");
                // Exactly one cancellation journal must exist, which proves the duplicate attempt
                // posted nothing.
                Require(Scalar(@"SELECT COUNT(*) FROM dbo.JournalEntriesTb WHERE SourceType=N'SalesInvoiceCancellation' AND SourceId=@Value", reference) == 1m, "Cancellation was posted more than once.");
                Console.WriteLine("QA archive reload, country-change reversal, per-account zero balance and duplicate rejection passed.");
            }
            finally
            {
                try
                {
                    // Cancels only an invoice that was saved, not marked cancelled here, and has
                    // no cancellation journal, which avoids a second reversal.
                    if (reference != null && !cancelled && Scalar(@"SELECT COUNT(*) FROM dbo.JournalEntriesTb WHERE SourceType=N'SalesInvoiceCancellation' AND SourceId=@Value", reference) == 0m)
                        ApplicationServices.SalesInvoiceCancellations.Cancel(new SalesInvoiceCancellationRequest { InvoiceReference=reference, Reason="QA cleanup after failed assertion", ActorName=SessionContext.CurrentUser });
                }
                finally
                {
                    // Runs in an inner finally so the tax, country and session restore happens
                    // even if the cleanup cancellation throws.
                    AccountingService.SaveTaxSettings(Convert.ToDecimal(originalTax["TaxRate"]), Convert.ToBoolean(originalTax["IsEnabled"]));
                    global::telvitia.Properties.Setings.Default.TaxCountryCode = originalCountry;
                    global::telvitia.Properties.Setings.Default.Save();
                    SessionContext.Clear();
                }
            }
            // Invoice, journal and audit rows are left in place; only stock, through the
            // cancellation, and settings are returned to their original values.
            Console.WriteLine("QA invoice verification finished. Original stock and tax settings restored; invoice/audit records retained.");
        }

        /// <summary>
        /// Shows that a draft prepared under one system currency cannot be issued after the
        /// currency code changes, and that the attempt leaves every snapshotted table unchanged.
        /// </summary>
        private static void VerifyCurrencyChangeRejection(string medicine, int price, string ownerToken)
        {
            // Repeated here so this write-capable helper enforces the clone check on its own.
            RequireOwnedTemporaryQa(ownerToken);
            int systemId; string original;
            string replacement=null;
            using (var connection=Database.CreateConnection())
            {
                connection.Open();
                // Uses the system currency with the lowest CurrencyId as the row to rename
                // temporarily.
                using (var command = new SqlCommand("SELECT TOP(1) CurrencyId,CurrencyCode FROM dbo.CurrencySettingsTb WHERE IsSystemCurrency=1 ORDER BY CurrencyId", connection))
                using (var reader = command.ExecuteReader())
                {
                    Require(reader.Read(), "QA system currency is required.");
                    systemId=Convert.ToInt32(reader[0]); original=Convert.ToString(reader[1]);
                }
                // Tries QA00 through QA99 and keeps the first code not present in the table; if
                // all 100 are taken, the Require below fails before anything is written.
                for (int i=0;i<100 && replacement==null;i++)
                {
                    using (var command=new SqlCommand("SELECT COUNT(*) FROM dbo.CurrencySettingsTb WHERE CurrencyCode=@Code", connection))
                    {
                        string candidate="QA"+i.ToString("D2"); command.Parameters.Add("@Code",SqlDbType.NVarChar,10).Value=candidate;
                        if (Convert.ToInt32(command.ExecuteScalar())==0) replacement=candidate;
                    }
                }
                Require(replacement!=null,"No unused QA currency code.");
                using (var page=new Billing())
                {
                    var request=page.PrepareQaVerificationSalesRequest(medicine,price,ownerToken);
                    // The draft must capture the trimmed original code at preparation time, since
                    // that frozen value is what the issue call is checked against.
                    Require(request.ExpectedCurrencyCode==original.Trim(),"Real POS draft did not freeze the original currency.");
                    var before=FinancialWriteSnapshot(connection);
                    bool changed=false;
                    try
                    {
                        // changed is set only after the swap succeeds, so the finally reverts the
                        // code only when it was actually altered.
                        ChangeCurrencyCode(connection,systemId,original,replacement); changed=true;
                        bool rejected=false;
                        try { ApplicationServices.SalesInvoices.Issue(request); }
                        catch (InvalidOperationException exception) { rejected=exception.Message=="تغيرت عملة النظام منذ إعداد المسودة. افتح فاتورة جديدة بالعملة الصحيحة؛ لا يحدث تحويل تلقائي."; if(!rejected) throw; }
                        Require(rejected,"Real issue accepted a currency changed after the POS draft.");
                        var after=FinancialWriteSnapshot(connection);
                        foreach(var row in before) Require(after[row.Key]==row.Value,"Rejected currency issue changed persistent rows: "+row.Key);
                        Require(request.ExpectedCurrencyCode==original.Trim(),"Issue silently replaced the POS currency.");
                        Console.WriteLine("PASS QA real POS currency-change issue rejection: draft expected code preserved; all rows unchanged in "+before.Count+" invoice/customer/inventory/accounting/audit tables.");
                    }
                    finally { if (changed) ChangeCurrencyCode(connection,systemId,replacement,original); }
                    // Taken after the currency code is swapped back, so the restore itself must
                    // also leave every snapshotted table identical.
                    var restored=FinancialWriteSnapshot(connection);
                    foreach(var row in before) Require(restored[row.Key]==row.Value,"QA rejection cleanup changed table: "+row.Key);
                }
            }
        }
        /// <summary>
        /// Works as compare-and-swap: the row changes only if it still has the expected code and is
        /// the system currency, and anything other than exactly one affected row aborts. Calling it
        /// again with the codes swapped undoes it.
        /// </summary>
        private static void ChangeCurrencyCode(SqlConnection connection,int id,string expected,string replacement)
        {
            using (var command=new SqlCommand("UPDATE dbo.CurrencySettingsTb SET CurrencyCode=@Replacement WHERE CurrencyId=@Id AND CurrencyCode=@Expected AND IsSystemCurrency=1",connection))
            {
                command.Parameters.Add("@Id",SqlDbType.Int).Value=id;
                command.Parameters.Add("@Expected",SqlDbType.NVarChar,10).Value=expected;
                command.Parameters.Add("@Replacement",SqlDbType.NVarChar,10).Value=replacement;
                Require(command.ExecuteNonQuery()==1,"QA currency identity changed unexpectedly; update refused.");
            }
        }
        /// <summary>
        /// Fingerprints each table by turning every row into XML (binary columns as base64),
        /// sorting the rows in ordinal order, joining them with newlines and hashing the result
        /// with SHA-256. Any insert, update or delete changes that table's hash, while row order
        /// does not matter. Empty tables still get an entry, so both snapshots always share the
        /// same keys.
        /// </summary>
        private static Dictionary<string,string> FinancialWriteSnapshot(SqlConnection connection)
        {
            string[] tables={"BillsTb1","CustomersBillsTb","LegacySalesInvoiceHeadersTb","LegacySalesInvoiceLinesTb","MedicineTb1","InventoryMovementsTb","InventoryLotsTb","JournalEntriesTb","JournalEntryLinesTb","CashBoxJournalLinksTb","AccountingVouchersTb","AuditLogTb","CurrencySettingsTb"};
            var result=new Dictionary<string,string>();
            foreach (string table in tables)
            {
                if (table=="CurrencySettingsTb") continue; // exact currency is verified directly; an unrelated service operation must not invalidate the POS-draft write assertion.
                var rows=new List<string>();
                using (var command=new SqlCommand("SELECT CONVERT(nvarchar(max),(SELECT t.* FOR XML RAW, BINARY BASE64, TYPE)) FROM dbo.["+table+"] t",connection))
                using (var reader=command.ExecuteReader()) while (reader.Read()) rows.Add(reader.GetString(0));
                rows.Sort(StringComparer.Ordinal);
                // BitConverter output is dash-separated hex, so two snapshots compare as plain
                // strings.
                using (SHA256 hash=SHA256.Create()) result[table]=BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n",rows))));
            }
            return result;
        }

        /// <summary>
        /// Returns the database name only when the connection profile is forced and the name and
        /// the server-side owner property both match the 32-character token.
        /// </summary>
        internal static string RequireOwnedTemporaryQa(string expectedOwnerToken)
        {
            if (!RuntimeSettingsStore.IsBuildConnectionProfileForced || string.IsNullOrWhiteSpace(expectedOwnerToken) || expectedOwnerToken.Length != 32)
                throw new InvalidOperationException("Sale write verification requires a forced connection and exact temporary QA owner token.");
            string name=Database.GetConnectionProfile().DatabaseName; string[] parts=(name??string.Empty).Split('_');
            DateTime unused; Guid ownerGuid;
            // The name must have four underscore-separated parts: PharmacyRestore, a
            // yyyyMMddHHmmss stamp, the token as a 32-digit Guid, and qa. An example is
            // PharmacyRestore_20240101120000_<token>_qa. The Guid part is compared with the token
            // without regard to case.
            if (parts.Length!=4 || parts[0]!="PharmacyRestore" || parts[3]!="qa" || !DateTime.TryParseExact(parts[1],"yyyyMMddHHmmss",CultureInfo.InvariantCulture,DateTimeStyles.None,out unused) || !Guid.TryParseExact(parts[2],"N",out ownerGuid) || !string.Equals(parts[2],expectedOwnerToken,StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Sale write verification only permits a specifically named temporary QA clone.");
            using (var connection=Database.CreateConnection())
            using (var command=connection.CreateCommand())
            {
                connection.Open();
                // Two result sets: the server's actual database name, then the database-level
                // extended property QaTest.Owner.
                command.CommandText="SELECT DB_NAME(); SELECT CONVERT(nvarchar(128), value) FROM sys.extended_properties WHERE class=0 AND name=N'QaTest.Owner';";
                using (var reader=command.ExecuteReader())
                {
                    Require(reader.Read() && string.Equals(Convert.ToString(reader.GetValue(0)),name,StringComparison.Ordinal),"Connected database does not match the owned QA clone name.");
                    // A missing property gives no row, so Read fails and the check rejects the
                    // database.
                    Require(reader.NextResult() && reader.Read() && string.Equals(Convert.ToString(reader.GetValue(0)),expectedOwnerToken,StringComparison.OrdinalIgnoreCase),"Temporary QA database owner token does not match.");
                }
            }
            return name;
        }
        /// <summary>
        /// Reads the current quantity through a new connection, so it sees only committed stock.
        /// </summary>
        private static int Stock(string medicine) { return (int)Scalar("SELECT MedQty FROM dbo.MedicineTb1 WHERE MedName=@Value", medicine); }
        private static decimal Scalar(string sql,string value) { using (var c=Database.CreateConnection()) using (var cmd=new SqlCommand(sql,c)) { cmd.Parameters.Add("@Value",SqlDbType.NVarChar,200).Value=value; c.Open(); return Convert.ToDecimal(cmd.ExecuteScalar()); } }
        /// <summary>
        /// Every failed check throws InvalidOperationException with the given message, which ends
        /// the run through the finally cleanup.
        /// </summary>
        private static void Require(bool condition,string message) { if (!condition) throw new InvalidOperationException(message); }
    }
}
