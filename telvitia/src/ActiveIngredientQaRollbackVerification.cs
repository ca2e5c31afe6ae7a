/*
 * Runs a probe against a QA, test or sandbox database that exercises active-ingredient storage,
 * evidence deactivation and the medicine search, then proves none of the probe rows were kept.
 * VerifySearchRoundTrip is the entry point: it checks the database name, opens one connection and,
 * inside a single serializable transaction, picks an existing medicine and links it to an active
 * probe ingredient with evidence, which the search must find. It then links an inactive probe,
 * which the search must not find. Every helper shares that connection and transaction. A failed
 * check throws, which rolls the work back and rethrows.
 */
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;
using System;
using System.Data;
using System.Data.SqlClient;

namespace telvitia
{
  internal static class ActiveIngredientQaRollbackVerification
  {
    internal static void VerifySearchRoundTrip(string serverName, string databaseName)
    {
      // Checked before any connection is opened, so a database with another name fails without
      // contacting the server.
      EnsureQaLikeDatabase(databaseName);
      using (var connection = new SqlConnection(Database.BuildSettingsConnectionString(serverName, databaseName, true)))
      {
        connection.Open();
        var id = Guid.NewGuid();
        // Format N gives the 32 hex digits without hyphens. The first 12, uppercased, follow a
        // fixed prefix so each run's probe name is distinct and recognisable.
        var probe = "__QA_ACTIVE_INGREDIENT_PROBE_" + id.ToString("N").Substring(0, 12).ToUpperInvariant();
        var inactiveId = Guid.NewGuid();
        var inactiveProbe = "__QA_INACTIVE_INGREDIENT_PROBE_" + inactiveId.ToString("N").Substring(0, 12).ToUpperInvariant();
        // Serializable isolation, together with the lock taken on the chosen medicine row, holds
        // what the probe reads until the rollback.
        using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
        {
          var committed = false;
          try
          {
            var medicineName = SelectProbeMedicine(connection, transaction);
            InsertProbeIngredient(connection, transaction, id, probe, true);
            // The returned evidence id is what the lifecycle check uses to deactivate exactly this
            // row.
            var evidenceId = SqlActiveIngredientRepository.AddEvidenceInTransaction(connection, transaction, id, new ActiveIngredientEvidenceInput
            {
              SourceTitle = "QA rollback evidence " + probe,
              Publisher = "QA verifier",
              SourceUrl = "https://example.invalid/pharmacy-qa/" + id.ToString("N"),
              RetrievedOn = DateTime.Today
            }, "QA active ingredient verifier");
            VerifyEvidenceLifecycle(connection, transaction, id, evidenceId);
            InsertProbeMapping(connection, transaction, medicineName, id);
            // Order matters: each mapping is inserted before its search. The inactive probe is
            // added only after the active one was found, so the second search sees an inactive
            // ingredient linked to the same medicine.
            VerifyApplicationSearchQuery(connection, transaction, medicineName, probe, true);
            InsertProbeIngredient(connection, transaction, inactiveId, inactiveProbe, false);
            InsertProbeMapping(connection, transaction, medicineName, inactiveId);
            VerifyApplicationSearchQuery(connection, transaction, medicineName, inactiveProbe, false);
            // The transaction is rolled back even on success, so none of this work is meant to
            // persist. Because the flag is set only after this rollback, the catch block retries a
            // rollback only when it did not complete.
            transaction.Rollback();
            committed = true;
          }
          catch
          {
            if (!committed)
            {
              // A failure of the retry is swallowed, so the exception that caused it is the one
              // rethrown.
              try { transaction.Rollback(); }
              catch { }
            }
            throw;
          }
        }

        // These counts run outside the transaction on the same connection, to confirm the
        // rolled-back rows are gone. A non-zero count means probe data survived and the QA
        // database should not be used.
        using (var command = new SqlCommand("SELECT COUNT(1) FROM dbo.ActiveIngredientsTb WHERE ActiveIngredientId = @ActiveIngredientId;", connection))
        {
          command.Parameters.Add("@ActiveIngredientId", SqlDbType.UniqueIdentifier).Value = id;
          if (Convert.ToInt32(command.ExecuteScalar()) != 0)
            throw new InvalidOperationException("فشل تراجع اختبار المادة الفعالة؛ أوقف الفحص ولا تستخدم قاعدة QA حتى مراجعة الأثر.");
        }
        using (var command = new SqlCommand("SELECT COUNT(1) FROM dbo.ActiveIngredientsTb WHERE ActiveIngredientId = @ActiveIngredientId;", connection))
        {
          command.Parameters.Add("@ActiveIngredientId", SqlDbType.UniqueIdentifier).Value = inactiveId;
          if (Convert.ToInt32(command.ExecuteScalar()) != 0)
            throw new InvalidOperationException("فشل تراجع اختبار المادة الفعالة غير النشطة؛ أوقف الفحص ولا تستخدم قاعدة QA حتى مراجعة الأثر.");
        }
        // Covers both evidence rows added for the active probe, as well as any for the inactive
        // one.
        using (var command = new SqlCommand("SELECT COUNT(1) FROM dbo.ActiveIngredientEvidenceTb WHERE ActiveIngredientId IN (@First,@Second);", connection))
        {
          command.Parameters.Add("@First", SqlDbType.UniqueIdentifier).Value = id;
          command.Parameters.Add("@Second", SqlDbType.UniqueIdentifier).Value = inactiveId;
          if (Convert.ToInt32(command.ExecuteScalar()) != 0)
            throw new InvalidOperationException("فشل تراجع مصادر المادة الفعالة؛ بقيت بيانات تجريبية في QA.");
        }
      }
    }

