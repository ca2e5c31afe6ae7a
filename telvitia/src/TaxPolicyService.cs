/*
 * Computes the tax policy that invoices use from the first row of TaxSettingsTb and a country code
 * kept in user settings, and guards the two-part save of that policy against interruption. A save
 * writes a pending XML record to disk, commits the SQL rate together with an audit receipt
 * carrying the record's operation id, then stores the country and deletes the record. While the
 * record exists, policy reads throw, and Recover uses the receipt to decide whether the new or the
 * previous country is kept. Reads and recovery hold a per-user named mutex. Two QA routines
 * exercise this flow and a Saudi feature batch rollback against a pinned QA database.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Xml.Linq;

namespace telvitia
{
    // Persistent SQL Server rate plus a configured country policy.
    internal static class TaxPolicyService
    {
        /// <summary>
        /// Holding the gate stops a concurrent recovery from changing the country between the
        /// settled check and the read. EnsureSettled throws while a pending record exists, so no
        /// invoice gets a half-saved policy.
        /// </summary>
        public static TaxPolicy GetEffectivePolicy(
            SqlConnection connection,
            SqlTransaction transaction)
        {
            using (TaxSettingsRecovery.Enter())
            {
                TaxSettingsRecovery.EnsureSettled();
                string country = GetConfiguredCountryCode();
                bool isEnabled;
                decimal rate;
                ReadTaxSettings(connection, transaction, out isEnabled, out rate);
                return new TaxPolicy(country, isEnabled, rate);
            }
        }

        public static decimal GetEffectiveTaxRate(
            SqlConnection connection,
            SqlTransaction transaction)
        {
            // TaxPolicy decides how country and flag combine; the QA test below expects enabled SA
            // at 15 to give 15, and YE or a disabled flag to give 0.
            return GetEffectivePolicy(connection, transaction).EffectiveRate;
        }

        private static void ReadTaxSettings(
            SqlConnection connection,
            SqlTransaction transaction,
            out bool isEnabled,
            out decimal rate)
        {
            isEnabled = false;
            rate = 0m;
            // Only the lowest TaxSettingId row counts. With no row the outputs stay disabled and
            // 0, and a NULL flag reads as disabled.
            using (SqlCommand command = new SqlCommand(
                "SELECT TOP 1 IsEnabled, TaxRate FROM dbo.TaxSettingsTb ORDER BY TaxSettingId",
                connection,
                transaction))
            using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
            {
                if (!reader.Read()) return;
                isEnabled = !reader.IsDBNull(0) && Convert.ToBoolean(reader.GetValue(0));
                if (!reader.IsDBNull(1)) rate = Convert.ToDecimal(reader.GetValue(1));
            }
        }

        /// <summary>
        /// Lookup order is the user setting, then the TaxCountryCode app setting, then the fixed
        /// YE. A blank value or any exception from a source falls through to the next step.
        /// </summary>
        public static string GetConfiguredCountryCode()
        {
            try
            {
                string value = telvitia.Properties.Setings.Default.TaxCountryCode;
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            catch (ConfigurationErrorsException)
            {
            }
            catch
            {
            }

            try
            {
                string value = ConfigurationManager.AppSettings["TaxCountryCode"];
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            catch
            {
            }

            return "YE";
        }
    }

    // A WriteThrough pending file plus a per-user lock closes the SQL commit
    // and settings-save power-loss gap.  The durable audit receipt decides
    // which settings value is committed; this recovery never rewrites TaxSettingsTb.
    internal static class TaxSettingsRecovery
    {
        /// <summary>
        /// This path is per user, so each user has at most one pending record, shared by every
        /// process of that user.
        /// </summary>
        private static readonly string PendingPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PharmacyManagement",
            "tax-settings-pending.xml");

        /// <summary>
        /// The mutex is named so that every process of this user in the session shares one gate,
        /// and it starts unowned.
        /// </summary>
        private static readonly Mutex Gate = new Mutex(
            false,
            @"Local\PharmacyTaxSettings-" + CurrentUserKey());

        /// <summary>
        /// The user SID where Windows gives one; Mono's WindowsIdentity has no User, and there the
        /// user name keys the mutex, as the pending path is per user as well.
        /// </summary>
        private static string CurrentUserKey()
        {
            try { return WindowsIdentity.GetCurrent().User.Value; }
            catch (NotImplementedException) { return Environment.UserName; }
        }

        private sealed class GateLease : IDisposable
        {
            /// <summary>
            /// Mutex ownership belongs to a thread, so the lease must be disposed on the thread
            /// that called Enter.
            /// </summary>
            public void Dispose() { Gate.ReleaseMutex(); }
        }

        internal static IDisposable Enter()
        {
            bool acquired;
            // A zero timeout makes a held gate fail at once instead of waiting. An abandoned
            // mutex, left by an owner that exited without releasing it, is now owned by this
            // thread and counts as acquired. The same thread may enter again while it holds the
            // gate, as the QA test does through EffectiveRate and Recover, and each lease releases
            // one count.
            try { acquired = Gate.WaitOne(0); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) throw new InvalidOperationException("يجري تحديث سياسة الضريبة. أعد المحاولة بعد اكتمال الحفظ.");
            return new GateLease();
        }

        private static bool HasPendingRecord()
        {
            // Only a missing file or folder counts as no record; other I/O or access errors
            // propagate.
            try { File.GetAttributes(PendingPath); return true; }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }

        internal static void EnsureSettled()
        {
            if (HasPendingRecord())
                throw new InvalidOperationException("يوجد حفظ ضريبة غير مكتمل. افتح إعدادات الضرائب لاستعادة السياسة قبل إصدار فاتورة جديدة.");
        }

        internal static string Begin(SqlConnection connection, string previousCountry, string country)
        {
            // Refusing a second save while one is unsettled keeps a single record; CreateNew below
            // also fails if the file appeared in the meantime.
            EnsureSettled();
            // The operation id links this file to the audit receipt written later in the same SQL
            // transaction as the new rate.
            string operation = Guid.NewGuid().ToString("D");
            // Server and database are stored so that Recover searches for the receipt on the same
            // database.
            XDocument document = new XDocument(new XElement("TaxSettingsSave",
                new XAttribute("operation", operation),
                new XAttribute("server", connection.DataSource),
                new XAttribute("database", connection.Database),
                new XAttribute("previousCountry", previousCountry),
                new XAttribute("country", country)));
            Directory.CreateDirectory(Path.GetDirectoryName(PendingPath));
            // WriteThrough and Flush(true) push the record to disk before returning, so it exists
            // before any SQL change can commit.
            using (FileStream stream = new FileStream(
                       PendingPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       4096,
                       FileOptions.WriteThrough))
            {
                document.Save(stream);
                stream.Flush(true);
            }
            return operation;
        }

        internal static void WriteReceipt(
            SqlConnection connection,
            SqlTransaction transaction,
            string operation,
            string actingUser,
            string actingRole)
        {
            // This receipt is the commit marker. It is visible only if the caller's transaction
            // commits, so finding it after a crash means the new country should be kept.
            using (SqlCommand command = new SqlCommand(
                       "INSERT INTO dbo.AuditLogTb\n" +
                       "(UserName, UserRole, ActionName, EntityName, Details)\n" +
                       "VALUES (@User, @Role, N'TaxPolicyCommitted', N'AccountingSettings', @Operation)",
                       connection,
                       transaction))
            {
                // A null user or role is stored as SQL NULL.
                command.Parameters.Add("@User", SqlDbType.NVarChar, 200).Value =
                    (object)actingUser ?? DBNull.Value;
                command.Parameters.Add("@Role", SqlDbType.NVarChar, 50).Value =
                    (object)actingRole ?? DBNull.Value;
                command.Parameters.Add("@Operation", SqlDbType.NVarChar, 1000)
                    .Value = operation;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Settings are saved before the record is deleted. If the process stops in between, the
        /// record remains and recovery runs again, writing the same country. File.Delete raises no
        /// error for a file that is already gone.
        /// </summary>
        internal static void Complete(string country)
        {
            telvitia.Properties.Setings.Default.TaxCountryCode = country;
            telvitia.Properties.Setings.Default.Save();
            File.Delete(PendingPath);
        }

        public static void Recover()
        {
            using (Enter())
            {
                // With no record there is nothing to settle, which makes a repeated Recover a
                // no-op.
                if (!HasPendingRecord()) return;
                XDocument document = XDocument.Load(PendingPath);
                XElement record = document.Root;
                Guid operation;
                // A missing root or a non-GUID operation stops recovery and leaves the record in
                // place.
                if (record == null || !Guid.TryParse((string)record.Attribute("operation"), out operation))
                    throw new InvalidDataException("سجل استعادة الضريبة غير صالح؛ يلزم فحصه بواسطة الدعم.");

                using (SqlConnection connection = Database.CreateConnection())
                {
                    connection.Open();
                    // A receipt search on another database would find none and restore the
                    // previous country, so recovery stops until the original database is
                    // connected.
                    if (!string.Equals(connection.DataSource, (string)record.Attribute("server"), StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(connection.Database, (string)record.Attribute("database"), StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("أعد الاتصال بقاعدة البيانات التي بدأ عليها حفظ الضريبة لاستكمال الاستعادة.");

                    using (SqlCommand command = new SqlCommand(
                               "SELECT COUNT(*) FROM dbo.AuditLogTb\n" +
                               "WHERE ActionName = N'TaxPolicyCommitted' " +
                               "AND EntityName = N'AccountingSettings' " +
                               "AND Details = @Operation",
                               connection))
                    {
                        command.Parameters.Add("@Operation", SqlDbType.NVarChar, 1000)
                            .Value = operation.ToString("D");
                        // The id is formatted with D, the same form Begin wrote, so the Details
                        // text matches exactly.
                        bool committed = Convert.ToInt32(command.ExecuteScalar()) > 0;
                        // Only the country is settled here; the SQL rate already reflects whether
                        // the transaction committed.
                        Complete(ResolveCountry(record, committed));
                    }
                }
            }
        }

        internal static string ResolveCountry(XElement record, bool committed)
        {
            // For example, a record with previousCountry YE and country SA yields SA when a
            // receipt exists and YE when it does not.
            string country = (string)record.Attribute(committed ? "country" : "previousCountry");
            if (string.IsNullOrWhiteSpace(country))
                throw new InvalidDataException("بلد الاستعادة مفقود.");
            return country;
        }
    }

    /// <summary>
    /// Runs only against the pinned QA database after checking a QA backup file. It exercises
    /// normal saves, a rolled-back interrupted save and a committed interrupted save, then restores
    /// the original rate, flag, country and session.
    /// </summary>
    internal static class QaTaxPolicySelfTests
    {
        public static void Run(string backupPath)
        {
            DatabaseConnectionProfile profile = Database.GetConnectionProfile();
            // There are two guards: the build must force its connection profile to the QA name,
            // and the server must report that name from DB_NAME().
            if (!RuntimeSettingsStore.IsBuildConnectionProfileForced ||
                !string.Equals(profile.DatabaseName, "PharmacyManagement_qa", StringComparison.Ordinal))
                throw new InvalidOperationException("This write test requires a pinned PharmacyManagement_qa package.");
            using (SqlConnection verifyConnection = Database.CreateConnection())
            {
                verifyConnection.Open();
                using (SqlCommand cmd = new SqlCommand("SELECT DB_NAME()", verifyConnection))
                    Require(string.Equals((string)cmd.ExecuteScalar(),
                        "PharmacyManagement_qa", StringComparison.Ordinal),
                        "Actual database is not QA.");
                VerifyBackup(verifyConnection, backupPath);
            }

            // The gate is held for the whole test. The nested Enter calls below succeed because
            // the mutex is reentrant on this thread.
            using (TaxSettingsRecovery.Enter())
            {
                TaxSettingsRecovery.EnsureSettled();
                DataRow original = AccountingService.GetTaxSettings();
                Require(original != null, "QA must have an existing tax settings row.");
                decimal originalRate = Convert.ToDecimal(original["TaxRate"]);
                bool originalEnabled = Convert.ToBoolean(original["IsEnabled"]);
                string originalCountry = telvitia.Properties.Setings.Default.TaxCountryCode;
                string originalUser = SessionContext.CurrentUser;
                string originalRole = SessionContext.CurrentRole;
                bool originalAuthenticated = SessionContext.IsAuthenticated;
                // Switches to a QA Manager session; the previous user, role and authentication are
                // restored in the inner finally.
                SessionContext.Start("QA tax policy verification", "Manager", null);
                try
                {
                    AccountingService.SaveTaxSettings(15m, true, "SA");
                    Require(EffectiveRate() == 15m, "Enabled SA rate did not apply.");
                    AccountingService.SaveTaxSettings(15m, true, "YE");
                    Require(EffectiveRate() == 0m, "YE did not override enabled DB tax.");
                    AccountingService.SaveTaxSettings(15m, false, "OTHER");
                    Require(EffectiveRate() == 0m, "Disabled tax did not apply.");

                    AccountingService.SaveTaxSettings(15m, true, "YE");
                    // Leaves a pending YE-to-SA record and a rolled-back transaction, as if the
                    // process stopped before commit, so the rate stays 15.
                    StageInterruptedSave(false);
                    RequirePendingBlocked();
                    TaxSettingsRecovery.Recover();
                    Require(TaxPolicyService.GetConfiguredCountryCode() == "YE",
                        "Rollback recovery changed the country.");
                    Require(Convert.ToDecimal(AccountingService.GetTaxSettings()["TaxRate"]) == 15m,
                        "Rolled back SQL tax changed.");
                    Console.WriteLine("QA rolled-back save recovery passed.");

                    // The same staging with a commit: the receipt exists, so recovery must choose
                    // SA, and the rate is now 7.5.
                    StageInterruptedSave(true);
                    RequirePendingBlocked();
                    TaxSettingsRecovery.Recover();
                    Require(TaxPolicyService.GetConfiguredCountryCode() == "SA" &&
                             EffectiveRate() == 7.5m,
                        "Committed SQL receipt did not recover the new country/rate.");
                    // The record is already deleted, so this call returns at once, and the rate
                    // must still be 7.5.
                    TaxSettingsRecovery.Recover();
                    Require(EffectiveRate() == 7.5m, "Recovery retry is not idempotent.");
                    Console.WriteLine("QA committed save recovery and retry passed.");
                }
                finally
                {
                    try
                    {
                        // Clears any record left by a failed step before restoring the saved rate,
                        // flag and country.
                        TaxSettingsRecovery.Recover();
                        AccountingService.SaveTaxSettings(originalRate, originalEnabled);
                        telvitia.Properties.Setings.Default.TaxCountryCode = originalCountry;
                        telvitia.Properties.Setings.Default.Save();
                    }
                    finally
                    {
                        if (originalAuthenticated)
                            SessionContext.Start(originalUser, originalRole, null);
                        else
                            SessionContext.Clear();
                    }
                }
                // Verification runs after the session is restored; the test's audit receipts stay
                // in AuditLogTb.
                DataRow final = AccountingService.GetTaxSettings();
                Require(Convert.ToDecimal(final["TaxRate"]) == originalRate &&
                        Convert.ToBoolean(final["IsEnabled"]) == originalEnabled &&
                        telvitia.Properties.Setings.Default.TaxCountryCode == originalCountry,
                        "Original tax preferences were not restored.");
                TaxSettingsRecovery.EnsureSettled();
                Console.WriteLine("QA tax policy integration passed; original country/rate/enabled restored. Audit receipts retained.");
            }
        }

        private static decimal EffectiveRate()
        {
            using (SqlConnection connection = Database.CreateConnection())
            {
                connection.Open();
                return AccountingService.GetEffectiveTaxRate(connection, null);
            }
        }

        private static void StageInterruptedSave(bool commit)
        {
            using (SqlConnection connection = Database.CreateConnection())
            {
                connection.Open();
                string operation = TaxSettingsRecovery.Begin(connection, "YE", "SA");
                // Disposing the transaction without Commit rolls it back, while the pending file
                // stays on disk either way.
                using (SqlTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    AccountingService.WriteTaxSettings(connection, transaction, 7.5m, true);
                    TaxSettingsRecovery.WriteReceipt(connection, transaction, operation, SessionContext.CurrentUser, SessionContext.CurrentRole);
                    if (commit) transaction.Commit();
                }
            }
        }

        private static void RequirePendingBlocked()
        {
            bool blocked = false;
            // EffectiveRate goes through GetEffectivePolicy, whose EnsureSettled must throw
            // InvalidOperationException here.
            try { EffectiveRate(); }
            catch (InvalidOperationException) { blocked = true; }
            Require(blocked, "Unsettled tax policy was allowed into a new invoice.");
        }

        internal static void VerifyBackup(SqlConnection connection, string path)
        {
            // HEADERONLY returns one row per backup set. Only exactly one set, for the QA database
            // and with BackupType 1 (which the message treats as a full backup), is accepted.
            using (SqlCommand command = new SqlCommand("RESTORE HEADERONLY FROM DISK = @Path", connection))
            {
                command.CommandTimeout = 120;
                command.Parameters.Add("@Path", SqlDbType.NVarChar, 4000).Value = path;
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    Require(reader.Read() && Convert.ToString(reader["DatabaseName"]) == "PharmacyManagement_qa" &&
                            Convert.ToInt32(reader["BackupType"]) == 1,
                        "Backup is not a full QA database backup.");
                    Require(!reader.Read(), "Backup contains multiple sets; use a dedicated QA backup file.");
                }
                // VERIFYONLY WITH CHECKSUM throws on an unreadable or checksum-failing backup,
                // which fails the test before any write.
                command.CommandText = "RESTORE VERIFYONLY FROM DISK = @Path WITH CHECKSUM";
                command.ExecuteNonQuery();
            }
        }

        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Checks that a Saudi feature batch applied on the QA database is fully undone by rollback,
    /// both after a successful apply and after a failure on its second row.
    /// </summary>
    internal static class QaSaudiBatchRollbackVerification
    {
        internal static void Run(string backupPath)
        {
            DatabaseConnectionProfile profile = Database.GetConnectionProfile();
            if (!RuntimeSettingsStore.IsBuildConnectionProfileForced ||
                !string.Equals(profile.DatabaseName, "PharmacyManagement_qa", StringComparison.Ordinal))
                throw new InvalidOperationException("Requires a pinned PharmacyManagement_qa package.");

            bool wasAuthenticated = SessionContext.IsAuthenticated;
            string user = SessionContext.CurrentUser;
            string role = SessionContext.CurrentRole;
            using (SqlConnection connection = Database.CreateConnection())
            {
                connection.Open();
                Require(string.Equals(connection.Database, "PharmacyManagement_qa", StringComparison.Ordinal),
                    "Actual connection is not QA.");
                QaTaxPolicySelfTests.VerifyBackup(connection, backupPath);
                SessionContext.Start("QA Saudi batch rollback", "Manager", null);
                try
                {
                    // Baseline modes and the audit row count for both keys, compared after each
                    // rollback.
                    SaudiFeatureMode beforeEInvoice = ReadMode(connection, null, "EInvoice");
                    SaudiFeatureMode beforeRsd = ReadMode(connection, null, "Rsd");
                    long beforeAudit = ReadAuditCount(connection, null, "EInvoice", "Rsd");
                    SaudiFeatureMode nextEInvoice = Toggle(beforeEInvoice);
                    SaudiFeatureMode nextRsd = Toggle(beforeRsd);
                    System.Collections.Generic.IReadOnlyDictionary<string, SaudiFeatureMode> batch =
                        SaudiCommercialFeatureSettings.ValidateBatch(new System.Collections.Generic.Dictionary<string, SaudiFeatureMode>
                        {
                            { "EInvoice", nextEInvoice },
                            { "Rsd", nextRsd }
                        });

                    // The reads inside pass the same transaction, so they see its uncommitted
                    // writes before the rollback in finally.
                    using (SqlTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                    {
                        try
                        {
                            SaudiCommercialFeatureSettings.ApplyChanges(connection, transaction, batch,
                                "QA rollback verification", SessionContext.CurrentUser);
                            Require(ReadMode(connection, transaction, "EInvoice") == nextEInvoice &&
                                    ReadMode(connection, transaction, "Rsd") == nextRsd,
                                "Both requested modes were not updated inside the transaction.");
                            Require(ReadAuditCount(connection, transaction, "EInvoice", "Rsd") == beforeAudit + 2,
                                "Both audit rows were not written inside the transaction.");
                        }
                        finally { transaction.Rollback(); }
                    }
                    Require(ReadMode(connection, null, "EInvoice") == beforeEInvoice &&
                            ReadMode(connection, null, "Rsd") == beforeRsd &&
                            ReadAuditCount(connection, null, "EInvoice", "Rsd") == beforeAudit,
                        "Success-path QA rollback left persistent feature or audit changes.");

                    // Sorted ordinally ignoring case, EInvoice comes before
                    // ZZZ_QA_INJECTED_FAILURE, so the test expects the valid row to be written and
                    // audited before the unknown key raises InvalidOperationException.
                    System.Collections.Generic.SortedDictionary<string, SaudiFeatureMode> invalid =
                        new System.Collections.Generic.SortedDictionary<string, SaudiFeatureMode>(StringComparer.OrdinalIgnoreCase)
                        {
                            { "EInvoice", nextEInvoice },
                            { "ZZZ_QA_INJECTED_FAILURE", SaudiFeatureMode.Test }
                        };
                    using (SqlTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                    {
                        try
                        {
                            bool failedInside = false;
                            try
                            {
                                SaudiCommercialFeatureSettings.ApplyChanges(connection, transaction, invalid,
                                    "QA injected rollback verification", SessionContext.CurrentUser);
                            }
                            catch (InvalidOperationException) { failedInside = true; }
                            Require(failedInside, "The injected second-row failure was not raised.");
                            // One audit row and the changed EInvoice mode prove a partial write
                            // happened, which the rollback must then remove.
                            Require(ReadMode(connection, transaction, "EInvoice") == nextEInvoice &&
                                    ReadAuditCount(connection, transaction, "EInvoice", "Rsd") == beforeAudit + 1,
                                "The first-row write did not occur before the injected failure.");
                        }
                        finally { transaction.Rollback(); }
                    }
                    Require(ReadMode(connection, null, "EInvoice") == beforeEInvoice &&
                            ReadMode(connection, null, "Rsd") == beforeRsd &&
                            ReadAuditCount(connection, null, "EInvoice", "Rsd") == beforeAudit,
                        "Failure-path QA rollback left persistent feature or audit changes.");
                    Console.WriteLine("QA Saudi batch success and injected-failure rollback passed; persistent rows unchanged.");
                }
                finally
                {
                    if (wasAuthenticated) SessionContext.Start(user, role, null);
                    else SessionContext.Clear();
                }
            }
        }
        /// <summary>
        /// Disabled becomes Simulator and every other mode becomes Disabled, so each run changes
        /// the stored value.
        /// </summary>
        private static SaudiFeatureMode Toggle(SaudiFeatureMode current) { return current == SaudiFeatureMode.Disabled ? SaudiFeatureMode.Simulator : SaudiFeatureMode.Disabled; }
        private static SaudiFeatureMode ReadMode(SqlConnection connection, SqlTransaction transaction, string key)
        {
            using (SqlCommand command = new SqlCommand(
                "SELECT FeatureMode FROM dbo.SaudiFeatureSettingsTb WHERE FeatureKey=@Key",
                connection, transaction))
            {
                command.Parameters.Add("@Key", SqlDbType.NVarChar, 80).Value = key;
                object value = command.ExecuteScalar();
                // A missing row or NULL mode fails the verification rather than defaulting; the
                // mode name is parsed ignoring case.
                if (value == null || value == DBNull.Value)
                    throw new InvalidOperationException("QA feature row is missing: " + key);
                SaudiFeatureMode mode;
                if (!Enum.TryParse(Convert.ToString(value), true, out mode))
                    throw new InvalidOperationException("QA feature mode is invalid: " + key);
                return mode;
            }
        }
        /// <summary>
        /// COUNT_BIG returns bigint, which is read as long.
        /// </summary>
        private static long ReadAuditCount(SqlConnection connection, SqlTransaction transaction, string first, string second)
        {
            using (SqlCommand command = new SqlCommand(
                "SELECT COUNT_BIG(*) FROM dbo.SaudiFeatureSettingsAuditTb WHERE FeatureKey IN (@First,@Second)",
                connection, transaction))
            {
                command.Parameters.Add("@First", SqlDbType.NVarChar, 80).Value = first;
                command.Parameters.Add("@Second", SqlDbType.NVarChar, 80).Value = second;
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }
        private static void Require(bool condition, string message)
        { if (!condition) throw new InvalidOperationException(message); }
    }
}
