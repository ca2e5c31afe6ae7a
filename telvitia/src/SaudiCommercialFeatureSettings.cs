/*
 * Stores and reads modes for four fixed Saudi-market feature keys held in
 * dbo.SaudiFeatureSettingsTb, auditing every change. Reads start from the in-code definitions and
 * overlay the stored modes. A mode change captures the session revision, connection string and
 * user first. It then validates and normalizes the batch and applies it in one serializable
 * transaction. For each key, the current row is locked before an update and an audit insert. The
 * captured session check runs before validation, after validation, and again around the commit.
 */
namespace telvitia {
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;

    /// <summary>
    /// The constants are the canonical key spellings; every lookup matches them case-insensitively,
    /// and FindDefinition always returns these spellings.
    /// </summary>
    internal static class SaudiCommercialFeatureSettings {
        public const string CommercialSales = "CommercialSales";
        public const string EInvoice = "EInvoice";
        public const string Rsd = "Rsd";
        public const string Nphies = "Nphies";

        public static IReadOnlyList<SaudiCommercialFeature> GetAll() {
            using (SqlConnection connection = Database.CreateConnection()) {
                connection.Open();
                return GetAll(connection, null);
            }
        }

        /// <summary>
        /// Runs on the caller's connection and transaction. Rows whose key is not defined are
        /// skipped, and a definition with no row keeps the mode its constructor set. A stored mode
        /// that does not parse as SaudiFeatureMode aborts the whole read.
        /// </summary>
        public static IReadOnlyList<SaudiCommercialFeature> GetAll(SqlConnection connection, SqlTransaction transaction) {
            if (connection == null) throw new ArgumentNullException("connection");
            List<SaudiCommercialFeature> features = CreateDefinitions();
            using (SqlCommand command = new SqlCommand(@"
SELECT FeatureKey, FeatureMode
FROM dbo.SaudiFeatureSettingsTb
ORDER BY FeatureKey;", connection, transaction))
            using (SqlDataReader reader = command.ExecuteReader()) {
                // Indexes the freshly created definitions, so setting Mode through the dictionary
                // updates the same objects returned in the list.
                Dictionary<string, SaudiCommercialFeature> byKey = new Dictionary<string, SaudiCommercialFeature>(StringComparer.OrdinalIgnoreCase);
                foreach (SaudiCommercialFeature feature in features) byKey[feature.FeatureKey] = feature;
                while (reader.Read()) {
                    SaudiCommercialFeature feature;
                    if (!byKey.TryGetValue(reader.GetString(0), out feature)) continue;
                    SaudiFeatureMode mode;
                    if (!Enum.TryParse(reader.GetString(1), true, out mode)) throw new InvalidOperationException("حالة ميزة سعودية غير معروفة في قاعدة البيانات.");
                    feature.Mode = mode;
                }
            }
            return features.AsReadOnly();
        }

        public static void ChangeMode(string featureKey, SaudiFeatureMode newMode, string reason) {
            ChangeModes(new Dictionary<string, SaudiFeatureMode> { { featureKey, newMode } }, reason);
        }

        /// <summary>
        /// The revision, connection string and actor are captured once. Every later check compares
        /// against that snapshot, so a session or database switch mid-call makes the change fail
        /// instead of landing elsewhere.
        /// </summary>
        public static void ChangeModes(IReadOnlyDictionary<string, SaudiFeatureMode> changes, string reason) {
            long revision = SessionContext.CurrentSessionRevision;
            string connectionString = Database.ConnectionString;
            string actor = SessionContext.CurrentUser;
            Func<bool> sessionIsCurrent = delegate {
                return SessionContext.CurrentSessionRevision == revision &&
                    string.Equals(Database.ConnectionString, connectionString, StringComparison.Ordinal) &&
                    PermissionService.CanOpenFresh(AppPermission.Settings);
            };
            if (!sessionIsCurrent()) throw new UnauthorizedAccessException("تعديل المزايا المنظمة مسموح للمدير فقط.");
            if (string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException("سبب الإضافة أو الإلغاء مطلوب للتدقيق.");
            // The limit applies to the trimmed text, which is what gets stored in the
            // 500-character audit column.
            if (reason.Trim().Length > 500) throw new InvalidOperationException("سبب التغيير طويل جداً.");
            IReadOnlyDictionary<string, SaudiFeatureMode> requestedChanges = ValidateBatch(changes);
            // Checked again because validation ran between the two checks.
            if (!sessionIsCurrent()) throw new UnauthorizedAccessException("تعديل المزايا المنظمة مسموح للمدير فقط.");

            using (SqlConnection connection = new SqlConnection(connectionString)) {
                connection.Open();
                using (SqlTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable)) {
                    try {
                        ApplyChanges(connection, transaction, requestedChanges, reason.Trim(), actor);
                        // The commit runs inside the scope returned by SessionCommitGate.Commit,
                        // which receives the same session predicate.
                        using (SessionCommitGate.Commit(sessionIsCurrent)) transaction.Commit();
                    } catch {
                        // Rollback errors are swallowed so that the original exception is the one
                        // rethrown.
                        try { transaction.Rollback(); } catch { }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// ChangeModes passes ValidateBatch output here, so keys arrive in canonical spelling and
        /// sorted order. Rows are therefore locked in the same key order on every call.
        /// </summary>
        internal static void ApplyChanges(SqlConnection connection, SqlTransaction transaction, IReadOnlyDictionary<string, SaudiFeatureMode> changes, string reason, string actor) {
            foreach (KeyValuePair<string, SaudiFeatureMode> change in changes) {
                SaudiFeatureMode oldMode = GetModeForUpdate(connection, transaction, change.Key);
                // An unchanged mode writes neither an update nor an audit row, so a batch where
                // nothing changes commits an empty transaction.
                if (oldMode == change.Value) continue;
                using (SqlCommand update = new SqlCommand(@"
UPDATE dbo.SaudiFeatureSettingsTb
SET FeatureMode = @FeatureMode, UpdatedAtUtc = SYSUTCDATETIME(), UpdatedBy = @UpdatedBy
WHERE FeatureKey = @FeatureKey;", connection, transaction)) {
                    update.Parameters.Add("@FeatureMode", SqlDbType.NVarChar, 20).Value = change.Value.ToString();
                    update.Parameters.Add("@UpdatedBy", SqlDbType.NVarChar, 200).Value = actor;
                    update.Parameters.Add("@FeatureKey", SqlDbType.NVarChar, 80).Value = change.Key;
                    // Anything other than exactly one affected row throws, and the caller's catch
                    // rolls back every earlier change in the batch.
                    if (update.ExecuteNonQuery() != 1) throw new InvalidOperationException("تعذر حفظ حالة الميزة.");
                }
                // The audit insert shares the transaction, so an audit failure also undoes the
                // mode update.
                using (SqlCommand audit = new SqlCommand(@"
INSERT INTO dbo.SaudiFeatureSettingsAuditTb
(FeatureKey, PreviousMode, NewMode, ChangeReason, ChangedBy)
VALUES (@FeatureKey, @PreviousMode, @NewMode, @ChangeReason, @ChangedBy);", connection, transaction)) {
                    audit.Parameters.Add("@FeatureKey", SqlDbType.NVarChar, 80).Value = change.Key;
                    audit.Parameters.Add("@PreviousMode", SqlDbType.NVarChar, 20).Value = oldMode.ToString();
                    audit.Parameters.Add("@NewMode", SqlDbType.NVarChar, 20).Value = change.Value.ToString();
                    audit.Parameters.Add("@ChangeReason", SqlDbType.NVarChar, 500).Value = reason;
                    audit.Parameters.Add("@ChangedBy", SqlDbType.NVarChar, 200).Value = actor;
                    audit.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Sorting with a case-insensitive comparer catches duplicates that the input dictionary
        /// may allow. For example, a dictionary with an ordinal comparer can hold both "EInvoice"
        /// and "einvoice". Both map to "EInvoice", so the second one throws.
        /// </summary>
        internal static IReadOnlyDictionary<string, SaudiFeatureMode> ValidateBatch(IReadOnlyDictionary<string, SaudiFeatureMode> changes) {
            if (changes == null || changes.Count == 0) throw new ArgumentException("اختر ميزة واحدة على الأقل للتغيير.", "changes");
            SortedDictionary<string, SaudiFeatureMode> normalized = new SortedDictionary<string, SaudiFeatureMode>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, SaudiFeatureMode> change in changes) {
                SaudiCommercialFeature feature = FindDefinition(change.Key);
                ValidateRequestedMode(feature.FeatureKey, change.Value);
                if (normalized.ContainsKey(feature.FeatureKey)) throw new InvalidOperationException("تكررت الميزة السعودية في الطلب.");
                normalized.Add(feature.FeatureKey, change.Value);
            }
            return normalized;
        }

        /// <summary>
        /// Uses the enum's numeric order, so the result depends on how SaudiFeatureMode declares
        /// its members. It also takes the same update lock as a mode change.
        /// </summary>
        public static void EnsureModeAtLeast(SqlConnection connection, SqlTransaction transaction, string featureKey, SaudiFeatureMode minimumMode) {
            if (GetModeForUpdate(connection, transaction, featureKey) < minimumMode) {
                throw new InvalidOperationException("الميزة " + FindDefinition(featureKey).DisplayName + " غير مفعلة بالمستوى المطلوب.");
            }
        }

        /// <summary>
        /// Production is rejected outright. Of the remaining values, only Disabled, Simulator and
        /// Test pass, so any cast integer outside these also fails.
        /// </summary>
        public static void ValidateRequestedMode(string featureKey, SaudiFeatureMode mode) {
            // Called only for its throw on an unknown or null key.
            FindDefinition(featureKey);
            if (mode == SaudiFeatureMode.Production) {
                throw new InvalidOperationException("وضع الإنتاج محجوب في هذا الإصدار حتى تكتمل شهادات واعتمادات الجهة السعودية واختبارات قاعدة الاختبار.");
            }
            if (mode != SaudiFeatureMode.Disabled && mode != SaudiFeatureMode.Simulator && mode != SaudiFeatureMode.Test) {
                throw new InvalidOperationException("حالة الميزة السعودية غير صالحة.");
            }
        }

        private static SaudiFeatureMode GetModeForUpdate(SqlConnection connection, SqlTransaction transaction, string featureKey) {
            FindDefinition(featureKey);
            using (SqlCommand command = new SqlCommand(@"
SELECT FeatureMode
FROM dbo.SaudiFeatureSettingsTb WITH (UPDLOCK, HOLDLOCK)
WHERE FeatureKey = @FeatureKey;", connection, transaction)) {
                command.Parameters.Add("@FeatureKey", SqlDbType.NVarChar, 80).Value = featureKey;
                object value = command.ExecuteScalar();
                // A missing row is an error here, whereas GetAll tolerates it.
                if (value == null || value == DBNull.Value) throw new InvalidOperationException("إعداد الميزة السعودية غير موجود. ثبّت مخطط الاختبار أولاً.");
                SaudiFeatureMode mode;
                if (!Enum.TryParse(Convert.ToString(value), true, out mode)) throw new InvalidOperationException("حالة الميزة السعودية غير صالحة.");
                return mode;
            }
        }

        /// <summary>
        /// Builds a fresh definition list on every call. A null key matches nothing and throws
        /// InvalidOperationException.
        /// </summary>
        private static SaudiCommercialFeature FindDefinition(string featureKey) {
            foreach (SaudiCommercialFeature feature in CreateDefinitions()) {
                if (string.Equals(feature.FeatureKey, featureKey, StringComparison.OrdinalIgnoreCase)) return feature;
            }
            throw new InvalidOperationException("ميزة سعودية غير معروفة.");
        }

        /// <summary>
        /// Returns new instances each time, so Mode values set by one GetAll call never leak into
        /// another caller's objects.
        /// </summary>
        private static List<SaudiCommercialFeature> CreateDefinitions() {
            return new List<SaudiCommercialFeature> {
                new SaudiCommercialFeature(CommercialSales, "البيع التجاري السعودي", "فواتير ودفعات تجارية وفق الإعداد المعتمد."),
                new SaudiCommercialFeature(EInvoice, "فاتورة السعودية", "محاكاة ثم اختبار اعتماد؛ لا يوجد اتصال حي في هذا الإصدار."),
                new SaudiCommercialFeature(Rsd, "رصد الدوائي", "تجهيز محاكاة لتتبع الدواء، ولا يُربط حيًا قبل اعتماد SFDA."),
                new SaudiCommercialFeature(Nphies, "نفيس للتأمين", "محاكاة الأهلية والمطالبات، ولا يُربط حيًا قبل onboarding وشهادات الربط.")
            };
        }
    }
}