    private static void EnsureQaLikeDatabase(string databaseName)
    {
      if (string.IsNullOrWhiteSpace(databaseName) || (!databaseName.EndsWith("_qa", StringComparison.OrdinalIgnoreCase) && !databaseName.EndsWith("_test", StringComparison.OrdinalIgnoreCase) && !databaseName.EndsWith("_sandbox", StringComparison.OrdinalIgnoreCase)))
        throw new System.UnauthorizedAccessException("فحص البحث المتراجع بالمادة الفعالة مسموح لقاعدة QA/Test/Sandbox فقط.");
    }

    /// <summary>
    /// Returns the alphabetically first medicine whose name is not blank. UPDLOCK and HOLDLOCK keep
    /// that row locked for the rest of the transaction while the probe mappings point at it. Throws
    /// when no such medicine exists.
    /// </summary>
    private static string SelectProbeMedicine(SqlConnection connection, SqlTransaction transaction)
    {
      using (var command = new SqlCommand(@"
SELECT TOP (1) MedName
FROM dbo.MedicineTb1 WITH (UPDLOCK, HOLDLOCK)
WHERE MedName IS NOT NULL AND LEN(LTRIM(RTRIM(MedName))) > 0
ORDER BY MedName;", connection, transaction))
      {
        command.CommandTimeout = 15;
        var value = command.ExecuteScalar();
        if (value == null || value == DBNull.Value)
          throw new System.InvalidOperationException("لا يوجد صنف صالح في QA لاختبار البحث بالمادة الفعالة.");
        return Convert.ToString(value);
      }
    }

    private static void InsertProbeIngredient(SqlConnection connection, SqlTransaction transaction, Guid ingredientId, string probe, bool isActive)
    {
      using (var command = new SqlCommand(@"
INSERT INTO dbo.ActiveIngredientsTb (ActiveIngredientId, ArabicName, LatinName, IsActive)
VALUES (@ActiveIngredientId, @ArabicName, @LatinName, @IsActive);", connection, transaction))
      {
        command.Parameters.Add("@ActiveIngredientId", SqlDbType.UniqueIdentifier).Value = ingredientId;
        // The same probe text is stored as both Arabic and Latin name, so the search matches it
        // through either column.
        command.Parameters.Add("@ArabicName", SqlDbType.NVarChar, 200).Value = probe;
        command.Parameters.Add("@LatinName", SqlDbType.NVarChar, 200).Value = probe;
        command.Parameters.Add("@IsActive", SqlDbType.Bit).Value = isActive;
        command.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Links the ingredient to the medicine with no strength and as non-primary. The search uses
    /// only the link and the ingredient's IsActive flag.
    /// </summary>
    private static void InsertProbeMapping(SqlConnection connection, SqlTransaction transaction, string medicineName, Guid ingredientId)
    {
      using (var command = new SqlCommand(@"
INSERT INTO dbo.MedicineActiveIngredientsTb (MedName, ActiveIngredientId, StrengthValue, StrengthUnit, IsPrimary)
VALUES (@MedName, @ActiveIngredientId, NULL, NULL, 0);", connection, transaction))
      {
        command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = medicineName;
        command.Parameters.Add("@ActiveIngredientId", SqlDbType.UniqueIdentifier).Value = ingredientId;
        command.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Checks soft deletion of evidence. The batch deactivates the given row and then counts it
    /// with the audit columns filled, so a count other than 1 means the update missed the row or
    /// left those columns unset. A second evidence row is then added, and exactly one active row
    /// must remain, meaning the deactivated row no longer counts as active.
    /// </summary>
    private static void VerifyEvidenceLifecycle(SqlConnection connection, SqlTransaction transaction, Guid ingredientId, Guid evidenceId)
    {
      using (var command = new SqlCommand(@"
UPDATE dbo.ActiveIngredientEvidenceTb
SET IsActive=0,DeactivatedAtUtc=SYSUTCDATETIME(),DeactivatedBy=N'QA active ingredient verifier'
WHERE EvidenceId=@EvidenceId AND ActiveIngredientId=@IngredientId AND IsActive=1;
SELECT COUNT(1) FROM dbo.ActiveIngredientEvidenceTb
WHERE EvidenceId=@EvidenceId AND ActiveIngredientId=@IngredientId AND IsActive=0
  AND DeactivatedAtUtc IS NOT NULL AND DeactivatedBy=N'QA active ingredient verifier';", connection, transaction))
      {
        command.Parameters.Add("@EvidenceId", SqlDbType.UniqueIdentifier).Value = evidenceId;
        command.Parameters.Add("@IngredientId", SqlDbType.UniqueIdentifier).Value = ingredientId;
        if (Convert.ToInt32(command.ExecuteScalar()) != 1)
          throw new System.InvalidOperationException("لم يحفظ مسار تعطيل مصدر المادة الفعالة أثر التدقيق المتوقع.");
      }

      SqlActiveIngredientRepository.AddEvidenceInTransaction(connection, transaction, ingredientId, new ActiveIngredientEvidenceInput
      {
        SourceTitle = "QA current evidence " + ingredientId.ToString("N"),
        Publisher = "QA verifier",
        SourceUrl = "https://example.invalid/pharmacy-qa/current/" + ingredientId.ToString("N"),
        RetrievedOn = DateTime.Today
      }, "QA active ingredient verifier");
      using (var command = new SqlCommand("SELECT COUNT(1) FROM dbo.ActiveIngredientEvidenceTb WHERE ActiveIngredientId=@IngredientId AND IsActive=1;", connection, transaction))
      {
        command.Parameters.Add("@IngredientId", SqlDbType.UniqueIdentifier).Value = ingredientId;
        if (Convert.ToInt32(command.ExecuteScalar()) != 1)
          throw new System.InvalidOperationException("لم يبق مصدر نشط واحد متوقع للمادة التجريبية.");
      }
    }

    /// <summary>
    /// Runs the medicine search SQL with the probe as the search term and checks whether the chosen
    /// medicine appears. When both ingredient tables exist, a medicine also matches through a
    /// linked ingredient whose name contains the term, but only while that ingredient is active.
    /// Otherwise only name, barcode and company are searched. Results rank exact barcode first,
    /// then exact name, then name prefix, then the rest.
    /// </summary>
    private static void VerifyApplicationSearchQuery(SqlConnection connection, SqlTransaction transaction, string medicineName, string probe, bool shouldFind)
    {
      using (var command = new SqlCommand(@"
IF OBJECT_ID(N'dbo.ActiveIngredientsTb', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.MedicineActiveIngredientsTb', N'U') IS NOT NULL
BEGIN
    SELECT TOP (100) m.MedName, ISNULL(m.Barcode,N'') AS Barcode, m.CompName, m.MedQty, m.Sprice, m.ExpDate
    FROM dbo.MedicineTb1 m
    WHERE m.MedName LIKE @Contains ESCAPE '~'
       OR m.Barcode LIKE @Contains ESCAPE '~'
       OR m.CompName LIKE @Contains ESCAPE '~'
       OR EXISTS
       (
           SELECT 1
           FROM dbo.MedicineActiveIngredientsTb mai
           INNER JOIN dbo.ActiveIngredientsTb ai ON ai.ActiveIngredientId = mai.ActiveIngredientId
           WHERE mai.MedName = m.MedName
             AND ai.IsActive = 1
             AND (ai.ArabicName LIKE @Contains ESCAPE '~' OR ai.LatinName LIKE @Contains ESCAPE '~')
       )
    ORDER BY CASE WHEN m.Barcode = @Exact THEN 0 WHEN m.MedName = @Exact THEN 1 WHEN m.MedName LIKE @Prefix ESCAPE '~' THEN 2 ELSE 3 END, m.MedName;
END
ELSE
BEGIN
    SELECT TOP (100) MedName, ISNULL(Barcode,N'') AS Barcode, CompName, MedQty, Sprice, ExpDate
    FROM dbo.MedicineTb1
    WHERE MedName LIKE @Contains ESCAPE '~' OR Barcode LIKE @Contains ESCAPE '~' OR CompName LIKE @Contains ESCAPE '~'
    ORDER BY CASE WHEN Barcode = @Exact THEN 0 WHEN MedName = @Exact THEN 1 WHEN MedName LIKE @Prefix ESCAPE '~' THEN 2 ELSE 3 END, MedName;
END;", connection, transaction))
      {
        command.CommandTimeout = 15;
        command.Parameters.Add("@Exact", SqlDbType.NVarChar, 200).Value = probe;
        // @Contains wraps the escaped term in % on both sides and @Prefix adds only the trailing
        // one, hence the sizes 402 and 401. The SQL declares ~ as the escape character.
        command.Parameters.Add("@Contains", SqlDbType.NVarChar, 402).Value = "%" + MedicineLookupService.EscapeSearchPattern(probe) + "%";
        command.Parameters.Add("@Prefix", SqlDbType.NVarChar, 401).Value = MedicineLookupService.EscapeSearchPattern(probe) + "%";
        using (var reader = command.ExecuteReader())
        {
          var found = false;
          while (reader.Read())
          {
            // Compares with the exact medicine name, ordinally, and stops at the first match. Only
            // the top 100 ranked rows are returned.
            if (string.Equals(Convert.ToString(reader["MedName"]), medicineName, StringComparison.Ordinal))
            {
              found = true;
              break;
            }
          }
          // For the active probe the medicine must appear. For the inactive probe it must not,
          // because its only link to that text is an ingredient with IsActive = 0.
          if (found != shouldFind)
            throw new System.InvalidOperationException(shouldFind ? "استعلام البحث الحالي لم يعثر على الصنف عبر رابط المادة الفعالة النشط التجريبي." : "استعلام البحث الحالي أظهر صنفاً عبر مادة فعالة معطلة.");
        }
      }
    }
  }
}
