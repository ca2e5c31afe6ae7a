/*
 * Stores report templates as an XML-serialized list in a file under local application data, with a
 * sibling file ending in ".bak" as a fallback. Reading tries the primary file first, then the
 * backup, keeps only entries that Normalize accepts, and sorts them by name. Save and Delete hold
 * a writer lock from ReportTemplateFileCommit while they re-read, change and rewrite the list,
 * passing along whether the list came from the backup. Failures are logged and returned as false.
 * ReportTemplateStoreSelfTests runs round trips, replacement and backup recovery against a
 * temporary file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace telvitia
{
    /// <summary>
    /// The fields are public properties with setters so XmlSerializer can write and rebuild them.
    /// Enum-like values are kept as strings and checked in Normalize.
    /// </summary>
    [Serializable]
    public sealed class ReportTemplate
    {
        public string TemplateId { get; set; }
        public string Name { get; set; }
        public string ReportKey { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public string CostCenter { get; set; }
        public string Branch { get; set; }
        public string Level { get; set; }
        public string ValuationMethod { get; set; }
        public bool IncludePreviousBalance { get; set; }
        public bool ExcludeInventoryValue { get; set; }
        public List<string> VisibleColumns { get; set; }
        public List<string> ColumnOrder { get; set; }
        public bool HasPrintSettings { get; set; }
        public string PrintOrientation { get; set; }
        public string PrintDensity { get; set; }
        public bool PrintCompanyName { get; set; }
        public bool PrintLogo { get; set; }
        public bool PrintTaxNumber { get; set; }
        public bool PrintCommercialRegistration { get; set; }
        public bool PrintMobile { get; set; }
        public bool PrintAddress { get; set; }
        public bool PrintWebsite { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }

    internal static class ReportTemplateStore
    {
        /// <summary>
        /// This is the exact, case-sensitive list of report keys that Normalize accepts, and any
        /// other key makes a template invalid.
        /// </summary>
        private static readonly string[] AllowedReportKeys =
        {
            "BalanceSheet", "ProfitLoss", "TrialBalance", "GeneralJournal", "Tax", "CostCenters"
        };

        private const int MaxTemplateNameLength = 60;

        /// <summary>
        /// Storage is one per-user XML file. The backup and other sibling files share this path
        /// plus a suffix.
        /// </summary>
        private static string StoragePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PharmacyManagement",
            "report-templates.xml");

        /// <summary>
        /// Always returns a list and never null, and it is empty when nothing can be read.
        /// </summary>
        internal static IReadOnlyList<ReportTemplate> Load()
        {
            return ReadAll(StoragePath, logFailures: true);
        }

        private static IReadOnlyList<ReportTemplate> ReadAll(string path, bool logFailures)
        {
            return TryReadAll(path, logFailures, out var templates)
                ? templates
                : Array.Empty<ReportTemplate>();
        }

        private static bool TryReadAll(
            string path,
            bool logFailures,
            out List<ReportTemplate> templates)
        {
            return TryReadAll(path, logFailures, out templates, out _);
        }

        /// <summary>
        /// Returns true with an empty list when neither the primary nor the backup exists.
        /// Otherwise it returns true on the first file that deserializes, and false when both fail.
        /// </summary>
        private static bool TryReadAll(
            string path,
            bool logFailures,
            out List<ReportTemplate> templates,
            out bool recoveredFromBackup,
            bool forWriting = false)
        {
            templates = new List<ReportTemplate>();
            recoveredFromBackup = false;
            if (!File.Exists(path) && !File.Exists(path + ".bak"))
            {
                return true;
            }

            // The primary is tried before the backup. If the primary is missing but the backup
            // exists, the loop simply moves on to the backup.
            foreach (string candidate in new[] { path, path + ".bak" })
            {
                try
                {
                    if (!File.Exists(candidate))
                    {
                        continue;
                    }

                    using (var stream = File.OpenRead(candidate))
                    {
                        var serializer = new XmlSerializer(typeof(List<ReportTemplate>));
                        // A document that deserializes to something other than a list is treated
                        // like a parse failure, so the loop falls through to the backup.
                        if (!(serializer.Deserialize(stream) is List<ReportTemplate> loaded))
                        {
                            throw new InvalidDataException("Invalid report template list.");
                        }

                        // IsValid drops bad entries but keeps the stored objects as they are, so
                        // loading does not reset UpdatedAtUtc or reformat ids.
                        templates = loaded
                            .Where(IsValid)
                            .OrderBy(template => template.Name, StringComparer.CurrentCultureIgnoreCase)
                            .ToList();
                        // This is true only when the data came from the backup. Callers pass it on
                        // so the commit helper knows the primary was unreadable.
                        recoveredFromBackup = !string.Equals(candidate, path, StringComparison.OrdinalIgnoreCase);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    if (logFailures)
                    {
                        AppDiagnostics.Log("ReportTemplateLoad", ex);
                    }
                    // When writing, a primary-file exception that IsUnavailableRead accepts stops
                    // the read at once without trying the backup, so no write is based on backup
                    // data in that case.
                    if (forWriting
                        && string.Equals(candidate, path, StringComparison.OrdinalIgnoreCase)
                        && ReportTemplateFileCommit.IsUnavailableRead(ex))
                    {
                        return false;
                    }
                }
            }

            return false;
        }

        internal static bool Save(ReportTemplate template)
        {
            return SaveAtPath(StoragePath, template);
        }

        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Report templates are presentation preferences; saving failure must not block report viewing.")]
        internal static bool SaveAtPath(string path, ReportTemplate template)
        {
            // The template is validated and rebuilt before the lock is taken, so a rejected
            // template never touches the file.
            var normalized = Normalize(template);
            if (normalized == null)
            {
                return false;
            }

            try
            {
                // The path is made full so the lock and the file names are built from one
                // canonical path.
                path = Path.GetFullPath(path);
                // The lock covers the whole read, modify and write sequence, so two savers cannot
                // each write a list without the other's change.
                using (ReportTemplateFileCommit.AcquireWriter(path))
                {
                    if (!TryReadAll(path, logFailures: true, out var templates, out bool fromBackup, forWriting: true))
                    {
                        return false;
                    }

                    // Matching is by id first, ignoring case. If no id matches, a template with
                    // the same name for the same report key is replaced instead. For example,
                    // saving "Monthly" for Tax with a fresh id overwrites an existing "monthly"
                    // Tax template.
                    int index = templates.FindIndex(item =>
                        string.Equals(item.TemplateId, normalized.TemplateId, StringComparison.OrdinalIgnoreCase));
                    if (index < 0)
                    {
                        index = templates.FindIndex(item =>
                            string.Equals(item.Name, normalized.Name, StringComparison.CurrentCultureIgnoreCase)
                            && string.Equals(item.ReportKey, normalized.ReportKey, StringComparison.Ordinal));
                    }

                    if (index >= 0)
                    {
                        // The existing id is kept on replacement, so references to the stored
                        // template stay valid.
                        normalized.TemplateId = templates[index].TemplateId;
                        templates[index] = normalized;
                    }
                    else
                    {
                        templates.Add(normalized);
                    }

                    // preserveBackup passes on whether the list came from the backup. The
                    // self-tests expect the backup to keep its prior content in that case.
                    WriteAll(path, templates, preserveBackup: fromBackup);
                    return true;
                }
            }
            catch (Exception ex)
            {
                AppDiagnostics.Log("ReportTemplateSave", ex);
                return false;
            }
        }

        internal static bool Delete(string templateId)
        {
            return DeleteAtPath(StoragePath, templateId);
        }

        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Deleting a template should fail locally without interrupting report screens.")]
        internal static bool DeleteAtPath(string path, string templateId)
        {
            // A blank id is refused before any file access.
            if (string.IsNullOrWhiteSpace(templateId))
            {
                return false;
            }

            try
            {
                path = Path.GetFullPath(path);
                using (ReportTemplateFileCommit.AcquireWriter(path))
                {
                    if (!TryReadAll(path, logFailures: true, out var templates, out bool fromBackup, forWriting: true))
                    {
                        return false;
                    }

                    // This returns true and rewrites the file even when no entry has the given id.
                    templates = templates
                        .Where(item => !string.Equals(item.TemplateId, templateId, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    WriteAll(path, templates, preserveBackup: fromBackup);
                    return true;
                }
            }
            catch (Exception ex)
            {
                AppDiagnostics.Log("ReportTemplateDelete", ex);
                return false;
            }
        }

        internal static bool IsAllowedReportKey(string reportKey)
        {
            // The check is ordinal, so "taxes" or "tax" are rejected and only exact keys pass.
            return AllowedReportKeys.Contains(reportKey, StringComparer.Ordinal);
        }

        /// <summary>
        /// Returns a new, cleaned copy, or null when the report key, name or date range is invalid.
        /// Both saving and loading rely on this single rule.
        /// </summary>
        internal static ReportTemplate Normalize(ReportTemplate template)
        {
            if (template == null || !IsAllowedReportKey(template.ReportKey))
            {
                return null;
            }

            var name = (template.Name ?? string.Empty).Trim();
            // Names are checked after trimming and must be 1 to 60 characters long. The date range
            // compares dates only, so a range whose start and end fall on the same day is valid.
            if (name.Length == 0 || name.Length > MaxTemplateNameLength || template.ToDate.Date < template.FromDate.Date)
            {
                return null;
            }

            // A parseable id is rewritten in the 32-hex-digit "N" form, so a hyphenated or braced
            // GUID string becomes the compact form. An unparseable or missing id gets a new GUID.
            return new ReportTemplate
            {
                TemplateId = Guid.TryParse(template.TemplateId, out var id)
                    ? id.ToString("N")
                    : Guid.NewGuid().ToString("N"),
                Name = name,
                ReportKey = template.ReportKey,
                FromDate = template.FromDate.Date,
                ToDate = template.ToDate.Date,
                CostCenter = Limit(template.CostCenter, 120),
                Branch = Limit(template.Branch, 120),
                Level = Limit(template.Level, 20),
                ValuationMethod = Limit(template.ValuationMethod, 80),
                IncludePreviousBalance = template.IncludePreviousBalance,
                ExcludeInventoryValue = template.ExcludeInventoryValue,
                VisibleColumns = NormalizeColumns(template.VisibleColumns),
                ColumnOrder = NormalizeColumns(template.ColumnOrder),
                HasPrintSettings = template.HasPrintSettings,
                PrintOrientation = Enum.TryParse<ReportPageOrientation>(template.PrintOrientation, out var orientationValue)
                    && Enum.IsDefined(typeof(ReportPageOrientation), orientationValue)
                        ? orientationValue.ToString()
                        : ReportPageOrientation.Automatic.ToString(),
                PrintDensity = Enum.TryParse<ReportDensity>(template.PrintDensity, out var densityValue)
                    && Enum.IsDefined(typeof(ReportDensity), densityValue)
                        ? densityValue.ToString()
                        : ReportDensity.Standard.ToString(),
                PrintCompanyName = template.PrintCompanyName,
                PrintLogo = template.PrintLogo,
                PrintTaxNumber = template.PrintTaxNumber,
                PrintCommercialRegistration = template.PrintCommercialRegistration,
                PrintMobile = template.PrintMobile,
                PrintAddress = template.PrintAddress,
                PrintWebsite = template.PrintWebsite,
                UpdatedAtUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Trims each entry and cuts it at 120 characters, then drops blanks and exact duplicates
        /// and keeps at most the first 40 entries. For example, [" A ", "A", ""] becomes ["A"],
        /// because trimming happens before the duplicate check.
        /// </summary>
        private static List<string> NormalizeColumns(IEnumerable<string> values)
        {
            return (values ?? Enumerable.Empty<string>())
                .Select(value => Limit(value, 120))
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.Ordinal)
                .Take(40)
                .ToList();
        }

        private static void WriteAll(
            string path,
            List<ReportTemplate> templates,
            bool preserveBackup = false)
        {
            ReportTemplateFileCommit.WriteAll(path, templates, preserveBackup);
        }

        /// <summary>
        /// This is a read without logging, against an arbitrary path, for the self-tests.
        /// </summary>
        internal static IReadOnlyList<ReportTemplate> ReadForTest(string path)
        {
            return ReadAll(path, logFailures: false);
        }

        /// <summary>
        /// Reports only whether a read succeeds and discards the list. With forWriting set, it
        /// follows the same early-stop rule as Save.
        /// </summary>
        internal static bool CanReadForTest(
            string path,
            bool forWriting = false)
        {
            return TryReadAll(path, logFailures: false, out _, out _, forWriting);
        }

        /// <summary>
        /// This writes without normalizing, locking or preserving a backup.
        /// </summary>
        internal static void WriteForTest(string path, List<ReportTemplate> templates)
        {
            WriteAll(path, templates);
        }

        private static bool IsValid(ReportTemplate template)
        {
            // Normalize is run only as a check here, and its result is discarded.
            return Normalize(template) != null;
        }

        /// <summary>
        /// A null value becomes empty. The value is trimmed before the length cut, so a
        /// 130-character value keeps its first 120 characters.
        /// </summary>
        private static string Limit(string value, int length)
        {
            var trimmed = (value ?? string.Empty).Trim();
            return trimmed.Length <= length ? trimmed : trimmed.Substring(0, length);
        }
    }

    /// <summary>
    /// Runs the store self-checks and throws InvalidOperationException with an Arabic message at
    /// the first failure.
    /// </summary>
    internal static class ReportTemplateStoreSelfTests
    {
        internal static void RunAll()
        {
            Require(ReportTemplateStore.IsAllowedReportKey("TrialBalance"), "تقرير ميزان المراجعة يجب أن يكون مسموحاً.");
            Require(!ReportTemplateStore.IsAllowedReportKey("SELECT * FROM dbo.Users"), "لا يجب قبول مفاتيح تقارير حرة.");
            // Surrounding spaces in the name must be trimmed, and a missing id must become a
            // 32-character id.
            var normalized = ReportTemplateStore.Normalize(new ReportTemplate
            {
                Name = "  التقرير الشهري  ",
                ReportKey = "Tax",
                FromDate = new DateTime(2026, 1, 1),
                ToDate = new DateTime(2026, 1, 31)
            });
            Require(normalized != null && normalized.Name == "التقرير الشهري" && normalized.TemplateId.Length == 32,
                "تطبيع القالب غير صحيح.");
            normalized.VisibleColumns = new List<string> { "الحساب", "مدين" };
            normalized.ColumnOrder = new List<string> { "مدين", "الحساب" };
            normalized.HasPrintSettings = true;
            normalized.PrintOrientation = ReportPageOrientation.Portrait.ToString();
            normalized.PrintDensity = ReportDensity.Compact.ToString();
            normalized.PrintCompanyName = true;
            normalized.PrintTaxNumber = true;
            // An end date before the start date must be rejected.
            Require(ReportTemplateStore.Normalize(new ReportTemplate
            {
                Name = "غير صالح",
                ReportKey = "Tax",
                FromDate = new DateTime(2026, 2, 1),
                ToDate = new DateTime(2026, 1, 1)
            }) == null, "لا يجب حفظ فترة تاريخ غير صالحة.");

            // A unique temporary file keeps the test away from the real storage path and from
            // other test runs.
            var path = Path.Combine(Path.GetTempPath(), "pharmacy-report-template-test-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                ReportTemplateStore.WriteForTest(path, new List<ReportTemplate> { normalized });
                var loaded = ReportTemplateStore.ReadForTest(path);
                Require(loaded.Count == 1 && loaded[0].Name == "التقرير الشهري"
                    && loaded[0].ReportKey == "Tax"
                    && loaded[0].VisibleColumns.SequenceEqual(new[] { "الحساب", "مدين" })
                    && loaded[0].ColumnOrder.SequenceEqual(new[] { "مدين", "الحساب" })
                    && loaded[0].HasPrintSettings && loaded[0].PrintOrientation == "Portrait"
                    && loaded[0].PrintDensity == "Compact" && loaded[0].PrintCompanyName
                    && loaded[0].PrintTaxNumber,
                    "فشل حفظ أو استعادة قالب التقرير وخيارات الطباعة.");

                // The same id with a new name and range must replace the stored entry, not add a
                // second one.
                var updated = ReportTemplateStore.Normalize(new ReportTemplate
                {
                    TemplateId = normalized.TemplateId,
                    Name = "التقرير الشهري المحدث",
                    ReportKey = "Tax",
                    FromDate = new DateTime(2026, 1, 1),
                    ToDate = new DateTime(2026, 2, 28)
                });
                ReportTemplateStore.WriteForTest(path, new List<ReportTemplate> { updated });
                loaded = ReportTemplateStore.ReadForTest(path);
                Require(loaded.Count == 1 && loaded[0].Name == "التقرير الشهري المحدث"
                    && loaded[0].ToDate == new DateTime(2026, 2, 28), "فشل الاستبدال الآمن لقالب التقرير.");

                // The primary file is corrupted while the test expects the backup to hold the
                // first version from the earlier write. Reading must then recover that first
                // version.
                File.WriteAllText(path, "<invalid-template");
                Require(ReportTemplateStore.CanReadForTest(path),
                    "يجب استعادة النسخة السليمة عند تلف ملف القوالب الأساسي.");
                loaded = ReportTemplateStore.ReadForTest(path);
                Require(loaded.Count == 1 && loaded[0].Name == "التقرير الشهري",
                    "الاستعادة يجب أن تستخدم القالب السابق لا قائمة فارغة أو الملف التالف.");

                var additional = new ReportTemplate
                {
                    Name = "تقرير إضافي",
                    ReportKey = "Tax",
                    FromDate = new DateTime(2026, 3, 1),
                    ToDate = new DateTime(2026, 3, 31)
                };
                // Saving after recovery must keep the recovered entry and add the new one. It must
                // also leave the backup with its single old entry.
                Require(ReportTemplateStore.SaveAtPath(path, additional),
                    "تعذر حفظ قالب جديد بعد استعادة النسخة السابقة.");
                loaded = ReportTemplateStore.ReadForTest(path);
                Require(loaded.Count == 2
                    && loaded.Any(item => item.Name == "التقرير الشهري")
                    && loaded.Any(item => item.Name == "تقرير إضافي"),
                    "الحفظ بعد الاستعادة أسقط قالبًا سابقًا.");
                var backup = ReportTemplateStore.ReadForTest(path + ".bak");
                Require(backup.Count == 1 && backup[0].Name == "التقرير الشهري",
                    "الحفظ بعد الاستعادة استبدل النسخة السليمة بالملف التالف.");

                // The primary is corrupted again, and the delete works on the backup copy. That
                // leaves an empty primary and an untouched one-entry backup.
                File.WriteAllText(path, "<invalid-template");
                Require(ReportTemplateStore.DeleteAtPath(path, normalized.TemplateId),
                    "تعذر حذف قالب بعد استعادة النسخة السابقة.");
                Require(ReportTemplateStore.ReadForTest(path).Count == 0
                    && ReportTemplateStore.ReadForTest(path + ".bak").Count == 1,
                    "الحذف بعد الاستعادة لم يحفظ النتيجة أو أفسد النسخة السليمة.");

                // With no backup and a corrupt primary, both reading and saving must fail, and the
                // corrupt file must not be removed.
                File.Delete(path + ".bak");
                File.WriteAllText(path, "<invalid-template");
                Require(!ReportTemplateStore.CanReadForTest(path)
                    && !ReportTemplateStore.SaveAtPath(path, additional),
                    "يجب رفض حفظ القالب حين يتلف الملف الأساسي ولا توجد نسخة سليمة.");
                Require(File.Exists(path), "لا يجوز حذف ملف القالب التالف أثناء محاولة القراءة.");
            }
            finally
            {
                // Cleanup removes the test file and its .tmp, .bak and .lock siblings whatever the
                // outcome.
                if (File.Exists(path)) File.Delete(path);
                if (File.Exists(path + ".tmp")) File.Delete(path + ".tmp");
                if (File.Exists(path + ".bak")) File.Delete(path + ".bak");
                if (File.Exists(path + ".lock")) File.Delete(path + ".lock");
            }
        }

        private static void Require(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }
    }
}
