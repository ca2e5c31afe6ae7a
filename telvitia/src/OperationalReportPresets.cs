// Built-in ("جاهز") templates of the operational report builder: the ready-made summary sources of
// OperationalReportCatalog with a date range that moves with the current day. They are never stored.
using System;
using System.Collections.Generic;

namespace telvitia
{
    internal sealed class OperationalReportPreset
    {
        private readonly int days;

        /// <param name="days">Length of the period ending today; 1 means today only.</param>
        internal OperationalReportPreset(string sourceKey, string arabicTitle, string englishTitle, int days)
        {
            SourceKey = sourceKey; ArabicTitle = arabicTitle; EnglishTitle = englishTitle; this.days = Math.Max(1, days);
        }

        internal string SourceKey { get; }
        internal string ArabicTitle { get; }
        internal string EnglishTitle { get; }

        /// <summary>
        /// A new template on every call. Empty column lists mean all columns; the view mode is left
        /// empty so the builder takes its default, and no print settings are carried.
        /// </summary>
        internal OperationalReportTemplate CreateTemplate(DateTime today, bool leftToRight)
        {
            return new OperationalReportTemplate
            {
                TemplateId = "preset:" + SourceKey,
                Name = leftToRight ? EnglishTitle : ArabicTitle,
                SourceKey = SourceKey,
                FromDate = today.Date.AddDays(1 - days),
                ToDate = today.Date,
                SearchText = string.Empty,
                VisibleColumns = new List<string>(),
                ColumnOrder = new List<string>(),
                PrintOrientation = ReportPageOrientation.Automatic.ToString(),
                PrintDensity = ReportDensity.Standard.ToString(),
                UpdatedAtUtc = DateTime.UtcNow
            };
        }
    }

    internal static class OperationalReportPresets
    {
        /// <summary>The presets in the order the builder lists them; only sources the catalog allows.</summary>
        internal static OperationalReportPreset[] GetAll()
        {
            var presets = new List<OperationalReportPreset>();
            foreach (var preset in new[]
            {
                new OperationalReportPreset("DailyPerformance", "أداء الصيدلية اليومي (الربح والإلغاءات)", "Daily pharmacy performance (profit and cancellations)", 30),
                new OperationalReportPreset("DailyInventoryActivity", "ملخص حركة المخزون اليومي", "Daily inventory activity summary", 30),
                new OperationalReportPreset("FastSellingToday", "الأصناف الأعلى صافي مبيعًا اليوم", "Top net-selling medicines today", 1),
                new OperationalReportPreset("FastSelling30Days", "الأصناف الأعلى صافي مبيعًا خلال آخر 30 يومًا", "Top net-selling medicines over the last 30 days", 30),
                new OperationalReportPreset("MostMovementsToday", "الأصناف الأكثر حركات مخزون اليوم", "Medicines with the most stock movements today", 1)
            })
            {
                if (OperationalReportCatalog.IsAllowedSource(preset.SourceKey)) presets.Add(preset);
            }
            return presets.ToArray();
        }
    }
}
