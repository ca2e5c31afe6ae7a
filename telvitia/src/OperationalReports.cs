/*
 * Wraps report loading for the general report screen, in two parts. A session object checks that
 * the user context is still current both before and after each asynchronous call to the report
 * service, and sends a copy of the actor with every call. A static catalog holds the fixed set of
 * report sources. It rejects unknown source keys and pins the ranking sources to a today-only or
 * 30-day window. It then builds the request and converts the service's columns and rows into a
 * DataTable. A separate QA path loads from a server and database given by the caller, but only
 * when the database name ends in "_qa".
 */
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    /// <summary>General report session: sends every data operation through the async application service.</summary>
    internal sealed class OperationalReportReadSession
    {
        private readonly IOperationalReportAsyncReadService service;
        private readonly OperationActor actor;
        /// <summary>
        /// Callback asked on every context check; the session treats a false answer as the user
        /// session having changed since this object was created.
        /// </summary>
        private readonly Func<bool> current;

        internal OperationalReportReadSession(
            IOperationalReportAsyncReadService service,
            OperationActor actor,
            Func<bool> current)
        {
            this.service = service ?? throw new ArgumentNullException("service");
            // Copies name and role into a new actor so later edits to the caller's object do not
            // change what this session sends; a null actor gives null name and role instead of an
            // exception.
            this.actor = new OperationActor { UserName = actor == null ? null : actor.UserName, UserRole = actor == null ? null : actor.UserRole };
            this.current = current ?? throw new ArgumentNullException("current");
        }

        internal bool IsCurrent { get { return current(); } }
        /// <summary>
        /// Throws UnauthorizedAccessException when the callback reports the context is no longer
        /// current, so callers must reload rather than reuse the session.
        /// </summary>
        internal void EnsureContext()
        {
            if (!IsCurrent)
                throw new UnauthorizedAccessException("تغيرت جلسة المستخدم؛ أعد تحميل التقرير.");
        }

        internal async Task<OperationalReportResult> LoadAsync(
            OperationalReportRequest request,
            CancellationToken cancellationToken)
        {
            // Cancellation and context are checked before the service call so a stale or cancelled
            // session never reaches the service.
            cancellationToken.ThrowIfCancellationRequested();
            EnsureContext();
            // A fresh actor copy per call keeps the service from holding this session's own
            // instance.
            var result = await service
                .LoadAsync(
                    request,
                    new OperationActor { UserName = actor.UserName, UserRole = actor.UserRole },
                    cancellationToken)
                .ConfigureAwait(false);
            // Checking again after the await means a result that arrives after cancellation or a
            // session change is thrown away instead of returned.
            cancellationToken.ThrowIfCancellationRequested();
            EnsureContext();
            return result;
        }
    }

    /// <summary>Fixed, non-SQL report source catalog for the default general report surface.</summary>
    internal static class OperationalReportCatalog
    {
        /// <summary>
        /// Each key must match an OperationalReportKind member name exactly, because CreateRequest
        /// converts the key with Enum.Parse.
        /// </summary>
        private static readonly OperationalReportSource[] Sources = new[]
        {
            new OperationalReportSource("Medicines", "الأدوية والأرصدة الحالية", false, null),
            new OperationalReportSource("SalesLines", "المبيعات (مؤرخة عند توفر المخطط التجاري)", false, "سطور فواتير البيع"),
            new OperationalReportSource("LegacySalesLines", "سطور البيع القديمة (دون تاريخ محفوظ)", false, "البيع القديم (بلا تاريخ)"),
            new OperationalReportSource("Purchases", "فواتير المشتريات", true, null),
            new OperationalReportSource("PurchaseLines", "سطور فواتير المشتريات", true, null),
            new OperationalReportSource("InventoryMovements", "حركات المخزون", true, null),
            new OperationalReportSource("JournalLines", "سطور اليومية العامة", true, null),
            new OperationalReportSource("CashLedger", "حركات النقد المشترك", true, null),
            new OperationalReportSource(
                "DailyPerformance",
                "الأداء المالي اليومي حسب العملة",
                true,
                "المالية حسب العملة"),
            new OperationalReportSource(
                "DailyInventoryActivity",
                "ملخص حركة المخزون اليومي",
                true,
                "المخزون اليومي"),
            new OperationalReportSource(
                "FastSellingToday",
                "الأصناف الأعلى صافي مبيعًا اليوم",
                false,
                "صافي الكمية اليوم"),
            new OperationalReportSource(
                "FastSelling30Days",
                "الأصناف الأعلى صافي مبيعًا خلال آخر 30 يومًا",
                false,
                "صافي الكمية — 30 يومًا"),
            new OperationalReportSource(
                "MostMovementsToday",
                "الأصناف الأكثر حركات مخزون اليوم",
                false,
                "حركات المخزون اليوم"),
        };

        internal static IReadOnlyList<OperationalReportSource> GetSources() { return Sources; }
        internal static bool IsAllowedSource(string sourceKey)
        {
            // Ordinal and case-sensitive: "medicines" or a null key match nothing and return
            // false.
            return Sources.Any(source => string.Equals(source.Key, sourceKey, StringComparison.Ordinal));
        }

        internal static bool IsFastMovementSource(string key)
        {
            return key == "FastSellingToday" || key == "FastSelling30Days" || key == "MostMovementsToday";
        }

        internal static bool IsValidDateRange(DateTime fromDate, DateTime toDate)
        {
            // Only the date parts are compared, so a range starting at 18:00 and ending at 08:00
            // on the same day is valid.
            return fromDate.Date <= toDate.Date;
        }

        internal static DataTable Load(string sourceKey, DateTime fromDate, DateTime toDate, string searchText)
        {
            var request = CreateRequest(sourceKey, fromDate, toDate, searchText);
            return ToDataTable(ApplicationServices.OperationalReports.Load(request));
        }

        internal static DataTable LoadQaReadOnly(
            string serverName,
            string databaseName,
            string sourceKey,
            DateTime fromDate,
            DateTime toDate,
            string searchText)
        {
            // The name is trimmed only for this check: "Pharmacy_QA " passes, while "Pharmacy_qa2"
            // and a blank name are rejected.
            if (string.IsNullOrWhiteSpace(databaseName) ||
                !databaseName.Trim().EndsWith("_qa", StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("فحص مصادر التقارير المباشر مسموح فقط لقاعدة ينتهي اسمها بـ _qa.");

            var request = CreateRequest(sourceKey, fromDate, toDate, searchText);
            return ToDataTable(ApplicationServices.CreateQaOperationalReportService(serverName, databaseName).Load(request));
        }

        internal static bool SupportsGroupedView(string sourceKey)
        {
            OperationalReportKind kind;
            // Unlike CreateRequest, this accepts any OperationalReportKind name and does not
            // consult the catalog.
            return Enum.TryParse(sourceKey, out kind) &&
                OperationalReportRequest.SupportsSummary(kind);
        }

        internal static OperationalReportRequest CreateRequest(string sourceKey, DateTime fromDate,
            DateTime toDate, string searchText)
        {
            // Requests built without an explicit mode use the Analytical view.
            return CreateRequest(sourceKey, fromDate, toDate, searchText, OperationalReportViewMode.Analytical);
        }

        internal static OperationalReportRequest CreateRequest(string sourceKey, DateTime fromDate,
            DateTime toDate, string searchText, OperationalReportViewMode viewMode)
        {
            // Null or unknown keys end here, before any parsing.
            if (!IsAllowedSource(sourceKey))
                throw new InvalidOperationException("مصدر التقرير غير مسموح.");
            // Selling rankings deliberately have a fixed today/30-day business window.
            // They cannot be widened by changing the generic date inputs.
            if (IsFastMovementSource(sourceKey))
            {
                // With today as day D, FastSelling30Days runs from D-29 to D, which is 30 days
                // counting both ends; the other two ranking sources use D to D. Any dates the
                // caller passed are ignored.
                toDate = DateTime.Today;
                fromDate = sourceKey == "FastSelling30Days" ? toDate.AddDays(-29) : toDate;
            }
            // Reaching this point means the key is in the catalog, so the parse uses a name that
            // belongs to the catalog.
            return new OperationalReportRequest(
                (OperationalReportKind)Enum.Parse(typeof(OperationalReportKind), sourceKey),
                fromDate,
                toDate,
                searchText,
                viewMode);
        }

        internal static DataTable ToDataTable(OperationalReportResult result)
        {
            if (result == null) throw new ArgumentNullException("result");

            // The table is disposed if any column or value cannot be converted.
            var table = new DataTable();
            try
            {
                foreach (var column in result.Columns)
                    table.Columns.Add(column.Name, column.DataType);
                foreach (var row in result.Rows)
                    table.Rows.Add(row.Select(value => value ?? DBNull.Value).ToArray());
                // Marks every row Unchanged, so the returned table has no pending Added rows.
                table.AcceptChanges();
                return table;
            }
            catch
            {
                table.Dispose();
                throw;
            }
        }
    }
}
