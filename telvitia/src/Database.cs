/*
 * Holds the app's direct SQL Server access: connection strings built from the saved or App.config
 * profile, database and core schema creation, schema validation, and storage for employees,
 * operation permissions, audit rows and the pharmacy profile. Setup runs EnsureDatabaseExists,
 * then EnsureSchemaExists, which applies a script and several migration steps in one serializable
 * transaction under an exclusive application lock, then ValidateCoreSchema.
 * ValidateOperationalCoreSchema records each connection string that passed in a shared set,
 * guarded by a lock and a revision counter. ResetOperationalReadiness clears that set whenever
 * settings change, so EnsureOperationalReady validates again. Employee writes read with
 * UPDLOCK/HOLDLOCK inside serializable transactions, so the identity and last-manager checks still
 * hold at commit, while the currency, report and alert methods only forward to other services.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Sql;
using PharmacyManagement.Domain;
using System.Data.SqlClient;

namespace telvitia
{
    /// <summary>
    /// Static class, so the readiness fields and the ready-connection set are process-wide and
    /// shared by every caller and thread.
    /// </summary>
    internal static class Database
    {
        /// <summary>
        /// Key looked up in App.config's connectionStrings section by GetBuildConnectionProfile,
        /// which throws when the entry is missing or blank.
        /// </summary>
        private const string ConnectionName = "PharmacyConnection";
        /// <summary>
        /// Set after EnsureReady's create steps and by ValidateConfiguredCoreSchema, and cleared by
        /// ResetOperationalReadiness. While it is true, EnsureReady returns without touching the
        /// database. It is separate from operationalReadyConnections, which is what
        /// EnsureOperationalReady consults.
        /// </summary>
        private static bool isReady;
        /// <summary>
        /// Incremented under operationalReadinessSync on every reset. ValidateOperationalCoreSchema
        /// captures it before validating and records its result only if the value is unchanged
        /// afterwards. Example: it captures 3, a concurrent reset makes it 4, and a validation that
        /// then succeeds adds nothing to the ready set.
        /// </summary>
        private static long operationalReadinessRevision;

        /// <summary>
        /// Creates the database and any missing core schema objects, then validates
        /// the resulting core schema.
        /// </summary>
        public static DatabaseSchemaValidationResult InitializeCoreSchema(string serverName, string databaseName)
        {
            // Integrated security is forced on here whatever the saved profile says. Encrypt is
            // on, and TrustServerCertificate depends on whether serverName points at this machine.
            var connectionString = BuildSettingsConnectionString(serverName, databaseName, true);
            // The reset comes before any database work, so no ready mark recorded earlier for any
            // connection string survives while the schema is being created or altered.
            ResetOperationalReadiness();
            // Order matters: the database must exist before EnsureSchemaExists connects to it, and
            // validation is only meaningful once the script and migrations have committed. A
            // passing validation also adds this connection string to the ready set.
            EnsureDatabaseExists(connectionString);
            EnsureSchemaExists(connectionString);
            return ValidateOperationalCoreSchema(connectionString);
        }
        /// <summary>
        /// ValidateOperationalCoreSchema throws on an unhealthy schema, so isReady is set only
        /// after a passing check. Once it is set, EnsureReady skips its create steps for the
        /// configured database.
        /// </summary>
        public static DatabaseSchemaValidationResult ValidateConfiguredCoreSchema()
        {
            // Besides returning the result, a passing check records the configured connection
            // string in operationalReadyConnections.
            var validation = ValidateOperationalCoreSchema(ConnectionString);
            isReady = true;
            return validation;
        }
        /// <summary>
        /// Read-only check for QA databases. It calls ValidateCoreSchema directly, so nothing is
        /// created and the ready set and revision stay untouched. Integrated security is forced on
        /// as in InitializeCoreSchema.
        /// </summary>
        internal static DatabaseSchemaValidationResult ValidateQaCoreSchemaReadOnly(string serverName, string databaseName)
        {
            // System and blank names are refused first, before the suffix test.
            EnsureUserDatabaseName(databaseName);
            // The suffix is tested on the trimmed name, ignoring case: 'Pharmacy_QA ' passes,
            // 'pharmacy_qa2' is refused with UnauthorizedAccessException.
            if (!databaseName.Trim().EndsWith("_qa", StringComparison.OrdinalIgnoreCase))
            {
                throw new System.UnauthorizedAccessException("فحص QA المباشر مسموح فقط لقاعدة ينتهي اسمها بـ _qa.");
            }
            return ValidateCoreSchema(BuildSettingsConnectionString(serverName, databaseName, true));
        }
        /// <summary>
        /// Runs one query that returns a single row and turns it into a result or an exception.
        /// Separate exceptions for the core check and the ledger-index check let the message tell
        /// the operator which part is missing.
        /// </summary>
        private static DatabaseSchemaValidationResult ValidateCoreSchema(string connectionString)
        {
            // IsHealthy is 1 only when every listed table, the four sequences and five columns
            // exist, and exactly one system currency has a non-blank code. TaxSettingsTb and
            // CostCentersTb must each hold a row, all seven listed account codes must be in
            // AccountsTb, and the four named foreign keys must exist. One missing item gives 0.
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(@"
SELECT
    DB_NAME() AS DatabaseName,
    CASE WHEN
        OBJECT_ID('dbo.CoreSchemaVersionsTb', 'U') IS NOT NULL AND
        OBJECT_ID('dbo.CompanyTb1', 'U') IS NOT NULL AND
        OBJECT_ID('dbo.EmployeeTb1', 'U') IS NOT NULL AND
        OBJECT_ID('dbo.MedicineTb1', 'U') IS NOT NULL AND
        OBJECT_ID('dbo.BillsTb1', 'U') IS NOT NULL AND
        OBJECT_ID('dbo.PurchasesTb', 'U') IS NOT NULL AND
        OBJECT_ID('dbo.PurchaseDetailsTb', 'U') IS NOT NULL AND
        OBJECT_ID('dbo.CustomersBillsTb', 'U') IS NOT NULL AND
        OBJECT_ID('dbo.PharmacyProfileTb', 'U') IS NOT NULL AND
        OBJECT_ID('dbo.CurrencySettingsTb', 'U') IS NOT NULL AND
        OBJECT_ID('dbo.AuditLogTb', 'U') IS NOT NULL AND
        OBJECT_ID('dbo.InventoryMovementsTb', 'U') IS NOT NULL AND
        OBJECT_ID('dbo.AccountsTb', 'U') IS NOT NULL AND
        OBJECT_ID('dbo.CostCentersTb', 'U') IS NOT NULL AND
        OBJECT_ID('dbo.JournalEntriesTb', 'U') IS NOT NULL AND
        OBJECT_ID('dbo.JournalEntryLinesTb', 'U') IS NOT NULL AND
        OBJECT_ID('dbo.AccountingVouchersTb', 'U') IS NOT NULL AND
        OBJECT_ID('dbo.TaxSettingsTb', 'U') IS NOT NULL AND
        OBJECT_ID('dbo.Seq_BillId', 'SO') IS NOT NULL AND
        OBJECT_ID('dbo.Seq_CustomerId', 'SO') IS NOT NULL AND
        OBJECT_ID('dbo.Seq_PurchaseId', 'SO') IS NOT NULL AND
        OBJECT_ID('dbo.Seq_PurchaseDetailId', 'SO') IS NOT NULL AND
        COL_LENGTH('dbo.EmployeeTb1', 'EmpRole') IS NOT NULL AND
        COL_LENGTH('dbo.MedicineTb1', 'Barcode') IS NOT NULL AND
        COL_LENGTH('dbo.MedicineTb1', 'ProdDate') IS NOT NULL AND
        COL_LENGTH('dbo.PurchaseDetailsTb', 'ProdDate') IS NOT NULL AND
        COL_LENGTH('dbo.PurchaseDetailsTb', 'ExpDate') IS NOT NULL AND
        (SELECT COUNT(1) FROM dbo.CurrencySettingsTb WHERE IsSystemCurrency = 1) = 1 AND
        EXISTS (SELECT 1 FROM dbo.CurrencySettingsTb WHERE IsSystemCurrency = 1 AND NULLIF(LTRIM(RTRIM(CurrencyCode)), N'') IS NOT NULL) AND
        EXISTS (SELECT 1 FROM dbo.TaxSettingsTb) AND
        EXISTS (SELECT 1 FROM dbo.CostCentersTb) AND
        NOT EXISTS (
            SELECT AccountCode
            FROM (VALUES (N'1000'), (N'1100'), (N'1200'), (N'2000'), (N'2100'), (N'4000'), (N'5000')) required(AccountCode)
            WHERE NOT EXISTS (SELECT 1 FROM dbo.AccountsTb a WHERE a.AccountCode = required.AccountCode)
        ) AND
        EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_PurchaseDetails_Purchases') AND
        EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_JournalEntryLines_JournalEntries') AND
        EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_JournalEntryLines_Accounts') AND
        EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_AccountingVouchers_JournalEntries')
    THEN 1 ELSE 0 END AS IsHealthy,
    CASE WHEN NOT EXISTS (
        SELECT 1
        FROM (VALUES
            (N'IX_JournalEntriesTb_EntryDate', N'JournalEntriesTb', N'EntryDate,JournalEntryId', N'Description,SourceId,SourceType'),
            (N'IX_JournalEntryLinesTb_JournalEntry_Account', N'JournalEntryLinesTb', N'JournalEntryId,AccountCode', N'CostCenterId,Credit,Debit'),
            (N'IX_JournalEntryLinesTb_Account_JournalEntry', N'JournalEntryLinesTb', N'AccountCode,JournalEntryId', N'CostCenterId,Credit,Debit,JournalEntryLineId')
        ) required(IndexName, TableName, KeyColumns, IncludeColumns)
        WHERE NOT EXISTS (
            SELECT 1
            FROM sys.indexes i
            JOIN sys.tables t ON t.object_id = i.object_id
            WHERE i.name = required.IndexName AND t.name = required.TableName
              AND i.is_disabled = 0 AND i.has_filter = 0 AND i.is_hypothetical = 0
              AND ISNULL(STUFF((SELECT ',' + c.name
                  FROM sys.index_columns k JOIN sys.columns c ON c.object_id = k.object_id AND c.column_id = k.column_id
                  WHERE k.object_id = i.object_id AND k.index_id = i.index_id AND k.is_included_column = 0
                  ORDER BY k.key_ordinal FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') = required.KeyColumns
              AND ISNULL(STUFF((SELECT ',' + c.name
                  FROM sys.index_columns k JOIN sys.columns c ON c.object_id = k.object_id AND c.column_id = k.column_id
                  WHERE k.object_id = i.object_id AND k.index_id = i.index_id AND k.is_included_column = 1
                  ORDER BY c.name FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') = required.IncludeColumns
        )
    ) THEN 1 ELSE 0 END AS LedgerIndexesHealthy,
    (SELECT COUNT(1) FROM sys.tables WHERE schema_id = SCHEMA_ID(N'dbo')) AS TableCount,
    (SELECT MAX(VersionNo) FROM dbo.CoreSchemaVersionsTb) AS VersionNo;", connection))
            {
                // The batch also returns TableCount and the schema version, which are read only
                // after both health flags have passed.
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    // No row and an IsHealthy of 0 end in the same exception, so the caller never
                    // gets a result for a schema that failed the core check.
                    if (!reader.Read() || Convert.ToInt32(reader["IsHealthy"]) != 1)
                    {
                        throw new InvalidOperationException("فشل التحقق من تكامل مخطط قاعدة البيانات الأساسية. لا تبدأ التشغيل قبل إصلاح الجداول أو القيم النظامية المفقودة.");
                    }
                    // LedgerIndexesHealthy rebuilds each required index as two comma lists, key
                    // columns in key order and included columns sorted by name, then compares them
                    // as strings. IX_JournalEntriesTb_EntryDate must give
                    // 'EntryDate,JournalEntryId' and 'Description,SourceId,SourceType'. An index
                    // with the right name fails if it is disabled, filtered, hypothetical, or has
                    // other columns or another key order.
                    if (Convert.ToInt32(reader["LedgerIndexesHealthy"]) != 1)
                    {
                        throw new InvalidOperationException("فهارس قراءة دفتر الأستاذ من الترحيل 0032 مفقودة أو غير مطابقة. لا تبدأ التشغيل قبل تطبيق الترحيل 0032 على قاعدة البيانات.");
                    }
                    // TableCount counts every table in the dbo schema, not only the core ones.
                    // VersionNo is the highest row in CoreSchemaVersionsTb, which
                    // EnsureSchemaExists seeds with 2.
                    return new DatabaseSchemaValidationResult(Convert.ToString(reader["DatabaseName"]), Convert.ToInt32(reader["TableCount"]), Convert.ToInt32(reader["VersionNo"]));
                }
            }
        }

        /// <summary>
        /// Rebuilt from the current profile on every read, so a saved settings change takes effect
        /// on the next call. ReplaceEmployeeOperationPermissions compares two reads of it to detect
        /// a change of target database.
        /// </summary>
        public static string ConnectionString
        {
            get { return GetConnectionString(includeDatabase: true); }
        }

        /// <summary>
        /// Returns an unopened connection; callers open and dispose it.
        /// </summary>
        public static SqlConnection CreateConnection()
        {
            return new SqlConnection(ConnectionString);
        }

        /// <summary>
        /// Draws the number on the caller's connection and transaction, so it belongs to their unit
        /// of work. The command text comes only from GetSequenceQualifiedName's four fixed names,
        /// never from the raw argument. SQL Server does not hand sequence values back on rollback,
        /// so a rolled-back caller leaves a gap in the numbering.
        /// </summary>
        public static long GetNextSequenceValue(SqlConnection connection, SqlTransaction transaction, string sequenceName)
        {
            // An unknown name throws here, before any command is created.
            var qualifiedName = GetSequenceQualifiedName(sequenceName);
            using (var command = new SqlCommand("SELECT NEXT VALUE FOR " + qualifiedName, connection, transaction))
            {
                // NEXT VALUE FOR returns BIGINT, which is why the result is a long.
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Convenience overload: opens its own connection and draws the value outside any
        /// transaction, so the number is consumed as soon as it returns.
        /// </summary>
        public static long GetNextSequenceValue(string sequenceName)
        {
            using (var connection = CreateConnection())
            {
                connection.Open();
                // A null transaction is accepted because no transaction is open on this fresh
                // connection.
                return GetNextSequenceValue(connection, null, sequenceName);
            }
        }

        /// <summary>
        /// The match is ordinal and case-sensitive: 'seq_billid' or a name padded with spaces
        /// throws ArgumentException instead of reaching SQL.
        /// </summary>
        private static string GetSequenceQualifiedName(string sequenceName)
        {
            if (string.Equals(sequenceName, "Seq_BillId", StringComparison.Ordinal)) return "dbo.Seq_BillId";
            if (string.Equals(sequenceName, "Seq_CustomerId", StringComparison.Ordinal)) return "dbo.Seq_CustomerId";
            if (string.Equals(sequenceName, "Seq_PurchaseId", StringComparison.Ordinal)) return "dbo.Seq_PurchaseId";
            if (string.Equals(sequenceName, "Seq_PurchaseDetailId", StringComparison.Ordinal)) return "dbo.Seq_PurchaseDetailId";
            throw new ArgumentException("Unknown sequence: " + sequenceName, "sequenceName");
        }

        /// <summary>
        /// Lazy one-time setup for the configured database: the first call creates the database and
        /// schema, and later calls return at once. It neither validates nor updates
        /// operationalReadyConnections, so EnsureOperationalReady still runs its own check.
        /// </summary>
        public static void EnsureReady()
        {
            if (isReady)
            {
                return;
            }

            // Both steps reread ConnectionString, so a settings change between them would make
            // them target different databases.
            EnsureDatabaseExists(ConnectionString);
            EnsureSchemaExists(ConnectionString);
            isReady = true;
        }

        /// <summary>
        /// The set, the revision and isReady change together under one lock, so
        /// ValidateOperationalCoreSchema sees the cleared set and the new revision together. It
        /// runs after settings are saved and at the start of InitializeCoreSchema.
        /// </summary>
        internal static void ResetOperationalReadiness()
        {
            lock (operationalReadinessSync)
            {
                operationalReadyConnections.Clear();
                operationalReadinessRevision++;
                isReady = false;
            }
        }
        /// <summary>
        /// Captures the revision, then runs the possibly slow query outside the lock, then records
        /// or forgets the connection string only if no reset happened in between. A failure removes
        /// the string, so a connection that passed earlier must pass again; the original exception
        /// is rethrown.
        /// </summary>
        private static DatabaseSchemaValidationResult ValidateOperationalCoreSchema(string connectionString)
        {
            long capturedRevision;
            lock (operationalReadinessSync) { capturedRevision = operationalReadinessRevision; }
            DatabaseSchemaValidationResult validation;
            try { validation = ValidateCoreSchema(connectionString); }
            catch { lock (operationalReadinessSync) { if (capturedRevision == operationalReadinessRevision) operationalReadyConnections.Remove(connectionString); } throw; }
            lock (operationalReadinessSync) { if (capturedRevision == operationalReadinessRevision) operationalReadyConnections.Add(connectionString); }
            return validation;
        }
        /// <summary>
        /// The fast path returns with no query when the string is already in the set; otherwise the
        /// full validation runs and throws on an unhealthy schema. Matching is exact ordinal string
        /// equality, so strings that differ only in key order count as different connections.
        /// </summary>
        internal static void EnsureOperationalReady(string connectionString)
        {
            // A blank connection string is refused before the lock is taken.
            if (string.IsNullOrWhiteSpace(connectionString)) throw new ArgumentException("Operational connection is required.", "connectionString");
            // Only the lookup is locked; validation runs outside the lock, so two threads may both
            // validate the same string, which just adds it twice to a set.
            lock (operationalReadinessSync) { if (operationalReadyConnections.Contains(connectionString)) return; }
            ValidateOperationalCoreSchema(connectionString);
        }
        /// <summary>
        /// Checks the currently configured connection.
        /// </summary>
        public static void EnsureOperationalReady() { EnsureOperationalReady(ConnectionString); }

        /// <summary>
        /// Creates the target database when it is missing, by connecting to master with the same
        /// server and credentials.
        /// </summary>
        private static void EnsureDatabaseExists(string connectionString)
        {
            // The catalog is read back through the builder, so the name is the one this connection
            // string really targets.
            SqlConnectionStringBuilder builder = new System.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
            string databaseName = builder.InitialCatalog;
            if (string.IsNullOrWhiteSpace(databaseName))
            {
                throw new InvalidOperationException("Database name is missing from PharmacyConnection.");
            }
            // Blank and system names are refused before master is contacted.
            EnsureUserDatabaseName(databaseName);

            // Master is used because the target database may not exist yet, and a connection
            // naming a missing catalog fails to open.
            builder.InitialCatalog = "master";

            using (var connection = new SqlConnection(builder.ConnectionString))
            using (var command = connection.CreateCommand())
            {
                // CREATE DATABASE takes no parameter for its name, so the batch builds the
                // statement dynamically and wraps the name with QUOTENAME. The name arrives as
                // @DatabaseName rather than in the command text. DB_ID returns NULL only when the
                // database is absent, so repeated calls do nothing.
                command.CommandText = @"
IF DB_ID(@DatabaseName) IS NULL
BEGIN
    DECLARE @Sql NVARCHAR(MAX) = N'CREATE DATABASE ' + QUOTENAME(@DatabaseName);
    EXEC(@Sql);
END";
                command.Parameters.AddWithValue("@DatabaseName", databaseName);
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns a new builder over the current connection string; editing it saves nothing.
        /// </summary>
        public static SqlConnectionStringBuilder LoadSetings()
        {
            return new SqlConnectionStringBuilder(ConnectionString);
        }

        /// <summary>
        /// Validates the name, stores server, database and authentication mode through
        /// RuntimeSettingsStore, then resets readiness. A system database name throws before
        /// anything is stored.
        /// </summary>
        public static void SaveSetings(string serverName, string databaseName, bool integratedSecurity)
        {
            EnsureUserDatabaseName(databaseName);
            // Only the three profile values are stored; encryption and timeout are added again
            // each time a connection string is built.
            RuntimeSettingsStore.Save(new DatabaseConnectionProfile(serverName, databaseName, integratedSecurity));
            // After the reset, the next EnsureOperationalReady validates the new target before it
            // is treated as ready.
            ResetOperationalReadiness();
        }

        /// <summary>
        /// Same behaviour as SaveSetings, under the corrected spelling.
        /// </summary>
        public static void SaveSettings(string server, string database, bool integratedSecurity)
        {
            SaveSetings(server, database, integratedSecurity);
        }

        /// <summary>
        /// Same as LoadSetings, under the corrected spelling.
        /// </summary>
        public static SqlConnectionStringBuilder LoadSettings()
        {
            return LoadSetings();
        }

        /// <summary>
        /// Every connection string in this class comes from here, so each gets Encrypt on and a
        /// 15-second connect timeout. Example: '.\SQLEXPRESS' gives TrustServerCertificate true,
        /// while a remote host name gives false, so that server's certificate has to validate.
        /// </summary>
        internal static string BuildSettingsConnectionString(string serverName, string databaseName, bool integratedSecurity)
        {
            EnsureUserDatabaseName(databaseName);
            // The builder formats the string, so server and database values containing ';' or '='
            // are quoted rather than read as extra keys.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = serverName,
                InitialCatalog = databaseName,
                IntegratedSecurity = integratedSecurity,
                ConnectTimeout = 15,
                Encrypt = true,
                TrustServerCertificate = ShouldTrustServerCertificate(serverName)
            };
            return builder.ConnectionString;
        }

        /// <summary>
        /// The App.config profile is built first, and throws if that entry is missing or names a
        /// system database. It is then handed to RuntimeSettingsStore.LoadOrDefault, whose result
        /// is returned.
        /// </summary>
        internal static DatabaseConnectionProfile GetConnectionProfile()
        {
            var buildProfile = GetBuildConnectionProfile();
            return RuntimeSettingsStore.LoadOrDefault(buildProfile);
        }

        /// <summary>
        /// Reloads the whole profile on every read.
        /// </summary>
        internal static bool IsTestEnvironment
        {
            get { return GetConnectionProfile().IsTestEnvironment; }
        }

        /// <summary>
        /// Like IsTestEnvironment, it reloads the profile on every read.
        /// </summary>
        internal static string EnvironmentNameAr
        {
            get { return GetConnectionProfile().EnvironmentNameAr; }
        }

        /// <summary>
        /// Null, empty and whitespace-only names all become empty and throw. System names are
        /// matched after trimming and ignoring case, so ' MASTER ' is refused, as are model, msdb
        /// and tempdb. Any other name passes, including one that does not exist yet.
        /// </summary>
        internal static void EnsureUserDatabaseName(string databaseName)
        {
            // Null is folded into the empty string here, so the Trim call never runs on null.
            var normalized = string.IsNullOrWhiteSpace(databaseName) ? string.Empty : databaseName.Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                throw new InvalidOperationException("اسم قاعدة بيانات الصيدلية مطلوب.");
            }
            if (string.Equals(normalized, "master", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "model", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "msdb", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "tempdb", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("لا يمكن استخدام قاعدة SQL نظامية لبيانات الصيدلية. اختر أو أنشئ قاعدة مستخدم مستقلة.");
            }
        }

        /// <summary>
        /// Trusts the certificate only for names that point at this machine: '.', '(local)',
        /// 'localhost', the machine name, a named instance under any of these, or a LocalDB
        /// instance. Example: 'localhost\SQLEXPRESS' gives true, and 'localhost2' gives false
        /// because it neither equals 'localhost' nor starts with 'localhost\'.
        /// </summary>
        private static bool ShouldTrustServerCertificate(string serverName)
        {
            // A null or blank server becomes empty, which matches none of the tests below and so
            // gives false.
            var normalized = string.IsNullOrWhiteSpace(serverName) ? string.Empty : serverName.Trim();
            if (string.Equals(normalized, ".", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "(local)", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith(".\\", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("localhost\\", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith(Environment.MachineName + "\\", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("(LocalDB)\\", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only opens a connection and runs SELECT 1 against the named database. Any failure
        /// reaches the caller as the exception SqlClient throws. It neither creates nor inspects
        /// schema.
        /// </summary>
        public static void TestSetings(string serverName, string databaseName, bool integratedSecurity)
        {
            var connectionString = BuildSettingsConnectionString(serverName, databaseName, integratedSecurity);

            using (var connection = new SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT 1";
                connection.Open();
                command.ExecuteScalar();
            }
        }

        public static void TestSettings(string serverName, string databaseName, bool integratedSecurity)
        {
            TestSetings(serverName, databaseName, integratedSecurity);
        }

        /// <summary>
        /// Two-step probe. It first asks master whether the database exists, because connecting to
        /// a missing catalog would fail; if it is absent, the method returns (false, 0) without a
        /// second connection. Otherwise it counts how many of four base tables exist, a number from
        /// 0 to 4.
        /// </summary>
        internal static DatabaseInspectionResult InspectSettings(string serverName, string databaseName, bool integratedSecurity)
        {
            EnsureUserDatabaseName(databaseName);
            // The builder keeps the encryption and certificate options for both connections used
            // below.
            var connectionString = new SqlConnectionStringBuilder(BuildSettingsConnectionString(serverName, databaseName, integratedSecurity));
            var masterBuilder = new SqlConnectionStringBuilder(connectionString.ConnectionString)
            {
                InitialCatalog = "master"
            };

            bool databaseExists;
            using (var connection = new SqlConnection(masterBuilder.ConnectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT CASE WHEN DB_ID(@DatabaseName) IS NULL THEN 0 ELSE 1 END";
                // NVARCHAR(128) is SQL Server's size for object names; the trimmed name is sent.
                command.Parameters.Add("@DatabaseName", SqlDbType.NVarChar, 128).Value = databaseName.Trim();
                connection.Open();
                databaseExists = Convert.ToInt32(command.ExecuteScalar()) == 1;
            }

            if (!databaseExists)
            {
                // Zero tables is reported for a missing database without attempting to connect to
                // it.
                return new DatabaseInspectionResult(false, 0);
            }

            using (var connection = new SqlConnection(connectionString.ConnectionString))
            using (var command = connection.CreateCommand())
            {
                // Each present table adds 1, so a database holding only CompanyTb1 and MedicineTb1
                // yields 2.
                command.CommandText = @"
SELECT
    CASE WHEN OBJECT_ID(N'dbo.CompanyTb1', N'U') IS NULL THEN 0 ELSE 1 END +
    CASE WHEN OBJECT_ID(N'dbo.EmployeeTb1', N'U') IS NULL THEN 0 ELSE 1 END +
    CASE WHEN OBJECT_ID(N'dbo.MedicineTb1', N'U') IS NULL THEN 0 ELSE 1 END +
    CASE WHEN OBJECT_ID(N'dbo.BillsTb1', N'U') IS NULL THEN 0 ELSE 1 END";
                connection.Open();
                var tableCount = Convert.ToInt32(command.ExecuteScalar());
                return new DatabaseInspectionResult(true, tableCount);
            }
        }

        /// <summary>
        /// Creates database and schema for settings that are not saved yet. It does not validate or
        /// change readiness. RuntimeSettingsStore.EnsureConnectionProfileCanBeChanged runs first
        /// and can stop the call before any connection.
        /// </summary>
        public static void PrepareSetings(string serverName, string databaseName, bool integratedSecurity)
        {
            RuntimeSettingsStore.EnsureConnectionProfileCanBeChanged();
            // Unlike InitializeCoreSchema, this keeps the caller's integratedSecurity choice.
            var connectionString = BuildSettingsConnectionString(serverName, databaseName, integratedSecurity);
            EnsureDatabaseExists(connectionString);
            EnsureSchemaExists(connectionString);
        }

        public static void PrepareSettings(string serverName, string databaseName, bool integratedSecurity)
        {
            PrepareSetings(serverName, databaseName, integratedSecurity);
        }

        /// <summary>
        /// Counts rows in four tables for startup decisions. Each count is guarded by OBJECT_ID and
        /// stays 0 when its table is missing, so this works on a database that is only partly
        /// created.
        /// </summary>
        internal static DatabaseStartupState GetStartupState()
        {
            using (var connection = CreateConnection())
            using (var command = connection.CreateCommand())
            {
                // COUNT_BIG returns BIGINT, which matches the GetInt64 reads below.
                command.CommandText = @"
DECLARE @MedicineCount BIGINT = 0;
DECLARE @CompanyCount BIGINT = 0;
DECLARE @PurchaseCount BIGINT = 0;
DECLARE @SaleLineCount BIGINT = 0;

IF OBJECT_ID(N'dbo.MedicineTb1', N'U') IS NOT NULL SET @MedicineCount = (SELECT COUNT_BIG(*) FROM dbo.MedicineTb1);
IF OBJECT_ID(N'dbo.CompanyTb1', N'U') IS NOT NULL SET @CompanyCount = (SELECT COUNT_BIG(*) FROM dbo.CompanyTb1);
IF OBJECT_ID(N'dbo.PurchasesTb', N'U') IS NOT NULL SET @PurchaseCount = (SELECT COUNT_BIG(*) FROM dbo.PurchasesTb);
IF OBJECT_ID(N'dbo.BillsTb1', N'U') IS NOT NULL SET @SaleLineCount = (SELECT COUNT_BIG(*) FROM dbo.BillsTb1);

SELECT @MedicineCount, @CompanyCount, @PurchaseCount, @SaleLineCount;";

                connection.Open();

                using (var reader = command.ExecuteReader())
                {
                    // A SELECT of variables yields one row; this branch only covers a reader that
                    // returns none.
                    if (!reader.Read())
                    {
                        return new DatabaseStartupState(0, 0, 0, 0);
                    }

                    return new DatabaseStartupState(
                        reader.GetInt64(0),
                        reader.GetInt64(1),
                        reader.GetInt64(2),
                        reader.GetInt64(3));
                }
            }
        }

        /// <summary>
        /// True exactly when AuthenticateEmployeeId returns a non-empty id, so it also performs
        /// that method's password upgrade.
        /// </summary>
        public static bool ValidateEmployeeCredentials(string employeeName, string password)
        {
            return AuthenticateEmployeeId(employeeName, password).Length > 0;
        }

        /// <summary>
        /// Authenticates an employee by user name and password and returns the
        /// employee's EmpId, or an empty string when authentication fails.
        /// </summary>
        public static string AuthenticateEmployeeId(string employeeName, string password)
        {
            // Blank names and null passwords fail without a query; an empty password still goes on
            // to verification.
            if (string.IsNullOrWhiteSpace(employeeName) || password == null) { return string.Empty; }
            return AuthenticateEmployeeId(employeeName, password, ConnectionString);
        }

        /// <summary>
        /// Looks up the trimmed name and checks the password with PasswordSecurity.VerifyPassword.
        /// A name matched by two or more rows fails instead of picking one, and TOP 2 is enough to
        /// detect that. When the password passes and needsUpgrade is set, the stored value is
        /// rewritten and audited before returning. Every failure returns an empty string, never
        /// null.
        /// </summary>
        internal static string AuthenticateEmployeeId(string employeeName, string password, string connectionString)
        {
            if (string.IsNullOrWhiteSpace(employeeName) || password == null) { return string.Empty; }
            using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT TOP 2 EmpId, EmpPassword, EmpName, EmpRole
FROM dbo.EmployeeTb1
WHERE EmpName = @EmpName
ORDER BY EmpId";
                // The trimmed name is compared under the column's collation, so case sensitivity
                // follows the database.
                command.Parameters.Add("@EmpName", SqlDbType.NVarChar, 200).Value = employeeName.Trim();
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    // An unknown name returns empty without calling PasswordSecurity.
                    if (!reader.Read()) { return string.Empty; }
                    var employeeId = Convert.ToString(reader["EmpId"]);
                    var storedPassword = Convert.ToString(reader["EmpPassword"]);
                    var authenticatedUserName = Convert.ToString(reader["EmpName"]);
                    var authenticatedRole = Convert.ToString(reader["EmpRole"]);
                    // A second row means the name is ambiguous, and the call fails before the
                    // password is checked.
                    if (reader.Read()) { return string.Empty; }
                    bool needsUpgrade;
                    bool isAuthenticated = PasswordSecurity.VerifyPassword(password, storedPassword, out needsUpgrade);
                    // The reader must close before UpgradeEmployeePassword uses this connection,
                    // because SqlClient allows one open reader per connection unless multiple
                    // active result sets are enabled.
                    reader.Close();
                    // The upgrade runs only after a successful check, so a wrong password never
                    // rewrites the stored value.
                    if (isAuthenticated && needsUpgrade)
                    {
                        UpgradeEmployeePassword(connection, employeeId, password, authenticatedUserName, authenticatedRole);
                    }

                    // The id is read from the database, not from the input, so its form is the
                    // stored one.
                    return isAuthenticated ? employeeId : string.Empty;
                }
            }
        }

        /// <summary>
        /// Rewrites one employee's stored password with
        /// PasswordSecurity.HashLegacyPasswordForMigration on the caller's open connection, outside
        /// any transaction, then writes an audit entry. A blank id returns with nothing written.
        /// </summary>
        private static void UpgradeEmployeePassword(
            SqlConnection connection,
            string employeeId,
            string plainPassword,
            string authenticatedUserName,
            string authenticatedRole)
        {
            if (string.IsNullOrWhiteSpace(employeeId))
            {
                return;
            }

            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
UPDATE dbo.EmployeeTb1
SET EmpPassword = @EmpPassword
WHERE EmpId = @EmpId";
                // The plain password given at login is what gets hashed, so this path runs only
                // while it is still in memory.
                command.Parameters.Add("@EmpPassword", SqlDbType.NVarChar, 200).Value = PasswordSecurity.HashLegacyPasswordForMigration(plainPassword);
                command.Parameters.Add("@EmpId", SqlDbType.NVarChar, 100).Value = employeeId;
                command.ExecuteNonQuery();
            }

            // WriteAudit opens its own connection from this connection string and swallows its own
            // failures, so a failed audit leaves the password update in place.
            WriteAudit(
                "PasswordUpgraded",
                "Security",
                "Employee password was migrated to hashed storage.",
                authenticatedUserName,
                authenticatedRole,
                connection.ConnectionString);
        }

        /// <summary>
        /// Matches the trimmed name exactly and resolves duplicates to the lowest EmpId. A NULL or
        /// blank role, no match and a blank input all give an empty string.
        /// </summary>
        public static string GetEmployeeRole(string employeeName)
        {
            if (string.IsNullOrWhiteSpace(employeeName))
            {
                return string.Empty;
            }

            using (var connection = CreateConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT TOP 1 ISNULL(NULLIF(EmpRole, N''), N'')
FROM dbo.EmployeeTb1
WHERE EmpName = @EmpName
ORDER BY EmpId";
                command.Parameters.Add("@EmpName", SqlDbType.NVarChar, 200).Value = employeeName.Trim();

                connection.Open();
                var role = command.ExecuteScalar();
                // ExecuteScalar gives null when no row matches and DBNull for a NULL value; both
                // become empty.
                return role == null || role == DBNull.Value ? string.Empty : role.ToString();
            }
        }

        /// <summary>
        /// A blank id returns empty without opening a connection.
        /// </summary>
        public static string GetEmployeeRoleById(string employeeId)
        {
            if (string.IsNullOrWhiteSpace(employeeId)) { return string.Empty; }
            return GetEmployeeRoleById(employeeId, ConnectionString);
        }

        /// <summary>
        /// Looks up by trimmed id. A missing employee or a NULL or blank role yields an empty
        /// string.
        /// </summary>
        internal static string GetEmployeeRoleById(string employeeId, string connectionString)
        {
            if (string.IsNullOrWhiteSpace(employeeId)) { return string.Empty; }
            using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"SELECT ISNULL(NULLIF(EmpRole,N''),N'')
FROM dbo.EmployeeTb1 WHERE EmpId=@EmpId;";
                command.Parameters.Add("@EmpId", SqlDbType.NVarChar, 50).Value = employeeId.Trim();
                connection.Open();
                var role = command.ExecuteScalar();
                return role == null || role == DBNull.Value ? string.Empty : Convert.ToString(role);
            }
        }


        /// <summary>
        /// Feeds id, name, stored password and role into EmployeeSecurityStamp.Compute, so a change
        /// to any of them gives a different result. Empty when the id is blank, not found, or
        /// matched by more than one row.
        /// </summary>
        internal static string GetEmployeeSecurityStampById(string employeeId, string connectionString)
        {
            if (string.IsNullOrWhiteSpace(employeeId)) { return string.Empty; }
            using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"SELECT EmpId,EmpName,EmpPassword,EmpRole
FROM dbo.EmployeeTb1 WHERE EmpId=@EmpId;";
                command.Parameters.Add("@EmpId", SqlDbType.NVarChar, 50).Value = employeeId.Trim();
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) { return string.Empty; }
                    var stamp = EmployeeSecurityStamp.Compute(
                        Convert.ToString(reader[0]),
                        Convert.ToString(reader[1]),
                        Convert.ToString(reader[2]),
                        Convert.ToString(reader[3]));
                    // A second row makes the stamp empty rather than tied to one of several rows.
                    return reader.Read() ? string.Empty : stamp;
                }
            }
        }

        /// <summary>
        /// Checks the configured database.
        /// </summary>
        public static bool HasManager() { return HasManager(ConnectionString); }
        /// <summary>
        /// True when at least one row's trimmed role is one of six manager spellings, English or
        /// Arabic. Case matching follows the column collation.
        /// </summary>
        internal static bool HasManager(string connectionString)
        {
            using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT COUNT(1)
FROM dbo.EmployeeTb1
WHERE LTRIM(RTRIM(EmpRole)) IN (N'Manager', N'Admin', N'Administrator', N'مدير', N'مسؤول', N'ادمن')";
                connection.Open();
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// Compares trimmed, lower-cased stored names with the lower-cased input, so ' admin1' and
        /// 'ADMIN1' collide. excludedEmployeeId lets an edit keep its own name. A blank input
        /// reports the name as unavailable.
        /// </summary>
        public static bool IsEmployeeUsernameAvailable(string employeeName, string excludedEmployeeId = null)
        {
            if (string.IsNullOrWhiteSpace(employeeName)) { return false; }
            using (var connection = CreateConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT COUNT(1)
FROM dbo.EmployeeTb1
WHERE LOWER(LTRIM(RTRIM(EmpName))) = LOWER(@EmpName)
  AND (@ExcludedEmployeeId IS NULL OR EmpId <> @ExcludedEmployeeId)";
                command.Parameters.Add("@EmpName", SqlDbType.NVarChar, 200).Value = employeeName.Trim();
                // A blank exclusion becomes NULL, which the SQL reads as 'exclude nobody'.
                command.Parameters.Add("@ExcludedEmployeeId", SqlDbType.NVarChar, 50).Value = string.IsNullOrWhiteSpace(excludedEmployeeId) ? (object)DBNull.Value : excludedEmployeeId.Trim();
                connection.Open();
                // Available means no other row matched.
                return Convert.ToInt32(command.ExecuteScalar()) == 0;
            }
        }

        /// <summary>
        /// True only when this id holds one of the manager roles and no other row does. A blank id
        /// gives false without a query.
        /// </summary>
        public static bool IsOnlyManager(string employeeId)
        {
            if (string.IsNullOrWhiteSpace(employeeId)) { return false; }
            using (var connection = CreateConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT CASE
    WHEN EXISTS (
        SELECT 1
        FROM dbo.EmployeeTb1
        WHERE EmpId = @EmpId
          AND EmpRole IN (N'Manager', N'Admin', N'Administrator', N'مدير', N'مسؤول', N'ادمن'))
     AND NOT EXISTS (
        SELECT 1
        FROM dbo.EmployeeTb1
        WHERE EmpId <> @EmpId
          AND EmpRole IN (N'Manager', N'Admin', N'Administrator', N'مدير', N'مسؤول', N'ادمن'))
    THEN 1 ELSE 0 END";
                command.Parameters.Add("@EmpId", SqlDbType.NVarChar, 50).Value = employeeId.Trim();
                connection.Open();
                return Convert.ToInt32(command.ExecuteScalar()) == 1;
            }
        }

        /// <summary>
        /// Validates the input, then checks id and name under UPDLOCK/HOLDLOCK and inserts, all in
        /// one serializable transaction. Two concurrent creates with the same id or name therefore
        /// cannot both pass the check. Any exception rolls back and is rethrown.
        /// </summary>
        public static void CreateEmployee(
            string employeeId,
            string employeeName,
            int employeeAge,
            int employeeSalary,
            string employeePhone,
            string password,
            string employeeRole)
        {
            // Validation runs before a connection opens, so bad input costs no round trip.
            ValidateEmployeeMutation(employeeId, employeeName, employeeAge, employeeSalary, employeePhone, password, employeeRole, true);
            using (var connection = CreateConnection())
            {
                connection.Open();
                // Serializable isolation holds range locks until commit, which is what keeps the
                // identity check below valid until the insert.
                using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        // A null exclusion makes every existing row count against the new id and
                        // name.
                        EnsureEmployeeIdentityAvailable(connection, transaction, employeeId, employeeName, null);
                        using (var command = new SqlCommand(@"
INSERT INTO dbo.EmployeeTb1 (EmpId, EmpName, EmpSal, EmpAge, EmpPhone, EmpPassword, EmpRole)
VALUES (@EmpId, @EmpName, @EmpSal, @EmpAge, @EmpPhone, @EmpPassword, @EmpRole)", connection, transaction))
                        {
                            // The stored password is the PasswordSecurity.HashPassword output,
                            // never the plain text.
                            AddEmployeeParameters(command, employeeId, employeeName, employeeAge, employeeSalary, employeePhone, password, employeeRole, true);
                            command.ExecuteNonQuery();
                        }
                        transaction.Commit();
                    }
                    catch { transaction.Rollback(); throw; }
                }
            }
        }

        /// <summary>
        /// An empty password keeps the current one: validation skips password rules and the
        /// UPDATE's CASE leaves EmpPassword unchanged. Returns false when the id does not exist.
        /// Throws when the name belongs to another employee, or when the change would turn the only
        /// manager into a non-manager.
        /// </summary>
        public static bool UpdateEmployee(
            string employeeId,
            string employeeName,
            int employeeAge,
            int employeeSalary,
            string employeePhone,
            string password,
            string employeeRole)
        {
            // Only null or empty counts as 'keep'; a whitespace-only password is treated as a new
            // value and checked.
            var updatePassword = !string.IsNullOrEmpty(password);
            ValidateEmployeeMutation(employeeId, employeeName, employeeAge, employeeSalary, employeePhone, password, employeeRole, updatePassword);
            using (var connection = CreateConnection())
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        string currentRole;
                        // Locks the target row until commit, so the role read here is the one the
                        // demotion check and the UPDATE both act on.
                        using (var roleCommand = new SqlCommand(@"
SELECT EmpRole
FROM dbo.EmployeeTb1 WITH (UPDLOCK, HOLDLOCK)
WHERE EmpId = @EmpId", connection, transaction))
                        {
                            roleCommand.Parameters.Add("@EmpId", SqlDbType.NVarChar, 50).Value = employeeId.Trim();
                            var loaded = roleCommand.ExecuteScalar();
                            // A missing row is reported as false after an explicit rollback, not
                            // as an exception.
                            if (loaded == null || loaded == DBNull.Value) { transaction.Rollback(); return false; }
                            currentRole = Convert.ToString(loaded);
                        }
                        // Passing the employee's own id as the exclusion lets them keep their
                        // current name.
                        EnsureEmployeeIdentityAvailable(connection, transaction, employeeId, employeeName, employeeId);
                        // HasAnotherManager runs only when a manager becomes a non-manager; moves
                        // between manager roles or between non-manager roles skip it.
                        if (IsManagerRole(currentRole) && !IsManagerRole(employeeRole)
                            && !HasAnotherManager(connection, transaction, employeeId))
                        {
                            throw new InvalidOperationException("لا يمكن خفض صلاحية المدير الوحيد. أنشئ مديرًا آخر أولًا.");
                        }

                        using (var command = new SqlCommand(@"
UPDATE dbo.EmployeeTb1
SET EmpName = @EmpName,
    EmpSal = @EmpSal,
    EmpAge = @EmpAge,
    EmpPhone = @EmpPhone,
    EmpPassword = CASE WHEN @UpdatePassword = 1 THEN @EmpPassword ELSE EmpPassword END,
    EmpRole = @EmpRole
WHERE EmpId = @EmpId", connection, transaction))
                        {
                            // With updatePassword false, @EmpPassword is DBNull and
                            // @UpdatePassword 0, so the CASE keeps the existing hash.
                            AddEmployeeParameters(command, employeeId, employeeName, employeeAge, employeeSalary, employeePhone, password, employeeRole, updatePassword);
                            command.ExecuteNonQuery();
                        }
                        transaction.Commit();
                        return true;
                    }
                    catch { transaction.Rollback(); throw; }
                }
            }
        }

        /// <summary>
        /// Returns false for a missing id and refuses to delete the last manager. Permission rows
        /// go with the employee through the ON DELETE CASCADE key created in
        /// MigrateEmployeeOperationPermissions.
        /// </summary>
        public static bool DeleteEmployee(string employeeId)
        {
            if (string.IsNullOrWhiteSpace(employeeId))
            {
                throw new ArgumentException("رقم الموظف مطلوب.", "employeeId");
            }

            using (var connection = CreateConnection())
            {
                connection.Open();

                // Serializable isolation plus the locked reads keeps the manager count stable
                // between the check and the DELETE.
                using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        string currentRole;
                        using (var roleCommand = new SqlCommand(@"
SELECT EmpRole
FROM dbo.EmployeeTb1 WITH (UPDLOCK, HOLDLOCK)
WHERE EmpId = @EmpId", connection, transaction))
                        {
                            roleCommand.Parameters.Add("@EmpId", SqlDbType.NVarChar, 50).Value = employeeId.Trim();
                            // A missing row is rolled back and reported as false, as in
                            // UpdateEmployee.
                            var loadedRole = roleCommand.ExecuteScalar();
                            if (loadedRole == null || loadedRole == DBNull.Value)
                            {
                                transaction.Rollback();
                                return false;
                            }
                            currentRole = Convert.ToString(loadedRole);
                        }
                        // A non-manager is deleted without counting managers.
                        if (IsManagerRole(currentRole) && !HasAnotherManager(connection, transaction, employeeId))
                        {
                            throw new InvalidOperationException("لا يمكن حذف المدير الوحيد. أنشئ مديرًا آخر أولًا.");
                        }
                        // The id is trimmed the same way as in the locked read, so both target the
                        // same row.
                        using (var command = new SqlCommand("DELETE FROM dbo.EmployeeTb1 WHERE EmpId = @EmpId", connection, transaction))
                        {
                            command.Parameters.Add("@EmpId", SqlDbType.NVarChar, 50).Value = employeeId.Trim();
                            command.ExecuteNonQuery();
                        }

                        transaction.Commit();
                        return true;
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Empty on a blank id or when no row matches.
        /// </summary>
        public static string GetEmployeeName(string employeeId)
        {
            if (string.IsNullOrWhiteSpace(employeeId))
            {
                return string.Empty;
            }

            using (var connection = CreateConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT EmpName FROM dbo.EmployeeTb1 WHERE EmpId = @EmpId";
                command.Parameters.Add("@EmpId", SqlDbType.NVarChar, 50).Value = employeeId.Trim();

                connection.Open();
                var employeeName = command.ExecuteScalar();
                return employeeName == null || employeeName == DBNull.Value ? string.Empty : employeeName.ToString();
            }
        }

        /// <summary>
        /// Lets callers find out whether the optional permissions table exists before using it.
        /// </summary>
        public static bool IsEmployeeOperationPermissionsAvailable()
        {
            using (var connection = CreateConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"SELECT CASE WHEN OBJECT_ID(N'dbo.EmployeeOperationPermissionsTb', N'U') IS NULL THEN 0 ELSE 1 END";
                connection.Open();
                return Convert.ToInt32(command.ExecuteScalar()) == 1;
            }
        }

        /// <summary>
        /// Matches by exact name through the shared lookup.
        /// </summary>
        public static Dictionary<string, bool> GetEmployeeOperationPermissionsForUser(string employeeName)
        {
            return GetEmployeeOperationPermissions("EmpName", employeeName);
        }

        /// <summary>
        /// Matches by id through the shared lookup.
        /// </summary>
        public static Dictionary<string, bool> GetEmployeeOperationPermissions(string employeeId)
        {
            return GetEmployeeOperationPermissions("EmpId", employeeId);
        }

        /// <summary>
        /// Replaces every override for one non-manager employee in a single serializable
        /// transaction: delete the old rows, insert the new set, add an audit row, commit together.
        /// Keys must parse as AppOperation names, ignoring case, and are stored in the enum's own
        /// spelling. Keys that differ only in case collapse, with the last value winning. A null
        /// dictionary clears all rows.
        /// </summary>
        public static void ReplaceEmployeeOperationPermissions(string employeeId, IDictionary<string, bool> overrides, PharmacyManagement.Application.OperationActor actor = null)
        {
            // The permission check runs before anything else, including argument validation.
            if (!PermissionService.CanManageDetailedPermissions()) { throw new UnauthorizedAccessException("لا تملك صلاحية إدارة الصلاحيات التفصيلية."); }
            // Without an explicit actor, the current session's user and role are recorded.
            actor = actor ?? new PharmacyManagement.Application.OperationActor { UserName = SessionContext.CurrentUser, UserRole = SessionContext.CurrentRole };
            // Session revision and connection string are captured now, so the check below can tell
            // whether the session or target database changed while the transaction ran.
            var capturedRevision = SessionContext.CurrentSessionRevision;
            var capturedConnection = ConnectionString;
            // Returns true only while the session is still authenticated with the same revision,
            // user and role as the actor and the same connection string as at the start. It is
            // handed to SessionCommitGate.Commit around the final commit.
            Func<bool> expirationCheck = () => SessionContext.IsAuthenticated
                && SessionContext.CurrentSessionRevision == capturedRevision
                && string.Equals(SessionContext.CurrentUser, actor.UserName, StringComparison.Ordinal)
                && string.Equals(SessionContext.CurrentRole, actor.UserRole, StringComparison.Ordinal)
                && string.Equals(ConnectionString, capturedConnection, StringComparison.Ordinal);
            if (string.IsNullOrWhiteSpace(employeeId)) throw new ArgumentException("اختر موظفاً قبل حفظ الصلاحيات.", "employeeId");
            // A case-insensitive dictionary is what merges keys that differ only in case.
            var normalized = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            if (overrides != null)
            {
                foreach (var item in overrides)
                {
                    AppOperation operation;
                    // One unknown or blank key refuses the whole call before the database is
                    // touched.
                    if (string.IsNullOrWhiteSpace(item.Key) || !Enum.TryParse(item.Key, true, out operation)) throw new ArgumentException("توجد عملية صلاحية غير معروفة.", "overrides");
                    // The enum's own ToString spelling is stored, so 'sellmedicine'-style input is
                    // saved under the enum's own spelling.
                    normalized[operation.ToString()] = item.Value;
                }
            }
            using (var connection = CreateConnection())
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        // Checked on the transaction's connection; a missing table throws instead
                        // of quietly saving nothing.
                        if (!TableExists(connection, transaction, "EmployeeOperationPermissionsTb")) throw new InvalidOperationException("الصلاحيات التفصيلية غير مهيأة بعد. شغّل تهيئة مخطط قاعدة البيانات على قاعدة اختبار أو بعد أخذ نسخة احتياطية معتمدة.");
                        // The row lock holds the employee and their role fixed until commit.
                        // Managers are refused because PermissionService treats their role as
                        // having full rights.
                        using (var roleCommand = new SqlCommand(@"
SELECT EmpRole
FROM dbo.EmployeeTb1 WITH (UPDLOCK, HOLDLOCK)
WHERE EmpId = @EmpId;", connection, transaction))
                        {
                            roleCommand.Parameters.Add("@EmpId", SqlDbType.NVarChar, 50).Value = employeeId.Trim();
                            var role = roleCommand.ExecuteScalar();
                            if (role == null || role == DBNull.Value) throw new InvalidOperationException("الموظف المحدد لم يعد موجوداً.");
                            if (PermissionService.IsManagerRole(Convert.ToString(role))) throw new InvalidOperationException("حساب المدير يحتفظ بصلاحيات كاملة ولا يقبل تجاوزات تفصيلية.");
                        }
                        // Delete-then-insert makes the stored rows exactly the normalized
                        // dictionary; an empty dictionary leaves none.
                        using (var delete = new SqlCommand("DELETE FROM dbo.EmployeeOperationPermissionsTb WHERE EmpId = @EmpId", connection, transaction))
                        {
                            delete.Parameters.Add("@EmpId", SqlDbType.NVarChar, 50).Value = employeeId.Trim();
                            delete.ExecuteNonQuery();
                        }
                        // One INSERT per override; the table's key on (EmpId, OperationName)
                        // cannot see duplicates because the dictionary already merged them.
                        foreach (var item in normalized)
                        {
                            using (var insert = new SqlCommand(@"
INSERT INTO dbo.EmployeeOperationPermissionsTb (EmpId, OperationName, IsAllowed, UpdatedBy)
VALUES (@EmpId, @OperationName, @IsAllowed, @UpdatedBy);", connection, transaction))
                            {
                                insert.Parameters.Add("@EmpId", SqlDbType.NVarChar, 50).Value = employeeId.Trim();
                                insert.Parameters.Add("@OperationName", SqlDbType.NVarChar, 100).Value = item.Key;
                                insert.Parameters.Add("@IsAllowed", SqlDbType.Bit).Value = item.Value;
                                // UpdatedBy is NOT NULL in the table, so a null actor.UserName
                                // makes this insert fail and the whole change roll back.
                                insert.Parameters.Add("@UpdatedBy", SqlDbType.NVarChar, 200).Value = actor.UserName ?? (object)DBNull.Value;
                                insert.ExecuteNonQuery();
                            }
                        }
                        // This audit row is part of the same transaction, unlike WriteAudit, so it
                        // exists only if the permission change commits.
                        using (var audit = new SqlCommand(@"
INSERT INTO dbo.AuditLogTb (UserName, UserRole, ActionName, EntityName, Details)
VALUES (@UserName, @UserRole, N'EmployeeOperationPermissionsUpdated', N'Permissions', @Details);", connection, transaction))
                        {
                            audit.Parameters.Add("@UserName", SqlDbType.NVarChar, 200).Value = actor.UserName ?? (object)DBNull.Value;
                            audit.Parameters.Add("@UserRole", SqlDbType.NVarChar, 50).Value = actor.UserRole ?? (object)DBNull.Value;
                            // The details record the employee id and the number of overrides
                            // saved, not their values.
                            audit.Parameters.Add("@Details", SqlDbType.NVarChar, 1000).Value = "تم تحديث صلاحيات العمليات للموظف رقم " + employeeId.Trim() + "، عدد التجاوزات: " + normalized.Count + ".";
                            audit.ExecuteNonQuery();
                        }
                        // The commit runs inside the scope SessionCommitGate.Commit returns. An
                        // exception from that call reaches the catch and rolls back.
                        using (SessionCommitGate.Commit(expirationCheck)) { transaction.Commit(); }
                    }
                    catch { transaction.Rollback(); throw; }
                }
            }
        }
        /// <summary>
        /// employeeColumn only selects between two fixed column names, so only those reach the SQL
        /// text: 'EmpId' selects the id column, any other value selects EmpName. Returns an empty
        /// dictionary for a blank value or a missing table. Rows with a blank OperationName are
        /// skipped, and keys compare ignoring case.
        /// </summary>
        private static Dictionary<string, bool> GetEmployeeOperationPermissions(string employeeColumn, string employeeValue)
        {
            var permissions = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(employeeValue))
            {
                return permissions;
            }

            // The comparison is ordinal, so 'empid' selects the name column.
            var whereColumn = string.Equals(employeeColumn, "EmpId", StringComparison.Ordinal) ? "e.EmpId" : "e.EmpName";

            using (var connection = CreateConnection())
            using (var command = connection.CreateCommand())
            {
                // When the table is absent the IF yields no result set, and the read loop below
                // does nothing.
                command.CommandText = @"
IF OBJECT_ID(N'dbo.EmployeeOperationPermissionsTb', N'U') IS NOT NULL
BEGIN
    SELECT p.OperationName, p.IsAllowed
    FROM dbo.EmployeeOperationPermissionsTb p
    INNER JOIN dbo.EmployeeTb1 e ON e.EmpId = p.EmpId
    WHERE " + whereColumn + @" = @EmployeeValue;
END";
                command.Parameters.Add("@EmployeeValue", SqlDbType.NVarChar, 200).Value = employeeValue.Trim();

                connection.Open();

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var operationName = Convert.ToString(reader[0]);
                        if (!string.IsNullOrWhiteSpace(operationName))
                        {
                            // A repeated name from the join overwrites the earlier value.
                            permissions[operationName] = Convert.ToBoolean(reader[1]);
                        }
                    }
                }
            }

            return permissions;
        }

        /// <summary>
        /// Shared by create and update. Id, name and phone must be non-blank, age above zero,
        /// salary zero or more, and the role known to EmployeeRoles. The password is required and
        /// checked by PasswordSecurity only when passwordRequired is true. Example: age 0 or salary
        /// -1 both throw the same ArgumentException.
        /// </summary>
        private static void ValidateEmployeeMutation(string employeeId, string employeeName, int employeeAge, int employeeSalary, string employeePhone, string password, string employeeRole, bool passwordRequired)
        {
            if (string.IsNullOrWhiteSpace(employeeId) || string.IsNullOrWhiteSpace(employeeName) || string.IsNullOrWhiteSpace(employeePhone)
                || (passwordRequired && string.IsNullOrEmpty(password))
                || employeeAge <= 0 || employeeSalary < 0 || !IsSupportedEmployeeRole(employeeRole))
            {
                throw new ArgumentException("بيانات الموظف غير مكتملة أو غير صالحة.");
            }
            // Password rules run only after the basic field checks have passed.
            if (passwordRequired) { PasswordSecurity.ValidatePasswordInput(password); }
        }

        /// <summary>
        /// Delegates to EmployeeRoles, which decides which roles are accepted.
        /// </summary>
        private static bool IsSupportedEmployeeRole(string employeeRole)
        {
            return EmployeeRoles.IsKnown(employeeRole);
        }

        /// <summary>
        /// Delegates to EmployeeRoles; the SQL queries in this class use their own fixed list of
        /// six role names.
        /// </summary>
        private static bool IsManagerRole(string employeeRole)
        {
            return EmployeeRoles.IsManager(employeeRole);
        }

        /// <summary>
        /// Counts other rows that use this id, or this name compared trimmed and case-insensitive,
        /// leaving out excludedEmployeeId; any hit throws. AND binds tighter than OR, so the
        /// exclusion applies to both halves. For an update the exclusion is the employee's own id,
        /// so only other rows count. UPDLOCK/HOLDLOCK keep the checked range locked until commit.
        /// </summary>
        private static void EnsureEmployeeIdentityAvailable(SqlConnection connection, SqlTransaction transaction, string employeeId, string employeeName, string excludedEmployeeId)
        {
            using (var command = new SqlCommand(@"
SELECT COUNT(1)
FROM dbo.EmployeeTb1 WITH (UPDLOCK, HOLDLOCK)
WHERE (EmpId = @EmpId AND (@ExcludedEmployeeId IS NULL OR EmpId <> @ExcludedEmployeeId))
   OR LOWER(LTRIM(RTRIM(EmpName))) = LOWER(@EmpName)
      AND (@ExcludedEmployeeId IS NULL OR EmpId <> @ExcludedEmployeeId)", connection, transaction))
            {
                command.Parameters.Add("@EmpId", SqlDbType.NVarChar, 50).Value = employeeId.Trim();
                command.Parameters.Add("@EmpName", SqlDbType.NVarChar, 200).Value = employeeName.Trim();
                command.Parameters.Add("@ExcludedEmployeeId", SqlDbType.NVarChar, 50).Value = string.IsNullOrWhiteSpace(excludedEmployeeId) ? (object)DBNull.Value : excludedEmployeeId.Trim();
                // The same message covers an id clash and a name clash.
                if (Convert.ToInt32(command.ExecuteScalar()) > 0) { throw new InvalidOperationException("رقم الموظف أو اسم المستخدم مستخدم بالفعل."); }
            }
        }
        /// <summary>
        /// Counts other manager rows under lock, so a concurrent demotion or deletion of that other
        /// manager waits until this transaction ends.
        /// </summary>
        private static bool HasAnotherManager(SqlConnection connection, SqlTransaction transaction, string employeeId)
        {
            using (var command = new SqlCommand(@"
SELECT COUNT(1)
FROM dbo.EmployeeTb1 WITH (UPDLOCK, HOLDLOCK)
WHERE EmpId <> @EmpId
  AND EmpRole IN (N'Manager', N'Admin', N'Administrator', N'مدير', N'مسؤول', N'ادمن')", connection, transaction))
            {
                command.Parameters.Add("@EmpId", SqlDbType.NVarChar, 50).Value = employeeId.Trim();
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
        }
        private static void AddEmployeeParameters(SqlCommand command, string employeeId, string employeeName, int employeeAge, int employeeSalary, string employeePhone, string password, string employeeRole, bool updatePassword)
        {
            command.Parameters.Add("@EmpId", SqlDbType.NVarChar, 50).Value = employeeId.Trim();
            command.Parameters.Add("@EmpName", SqlDbType.NVarChar, 200).Value = employeeName.Trim();
            command.Parameters.Add("@EmpSal", SqlDbType.Int).Value = employeeSalary;
            command.Parameters.Add("@EmpAge", SqlDbType.Int).Value = employeeAge;
            command.Parameters.Add("@EmpPhone", SqlDbType.NVarChar, 50).Value = employeePhone.Trim();
            // Hashing happens here, inside the caller's transaction, just before the statement
            // runs.
            command.Parameters.Add("@EmpPassword", SqlDbType.NVarChar, 200).Value = updatePassword ? (object)PasswordSecurity.HashPassword(password) : DBNull.Value;
            command.Parameters.Add("@UpdatePassword", SqlDbType.Bit).Value = updatePassword;
            command.Parameters.Add("@EmpRole", SqlDbType.NVarChar, 50).Value = employeeRole.Trim();
        }

        /// <summary>
        /// First-run path for creating a manager. It refuses when any manager exists, then refuses
        /// a duplicate id or name, then inserts with the role fixed to Manager. All three steps
        /// share one serializable transaction with locked reads, so two first-run attempts cannot
        /// both succeed. It skips ValidateEmployeeMutation and applies its own field checks.
        /// </summary>
        public static void CreateBootstrapManager(
            string employeeId,
            string employeeName,
            int employeeAge,
            int employeeSalary,
            string employeePhone,
            string password)
        {
            // Same field rules as ValidateEmployeeMutation except the role, which this method sets
            // itself.
            if (string.IsNullOrWhiteSpace(employeeId)
                || string.IsNullOrWhiteSpace(employeeName)
                || string.IsNullOrWhiteSpace(employeePhone)
                || string.IsNullOrEmpty(password)
                || employeeAge <= 0
                || employeeSalary < 0)
            {
                throw new ArgumentException("بيانات المدير الأول غير مكتملة أو غير صالحة.");
            }
            PasswordSecurity.ValidatePasswordInput(password);

            using (var connection = CreateConnection())
            {
                connection.Open();

                using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        using (var managerCountCommand = new SqlCommand(@"
SELECT COUNT(1)
FROM dbo.EmployeeTb1 WITH (UPDLOCK, HOLDLOCK)
WHERE EmpRole IN (N'Manager', N'Admin', N'Administrator', N'مدير', N'مسؤول', N'ادمن')", connection, transaction))
                        {
                            // Any existing manager ends the call, even when the requested id and
                            // name are free.
                            if (Convert.ToInt32(managerCountCommand.ExecuteScalar()) > 0)
                            {
                                throw new InvalidOperationException("يوجد مدير بالفعل. استخدم شاشة الموظفين لإدارة الصلاحيات.");
                            }
                        }

                        using (var existsCommand = new SqlCommand(@"
SELECT COUNT(1)
FROM dbo.EmployeeTb1 WITH (UPDLOCK, HOLDLOCK)
WHERE EmpId = @EmpId
   OR LOWER(LTRIM(RTRIM(EmpName))) = LOWER(@EmpName)", connection, transaction))
                        {
                            existsCommand.Parameters.Add("@EmpId", SqlDbType.NVarChar, 50).Value = employeeId.Trim();
                            existsCommand.Parameters.Add("@EmpName", SqlDbType.NVarChar, 200).Value = employeeName.Trim();

                            // Unlike EnsureEmployeeIdentityAvailable there is no exclusion, since
                            // the employee does not exist yet.
                            if (Convert.ToInt32(existsCommand.ExecuteScalar()) > 0)
                            {
                                throw new InvalidOperationException("رقم الموظف أو اسم المستخدم مستخدم بالفعل.");
                            }
                        }

                        // The role is a literal in the SQL rather than a parameter, so this path
                        // can only create a Manager.
                        using (var insertCommand = new SqlCommand(@"
INSERT INTO dbo.EmployeeTb1 (EmpId, EmpName, EmpSal, EmpAge, EmpPhone, EmpPassword, EmpRole)
VALUES (@EmpId, @EmpName, @EmpSal, @EmpAge, @EmpPhone, @EmpPassword, N'Manager')", connection, transaction))
                        {
                            insertCommand.Parameters.Add("@EmpId", SqlDbType.NVarChar, 50).Value = employeeId.Trim();
                            insertCommand.Parameters.Add("@EmpName", SqlDbType.NVarChar, 200).Value = employeeName.Trim();
                            insertCommand.Parameters.Add("@EmpSal", SqlDbType.Int).Value = employeeSalary;
                            insertCommand.Parameters.Add("@EmpAge", SqlDbType.Int).Value = employeeAge;
                            insertCommand.Parameters.Add("@EmpPhone", SqlDbType.NVarChar, 50).Value = employeePhone.Trim();
                            insertCommand.Parameters.Add("@EmpPassword", SqlDbType.NVarChar, 200).Value = PasswordSecurity.HashPassword(password);
                            insertCommand.ExecuteNonQuery();
                        }

                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the session's user and role and the currently configured connection.
        /// </summary>
        public static void WriteAudit(string actionName, string entityName, string details = "")
        {
            WriteAudit(
                actionName,
                entityName,
                details,
                SessionContext.CurrentUser,
                SessionContext.CurrentRole);
        }

        /// <summary>
        /// Catches everything, including a failure to build the connection string, so auditing
        /// never throws to the caller.
        /// </summary>
        internal static void WriteAudit(string actionName, string entityName, string details, string userName, string userRole)
        {
            try { WriteAudit(actionName, entityName, details, userName, userRole, ConnectionString); }
            catch { }
        }

        /// <summary>
        /// Writes one audit row on its own connection. Null user or role becomes an empty string
        /// because those columns are NOT NULL. Blank details become NULL, others are trimmed. Every
        /// exception is swallowed, so a missing table or unreachable server loses the entry without
        /// notice.
        /// </summary>
        internal static void WriteAudit(string actionName, string entityName, string details, string userName, string userRole, string connectionString)
        {
            try
            {
                using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = @"
INSERT INTO dbo.AuditLogTb (UserName, UserRole, ActionName, EntityName, Details)
VALUES (@UserName, @UserRole, @ActionName, @EntityName, @Details)";
                    command.Parameters.Add("@UserName", SqlDbType.NVarChar, 200).Value = userName ?? string.Empty;
                    command.Parameters.Add("@UserRole", SqlDbType.NVarChar, 50).Value = userRole ?? string.Empty;
                    command.Parameters.Add("@ActionName", SqlDbType.NVarChar, 100).Value = actionName;
                    command.Parameters.Add("@EntityName", SqlDbType.NVarChar, 100).Value = entityName;
                    // Details above the parameter's 1000 characters are cut by SqlClient to fit
                    // the parameter size.
                    command.Parameters.Add("@Details", SqlDbType.NVarChar, 1000).Value = string.IsNullOrWhiteSpace(details)
                        ? (object)DBNull.Value
                        : details.Trim();
                    connection.Open();
                    command.ExecuteNonQuery();
                }
            }
            catch
            {
                // Auditing must not block core operations if audit table is missing.
            }
        }

        /// <summary>
        /// Forwards to the monitor log service and converts its result to a DataTable.
        /// </summary>
        public static DataTable GetRecentAuditLogs(int take = 100)
        {
            return OperationalReportCatalog.ToDataTable(ApplicationServices.SystemMonitorLogs.GetRecentAuditLogs(take));
        }

        /// <summary>
        /// Thresholds pass through unchanged; the inventory table is disposed once
        /// HomeOperationalAlertPresentation has built its own table from it.
        /// </summary>
        public static DataTable GetOperationalAlerts(int lowStockThreshold = 10, int expiringWithinDays = 30)
        {
            var inventoryAlerts = InventoryService.GetInventoryAlerts(lowStockThreshold, expiringWithinDays, null);
            // The using disposes the source table even if the presentation conversion throws.
            using (inventoryAlerts)
            {
                return HomeOperationalAlertPresentation.FromInventoryTable(inventoryAlerts);
            }
        }

        /// <summary>
        /// Same forwarding as GetRecentAuditLogs, for inventory movements.
        /// </summary>
        public static DataTable GetRecentInventoryMovements(int take = 200)
        {
            return OperationalReportCatalog.ToDataTable(ApplicationServices.SystemMonitorLogs.GetRecentInventoryMovements(take));
        }

        /// <summary>
        /// Lists databases through master with the same encryption, timeout and certificate rules
        /// as BuildSettingsConnectionString.
        /// </summary>
        public static DataTable GetDatabases(string serverName, bool integratedSecurity)
        {
            var builder = new SqlConnectionStringBuilder();
            builder.DataSource = serverName;
            builder.InitialCatalog = "master";
            builder.IntegratedSecurity = integratedSecurity;
            builder.ConnectTimeout = 15;
            builder.Encrypt = true;
            builder.TrustServerCertificate = ShouldTrustServerCertificate(serverName);

            using (var connection = new SqlConnection(builder.ConnectionString))
            using (var command = connection.CreateCommand())
            using (var adapter = new SqlDataAdapter(command))
            {
                // database_id above 4 drops master, tempdb, model and msdb, which hold ids 1 to 4.
                // SqlDataAdapter.Fill opens and closes the connection itself.
                command.CommandText = "SELECT name FROM sys.databases WHERE database_id > 4 ORDER BY name";
                var table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        /// <summary>
        /// Fixed local candidates come first in a stable order, and discovered servers are appended
        /// only when includeDiscovery is true. The HashSet drops repeats ignoring case while the
        /// list keeps first-seen order, so a discovered 'LOCALHOST' is dropped after 'localhost'.
        /// </summary>
        public static string[] GetSuggestedServers(bool includeDiscovery = false)
        {
            var servers = new List<string>();
            var uniqueServers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            AddServer(uniqueServers, servers, ".");
            AddServer(uniqueServers, servers, ".\\SQLEXPRESS");
            AddServer(uniqueServers, servers, "localhost");
            AddServer(uniqueServers, servers, "localhost\\SQLEXPRESS");
            AddServer(uniqueServers, servers, Environment.MachineName);
            AddServer(uniqueServers, servers, Environment.MachineName + "\\SQLEXPRESS");
            AddServer(uniqueServers, servers, "(local)");
            AddServer(uniqueServers, servers, "(LocalDB)\\MSSQLLocalDB");

            if (!includeDiscovery)
            {
                // Without discovery no network probe happens, so this path returns immediately.
                return servers.ToArray();
            }

            try
            {
                // Any failure here is swallowed below, so the fixed local list is still returned.
                var instances = SqlDataSourceEnumerator.Instance.GetDataSources();
                foreach (DataRow row in instances.Rows)
                {
                    var serverName = row["ServerName"].ToString();
                    var instanceName = row["InstanceName"].ToString();
                    // A default instance has a blank InstanceName and is listed by server name
                    // alone; a named instance becomes server\instance.
                    var formatted = string.IsNullOrWhiteSpace(instanceName)
                        ? serverName
                        : serverName + "\\" + instanceName;

                    AddServer(uniqueServers, servers, formatted);
                }
            }
            catch
            {
                // Keep suggestions even if discovery is blocked.
            }

            return servers.ToArray();
        }

        /// <summary>
        /// Returns the same fixed troubleshooting text whatever exception is passed.
        /// </summary>
        public static string BuildConnectionHelp(Exception exception)
        {
            return "تعذر إكمال الاتصال بقاعدة البيانات.\n\n" +
                   "خطوات الحل:\n" +
                   "1) شغّل التطبيق بحساب Windows محلي مسؤول، ثم افتح شاشة الدخول واضغط F1.\n" +
                   "2) جرّب السيرفرات: . ثم .\\SQLEXPRESS ثم localhost\\SQLEXPRESS.\n" +
                   "3) تأكد من تشغيل خدمة SQL Server من Services.\n" +
                   "4) إذا كنت تستخدم اسم مثيل مثل SQLEXPRESS فتأكد من تشغيل SQL Server Browser.\n" +
                   "5) بعد اختيار الخادم اضغط تحميل قواعد البيانات أو اختبار الاتصال.";
        }

        /// <summary>
        /// Creates or upgrades the core schema: the main script adds what is missing and reseeds
        /// reference rows, then the Migrate* steps run. Everything shares one serializable
        /// transaction that first takes an exclusive application lock, and any failure rolls it all
        /// back.
        /// </summary>
        private static void EnsureSchemaExists(string connectionString)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                // Stops with error 50001 when the database holds another application's schema,
                // recognized by Currencies, Inv and Inv_Sub together. Each object is created only
                // when absent. Each sequence starts one past the largest numeric id in its table,
                // ignoring non-numeric ids: BillIds '7', '12', 'A3' give 13, and no numeric ids
                // give 1. Currencies are seeded only into an empty table, and the lowest
                // CurrencyId becomes the system currency when none is marked. Missing accounts are
                // inserted, then every run resets each seeded account's name, type and parent.
                command.CommandText = @"
IF OBJECT_ID(N'dbo.Currencies', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.Inv', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.Inv_Sub', N'U') IS NOT NULL
    THROW 50001, 'Solrorio schema detected; pharmacy schema initialization is not permitted.', 1;

IF OBJECT_ID('dbo.CoreSchemaVersionsTb', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.CoreSchemaVersionsTb
    (
        VersionNo INT NOT NULL PRIMARY KEY,
        AppliedAtUtc DATETIME2 NOT NULL CONSTRAINT DF_CoreSchemaVersionsTb_AppliedAtUtc DEFAULT SYSUTCDATETIME()
    );
END;

IF NOT EXISTS (SELECT 1 FROM dbo.CoreSchemaVersionsTb WHERE VersionNo = 2)
BEGIN
    INSERT INTO dbo.CoreSchemaVersionsTb (VersionNo) VALUES (2);
END;

IF OBJECT_ID('dbo.CompanyTb1', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.CompanyTb1
    (
        CompId NVARCHAR(50) NOT NULL PRIMARY KEY,
        CompName NVARCHAR(200) NOT NULL,
        CompPhone NVARCHAR(50) NOT NULL,
        CompAddress NVARCHAR(300) NOT NULL
    );
END;

IF OBJECT_ID('dbo.EmployeeTb1', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.EmployeeTb1
    (
        EmpId NVARCHAR(50) NOT NULL PRIMARY KEY,
        EmpName NVARCHAR(200) NOT NULL,
        EmpSal INT NOT NULL,
        EmpAge INT NOT NULL,
        EmpPhone NVARCHAR(50) NOT NULL,
        EmpPassword NVARCHAR(200) NOT NULL
    );
END;

IF OBJECT_ID('dbo.MedicineTb1', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.MedicineTb1
    (
        MedName NVARCHAR(200) NOT NULL PRIMARY KEY,
        Barcode NVARCHAR(100) NULL,
        Bprice INT NOT NULL,
        Sprice INT NOT NULL,
        MedQty INT NOT NULL,
        ExpDate DATETIME NOT NULL,
        CompName NVARCHAR(200) NOT NULL
    );
END;

IF OBJECT_ID('dbo.BillsTb1', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.BillsTb1
    (
        BillId NVARCHAR(50) NOT NULL,
        MedName NVARCHAR(200) NOT NULL,
        Sprice INT NOT NULL,
        Quantity INT NOT NULL,
        TotalAmount INT NOT NULL,
        CustomerId NVARCHAR(50) NULL
    );
END
ELSE
BEGIN
    IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID('dbo.BillsTb1') AND name = 'CustomerId')
    BEGIN
        ALTER TABLE dbo.BillsTb1 ADD CustomerId NVARCHAR(50) NULL;
    END
END;

IF OBJECT_ID('dbo.PurchasesTb', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.PurchasesTb
    (
        PurchaseId NVARCHAR(50) NOT NULL PRIMARY KEY,
        SupplierName NVARCHAR(200) NOT NULL,
        PurchaseDate DATETIME NOT NULL,
        TotalAmount DECIMAL(18, 2) NOT NULL,
        EmployeeName NVARCHAR(200) NOT NULL,
        Notes NVARCHAR(MAX) NULL
    );
END;

IF OBJECT_ID('dbo.PurchaseDetailsTb', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.PurchaseDetailsTb
    (
        DetailId NVARCHAR(50) NOT NULL PRIMARY KEY,
        PurchaseId NVARCHAR(50) NOT NULL,
        MedName NVARCHAR(200) NOT NULL,
        BuyingPrice INT NOT NULL,
        Quantity INT NOT NULL,
        TotalAmount INT NOT NULL,
        CONSTRAINT FK_PurchaseDetails_Purchases FOREIGN KEY (PurchaseId) REFERENCES dbo.PurchasesTb (PurchaseId)
    );
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_PurchaseDetails_PurchaseId' AND object_id = OBJECT_ID('dbo.PurchaseDetailsTb'))
BEGIN
    CREATE INDEX IX_PurchaseDetails_PurchaseId ON dbo.PurchaseDetailsTb (PurchaseId);
END;


IF OBJECT_ID('dbo.CustomersBillsTb', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.CustomersBillsTb
    (
        CustomerId NVARCHAR(50) NOT NULL PRIMARY KEY,
        CustomerName NVARCHAR(200) NOT NULL,
        PhoneNumber NVARCHAR(50) NOT NULL,
        CustomerAddress NVARCHAR(300) NOT NULL,
        TotalSpent DECIMAL(18, 2) NOT NULL,
        InvoiceDate DATETIME NOT NULL,
        EmployeeName NVARCHAR(200) NOT NULL,
        InvoiceNotes NVARCHAR(MAX) NULL
    );
END;

IF OBJECT_ID('dbo.Seq_BillId', 'SO') IS NULL
BEGIN
    DECLARE @SeqStartBill BIGINT;
    DECLARE @SeqSqlBill NVARCHAR(MAX);
    SELECT @SeqStartBill = ISNULL(MAX(TRY_CONVERT(BIGINT, BillId)), 0) + 1
    FROM dbo.BillsTb1
    WHERE TRY_CONVERT(BIGINT, BillId) IS NOT NULL;
    SET @SeqSqlBill = N'CREATE SEQUENCE dbo.Seq_BillId AS BIGINT START WITH ' + CONVERT(NVARCHAR(30), @SeqStartBill) + N' INCREMENT BY 1;';
    EXEC(@SeqSqlBill);
END;

IF OBJECT_ID('dbo.Seq_CustomerId', 'SO') IS NULL
BEGIN
    DECLARE @SeqStartCustomer BIGINT;
    DECLARE @SeqSqlCustomer NVARCHAR(MAX);
    SELECT @SeqStartCustomer = ISNULL(MAX(TRY_CONVERT(BIGINT, CustomerId)), 0) + 1
    FROM dbo.CustomersBillsTb
    WHERE TRY_CONVERT(BIGINT, CustomerId) IS NOT NULL;
    SET @SeqSqlCustomer = N'CREATE SEQUENCE dbo.Seq_CustomerId AS BIGINT START WITH ' + CONVERT(NVARCHAR(30), @SeqStartCustomer) + N' INCREMENT BY 1;';
    EXEC(@SeqSqlCustomer);
END;

IF OBJECT_ID('dbo.Seq_PurchaseId', 'SO') IS NULL
BEGIN
    DECLARE @SeqStartPurchase BIGINT;
    DECLARE @SeqSqlPurchase NVARCHAR(MAX);
    SELECT @SeqStartPurchase = ISNULL(MAX(TRY_CONVERT(BIGINT, PurchaseId)), 0) + 1
    FROM dbo.PurchasesTb
    WHERE TRY_CONVERT(BIGINT, PurchaseId) IS NOT NULL;
    SET @SeqSqlPurchase = N'CREATE SEQUENCE dbo.Seq_PurchaseId AS BIGINT START WITH ' + CONVERT(NVARCHAR(30), @SeqStartPurchase) + N' INCREMENT BY 1;';
    EXEC(@SeqSqlPurchase);
END;

IF OBJECT_ID('dbo.Seq_PurchaseDetailId', 'SO') IS NULL
BEGIN
    DECLARE @SeqStartPurchaseDetail BIGINT;
    DECLARE @SeqSqlPurchaseDetail NVARCHAR(MAX);
    SELECT @SeqStartPurchaseDetail = ISNULL(MAX(TRY_CONVERT(BIGINT, DetailId)), 0) + 1
    FROM dbo.PurchaseDetailsTb
    WHERE TRY_CONVERT(BIGINT, DetailId) IS NOT NULL;
    SET @SeqSqlPurchaseDetail = N'CREATE SEQUENCE dbo.Seq_PurchaseDetailId AS BIGINT START WITH ' + CONVERT(NVARCHAR(30), @SeqStartPurchaseDetail) + N' INCREMENT BY 1;';
    EXEC(@SeqSqlPurchaseDetail);
END;

IF OBJECT_ID('dbo.PharmacyProfileTb', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.PharmacyProfileTb
    (
        ProfileKey NVARCHAR(20) NOT NULL PRIMARY KEY,
        NameAr NVARCHAR(200) NOT NULL,
        NameEn NVARCHAR(200) NULL,
        ActivityAr NVARCHAR(200) NULL,
        ActivityEn NVARCHAR(200) NULL,
        CommercialRegNo NVARCHAR(50) NULL,
        LicenseNo NVARCHAR(100) NULL,
        Mobile NVARCHAR(50) NULL,
        Phone NVARCHAR(50) NOT NULL,
        TaxNo NVARCHAR(50) NULL,
        Address NVARCHAR(300) NOT NULL,
        InvoiceNotes NVARCHAR(MAX) NULL,
        HeaderFooter NVARCHAR(MAX) NULL,
        Fax NVARCHAR(50) NULL,
        PoBox NVARCHAR(50) NULL,
        Email NVARCHAR(100) NULL,
        Website NVARCHAR(200) NULL,
        LogoPath NVARCHAR(500) NULL,
        HeaderLogoPath NVARCHAR(500) NULL,
        FooterLogoPath NVARCHAR(500) NULL
    );
END;

IF OBJECT_ID('dbo.CurrencySettingsTb', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.CurrencySettingsTb
    (
        CurrencyId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        CountryNameAr NVARCHAR(100) NOT NULL,
        CurrencyNameAr NVARCHAR(100) NOT NULL,
        CurrencyCode NVARCHAR(10) NOT NULL,
        CurrencySymbol NVARCHAR(20) NULL,
        IsSystemCurrency BIT NOT NULL CONSTRAINT DF_CurrencySettingsTb_IsSystemCurrency DEFAULT 0,
        CreatedAt DATETIME NOT NULL CONSTRAINT DF_CurrencySettingsTb_CreatedAt DEFAULT GETDATE()
    );
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_CurrencySettingsTb_CurrencyCode' AND object_id = OBJECT_ID('dbo.CurrencySettingsTb'))
BEGIN
    CREATE UNIQUE INDEX UX_CurrencySettingsTb_CurrencyCode ON dbo.CurrencySettingsTb (CurrencyCode);
END;

IF NOT EXISTS (SELECT 1 FROM dbo.CurrencySettingsTb)
BEGIN
    INSERT INTO dbo.CurrencySettingsTb (CountryNameAr, CurrencyNameAr, CurrencyCode, CurrencySymbol, IsSystemCurrency)
    VALUES
        (N'السعودية', N'الريال السعودي', N'SAR', N'ر.س', 1),
        (N'اليمن', N'الريال اليمني', N'YER', N'ر.ي', 0),
        (N'الإمارات', N'الدرهم الإماراتي', N'AED', N'د.إ', 0),
        (N'عمان', N'الريال العماني', N'OMR', N'ر.ع', 0),
        (N'قطر', N'الريال القطري', N'QAR', N'ر.ق', 0),
        (N'الكويت', N'الدينار الكويتي', N'KWD', N'د.ك', 0),
        (N'البحرين', N'الدينار البحريني', N'BHD', N'د.ب', 0),
        (N'مصر', N'الجنيه المصري', N'EGP', N'ج.م', 0),
        (N'تركيا', N'الليرة التركية', N'TRY', N'TL', 0),
        (N'الولايات المتحدة', N'الدولار الأمريكي', N'USD', N'$', 0);
END;

IF NOT EXISTS (SELECT 1 FROM dbo.CurrencySettingsTb WHERE IsSystemCurrency = 1)
BEGIN
    UPDATE dbo.CurrencySettingsTb
    SET IsSystemCurrency = 1
    WHERE CurrencyId = (SELECT TOP 1 CurrencyId FROM dbo.CurrencySettingsTb ORDER BY CurrencyId);
END;

IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('dbo.MedicineTb1') AND name = 'ProdDate')
BEGIN
    ALTER TABLE dbo.MedicineTb1 ADD ProdDate DATETIME NULL;
END;

IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('dbo.PurchaseDetailsTb') AND name = 'ProdDate')
BEGIN
    ALTER TABLE dbo.PurchaseDetailsTb ADD ProdDate DATETIME NULL;
END;

IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('dbo.PurchaseDetailsTb') AND name = 'ExpDate')
BEGIN
    ALTER TABLE dbo.PurchaseDetailsTb ADD ExpDate DATETIME NULL;
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_MedicineTb1_CompName' AND object_id = OBJECT_ID('dbo.MedicineTb1'))
BEGIN
    CREATE INDEX IX_MedicineTb1_CompName ON dbo.MedicineTb1 (CompName);
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_CustomersBillsTb_PhoneNumber' AND object_id = OBJECT_ID('dbo.CustomersBillsTb'))
BEGIN
    CREATE INDEX IX_CustomersBillsTb_PhoneNumber ON dbo.CustomersBillsTb (PhoneNumber);
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_EmployeeTb1_EmpName' AND object_id = OBJECT_ID('dbo.EmployeeTb1'))
BEGIN
    CREATE INDEX IX_EmployeeTb1_EmpName ON dbo.EmployeeTb1 (EmpName);
END;

IF OBJECT_ID('dbo.AuditLogTb', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.AuditLogTb
    (
        AuditId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        UserName NVARCHAR(200) NOT NULL,
        UserRole NVARCHAR(50) NOT NULL,
        ActionName NVARCHAR(100) NOT NULL,
        EntityName NVARCHAR(100) NOT NULL,
        Details NVARCHAR(1000) NULL,
        CreatedAt DATETIME NOT NULL CONSTRAINT DF_AuditLogTb_CreatedAt DEFAULT GETDATE()
    );
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_AuditLogTb_CreatedAt' AND object_id = OBJECT_ID('dbo.AuditLogTb'))
BEGIN
    CREATE INDEX IX_AuditLogTb_CreatedAt ON dbo.AuditLogTb (CreatedAt DESC);
END;

IF OBJECT_ID('dbo.InventoryMovementsTb', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.InventoryMovementsTb
    (
        MovementId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        MedName NVARCHAR(200) NOT NULL,
        QuantityDelta INT NOT NULL,
        QuantityBefore INT NOT NULL,
        QuantityAfter INT NOT NULL,
        SourceType NVARCHAR(50) NOT NULL,
        SourceId NVARCHAR(50) NULL,
        UnitCost DECIMAL(18, 2) NULL,
        UnitPrice DECIMAL(18, 2) NULL,
        Notes NVARCHAR(500) NULL,
        CreatedBy NVARCHAR(200) NOT NULL,
        CreatedAt DATETIME NOT NULL CONSTRAINT DF_InventoryMovementsTb_CreatedAt DEFAULT GETDATE()
    );
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_InventoryMovementsTb_MedName_CreatedAt' AND object_id = OBJECT_ID('dbo.InventoryMovementsTb'))
BEGIN
    CREATE INDEX IX_InventoryMovementsTb_MedName_CreatedAt ON dbo.InventoryMovementsTb (MedName, CreatedAt DESC);
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_InventoryMovementsTb_Source' AND object_id = OBJECT_ID('dbo.InventoryMovementsTb'))
BEGIN
    CREATE INDEX IX_InventoryMovementsTb_Source ON dbo.InventoryMovementsTb (SourceType, SourceId);
END;

IF OBJECT_ID('dbo.AccountsTb', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.AccountsTb
    (
        AccountCode NVARCHAR(20) NOT NULL PRIMARY KEY,
        AccountName NVARCHAR(200) NOT NULL,
        AccountType NVARCHAR(50) NOT NULL,
        ParentAccountCode NVARCHAR(20) NULL,
        IsActive BIT NOT NULL CONSTRAINT DF_AccountsTb_IsActive DEFAULT 1,
        CreatedAt DATETIME NOT NULL CONSTRAINT DF_AccountsTb_CreatedAt DEFAULT GETDATE()
    );
END;

IF OBJECT_ID('dbo.CostCentersTb', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.CostCentersTb
    (
        CostCenterId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        CostCenterName NVARCHAR(200) NOT NULL,
        IsActive BIT NOT NULL CONSTRAINT DF_CostCentersTb_IsActive DEFAULT 1
    );
END;

IF OBJECT_ID('dbo.JournalEntriesTb', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.JournalEntriesTb
    (
        JournalEntryId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        EntryDate DATETIME NOT NULL,
        SourceType NVARCHAR(50) NULL,
        SourceId NVARCHAR(50) NULL,
        Description NVARCHAR(500) NULL,
        CreatedBy NVARCHAR(200) NULL,
        CreatedAt DATETIME NOT NULL CONSTRAINT DF_JournalEntriesTb_CreatedAt DEFAULT GETDATE()
    );
END;

IF OBJECT_ID('dbo.JournalEntryLinesTb', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.JournalEntryLinesTb
    (
        JournalEntryLineId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        JournalEntryId INT NOT NULL,
        AccountCode NVARCHAR(20) NOT NULL,
        Debit DECIMAL(18, 2) NOT NULL CONSTRAINT DF_JournalEntryLinesTb_Debit DEFAULT 0,
        Credit DECIMAL(18, 2) NOT NULL CONSTRAINT DF_JournalEntryLinesTb_Credit DEFAULT 0,
        LineDescription NVARCHAR(500) NULL,
        CostCenterId INT NULL,
        CONSTRAINT FK_JournalEntryLines_JournalEntries FOREIGN KEY (JournalEntryId) REFERENCES dbo.JournalEntriesTb (JournalEntryId),
        CONSTRAINT FK_JournalEntryLines_Accounts FOREIGN KEY (AccountCode) REFERENCES dbo.AccountsTb (AccountCode)
    );
END;

IF OBJECT_ID('dbo.AccountingVouchersTb', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.AccountingVouchersTb
    (
        VoucherId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        VoucherType NVARCHAR(50) NOT NULL,
        VoucherDate DATETIME NOT NULL,
        PartyName NVARCHAR(200) NULL,
        AccountCode NVARCHAR(20) NOT NULL,
        Amount DECIMAL(18, 2) NOT NULL,
        Notes NVARCHAR(500) NULL,
        JournalEntryId INT NOT NULL,
        CreatedBy NVARCHAR(200) NULL,
        RequestId UNIQUEIDENTIFIER NULL,
        RequestCurrencyCode NVARCHAR(10) NULL,
        CreatedAt DATETIME NOT NULL CONSTRAINT DF_AccountingVouchersTb_CreatedAt DEFAULT GETDATE(),
        CONSTRAINT FK_AccountingVouchers_JournalEntries FOREIGN KEY (JournalEntryId) REFERENCES dbo.JournalEntriesTb (JournalEntryId),
        CONSTRAINT CK_AccountingVouchersTb_RequestIdentity CHECK
            ((RequestId IS NULL AND RequestCurrencyCode IS NULL) OR
            (RequestId IS NOT NULL AND RequestId<>'00000000-0000-0000-0000-000000000000' AND RequestCurrencyCode IS NOT NULL AND LEN(RequestCurrencyCode)>0))
    );
    EXEC(N'CREATE UNIQUE INDEX UX_AccountingVouchersTb_RequestId ON dbo.AccountingVouchersTb(RequestId) WHERE RequestId IS NOT NULL;');
END;

IF OBJECT_ID('dbo.TaxSettingsTb', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.TaxSettingsTb
    (
        TaxSettingId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        TaxRate DECIMAL(9, 2) NOT NULL CONSTRAINT DF_TaxSettingsTb_TaxRate DEFAULT 0,
        IsEnabled BIT NOT NULL CONSTRAINT DF_TaxSettingsTb_IsEnabled DEFAULT 0,
        UpdatedAt DATETIME NOT NULL CONSTRAINT DF_TaxSettingsTb_UpdatedAt DEFAULT GETDATE()
    );
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_JournalEntries_Source' AND object_id = OBJECT_ID('dbo.JournalEntriesTb'))
BEGIN
    CREATE UNIQUE INDEX UX_JournalEntries_Source ON dbo.JournalEntriesTb (SourceType, SourceId)
    WHERE SourceType IS NOT NULL AND SourceId IS NOT NULL;
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_AccountingVouchers_JournalEntryId' AND object_id = OBJECT_ID('dbo.AccountingVouchersTb'))
BEGIN
    CREATE UNIQUE INDEX UX_AccountingVouchers_JournalEntryId ON dbo.AccountingVouchersTb (JournalEntryId);
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_JournalEntryLines_AccountCode' AND object_id = OBJECT_ID('dbo.JournalEntryLinesTb'))
BEGIN
    CREATE INDEX IX_JournalEntryLines_AccountCode ON dbo.JournalEntryLinesTb (AccountCode);
END;

IF NOT EXISTS (SELECT 1 FROM dbo.TaxSettingsTb)
BEGIN
    INSERT INTO dbo.TaxSettingsTb (TaxRate, IsEnabled) VALUES (0, 0);
END;

IF NOT EXISTS (SELECT 1 FROM dbo.CostCentersTb)
BEGIN
    INSERT INTO dbo.CostCentersTb (CostCenterName) VALUES (N'المركز الرئيسي');
END;

IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'1')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'1', N'الأصول', N'Asset', NULL);
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'11')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'11', N'الأصول الثابتة', N'Asset', N'1');
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'12')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'12', N'الأصول المتداولة', N'Asset', N'1');
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'13')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'13', N'الذمم والأرصدة المدينة', N'Asset', N'1');
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'2')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'2', N'الخصوم', N'Liability', NULL);
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'21')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'21', N'الخصوم المتداولة', N'Liability', N'2');
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'22')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'22', N'ضرائب ورسوم مستحقة', N'Liability', N'2');
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'3')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'3', N'حقوق الملكية', N'Equity', NULL);
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'4')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'4', N'الإيرادات', N'Revenue', NULL);
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'41')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'41', N'إيرادات النشاط', N'Revenue', N'4');
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'5')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'5', N'المصروفات', N'Expense', NULL);
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'51')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'51', N'تكلفة البضاعة والمشتريات', N'Expense', N'5');
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'52')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'52', N'مصروفات تشغيلية', N'Expense', N'5');

IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'1000')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'1000', N'الصندوق الرئيسي', N'Asset', N'12');
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'1010')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'1010', N'البنك الرئيسي', N'Asset', N'12');
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'1100')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'1100', N'العملاء', N'Asset', N'13');
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'1200')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'1200', N'المخزون', N'Asset', N'12');
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'1210')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'1210', N'ضريبة المدخلات', N'Asset', N'13');
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'2000')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'2000', N'الموردون', N'Liability', N'21');
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'2100')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'2100', N'ضريبة المخرجات', N'Liability', N'22');
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'3000')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'3000', N'رأس المال', N'Equity', N'3');
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'3100')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'3100', N'الأرباح المحتجزة', N'Equity', N'3');
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'4000')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'4000', N'المبيعات', N'Revenue', N'41');
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'5000')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'5000', N'المشتريات / تكلفة البضاعة', N'Expense', N'51');
-- حسابات قيود حركات المخزون اليدوية (ML-04): صعود/توريد ← مدين 1200 / دائن 4200،
-- ونزول/صرف ← مدين 5200 / دائن 1200، وأول المدة تستخدم 3000 رأس المال كطرف مقابل.
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'4200')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'4200', N'فروق وإيرادات المخزون', N'Revenue', N'4');
IF NOT EXISTS (SELECT 1 FROM dbo.AccountsTb WHERE AccountCode = N'5200')
    INSERT INTO dbo.AccountsTb (AccountCode, AccountName, AccountType, ParentAccountCode) VALUES (N'5200', N'خسائر وإتلافات المخزون', N'Expense', N'5');

UPDATE dbo.AccountsTb SET AccountName = N'الأصول', AccountType = N'Asset', ParentAccountCode = NULL WHERE AccountCode = N'1';
UPDATE dbo.AccountsTb SET AccountName = N'الأصول الثابتة', AccountType = N'Asset', ParentAccountCode = N'1' WHERE AccountCode = N'11';
UPDATE dbo.AccountsTb SET AccountName = N'الأصول المتداولة', AccountType = N'Asset', ParentAccountCode = N'1' WHERE AccountCode = N'12';
UPDATE dbo.AccountsTb SET AccountName = N'الذمم والأرصدة المدينة', AccountType = N'Asset', ParentAccountCode = N'1' WHERE AccountCode = N'13';
UPDATE dbo.AccountsTb SET AccountName = N'الخصوم', AccountType = N'Liability', ParentAccountCode = NULL WHERE AccountCode = N'2';
UPDATE dbo.AccountsTb SET AccountName = N'الخصوم المتداولة', AccountType = N'Liability', ParentAccountCode = N'2' WHERE AccountCode = N'21';
UPDATE dbo.AccountsTb SET AccountName = N'ضرائب ورسوم مستحقة', AccountType = N'Liability', ParentAccountCode = N'2' WHERE AccountCode = N'22';
UPDATE dbo.AccountsTb SET AccountName = N'حقوق الملكية', AccountType = N'Equity', ParentAccountCode = NULL WHERE AccountCode = N'3';
UPDATE dbo.AccountsTb SET AccountName = N'الإيرادات', AccountType = N'Revenue', ParentAccountCode = NULL WHERE AccountCode = N'4';
UPDATE dbo.AccountsTb SET AccountName = N'إيرادات النشاط', AccountType = N'Revenue', ParentAccountCode = N'4' WHERE AccountCode = N'41';
UPDATE dbo.AccountsTb SET AccountName = N'المصروفات', AccountType = N'Expense', ParentAccountCode = NULL WHERE AccountCode = N'5';
UPDATE dbo.AccountsTb SET AccountName = N'تكلفة البضاعة والمشتريات', AccountType = N'Expense', ParentAccountCode = N'5' WHERE AccountCode = N'51';
UPDATE dbo.AccountsTb SET AccountName = N'مصروفات تشغيلية', AccountType = N'Expense', ParentAccountCode = N'5' WHERE AccountCode = N'52';
UPDATE dbo.AccountsTb SET AccountName = N'الصندوق الرئيسي', AccountType = N'Asset', ParentAccountCode = N'12' WHERE AccountCode = N'1000';
UPDATE dbo.AccountsTb SET AccountName = N'البنك الرئيسي', AccountType = N'Asset', ParentAccountCode = N'12' WHERE AccountCode = N'1010';
UPDATE dbo.AccountsTb SET AccountName = N'العملاء', AccountType = N'Asset', ParentAccountCode = N'13' WHERE AccountCode = N'1100';
UPDATE dbo.AccountsTb SET AccountName = N'المخزون', AccountType = N'Asset', ParentAccountCode = N'12' WHERE AccountCode = N'1200';
UPDATE dbo.AccountsTb SET AccountName = N'ضريبة المدخلات', AccountType = N'Asset', ParentAccountCode = N'13' WHERE AccountCode = N'1210';
UPDATE dbo.AccountsTb SET AccountName = N'الموردون', AccountType = N'Liability', ParentAccountCode = N'21' WHERE AccountCode = N'2000';
UPDATE dbo.AccountsTb SET AccountName = N'ضريبة المخرجات', AccountType = N'Liability', ParentAccountCode = N'22' WHERE AccountCode = N'2100';
UPDATE dbo.AccountsTb SET AccountName = N'رأس المال', AccountType = N'Equity', ParentAccountCode = N'3' WHERE AccountCode = N'3000';
UPDATE dbo.AccountsTb SET AccountName = N'الأرباح المحتجزة', AccountType = N'Equity', ParentAccountCode = N'3' WHERE AccountCode = N'3100';
UPDATE dbo.AccountsTb SET AccountName = N'المبيعات', AccountType = N'Revenue', ParentAccountCode = N'41' WHERE AccountCode = N'4000';
UPDATE dbo.AccountsTb SET AccountName = N'المشتريات / تكلفة البضاعة', AccountType = N'Expense', ParentAccountCode = N'51' WHERE AccountCode = N'5000';
UPDATE dbo.AccountsTb SET AccountName = N'فروق وإيرادات المخزون', AccountType = N'Revenue', ParentAccountCode = N'4' WHERE AccountCode = N'4200';
UPDATE dbo.AccountsTb SET AccountName = N'خسائر وإتلافات المخزون', AccountType = N'Expense', ParentAccountCode = N'5' WHERE AccountCode = N'5200';

UPDATE dbo.EmployeeTb1 SET EmpName = N'Samir' WHERE EmpName = N'Samir ';";

                // The command was built before the transaction existed; SqlClient requires a
                // command to carry the open transaction, hence the assignment after the lock.
                connection.Open();
                using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        // The lock is taken first, so concurrent initializations from other app
                        // instances wait here instead of racing on the same IF NOT EXISTS checks.
                        AcquireSchemaMigrationLock(connection, transaction);
                        command.Transaction = transaction;
                        command.ExecuteNonQuery();
                        // The migrations run after the script because they alter tables it
                        // creates; MigrateLedgerReadIndexes needs the journal tables.
                        MigrateEmployeeRoles(connection, transaction);
                        MigrateEmployeeOperationPermissions(connection, transaction);
                        MigrateMedicineBarcode(connection, transaction);
                        MigratePharmacyProfileTable(connection, transaction);
                        // The ledger indexes are created before commit, so the validation that
                        // follows in InitializeCoreSchema sees them.
                        MigrateLedgerReadIndexes(connection, transaction);
                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// With owner Transaction, sp_getapplock holds the lock until commit or rollback, so it is
        /// never released explicitly. It waits up to 30000 ms. A negative result such as a timeout
        /// or deadlock raises a severity-16 error, which reaches the caller as a SqlException and
        /// triggers the rollback.
        /// </summary>
        private static void AcquireSchemaMigrationLock(SqlConnection connection, SqlTransaction transaction)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = @"
DECLARE @LockResult INT;
EXEC @LockResult = sys.sp_getapplock
    @Resource = N'PharmacyManagementSchema',
    @LockMode = N'Exclusive',
    @LockOwner = N'Transaction',
    @LockTimeout = 30000;
IF @LockResult < 0
BEGIN
    RAISERROR(N'Unable to acquire schema migration lock.', 16, 1);
END;";
                command.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Four ordered steps. Add EmpRole as nullable, fill NULL or blank roles with Cashier, and
        /// only then make it NOT NULL, which would fail while NULLs remain. Finally replace
        /// whatever default exists with DF_EmployeeTb1_EmpRole. Dropping the default under its
        /// looked-up name lets this run again on every startup without a duplicate-default error.
        /// </summary>
        private static void MigrateEmployeeRoles(SqlConnection connection, SqlTransaction transaction)
        {
            ExecuteNonQuery(connection, transaction, @"IF COL_LENGTH('dbo.EmployeeTb1', 'EmpRole') IS NULL ALTER TABLE dbo.EmployeeTb1 ADD EmpRole NVARCHAR(50) NULL;");
            // Whitespace-only roles count as blank and become Cashier as well.
            ExecuteNonQuery(connection, transaction, @"
UPDATE dbo.EmployeeTb1
SET EmpRole = N'Cashier'
WHERE EmpRole IS NULL OR LTRIM(RTRIM(EmpRole)) = N'';");
            // The is_nullable test skips the ALTER once the column is already NOT NULL.
            ExecuteNonQuery(connection, transaction, @"
IF EXISTS (
    SELECT 1
    FROM sys.columns
    WHERE object_id = OBJECT_ID('dbo.EmployeeTb1')
      AND name = 'EmpRole'
      AND is_nullable = 1
)
BEGIN
    ALTER TABLE dbo.EmployeeTb1 ALTER COLUMN EmpRole NVARCHAR(50) NOT NULL;
END;");
            // The default's name is looked up because a default added elsewhere may carry a
            // generated name.
            ExecuteNonQuery(connection, transaction, @"
DECLARE @EmployeeRoleDefaultName SYSNAME;
SELECT @EmployeeRoleDefaultName = dc.name
FROM sys.default_constraints dc
INNER JOIN sys.columns c
    ON c.default_object_id = dc.object_id
WHERE dc.parent_object_id = OBJECT_ID('dbo.EmployeeTb1')
  AND c.name = 'EmpRole';

IF @EmployeeRoleDefaultName IS NOT NULL
BEGIN
    DECLARE @DropEmployeeRoleDefaultSql NVARCHAR(MAX);
    SET @DropEmployeeRoleDefaultSql = N'ALTER TABLE dbo.EmployeeTb1 DROP CONSTRAINT ' + QUOTENAME(@EmployeeRoleDefaultName);
    EXEC(@DropEmployeeRoleDefaultSql);
END;

ALTER TABLE dbo.EmployeeTb1 ADD CONSTRAINT DF_EmployeeTb1_EmpRole DEFAULT N'Cashier' FOR EmpRole;");
        }

        /// <summary>
        /// The composite key allows one row per employee and operation, and deleting an employee
        /// cascades to their rows.
        /// </summary>
        private static void MigrateEmployeeOperationPermissions(SqlConnection connection, SqlTransaction transaction)
        {
            ExecuteNonQuery(connection, transaction, @"
IF OBJECT_ID(N'dbo.EmployeeOperationPermissionsTb', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.EmployeeOperationPermissionsTb
    (
        EmpId NVARCHAR(50) NOT NULL,
        OperationName NVARCHAR(100) NOT NULL,
        IsAllowed BIT NOT NULL,
        UpdatedBy NVARCHAR(200) NOT NULL,
        UpdatedAt DATETIME NOT NULL CONSTRAINT DF_EmployeeOperationPermissionsTb_UpdatedAt DEFAULT GETDATE(),
        CONSTRAINT PK_EmployeeOperationPermissionsTb PRIMARY KEY (EmpId, OperationName),
        CONSTRAINT FK_EmployeeOperationPermissionsTb_Employee
            FOREIGN KEY (EmpId) REFERENCES dbo.EmployeeTb1(EmpId) ON DELETE CASCADE
    );
END;");
        }


        /// <summary>
        /// Adds the Barcode column when missing, then the filtered unique index, which ignores NULL
        /// and empty barcodes so many medicines may have none.
        /// </summary>
        private static void MigrateMedicineBarcode(SqlConnection connection, SqlTransaction transaction)
        {
            ExecuteNonQuery(connection, transaction, @"IF COL_LENGTH('dbo.MedicineTb1', 'Barcode') IS NULL ALTER TABLE dbo.MedicineTb1 ADD Barcode NVARCHAR(100) NULL;");
            // The index is created only when no non-empty barcode is duplicated. Otherwise the
            // step is skipped without error and tried again on the next run.
            ExecuteNonQuery(connection, transaction, @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_MedicineTb1_Barcode' AND object_id = OBJECT_ID('dbo.MedicineTb1'))
   AND NOT EXISTS (
       SELECT Barcode
       FROM dbo.MedicineTb1
       WHERE Barcode IS NOT NULL AND Barcode <> N''
       GROUP BY Barcode
       HAVING COUNT(1) > 1
   )
BEGIN
    CREATE UNIQUE INDEX UX_MedicineTb1_Barcode ON dbo.MedicineTb1 (Barcode) WHERE Barcode IS NOT NULL AND Barcode <> N'';
END;");
        }

        /// <summary>
        /// Migration 0032: the ledger read indexes that ValidateCoreSchema requires. Key columns are
        /// listed in the key order it compares, and the included columns are the ones it expects.
        /// An index that already exists under its name is left as it is.
        /// </summary>
        private static void MigrateLedgerReadIndexes(SqlConnection connection, SqlTransaction transaction)
        {
            // Each index is checked by name only, so an index with this name but other columns
            // stays in place and fails the LedgerIndexesHealthy check.
            ExecuteNonQuery(connection, transaction, @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_JournalEntriesTb_EntryDate' AND object_id = OBJECT_ID('dbo.JournalEntriesTb'))
BEGIN
    CREATE INDEX IX_JournalEntriesTb_EntryDate ON dbo.JournalEntriesTb (EntryDate, JournalEntryId) INCLUDE (Description, SourceId, SourceType);
END;");
            ExecuteNonQuery(connection, transaction, @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_JournalEntryLinesTb_JournalEntry_Account' AND object_id = OBJECT_ID('dbo.JournalEntryLinesTb'))
BEGIN
    CREATE INDEX IX_JournalEntryLinesTb_JournalEntry_Account ON dbo.JournalEntryLinesTb (JournalEntryId, AccountCode) INCLUDE (CostCenterId, Credit, Debit);
END;");
            ExecuteNonQuery(connection, transaction, @"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_JournalEntryLinesTb_Account_JournalEntry' AND object_id = OBJECT_ID('dbo.JournalEntryLinesTb'))
BEGIN
    CREATE INDEX IX_JournalEntryLinesTb_Account_JournalEntry ON dbo.JournalEntryLinesTb (AccountCode, JournalEntryId) INCLUDE (CostCenterId, Credit, Debit, JournalEntryLineId);
END;");
        }

        /// <summary>
        /// Returns early when PharmacyProfileTb is missing. Each newer column is added as nullable
        /// to a table with an older layout; NameAr is nullable here, although a freshly created
        /// table has it NOT NULL. It also adds CustomersBillsTb.InvoiceNotes.
        /// </summary>
        private static void MigratePharmacyProfileTable(SqlConnection connection, SqlTransaction transaction)
        {
            // Checked on the migration transaction, so a table created earlier in the same
            // transaction is visible.
            if (!TableExists(connection, transaction, "PharmacyProfileTb"))
            {
                return;
            }

            ExecuteNonQuery(connection, transaction, @"IF COL_LENGTH('dbo.PharmacyProfileTb', 'NameAr') IS NULL ALTER TABLE dbo.PharmacyProfileTb ADD NameAr NVARCHAR(200) NULL;");
            ExecuteNonQuery(connection, transaction, @"IF COL_LENGTH('dbo.PharmacyProfileTb', 'NameEn') IS NULL ALTER TABLE dbo.PharmacyProfileTb ADD NameEn NVARCHAR(200) NULL;");
            ExecuteNonQuery(connection, transaction, @"IF COL_LENGTH('dbo.PharmacyProfileTb', 'ActivityAr') IS NULL ALTER TABLE dbo.PharmacyProfileTb ADD ActivityAr NVARCHAR(200) NULL;");
            ExecuteNonQuery(connection, transaction, @"IF COL_LENGTH('dbo.PharmacyProfileTb', 'ActivityEn') IS NULL ALTER TABLE dbo.PharmacyProfileTb ADD ActivityEn NVARCHAR(200) NULL;");
            ExecuteNonQuery(connection, transaction, @"IF COL_LENGTH('dbo.PharmacyProfileTb', 'CommercialRegNo') IS NULL ALTER TABLE dbo.PharmacyProfileTb ADD CommercialRegNo NVARCHAR(50) NULL;");
            ExecuteNonQuery(connection, transaction, @"IF COL_LENGTH('dbo.PharmacyProfileTb', 'LicenseNo') IS NULL ALTER TABLE dbo.PharmacyProfileTb ADD LicenseNo NVARCHAR(100) NULL;");
            ExecuteNonQuery(connection, transaction, @"IF COL_LENGTH('dbo.PharmacyProfileTb', 'Mobile') IS NULL ALTER TABLE dbo.PharmacyProfileTb ADD Mobile NVARCHAR(50) NULL;");
            ExecuteNonQuery(connection, transaction, @"IF COL_LENGTH('dbo.PharmacyProfileTb', 'TaxNo') IS NULL ALTER TABLE dbo.PharmacyProfileTb ADD TaxNo NVARCHAR(50) NULL;");
            ExecuteNonQuery(connection, transaction, @"IF COL_LENGTH('dbo.PharmacyProfileTb', 'InvoiceNotes') IS NULL ALTER TABLE dbo.PharmacyProfileTb ADD InvoiceNotes NVARCHAR(MAX) NULL;");
            ExecuteNonQuery(connection, transaction, @"IF COL_LENGTH('dbo.PharmacyProfileTb', 'HeaderFooter') IS NULL ALTER TABLE dbo.PharmacyProfileTb ADD HeaderFooter NVARCHAR(MAX) NULL;");
            ExecuteNonQuery(connection, transaction, @"IF COL_LENGTH('dbo.PharmacyProfileTb', 'Fax') IS NULL ALTER TABLE dbo.PharmacyProfileTb ADD Fax NVARCHAR(50) NULL;");
            ExecuteNonQuery(connection, transaction, @"IF COL_LENGTH('dbo.PharmacyProfileTb', 'PoBox') IS NULL ALTER TABLE dbo.PharmacyProfileTb ADD PoBox NVARCHAR(50) NULL;");
            ExecuteNonQuery(connection, transaction, @"IF COL_LENGTH('dbo.PharmacyProfileTb', 'Website') IS NULL ALTER TABLE dbo.PharmacyProfileTb ADD Website NVARCHAR(200) NULL;");
            ExecuteNonQuery(connection, transaction, @"IF COL_LENGTH('dbo.PharmacyProfileTb', 'LogoPath') IS NULL ALTER TABLE dbo.PharmacyProfileTb ADD LogoPath NVARCHAR(500) NULL;");
            ExecuteNonQuery(connection, transaction, @"IF COL_LENGTH('dbo.PharmacyProfileTb', 'HeaderLogoPath') IS NULL ALTER TABLE dbo.PharmacyProfileTb ADD HeaderLogoPath NVARCHAR(500) NULL;");
            ExecuteNonQuery(connection, transaction, @"IF COL_LENGTH('dbo.PharmacyProfileTb', 'FooterLogoPath') IS NULL ALTER TABLE dbo.PharmacyProfileTb ADD FooterLogoPath NVARCHAR(500) NULL;");
            ExecuteNonQuery(connection, transaction, @"IF COL_LENGTH('dbo.CustomersBillsTb', 'InvoiceNotes') IS NULL ALTER TABLE dbo.CustomersBillsTb ADD InvoiceNotes NVARCHAR(MAX) NULL;");

            // A legacy PharmacyName column, when present, fills NameAr only where NameAr is still
            // NULL, so names already entered are not overwritten.
            if (ColumnExists(connection, transaction, "PharmacyProfileTb", "PharmacyName") && ColumnExists(connection, transaction, "PharmacyProfileTb", "NameAr"))
            {
                ExecuteNonQuery(connection, transaction, @"
UPDATE dbo.PharmacyProfileTb
SET NameAr = PharmacyName
WHERE NameAr IS NULL AND PharmacyName IS NOT NULL;");
            }
        }

        /// <summary>
        /// OBJECT_ID returns NULL for a missing table, which arrives as DBNull. Only the dbo schema
        /// is searched.
        /// </summary>
        private static bool TableExists(SqlConnection connection, SqlTransaction transaction, string tableName)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = @"SELECT OBJECT_ID(@TableName, 'U')";
                command.Parameters.Add("@TableName", SqlDbType.NVarChar, 128).Value = "dbo." + tableName;
                var value = command.ExecuteScalar();
                return value != null && value != DBNull.Value;
            }
        }

        /// <summary>
        /// COL_LENGTH returns NULL when either the table or the column is missing.
        /// </summary>
        private static bool ColumnExists(SqlConnection connection, SqlTransaction transaction, string tableName, string columnName)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = @"SELECT COL_LENGTH(@TableName, @ColumnName)";
                command.Parameters.Add("@TableName", SqlDbType.NVarChar, 128).Value = "dbo." + tableName;
                command.Parameters.Add("@ColumnName", SqlDbType.NVarChar, 128).Value = columnName;
                var value = command.ExecuteScalar();
                return value != null && value != DBNull.Value;
            }
        }

        /// <summary>
        /// Runs one batch on the caller's connection and transaction and discards the row count.
        /// </summary>
        private static void ExecuteNonQuery(SqlConnection connection, SqlTransaction transaction, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the single profile row keyed MAIN. When there is none, a new PharmacyProfile is
        /// returned instead of null. NULL columns come back as empty strings through ReadString.
        /// </summary>
        public static PharmacyProfile GetPharmacyProfile()
        {
            using (var connection = CreateConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT NameAr, NameEn, ActivityAr, ActivityEn, CommercialRegNo, LicenseNo, Mobile, Phone, TaxNo,
       Address, InvoiceNotes, HeaderFooter, Fax, PoBox, Email, Website, LogoPath
FROM dbo.PharmacyProfileTb
WHERE ProfileKey = @ProfileKey";
                // MAIN is the only key read or written in this class, so at most one profile row
                // is used.
                command.Parameters.Add("@ProfileKey", SqlDbType.NVarChar, 20).Value = "MAIN";

                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return MapPharmacyProfile(reader);
                    }
                }
            }

            return new PharmacyProfile();
        }

        /// <summary>
        /// Upserts the MAIN row in one batch: UPDATE when it exists, INSERT otherwise. Header and
        /// footer logo paths are not written here. NameAr, Phone and Address must be non-null
        /// because they are trimmed directly; the other fields turn blank into NULL.
        /// </summary>
        public static void SavePharmacyProfile(PharmacyProfile profile)
        {
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }

            using (var connection = CreateConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
IF EXISTS (SELECT 1 FROM dbo.PharmacyProfileTb WHERE ProfileKey = @ProfileKey)
BEGIN
    UPDATE dbo.PharmacyProfileTb
    SET NameAr = @NameAr, NameEn = @NameEn, ActivityAr = @ActivityAr, ActivityEn = @ActivityEn,
        CommercialRegNo = @CommercialRegNo, LicenseNo = @LicenseNo, Mobile = @Mobile, Phone = @Phone,
        TaxNo = @TaxNo, Address = @Address, InvoiceNotes = @InvoiceNotes, HeaderFooter = @HeaderFooter,
        Fax = @Fax, PoBox = @PoBox, Email = @Email, Website = @Website, LogoPath = @LogoPath
    WHERE ProfileKey = @ProfileKey;
END
ELSE
BEGIN
    INSERT INTO dbo.PharmacyProfileTb
    (ProfileKey, NameAr, NameEn, ActivityAr, ActivityEn, CommercialRegNo, LicenseNo, Mobile, Phone, TaxNo,
     Address, InvoiceNotes, HeaderFooter, Fax, PoBox, Email, Website, LogoPath)
    VALUES
    (@ProfileKey, @NameAr, @NameEn, @ActivityAr, @ActivityEn, @CommercialRegNo, @LicenseNo, @Mobile, @Phone, @TaxNo,
     @Address, @InvoiceNotes, @HeaderFooter, @Fax, @PoBox, @Email, @Website, @LogoPath);
END";

                BindPharmacyProfileParameters(command, profile);

                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads by column name, so the SELECT's column order does not matter.
        /// </summary>
        private static PharmacyProfile MapPharmacyProfile(SqlDataReader reader)
        {
            return new PharmacyProfile
            {
                NameAr = ReadString(reader, "NameAr"),
                NameEn = ReadString(reader, "NameEn"),
                ActivityAr = ReadString(reader, "ActivityAr"),
                ActivityEn = ReadString(reader, "ActivityEn"),
                CommercialRegNo = ReadString(reader, "CommercialRegNo"),
                LicenseNo = ReadString(reader, "LicenseNo"),
                Mobile = ReadString(reader, "Mobile"),
                Phone = ReadString(reader, "Phone"),
                TaxNo = ReadString(reader, "TaxNo"),
                Address = ReadString(reader, "Address"),
                InvoiceNotes = ReadString(reader, "InvoiceNotes"),
                HeaderFooter = ReadString(reader, "HeaderFooter"),
                Fax = ReadString(reader, "Fax"),
                PoBox = ReadString(reader, "PoBox"),
                Email = ReadString(reader, "Email"),
                Website = ReadString(reader, "Website"),
                LogoPath = ReadString(reader, "LogoPath")
            };
        }

        /// <summary>
        /// GetString needs a string column; every mapped column is NVARCHAR.
        /// </summary>
        private static string ReadString(SqlDataReader reader, string column)
        {
            var ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);
        }

        private static void BindPharmacyProfileParameters(SqlCommand command, PharmacyProfile profile)
        {
            // Must match the key GetPharmacyProfile reads.
            command.Parameters.Add("@ProfileKey", SqlDbType.NVarChar, 20).Value = "MAIN";
            command.Parameters.Add("@NameAr", SqlDbType.NVarChar, 200).Value = profile.NameAr.Trim();
            command.Parameters.Add("@NameEn", SqlDbType.NVarChar, 200).Value = ToDbValue(profile.NameEn);
            command.Parameters.Add("@ActivityAr", SqlDbType.NVarChar, 200).Value = ToDbValue(profile.ActivityAr);
            command.Parameters.Add("@ActivityEn", SqlDbType.NVarChar, 200).Value = ToDbValue(profile.ActivityEn);
            command.Parameters.Add("@CommercialRegNo", SqlDbType.NVarChar, 50).Value = ToDbValue(profile.CommercialRegNo);
            command.Parameters.Add("@LicenseNo", SqlDbType.NVarChar, 100).Value = ToDbValue(profile.LicenseNo);
            command.Parameters.Add("@Mobile", SqlDbType.NVarChar, 50).Value = ToDbValue(profile.Mobile);
            command.Parameters.Add("@Phone", SqlDbType.NVarChar, 50).Value = profile.Phone.Trim();
            command.Parameters.Add("@TaxNo", SqlDbType.NVarChar, 50).Value = ToDbValue(profile.TaxNo);
            command.Parameters.Add("@Address", SqlDbType.NVarChar, 300).Value = profile.Address.Trim();
            // No size is given for the NVARCHAR(MAX) columns, so SqlClient sizes each parameter
            // from its value.
            command.Parameters.Add("@InvoiceNotes", SqlDbType.NVarChar).Value = ToDbValue(profile.InvoiceNotes);
            command.Parameters.Add("@HeaderFooter", SqlDbType.NVarChar).Value = ToDbValue(profile.HeaderFooter);
            command.Parameters.Add("@Fax", SqlDbType.NVarChar, 50).Value = ToDbValue(profile.Fax);
            command.Parameters.Add("@PoBox", SqlDbType.NVarChar, 50).Value = ToDbValue(profile.PoBox);
            command.Parameters.Add("@Email", SqlDbType.NVarChar, 100).Value = ToDbValue(profile.Email);
            command.Parameters.Add("@Website", SqlDbType.NVarChar, 200).Value = ToDbValue(profile.Website);
            command.Parameters.Add("@LogoPath", SqlDbType.NVarChar, 500).Value = ToDbValue(profile.LogoPath);
        }

        /// <summary>
        /// Blank or whitespace-only input becomes DBNull and anything else is trimmed: '  ' gives
        /// NULL, ' x ' gives 'x'.
        /// </summary>
        private static object ToDbValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? DBNull.Value : (object)value.Trim();
        }

        /// <summary>
        /// The currency methods here only forward to CurrencyWorkspaceService.
        /// </summary>
        public static DataTable GetCurrencies()
        {
            return CurrencyWorkspaceService.GetCurrencies();
        }

        public static CurrencyInfo GetSystemCurrency()
        {
            return CurrencyWorkspaceService.GetSystemCurrency();
        }

        public static string GetSystemCurrencyDisplay()
        {
            return CurrencyWorkspaceService.GetSystemCurrencyDisplay();
        }

        public static void SaveCurrency(CurrencyInfo currency)
        {
            CurrencyWorkspaceService.SaveCurrency(currency);
        }

        public static void DeleteCurrency(int currencyId)
        {
            CurrencyWorkspaceService.DeleteCurrency(currencyId);
        }

        public static void SetSystemCurrency(int currencyId)
        {
            CurrencyWorkspaceService.SetSystemCurrency(currencyId);
        }

        /// <summary>
        /// HashSet.Add returns false for a repeat, so the list only grows with names not seen
        /// before and keeps first-seen order.
        /// </summary>
        private static void AddServer(HashSet<string> uniqueServers, List<string> servers, string serverName)
        {
            if (string.IsNullOrWhiteSpace(serverName))
            {
                return;
            }

            if (uniqueServers.Add(serverName))
            {
                servers.Add(serverName);
            }
        }

        /// <summary>
        /// Both paths start from the same profile and BuildSettingsConnectionString. With
        /// includeDatabase false the catalog is cleared, so the connection falls back to the
        /// login's default database.
        /// </summary>
        private static string GetConnectionString(bool includeDatabase)
        {
            var profile = GetConnectionProfile();
            if (includeDatabase)
            {
                return BuildSettingsConnectionString(profile.ServerName, profile.DatabaseName, profile.IntegratedSecurity);
            }

            // Rebuilding through a builder is what allows the catalog to be cleared below.
            var builder = new SqlConnectionStringBuilder(BuildSettingsConnectionString(profile.ServerName, profile.DatabaseName, profile.IntegratedSecurity));
            if (!includeDatabase)
            {
                builder.InitialCatalog = string.Empty;
            }

            return builder.ConnectionString;
        }

        /// <summary>
        /// Reads the App.config entry, normalizes it and checks the database name. Only DataSource,
        /// InitialCatalog and IntegratedSecurity go into the profile, so connection strings built
        /// from it take their other options from BuildSettingsConnectionString.
        /// </summary>
        private static DatabaseConnectionProfile GetBuildConnectionProfile()
        {
            // A missing entry and a blank one both throw the same exception.
            var settings = ConfigurationManager.ConnectionStrings[ConnectionName];
            if (settings == null || string.IsNullOrWhiteSpace(settings.ConnectionString))
            {
                throw new InvalidOperationException("Missing connection string 'PharmacyConnection' in App.config.");
            }

            var builder = new SqlConnectionStringBuilder(settings.ConnectionString);
            NormalizeConnectionString(builder, settings.ConnectionString);
            // A system database in App.config throws here, before any connection is attempted.
            EnsureUserDatabaseName(builder.InitialCatalog);
            return new DatabaseConnectionProfile(builder.DataSource, builder.InitialCatalog, builder.IntegratedSecurity);
        }

        /// <summary>
        /// Forces Encrypt on and raises ConnectTimeout to at least 15: 5 becomes 15, and 30 stays
        /// 30. An explicit TrustServerCertificate in the original text is kept; otherwise it is set
        /// by ShouldTrustServerCertificate.
        /// </summary>
        private static void NormalizeConnectionString(SqlConnectionStringBuilder builder, string originalConnectionString)
        {
            builder.Encrypt = true;
            if (builder.ConnectTimeout < 15)
            {
                builder.ConnectTimeout = 15;
            }

            if (!HasExplicitTrustServerCertificate(originalConnectionString))
            {
                builder.TrustServerCertificate = ShouldTrustServerCertificate(builder.DataSource);
            }
        }

        /// <summary>
        /// Reads the raw text because the builder cannot tell a default value from one written
        /// explicitly. Keys are compared with spaces removed and case ignored, so 'Trust Server
        /// Certificate=false' and 'trustservercertificate=true' both count, whatever the value.
        /// </summary>
        private static bool HasExplicitTrustServerCertificate(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return false;
            }

            var parts = connectionString.Split(new[] { ';' });
            foreach (var part in parts)
            {
                // Segments with no '=', or with '=' first, have no key and are skipped.
                var separatorIndex = part.IndexOf('=');
                if (separatorIndex <= 0)
                {
                    continue;
                }

                var key = part.Substring(0, separatorIndex).Trim().Replace(" ", string.Empty);
                if (string.Equals(key, "TrustServerCertificate", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Guards operationalReadyConnections and operationalReadinessRevision;
        /// ResetOperationalReadiness also writes isReady under it.
        /// </summary>
        private static readonly object operationalReadinessSync = new object();
        /// <summary>
        /// Connection strings that passed validation since the last reset. Ordinal comparison means
        /// only identical strings match.
        /// </summary>
        private static readonly HashSet<string> operationalReadyConnections = new HashSet<string>(StringComparer.Ordinal);
    }
}
