/*
 * Persists operational report templates as an XML list in one file under local application data,
 * with a ".bak" sibling as a read fallback. Reads try the primary and then the backup, pass each
 * entry through Normalize, drop entries it rejects and sort the rest by name. Save and Delete take
 * a writer lock from ReportTemplateFileCommit, re-read the current list under that lock, change
 * it, and write it back through the same helper, telling it whether the list came from the backup.
 * Normalize is the single validity gate for templates on both load and save, returning a fresh
 * copy or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PharmacyManagement.Application;

namespace telvitia
{
    internal static class OperationalReportTemplateStore
    {
        /// <summary>
        /// Logs read failures and returns an empty list when neither file can be read.
        /// </summary>
        internal static IReadOnlyList<OperationalReportTemplate> Load()
        {
            return ReadAll(StoragePath, logFailures: true);
        }

        private static IReadOnlyList<OperationalReportTemplate> ReadAll(string path,
            bool logFailures)
        {
            return TryReadAll(path, logFailures, out var templates) ? templates
                : Array.Empty<OperationalReportTemplate>();
        }

        private static bool TryReadAll(string path, bool logFailures,
            out List<OperationalReportTemplate> templates)
        {
            return TryReadAll(path, logFailures, out templates, out _, forWriting: false);
        }

        /// <summary>
        /// Returns true with the first readable file's normalized, name-sorted list, and sets
        /// recoveredFromBackup when that file was the backup. With forWriting, a primary whose
        /// exception ReportTemplateFileCommit classifies as an unavailable read stops the search
        /// with false, so a writer never builds its list from the backup while the primary exists
        /// but cannot be opened.
        /// </summary>
        private static bool TryReadAll(string path, bool logFailures,
            out List<OperationalReportTemplate> templates, out bool recoveredFromBackup,
            bool forWriting = false)
        {
            templates = new List<OperationalReportTemplate>();
            recoveredFromBackup = false;
            // Neither file existing counts as an empty store and returns true, whereas files that
            // exist but cannot be read return false.
            if (!File.Exists(path)
                && !File.Exists(path + ".bak")) return true;
            foreach (var candidate in new[] { path, path + ".bak" })
            {
                try
                {
                    if (!File.Exists(candidate)) continue;
                    using (var stream = File.OpenRead(candidate))
                    {
                        var loaded = new System.Xml.Serialization.XmlSerializer(
                            typeof(List<OperationalReportTemplate>)).Deserialize(stream)
                            as List<OperationalReportTemplate>
                            ?? throw new InvalidDataException(
                                "Invalid operational report template list.");
                        // Normalize stamps UpdatedAtUtc with the current time, so the stored value
                        // is copied back; entries that fail Normalize are dropped without error,
                        // and an entry whose TemplateId is not a Guid gets a new one on each read.
                        templates = loaded.Select(item =>
                            {
                                var copy = Normalize(item);
                                if (copy != null) copy.UpdatedAtUtc = item.UpdatedAtUtc;
                                return copy;
                            })
                            .Where(item => item != null)
                            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
                            .ToList();
                        // Since candidate is either path or path plus ".bak", this is true only
                        // when the backup supplied the list.
                        recoveredFromBackup = !string.Equals(candidate, path,
                            StringComparison.OrdinalIgnoreCase);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    if (logFailures) AppDiagnostics.Log("OperationalReportTemplateLoad", ex);
                    if (forWriting
                        && string.Equals(candidate, path, StringComparison.OrdinalIgnoreCase)
                        && ReportTemplateFileCommit.IsUnavailableRead(ex))
                        return false;
                }
            }
            // Both files exist or one exists, yet neither deserialized, so callers get false and
            // writers refuse to write.
            return false;
        }
        internal static bool Save(OperationalReportTemplate template)
        {
            return SaveAtPath(StoragePath, template);
        }

        /// <summary>
        /// Checks the search text with ReportSearchCriteria.Normalize and refuses when it throws
        /// InvalidOperationException, but stores the text as Normalize below returns it. A match by
        /// TemplateId wins; otherwise a template with the same name (culture, case-insensitive) and
        /// the same source key (ordinal) is replaced and keeps its existing ID. For example, saving
        /// "Monthly" for Medicines when "monthly" for Medicines already exists overwrites it.
        /// </summary>
        internal static bool SaveAtPath(string path, OperationalReportTemplate template)
        {
            if (template == null) return false;
            try { ReportSearchCriteria.Normalize(template.SearchText); }
            catch (InvalidOperationException) { return false; }
            var normalized = Normalize(template);
            if (normalized == null) return false;
            try
            {
                // Resolving to a full path makes the lock, the read and the write all use one
                // absolute path.
                path = Path.GetFullPath(path);
                using (ReportTemplateFileCommit.AcquireWriter(path))
                {
                    if (!TryReadAll(path, logFailures: true,
                        out var templates, out var recovered, forWriting: true))
                        return false;
                    var index = templates.FindIndex(item => string.Equals(
                        item.TemplateId, normalized.TemplateId,
                        StringComparison.OrdinalIgnoreCase));
                    if (index < 0)
                    {
                        index = templates.FindIndex(item => string.Equals(
                            item.Name, normalized.Name, StringComparison.CurrentCultureIgnoreCase)
                            && string.Equals(item.SourceKey, normalized.SourceKey, StringComparison.Ordinal));
                    }
                    if (index >= 0)
                    {
                        normalized.TemplateId = templates[index].TemplateId;
                        templates[index] = normalized;
                    }
                    else templates.Add(normalized);
                    // Passes whether the list came from the backup, so the writer can leave a
                    // readable backup unchanged.
                    WriteAll(path, templates, preserveBackup: recovered);
                    return true;
                }
            }
            catch (Exception ex)
            {
                AppDiagnostics.Log("OperationalReportTemplateSave", ex);
                return false;
            }
        }

        internal static bool Delete(string templateId)
        {
            return DeleteAtPath(StoragePath, templateId);
        }

        /// <summary>
        /// A blank ID is refused; an ID that is not present still rewrites the file and returns
        /// true.
        /// </summary>
        internal static bool DeleteAtPath(string path, string templateId)
        {
            if (string.IsNullOrWhiteSpace(templateId)) return false;
            try
            {
                path = Path.GetFullPath(path);
                using (ReportTemplateFileCommit.AcquireWriter(path))
                {
                    if (!TryReadAll(path, logFailures: true,
                        out var templates, out var recovered, forWriting: true))
                        return false;
                    WriteAll(path, templates.Where(item => !string.Equals(
                        item.TemplateId, templateId, StringComparison.OrdinalIgnoreCase)).ToList(),
                        preserveBackup: recovered);
                    return true;
                }
            }
            catch (Exception ex)
            {
                AppDiagnostics.Log("OperationalReportTemplateDelete", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns null unless the source key is in the catalog, the trimmed name has 1 to 60
        /// characters, and the ToDate date is not before the FromDate date. A parsable TemplateId
        /// is reformatted to 32-character "N" form, otherwise a new Guid is issued. Enum text is
        /// parsed and also checked with IsDefined, so a number such as "99" falls back to Summary,
        /// Automatic or Standard. SearchText is trimmed only, never shortened.
        /// </summary>
        internal static OperationalReportTemplate Normalize(OperationalReportTemplate template)
        {
            if (template == null || !OperationalReportCatalog.IsAllowedSource(template.SourceKey))
                return null;
            var name = (template.Name ?? string.Empty).Trim();
            if (name.Length == 0 || name.Length > 60
                || template.ToDate.Date < template.FromDate.Date) return null;
            return new OperationalReportTemplate
            {
                TemplateId = Guid.TryParse(template.TemplateId, out var id)
                    ? id.ToString("N") : Guid.NewGuid().ToString("N"),
                Name = name,
                SourceKey = template.SourceKey,
                FromDate = template.FromDate.Date,
                ToDate = template.ToDate.Date,
                SearchText = (template.SearchText ?? string.Empty).Trim(),
                ViewMode = Enum.TryParse<OperationalReportViewMode>(template.ViewMode,
                    out var viewMode) && Enum.IsDefined(typeof(OperationalReportViewMode), viewMode)
                    ? viewMode.ToString()
                    : OperationalReportViewMode.Summary.ToString(),
                VisibleColumns = NormalizeColumns(template.VisibleColumns),
                ColumnOrder = NormalizeColumns(template.ColumnOrder),
                HasPrintSettings = template.HasPrintSettings,
                PrintOrientation = Enum.TryParse<ReportPageOrientation>(
                    template.PrintOrientation, out var printOrientation)
                    && Enum.IsDefined(typeof(ReportPageOrientation), printOrientation)
                    ? printOrientation.ToString() : ReportPageOrientation.Automatic.ToString(),
                PrintDensity = Enum.TryParse<ReportDensity>(
                    template.PrintDensity, out var printDensity)
                    && Enum.IsDefined(typeof(ReportDensity), printDensity)
                    ? printDensity.ToString() : ReportDensity.Standard.ToString(),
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
        private static void WriteAll(string path, List<OperationalReportTemplate> templates,
            bool preserveBackup = false)
        {
            ReportTemplateFileCommit.WriteAll(path, templates, preserveBackup);
        }

        internal static bool CanReadForTest(string path, bool forWriting = false)
        {
            return TryReadAll(path, logFailures: false, out _, out _, forWriting);
        }

        internal static IReadOnlyList<OperationalReportTemplate> ReadForTest(string path)
        {
            return ReadAll(path, logFailures: false);
        }

        /// <summary>
        /// Trims each name and cuts it to 120 characters, drops blanks, removes ordinal duplicates
        /// after trimming and keeps the first 40 in their order. For example, " A", "A" and ""
        /// become just "A".
        /// </summary>
        private static List<string> NormalizeColumns(IEnumerable<string> values)
        {
            return (values ?? Enumerable.Empty<string>())
                .Select(item => Limit(item, 120))
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.Ordinal)
                .Take(40)
                .ToList();
        }

        private static string Limit(string value, int length)
        {
            var text = (value ?? string.Empty).Trim();
            return text.Length <= length ? text : text.Substring(0, length);
        }
        /// <summary>
        /// Built on every access as a fixed file name inside a PharmacyManagement folder under
        /// local application data.
        /// </summary>
        private static string StoragePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PharmacyManagement", "operational-report-templates.xml");
            }
        }
    }
}
