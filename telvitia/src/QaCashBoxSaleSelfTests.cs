/*
 * Two end-to-end QA self-tests run against an owned temporary database clone through the real
 * application services. Run issues and cancels a cash sale. It checks that a wrong cashier name
 * rolls back, that cash is linked to the cashier's box, and that the reversal stays on the
 * original box after reassignment. It also checks that the cancellation nets every account to zero
 * and that a second cancellation is refused. RunImportOnOwnedRestore drives the real
 * CashBoxManagementForm with physical XLSX files, reading its private fields by reflection. It
 * compares SHA-256 table snapshots to prove that failed or denied saves and the import wrote
 * nothing financial. Each test starts SessionContext before calling services and clears it in a
 * finally block.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;

namespace telvitia
{
    // These tests call the real application services.
    internal static class QaCashBoxSaleSelfTests
    {
        internal static void Run(string backupPath, string temporaryDatabaseOwnerToken)
        {
            // This returns the expected database name only after the owner token is accepted,
            // before any connection is opened.
            var databaseName = QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(temporaryDatabaseOwnerToken);
            // Both box ids are created up front, so the cleanup in the finally block can refer to
            // them whatever step failed.
            string medicine; int expectedPrice, startingStock; string employeeId = null, employeeName = null; Guid firstBoxId = Guid.NewGuid(), newBoxId = Guid.NewGuid();
            string invoice = null; var actor = new OperationActor { UserName = "QA cashbox sale verification", UserRole = "Manager" };
            // These flags record how far setup and reversal got, and the nested finally blocks use
            // them to choose the cleanup.
            bool createdEmployee = false, createdBoxes = false, successfulCancellation = false;
            using (var connection = Database.CreateConnection())
            {
                // Comparing the real connected database name with the owned clone's name stops the
                // test from writing anywhere else.
                connection.Open(); Require(connection.Database == databaseName, "Actual connection is not the owned temporary QA clone.");
                QaTaxPolicySelfTests.VerifyBackup(connection, backupPath);
                Require(!CommercialSchemaInstaller.IsFullCommercialMode(connection, null), "This roundtrip targets legacy mapped sales only.");
                // COL_LENGTH returns NULL for a missing column, which ExecuteScalar reports as
                // DBNull.
                using (var version = new SqlCommand("SELECT COL_LENGTH(N'dbo.CashBoxJournalLinksTb',N'ReversesJournalEntryLineId');", connection))
                    Require(version.ExecuteScalar() != DBNull.Value, "Migration 0022 is required before this test.");
                // The query picks the alphabetically first medicine with more than one unit, a
                // positive price and a future expiry date. Its price and stock become the expected
                // cash total and the stock baseline.
                using (var medicineCommand = new SqlCommand(@"SELECT TOP(1) MedName,Sprice,MedQty FROM dbo.MedicineTb1 WHERE MedQty>1 AND Sprice>0 AND ExpDate>GETDATE() ORDER BY MedName;", connection))
                using (var reader = medicineCommand.ExecuteReader())
                {
                    Require(reader.Read(), "No eligible QA stock."); medicine = reader.GetString(0); expectedPrice = Convert.ToInt32(reader[1]); startingStock = Convert.ToInt32(reader[2]);
                }
            }
            // Twelve uppercase hex characters make the cashier id unique per run. The full id is
            // 20 characters, which fits the NVarChar(50) parameter.
            employeeId = "QA-CASH-" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
            employeeName = "Cashbox QA " + employeeId;
            // The session must exist before any service call. The innermost finally clears it even
            // when every cleanup step throws.
            SessionContext.Start(actor.UserName, actor.UserRole);
            try
            {
                using (var connection = Database.CreateConnection())
                using (var insert = new SqlCommand(@"INSERT dbo.EmployeeTb1(EmpId,EmpName,EmpSal,EmpAge,EmpPhone,EmpPassword,EmpRole)
VALUES(@Id,@Name,0,25,N'000',@RandomPassword,N'Cashier');", connection))
                {
                    insert.Parameters.Add("@Id", SqlDbType.NVarChar, 50).Value = employeeId;
                    insert.Parameters.Add("@Name", SqlDbType.NVarChar, 200).Value = employeeName;
                    insert.Parameters.Add("@RandomPassword", SqlDbType.NVarChar, 50).Value = Guid.NewGuid().ToString("N");
                    connection.Open(); insert.ExecuteNonQuery(); createdEmployee = true;
                }
                // The first box is assigned to the new cashier and the second is left unassigned,
                // ready for the later reassignment.
                ApplicationServices.CashBoxes.SaveBatch(new[]
                {
                    new CashBoxInput { CashBoxId = firstBoxId, Code = employeeId, Name = "صندوق QA الأصلي", IsActive = true, EmployeeId = employeeId },
                    new CashBoxInput { CashBoxId = newBoxId, Code = employeeId + "-NEW", Name = "صندوق QA اللاحق", IsActive = true }
                }, actor);
                createdBoxes = true;
                // This journal-entry count is the baseline that proves the rejected sale wrote no
                // entries.
                long journalBefore = Convert.ToInt64(Scalar("SELECT COUNT_BIG(*) FROM dbo.JournalEntriesTb;"));

                // A mismatched cashier name must be rejected without changing stock or journal.
                var badRequest = new SalesInvoiceIssueRequest { CustomerName = "عميل QA نقدي", PhoneNumber = "000000000", CustomerAddress = "",
                    EmployeeName = "Incorrect cashier", CashierEmployeeId = employeeId, InvoiceDate = DateTime.Now, DisplayedGrossTotal = expectedPrice, DisplayedNetTotal = expectedPrice,
                    DiscountPercent = 0, Notes = "QA cashbox sale roundtrip; retain audit trail",
                    Lines = new[] { new SalesInvoiceLineRequest { MedicineName = medicine, DisplayedSellingPrice = expectedPrice, Quantity = 1 } } };
                // Only an InvalidOperationException whose message contains the specific Arabic
                // phrase counts as the expected rejection. Any other exception aborts the test.
                bool mismatchRejected = false;
                try { ApplicationServices.SalesInvoices.Issue(badRequest); }
                catch (InvalidOperationException exception) when (exception.Message.Contains("اسم الكاشير")) { mismatchRejected = true; }
                // Unchanged stock and an unchanged journal count prove that the rejected issue
                // rolled back both.
                Require(mismatchRejected && Stock(medicine) == startingStock && Convert.ToInt64(Scalar("SELECT COUNT_BIG(*) FROM dbo.JournalEntriesTb;")) == journalBefore,
                    "Cashier mismatch did not roll back the real sale and journal.");
                // The same request is sent again with the cashier's real name, so only the name
                // differs from the rejected attempt.
                badRequest.EmployeeName = employeeName;
                var issue = ApplicationServices.SalesInvoices.Issue(badRequest);
                // The AccountingSourceId serves both as the journal SourceId in later queries and
                // as the cancellation reference.
                invoice = issue.AccountingSourceId;
                Require(Stock(medicine) == startingStock - 1 && issue.CashCollected == expectedPrice, "Real sale stock or cash amount differs.");
                // Exactly one cash link from this sale's journal must point at the first box.
                Require(Scalar(@"SELECT COUNT(*) FROM dbo.CashBoxJournalLinksTb k
JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryLineId=k.JournalEntryLineId
JOIN dbo.JournalEntriesTb e ON e.JournalEntryId=l.JournalEntryId
WHERE e.SourceType=N'SalesInvoice' AND e.SourceId=@Value AND k.CashBoxId=@Box;", invoice, firstBoxId) == 1m, "Real sale did not link its cash to the cashier's box.");

                // The first box is deactivated and the cashier is moved to the new box before
                // cancelling, so the reversal cannot simply follow the current assignment.
                ApplicationServices.CashBoxes.SaveBatch(new[]
                {
                    new CashBoxInput { CashBoxId = firstBoxId, Code = employeeId, Name = "صندوق QA الأصلي", IsActive = false },
                    new CashBoxInput { CashBoxId = newBoxId, Code = employeeId + "-NEW", Name = "صندوق QA اللاحق", IsActive = true, EmployeeId = employeeId }
                }, actor);
                var cancellation = ApplicationServices.SalesInvoiceCancellations.Cancel(new SalesInvoiceCancellationRequest
                    { InvoiceReference = invoice, ActorName = actor.UserName, Reason = "QA cashbox reversal after reassignment" });
                // This flag is set only after Cancel returns. If Cancel throws, the finally block
                // attempts one more cancellation.
                successfulCancellation = true;
                Require(cancellation.RestoredQuantity == 1 && cancellation.TotalAmount == expectedPrice && Stock(medicine) == startingStock, "Real cancellation did not restore stock and original cash.");
                // The reversal link must point at the first box and carry a
                // ReversesJournalEntryLineId.
                Require(Scalar(@"SELECT COUNT(*) FROM dbo.CashBoxJournalLinksTb k
JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryLineId=k.JournalEntryLineId
JOIN dbo.JournalEntriesTb e ON e.JournalEntryId=l.JournalEntryId
WHERE e.SourceType=N'SalesInvoiceCancellation' AND e.SourceId=@Value AND k.CashBoxId=@Box
 AND k.ReversesJournalEntryLineId IS NOT NULL;", invoice, firstBoxId) == 1m, "Real cancellation lost the original box attribution.");
                // Sale and reversal on the first box must cancel out, so the sum of Debit minus
                // Credit must be 0. COALESCE also yields 0 when no links exist.
                Require(Scalar(@"SELECT COALESCE(SUM(l.Debit-l.Credit),0) FROM dbo.CashBoxJournalLinksTb k
JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryLineId=k.JournalEntryLineId WHERE k.CashBoxId=@Box;", box: firstBoxId) == 0m, "Original cashbox net did not return to zero.");
                // The new box must have no journal links at all, even though it now holds the
                // cashier.
                Require(Scalar("SELECT COUNT(*) FROM dbo.CashBoxJournalLinksTb WHERE CashBoxId=@Box;", box: newBoxId) == 0m, "Later cashier assignment captured the original cancellation.");
                // The sale and cancellation entries are grouped by account, and the test counts
                // accounts with a nonzero balance. That count must be 0.
                Require(Scalar(@"SELECT COUNT(*) FROM (SELECT l.AccountCode FROM dbo.JournalEntriesTb e
JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryId=e.JournalEntryId
WHERE e.SourceId=@Value AND e.SourceType IN(N'SalesInvoice',N'SalesInvoiceCancellation')
GROUP BY l.AccountCode HAVING SUM(l.Debit-l.Credit)<>0) x;", invoice) == 0m, "Original and cancellation failed per-account reconciliation.");

                // A repeat cancellation must throw InvalidOperationException and leave stock
                // unchanged and exactly one cancellation entry in place.
                bool duplicateBlocked = false;
                try { ApplicationServices.SalesInvoiceCancellations.Cancel(new SalesInvoiceCancellationRequest { InvoiceReference = invoice, ActorName = actor.UserName, Reason = "QA duplicate cancellation" }); }
                catch (InvalidOperationException) { duplicateBlocked = true; }
                Require(duplicateBlocked && Stock(medicine) == startingStock && Scalar("SELECT COUNT(*) FROM dbo.JournalEntriesTb WHERE SourceType=N'SalesInvoiceCancellation' AND SourceId=@Value;", invoice) == 1m,
                    "Repeated cancellation changed stock or journal.");
                Console.WriteLine("PASS: real QA sale/cancellation preserved original box after reassignment/deactivation; mismatch rolled back sale; stock restored; each account and original box net zero; duplicate denied.");
                Console.WriteLine("Retained QA invoice=" + invoice + "; cashier fixture=" + employeeId + "; two inactive unassigned box definitions and journal links remain for audit.");
            }
            finally
            {
                // The nested try/finally blocks run each cleanup step even when the previous one
                // throws.
                try
                {
                    // If an assertion fails after the sale but before reversal, cancel it through the service.
                    if (invoice != null && !successfulCancellation)
                        ApplicationServices.SalesInvoiceCancellations.Cancel(new SalesInvoiceCancellationRequest { InvoiceReference = invoice, ActorName = actor.UserName,
                            Reason = "QA cashbox cleanup after failed assertion" });
                }
                finally
                {
                    try
                    {
                        // Created boxes are kept for audit, deactivated and saved without an
                        // EmployeeId. The employee row is deleted only when box creation never
                        // completed.
                        if (createdBoxes)
                            ApplicationServices.CashBoxes.SaveBatch(new[]
                            {
                                new CashBoxInput { CashBoxId = firstBoxId, Code = employeeId, Name = "صندوق QA الأصلي", IsActive = false },
                                new CashBoxInput { CashBoxId = newBoxId, Code = employeeId + "-NEW", Name = "صندوق QA اللاحق", IsActive = false }
                            }, actor);
                        else if (createdEmployee)
                        {
                            using (var connection = Database.CreateConnection())
                            using (var delete = new SqlCommand("DELETE dbo.EmployeeTb1 WHERE EmpId=@Value;", connection))
                            {
                                delete.Parameters.Add("@Value", SqlDbType.NVarChar, 50).Value = employeeId;
                                connection.Open(); delete.ExecuteNonQuery();
                            }
                        }
                    }
                    finally { SessionContext.Clear(); }
                }
            }
        }

        // Exercises the actual cash box management form, the Excel writer and reader
        // and the import service against an owned temporary clone.
        internal static void RunImportOnOwnedRestore(string backupPath, string ownerToken)
        {
            // This token check runs before the connection check, the backup check and any writes.
            var databaseName = QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            using (var connection = Database.CreateConnection()) { connection.Open(); Require(connection.Database == databaseName, "Import must use the owned QA restore."); QaTaxPolicySelfTests.VerifyBackup(connection, backupPath); }
            // Both ids use the first 12 characters of ownerToken, so a shorter token throws here.
            // The "000" prefix on the employee id tests that leading zeros survive XLSX and SQL.
            string code = "QAIMP-" + ownerToken.Substring(0, 12).ToUpperInvariant();
            string employeeId = "000" + ownerToken.Substring(0, 12);
            // The temp file names include the owner token and are deleted in the finally block.
            string path = Path.Combine(Path.GetTempPath(), "qa-cashbox-" + ownerToken + ".xlsx");
            string reExportPath = Path.Combine(Path.GetTempPath(), "qa-cashbox-export-" + ownerToken + ".xlsx");
            Guid firstId = Guid.NewGuid(), secondId = Guid.NewGuid();
            string name = "صندوق الكاشير QA 500 mg";
            var actor = new OperationActor { UserName = "QA cashbox import verification", UserRole = "Manager" };
            // The financial snapshot is taken before any writes and compared at the end.
            string financialBefore = ReadImportSnapshot(true);
            SessionContext.Start(actor.UserName, actor.UserRole);
            try
            {
                // This count of existing boxes lets the grid and service checks expect exactly two
                // more.
                int existingBoxes = ApplicationServices.CashBoxes.GetAll(actor).Count;
                using (var connection = Database.CreateConnection())
                using (var insert = new SqlCommand(@"INSERT dbo.EmployeeTb1(EmpId,EmpName,EmpSal,EmpAge,EmpPhone,EmpPassword,EmpRole)
VALUES(@Id,N'كاشير اختبار XLSX',0,25,N'000',@Random,N'Cashier');", connection))
                {
                    insert.Parameters.Add("@Id", SqlDbType.NVarChar, 50).Value = employeeId;
                    insert.Parameters.Add("@Random", SqlDbType.NVarChar, 50).Value = Guid.NewGuid().ToString("N");
                    connection.Open(); insert.ExecuteNonQuery();
                }
                // The second record is inactive and has no cashier, so the import must also
                // preserve an unassigned definition.
                var records = new[] { new CashBoxRecord { CashBoxId = firstId, Code = code, Name = name, IsActive = true, EmployeeId = employeeId },
                    new CashBoxRecord { CashBoxId = secondId, Code = code + "-OFF", Name = "صندوق احتياطي QA", IsActive = false } };
                using (var export = CashBoxWorkbook.CreateExport(records)) ExcelWorkbookWriter.WriteCompleteFile(export, "CashBoxes", path);
                // Visual styles, text rendering and fonts are set up before the form is built, as
                // an interactive start would do.
                Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); AppFonts.Initialize();
                int userConfirmations = 0;
                // This callback stands in for the confirmation dialog. It asserts that the whole
                // two-row batch is described, counts calls and always confirms.
                using (var form = new CashBoxManagementForm(false, count => { Require(count == 2, "Confirmation must describe the complete imported batch."); userConfirmations++; return true; }))
                {
                    // The first wait has no task, so it polls the form's busy field until the
                    // initial load finishes.
                    form.Show(); Application.DoEvents(); WaitImportUi(form);
                    WaitImportUi(form, form.LoadFileAsync(path));
                    // These lookups read private fields by name, so renaming them in the form
                    // breaks this test.
                    var grid = (DataGridView)ImportField(form, "grid"); var saveButton = (AntdUI.Button)ImportField(form, "save");
                    Require(grid.Rows.Count == 2 && ((AntdUI.IControl)saveButton).Enabled && ImportField(form, "pendingImport") != null, "Actual cashbox form did not preview two XLSX definitions.");
                    saveButton.PerformClick(); WaitImportUi(form);
                    // One confirmation, a cleared pending import, a success status and two extra
                    // grid rows show that the save finished and the grid refreshed.
                    Require(userConfirmations == 1 && ImportField(form, "pendingImport") == null && Convert.ToBoolean(ImportField(form, "statusSuccess")) && grid.Rows.Count == existingBoxes + 2,
                        "Actual cashbox form did not finish saving and refreshing its definitions.");
                    // Re-import updates by stable identity and does not create duplicates.
                    records[0].Name = name = "صندوق محدّث QA 500 mg";
                    using (var export = CashBoxWorkbook.CreateExport(records)) ExcelWorkbookWriter.WriteCompleteFile(export, "CashBoxes", path);
                    WaitImportUi(form, form.LoadFileAsync(path)); saveButton.PerformClick(); WaitImportUi(form);
                    Require(userConfirmations == 2 && ImportField(form, "pendingImport") == null && Convert.ToBoolean(ImportField(form, "statusSuccess")) && grid.Rows.Count == existingBoxes + 2,
                        "Re-import did not update existing IDs without duplicate definitions.");
                    form.Close();
                }
                // This is a fresh service read, independent of the form's state.
                var saved = ApplicationServices.CashBoxes.GetAll(actor);
                var first = saved.Single(box => box.CashBoxId == firstId); var second = saved.Single(box => box.CashBoxId == secondId);
                Require(saved.Count == existingBoxes + 2 && first.Code == code && first.Name == name && first.IsActive && first.EmployeeId == employeeId
                    && !second.IsActive && string.IsNullOrEmpty(second.EmployeeId), "Committed definitions or leading-zero cashier assignment differ after fresh SQL read.");
                // The saved records are exported again and read back from disk, so Arabic text and
                // the leading-zero cashier id are checked after a full file roundtrip.
                using (var export = CashBoxWorkbook.CreateExport(new[] { first, second })) ExcelWorkbookWriter.WriteCompleteFile(export, "CashBoxes", reExportPath);
                using (var reread = ExcelWorkbookReader.Read(reExportPath))
                { var parsed = CashBoxWorkbook.Parse(reread, saved); Require(parsed.Count == 2 && parsed[0].CashBoxId == firstId && parsed[0].Name == name && parsed[0].EmployeeId == employeeId, "Exported physical XLSX failed its Arabic/ID roundtrip."); }

                // Invalid cashier id rolls back the whole batch; cashier authorization uses the service in a separate real actor session.
                string beforeFailures = ReadImportSnapshot(false);
                bool rolledBack = false;
                // The first input is valid and the second names a cashier that does not exist, so
                // success requires the whole batch to fail.
                try { ApplicationServices.CashBoxes.SaveBatch(new[]
                {
                    new CashBoxInput { CashBoxId = Guid.NewGuid(), Code = code + "-FAIL1", Name = "لن يحفظ", IsActive = true },
                    new CashBoxInput { CashBoxId = Guid.NewGuid(), Code = code + "-FAIL2", Name = "كاشير غير موجود", IsActive = true, EmployeeId = code + "-MISSING" }
                }, actor); }
                catch (SqlException exception) when (exception.Number == 51002) { rolledBack = true; }
                Require(rolledBack && ReadImportSnapshot(false) == beforeFailures, "Invalid cashier did not roll back the whole batch, assignments and audit.");
                // The session switches to a Cashier identity so the service's own authorization
                // check is exercised.
                SessionContext.Start("QA cashier import denied", "Cashier", employeeId);
                bool authorizationDenied = false;
                try { ApplicationServices.CashBoxes.SaveBatch(new[] { new CashBoxInput { Code = code + "-DENIED", Name = "غير مسموح", IsActive = true } }, new OperationActor { UserName = SessionContext.CurrentUser, UserRole = SessionContext.CurrentRole }); }
                catch (UnauthorizedAccessException) { authorizationDenied = true; }
                Require(authorizationDenied && ReadImportSnapshot(false) == beforeFailures, "Cashier was not denied inside the real application service without persistent writes.");
                // The financial snapshot taken before the import must still match after all the
                // saves.
                Require(ReadImportSnapshot(true) == financialBefore, "Import changed a journal, cashbox journal attribution, or medicine stock.");
                Console.WriteLine("PASS: actual cashbox form previewed physical XLSX, saved two definitions and re-imported existing IDs; fresh SQL/XLSX reads preserved Arabic and leading-zero cashier ID.");
                Console.WriteLine("PASS: invalid cashier rolled back the complete SQL batch; cashier service authorization denied writes; journal/cash attribution/stock snapshots unchanged.");
                Console.WriteLine("Not exercised: native file-picker and confirmation-dialog input; confirmation boundary supplied by test host, all persistence used real SQL services.");
            }
            finally { SessionContext.Clear(); if (File.Exists(path)) File.Delete(path); if (File.Exists(reExportPath)) File.Delete(reExportPath); }
        }

        /// <summary>
        /// This reads a private instance field. A misspelled name makes GetField return null, and
        /// GetValue then throws.
        /// </summary>
        private static object ImportField(CashBoxManagementForm form, string name) { return typeof(CashBoxManagementForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form); }
        /// <summary>
        /// This pumps the message loop every 10 ms for up to 30 seconds, waiting on the task if one
        /// is given and on the busy flag otherwise. It then requires the form to be idle, and
        /// GetResult rethrows any fault from the task.
        /// </summary>
        private static void WaitImportUi(CashBoxManagementForm form, Task task = null)
        {
            var stopWatch = Stopwatch.StartNew();
            while ((task != null ? !task.IsCompleted : (bool)ImportField(form, "busy")) && stopWatch.ElapsedMilliseconds < 30000)
            { Application.DoEvents(); Thread.Sleep(10); }
            Require(!(bool)ImportField(form, "busy") && (task == null || task.IsCompleted), "Cashbox form operation timed out.");
            if (task != null) task.GetAwaiter().GetResult();
        }
        /// <summary>
        /// Each listed table is serialized as XML ordered by its key column and prefixed with its
        /// name. The concatenation is hashed with SHA-256, so equal results mean identical contents
        /// for those tables.
        /// </summary>
        private static string ReadImportSnapshot(bool financialOnly)
        {
            string[] tables = financialOnly ? new[] { "JournalEntriesTb:JournalEntryId", "JournalEntryLinesTb:JournalEntryLineId", "CashBoxJournalLinksTb:JournalEntryLineId", "MedicineTb1:MedName" }
                : new[] { "CashBoxesTb:CashBoxId", "CashBoxAssignmentsTb:EmpId", "AuditLogTb:AuditId" };
            var builder = new StringBuilder();
            using (var connection = Database.CreateConnection()) { connection.Open(); foreach (string table in tables) { var parts = table.Split(':');
                // An empty table yields NULL, which Convert.ToString turns into an empty string,
                // so the name prefix still keeps the tables apart.
                using (var command = new SqlCommand("SELECT CONVERT(nvarchar(max),(SELECT * FROM dbo.[" + parts[0] + "] ORDER BY [" + parts[1] + "] FOR XML RAW('r'),ROOT('rows'),TYPE));", connection)) builder.Append(parts[0]).Append(Convert.ToString(command.ExecuteScalar())); } }
            using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString())));
        }
        /// <summary>
        /// A missing medicine row makes ExecuteScalar return null, which Convert.ToDecimal turns
        /// into 0.
        /// </summary>
        private static int Stock(string medicine) { return (int)Scalar("SELECT MedQty FROM dbo.MedicineTb1 WHERE MedName=@Value;", medicine); }
        private static decimal Scalar(string sql, string value = null, Guid? box = null)
        { using (var connection = Database.CreateConnection()) using (var command = new SqlCommand(sql, connection))
        { if (value != null) command.Parameters.Add("@Value", SqlDbType.NVarChar, 200).Value = value;
            if (box != null) command.Parameters.Add("@Box", SqlDbType.UniqueIdentifier).Value = box.Value; connection.Open(); return Convert.ToDecimal(command.ExecuteScalar()); } }
        /// <summary>
        /// Failures surface as InvalidOperationException carrying the given message.
        /// </summary>
        private static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
    }
}
