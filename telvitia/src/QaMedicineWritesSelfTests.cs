// Real medicine create/update/delete against the owned temporary QA restore only, through the
// program's own medicine service and screen: cached-writer revocation, stored raw fields,
// unchanged stock on edit, one audit row per write and refusal without a session.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// Every query helper below opens its own connection, so each count and field check is a
    /// separate read of what storage holds at that moment.
    /// </summary>
    internal static class QaMedicineWritesSelfTests
    {
        /// <summary>
        /// Run stops early in full commercial mode after proving the refusal; otherwise it runs
        /// create, screen listing, update, delete and an unsigned write in that order, and each
        /// step's audit count builds on the one before (1, 2, 3, 3).
        /// </summary>
        internal static void Run(String backupPath, String ownerToken)
        {
            // The same restored/ownership gates as the other owned-QA writes: a medicine row must be
            // recognisably owned by this backup, never the user's active database.
            String restored = QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            using (SqlConnection connection = Database.CreateConnection())
            {
                connection.Open();
                // The connection's database must be the very name RequireOwnedTemporaryQa
                // returned, and the backup check then runs on that same connection.
                Require(connection.Database == restored, "Medicine QA database is not the owned restore.");
                QaTaxPolicySelfTests.VerifyBackup(connection, backupPath);
            }
            // Substring(0, 12) needs a token of at least 12 characters, or it throws before any
            // write; the token prefix makes the user and medicine name unique to this backup.
            String user = "medicine-qa-" + ownerToken.Substring(0, 12);
            String name = "دواء QA " + ownerToken.Substring(0, 12) + " 500 mg";
            // The alphabetically first non-blank company is used; if none exists, Scalar returns
            // null and Convert.ToString gives an empty string, so the Length check below fails.
            String company = Convert.ToString(Scalar("SELECT TOP (1) CompName FROM dbo.CompanyTb1 WHERE NULLIF(LTRIM(RTRIM(CompName)), N'') IS NOT NULL ORDER BY CompName;", null));
            // Zero rows and zero audits for this name and user are required first, because later
            // checks compare exact counts.
            Require(company.Length > 0 && Count(name) == 0 && AuditCount(user) == 0, "Owned QA backup has no supplier or already holds this medicine.");
            try
            {
                // A service captured before the same user logs in again must be refused before SQL.
                SessionContext.Start(user, "Manager", null);
                // The service is taken under the first session; starting the same user again must
                // make every write through this captured instance throw
                // UnauthorizedAccessException.
                IMedicineService cached = ApplicationServices.Medicines;
                OperationActor actor = new OperationActor { UserName = user, UserRole = "Manager" };
                SessionContext.Start(user, "Manager", null);
                // Each write is checked on its own; a write that returns normally fails the check,
                // and any other exception type escapes Run.
                foreach (Action write in new Action[]
                {
                    () => cached.Create(Record(name, "0000000000000", company), actor),
                    () => cached.Update(Record(name, "0000000000000", company), actor),
                    () => cached.Delete(name, actor)
                })
                    Require(Denied(write), "Cached medicine write survived same-user session revision before SQL.");
                Require(Count(name) == 0 && AuditCount(user) == 0, "Denied medicine write reached storage.");

                // A fresh service is taken after the second Start, and the barcode comes from the
                // service rather than the fixed value used for the denied writes.
                IMedicineService service = ApplicationServices.Medicines;
                MedicineRecord record = Record(name, service.GenerateAvailableBarcode(name, actor), company);
                // Full commercial mode keeps aggregate stock under batch control, so the legacy
                // medicine write must be refused there with nothing stored.
                if (Convert.ToInt32(Scalar("IF OBJECT_ID('dbo.CommercialOperationalSettingsTb','U') IS NULL SELECT 0 ELSE SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.CommercialOperationalSettingsTb WHERE SettingKey=N'Mode' AND SettingValue=N'FullCommercial') THEN 1 ELSE 0 END;", null)) == 1)
                {
                    Boolean refused = false;
                    // Only InvalidOperationException counts as a refusal; a successful Create
                    // leaves refused false and the Require fails.
                    try { service.Create(record, actor); }
                    catch (InvalidOperationException) { refused = true; }
                    Require(refused && Count(name) == 0 && AuditCount(user) == 0, "Full commercial mode allowed a legacy medicine write.");
                    Console.WriteLine("PASS owned QA medicine writes: cached writer denied; full commercial mode refused the legacy write with no row or audit.");
                    return;
                }
                service.Create(record, actor);
                // The expected quantity 7 is the value Record sets.
                AssertStored(record, 7);
                Require(AuditCount(user) == 1, "Medicine create audit is missing.");
                using (Medicine form = new Medicine(false, false))
                {
                    // Reading Handle creates the window before the asynchronous reload starts;
                    // Finish then pumps messages until it completes.
                    _ = form.Handle;
                    Finish(form.ReloadDirectoryAsync());
                    // Single throws if the search finds no grid with this name or more than one.
                    DataGridView grid = (DataGridView)form.Controls.Find("MedicineGV", true).Single();
                    Require(((IEnumerable<MedicineRecord>)grid.DataSource).Count(item => item.MedName == name && item.Barcode == record.Barcode) == 1,
                        "Medicine screen did not list the created medicine.");
                }
                // An edit must never change stock, whatever quantity the record carries.
                record.BuyingPrice = 130; record.SellingPrice = 175; record.Quantity = 99;
                Require(service.Update(record, actor), "Medicine update reported no row.");
                AssertStored(record, 7);
                Require(AuditCount(user) == 2, "Medicine update audit is missing.");
                Require(service.Delete(name, actor) && Count(name) == 0 && AuditCount(user) == 3, "Medicine delete or its audit is incorrect.");
                SessionContext.Clear();
                // After Clear, even a freshly obtained service must refuse, and the row and audit
                // counts must stay where delete left them.
                Require(Denied(() => ApplicationServices.Medicines.Create(record, actor)) && Count(name) == 0 && AuditCount(user) == 3,
                    "Unsigned medicine write reached storage.");
                Console.WriteLine("PASS owned QA medicine writes: cached writer denied after same-user relogin, create/update/delete with raw Arabic fields, stock unchanged by edit, medicine screen lists the new row, one audit per write, unsigned write denied.");
            }
            finally
            {
                // Runs on success, early return and failure alike, so no QA session outlives Run.
                SessionContext.Clear();
            }
        }

        /// <summary>
        /// Fixed prices 120 and 150 and quantity 7, produced one month before today and expiring
        /// two years after.
        /// </summary>
        private static MedicineRecord Record(String name, String barcode, String company)
        {
            return new MedicineRecord
            {
                MedName = name, Barcode = barcode, BuyingPrice = 120, SellingPrice = 150, Quantity = 7,
                ProductionDate = DateTime.Today.AddMonths(-1), ExpiryDate = DateTime.Today.AddYears(2), CompanyName = company
            };
        }

        private static Boolean Denied(Action write)
        {
            try { write(); }
            catch (UnauthorizedAccessException) { return true; }
            return false;
        }

        /// <summary>
        /// Waits at most 30 seconds, calling DoEvents between 1 ms sleeps so continuations posted
        /// to this thread can run; a timeout and a false result both throw.
        /// </summary>
        private static void Finish(System.Threading.Tasks.Task<Boolean> task)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            while (!task.IsCompleted)
            {
                Require(DateTime.UtcNow < deadline, "QA medicine read timed out.");
                Application.DoEvents(); System.Threading.Thread.Sleep(1);
            }
            Require(task.GetAwaiter().GetResult(), "QA medicine read returned a failure state.");
        }

        /// <summary>
        /// The second Read must return false, so two rows with the same name fail the check; both
        /// prices and quantity are compared after Convert.ToInt32.
        /// </summary>
        private static void AssertStored(MedicineRecord record, Int32 quantity)
        {
            using (SqlConnection connection = Database.CreateConnection())
            using (SqlCommand command = new SqlCommand("SELECT Barcode,Bprice,Sprice,MedQty,CompName FROM dbo.MedicineTb1 WHERE MedName=@Id;", connection))
            {
                command.Parameters.Add("@Id", SqlDbType.NVarChar, 200).Value = record.MedName;
                connection.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                    Require(reader.Read() && Convert.ToString(reader[0]) == record.Barcode && Convert.ToInt32(reader[1]) == record.BuyingPrice
                        && Convert.ToInt32(reader[2]) == record.SellingPrice && Convert.ToInt32(reader[3]) == quantity
                        && Convert.ToString(reader[4]) == record.CompanyName && !reader.Read(), "Persisted medicine differs from the submitted fields.");
            }
        }

        private static Int32 Count(String name)
        {
            return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM dbo.MedicineTb1 WHERE MedName=@Id;", name));
        }

        /// <summary>
        /// Only the three medicine action names under entity Medicine for this user are counted, so
        /// unrelated audit rows do not change the totals.
        /// </summary>
        private static Int32 AuditCount(String user)
        {
            return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM dbo.AuditLogTb WHERE UserName=@Id AND EntityName=N'Medicine' AND ActionName IN (N'MedicineCreated',N'MedicineUpdated',N'MedicineDeleted');", user));
        }

        private static Object Scalar(String sql, String value)
        {
            using (SqlConnection connection = Database.CreateConnection())
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                // A null value is sent as DBNull; queries that never use @Id still get the
                // parameter.
                command.Parameters.Add("@Id", SqlDbType.NVarChar, 200).Value = (Object)value ?? DBNull.Value;
                connection.Open(); return command.ExecuteScalar();
            }
        }

        private static void Require(Boolean condition, String message) { if (!condition) throw new InvalidOperationException(message); }
    }
}
