/*
 * Holds application-layer services and request types that check a caller's permission around
 * repository reads and currency writes, plus Arabic-aware search text helpers. Request classes
 * validate and normalize their inputs in their constructors, so repositories receive trimmed text,
 * whole-day dates and bounded counts. Most read paths follow one shape: check the actor's shape,
 * check permission, call the repository, then check permission again before returning, so a
 * permission lost during the call discards the data. Report results are column and row snapshots
 * copied from the repository's arrays. The search helpers fold Arabic letter variants in memory
 * and turn a query into an escaped SQL LIKE pattern whose letter classes match the same variants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Domain;

namespace PharmacyManagement.Application
{
    /// <summary>
    /// Validates and rebuilds currency edits before they reach the repository. Every public method
    /// authorizes the actor first, so an unauthorized caller gets UnauthorizedAccessException even
    /// when the other arguments are also invalid.
    /// </summary>
    public sealed class CurrencyWriteService : ICurrencyWriteService
    {
        private readonly ICurrencyWriteRepository repository;
        /// <summary>
        /// Permission check. Because of the short-circuit in Authorize, it runs only after the
        /// actor is non-null with a non-blank name and role.
        /// </summary>
        private readonly Func<OperationActor, bool> canManage;
        public CurrencyWriteService(ICurrencyWriteRepository repository, Func<OperationActor, bool> canManage)
        {
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
            this.canManage = canManage ?? throw new ArgumentNullException(nameof(canManage));
        }
        /// <summary>
        /// Rebuilds the record instead of forwarding the caller's object. Text fields are trimmed
        /// and length-checked, the code is upper-cased after its check, and a null symbol becomes
        /// an empty string. A CurrencyId of 0 passes here, while Delete and SetSystemCurrency
        /// demand a positive id. Example: code "  usd " trims to "usd" (3 of 10 allowed), then
        /// becomes "USD".
        /// </summary>
        public void Save(CurrencyRecord currency, OperationActor actor)
        {
            // Authorization runs before the null check on currency, so permission errors take
            // precedence over argument errors.
            var writer = Authorize(actor);
            if (currency == null) throw new ArgumentNullException(nameof(currency));
            if (currency.CurrencyId < 0) throw new InvalidOperationException("معرف العملة غير صالح.");
            var sanitized = new CurrencyRecord
            {
                CurrencyId = currency.CurrencyId,
                CountryNameAr = Required(currency.CountryNameAr, 100, "الدولة"),
                CurrencyNameAr = Required(currency.CurrencyNameAr, 100, "اسم العملة"),
                CurrencyCode = Required(currency.CurrencyCode, 10, "رمز العملة").ToUpperInvariant(),
                CurrencySymbol = Optional(currency.CurrencySymbol, 20, "اختصار العملة"),
                IsSystemCurrency = currency.IsSystemCurrency
            };
            // Later changes the caller makes to its own record or actor cannot reach this call,
            // because both arguments are fresh objects.
            repository.Save(sanitized, writer);
        }
        public void Delete(int currencyId, OperationActor actor)
        {
            var writer = Authorize(actor);
            repository.Delete(ValidId(currencyId), writer);
        }
        public void SetSystemCurrency(int currencyId, OperationActor actor)
        {
            var writer = Authorize(actor);
            repository.SetSystemCurrency(ValidId(currencyId), writer);
        }
        /// <summary>
        /// Returns a fresh actor with trimmed name and role rather than the caller's instance. The
        /// length limits (200 for name, 50 for role) are enforced only after canManage has passed.
        /// An oversized name therefore yields InvalidOperationException, not
        /// UnauthorizedAccessException.
        /// </summary>
        private OperationActor Authorize(OperationActor actor)
        {
            if (!(actor != null && !string.IsNullOrWhiteSpace(actor.UserName) && !string.IsNullOrWhiteSpace(actor.UserRole)) || !canManage(actor))
                throw new UnauthorizedAccessException("لا تملك صلاحية تعديل العملات أو تغيير عملة النظام.");
            return new OperationActor { UserName = Required(actor.UserName, 200, "اسم المستخدم"), UserRole = Required(actor.UserRole, 50, "دور المستخدم") };
        }
        /// <summary>
        /// Zero and negative ids are rejected before any repository call.
        /// </summary>
        private static int ValidId(int id) { if (id <= 0) throw new InvalidOperationException("حدد عملة صالحة أولاً."); return id; }
        /// <summary>
        /// Reuses Optional's trimming and length check, then rejects an empty result, so null,
        /// empty and whitespace-only input all fail as missing.
        /// </summary>
        private static string Required(string text, int max, string field)
        {
            var value = Optional(text, max, field);
            if (value.Length == 0) throw new InvalidOperationException(field + " مطلوب.");
            return value;
        }
        /// <summary>
        /// Null becomes an empty string. The limit applies to the trimmed text, so surrounding
        /// spaces never count toward max.
        /// </summary>
        private static string Optional(string text, int max, string field)
        {
            var value = (text ?? string.Empty).Trim();
            if (value.Length > max) throw new InvalidOperationException(field + " يتجاوز الحد المسموح (" + max + ").");
            return value;
        }
    }

    /// <summary>Central bounds for user-entered report search text.</summary>
    public static class ReportSearchCriteria
    {
        public const int MaximumLength = 120;
        public const string TooLongMessage = "نص البحث يتجاوز 120 حرفًا؛ اختصره دون تغيير الجزء المطلوب البحث عنه.";

        /// <summary>
        /// Null becomes empty, and only the trimmed length is limited. Example: 125 characters made
        /// of 5 leading spaces, 115 letters and 5 trailing spaces trim to 115 and pass.
        /// </summary>
        public static string Normalize(string value)
        {
            var trimmed = (value ?? string.Empty).Trim();
            if (trimmed.Length > MaximumLength) throw new InvalidOperationException(TooLongMessage);
            return trimmed;
        }
    }

    /// <summary>
    /// Arabic-aware text matching for search. Ordinal searching treats عقار
    /// and عقّار as different words because diacritics are stored as separate
    /// characters, and it also misses variant spellings of a shared letter
    /// (أآإا / ة/ه / ى/ي). This utility folds both the searched text and the
    /// query to one canonical letter form at comparison time only, leaving
    /// the original data untouched.
    /// </summary>
    public static class ArabicSearchText
    {
        /// <summary>
        /// Upper bound on the expanded pattern. ExpandLikeClasses abandons class expansion once its
        /// output exceeds this length.
        /// </summary>
        public const int MaximumLikePatternLength = 400;

        /// <summary>
        /// U+0640 lies outside the range tested by IsDiacritic, so Fold strips it with a separate
        /// comparison.
        /// </summary>
        private const char Tatweel = '\u0640';

        /// <summary>
        /// Removes every Arabic diacritic (including the tatweel filler and
        /// the superscript alef marker), collapses whitespace runs into single
        /// spaces without leading or trailing spaces, and maps letter variants
        /// to one canonical spelling. Ambiguous hamza forms ءؤئ are left
        /// untouched.
        /// </summary>
        public static string Fold(string value)
        {
            // Null and empty input both fold to an empty string, which Contains treats as matching
            // everything.
            if (string.IsNullOrEmpty(value)) return string.Empty;

            var builder = new StringBuilder(value.Length);
            bool pendingSpace = false;
            // Example: " عقّار   ة " skips the leading space because the builder is still empty.
            // It drops the shadda U+0651 and defers the three spaces as one. It then writes that
            // space before ة, which maps to ه, giving "عقار ه". The trailing space is never
            // flushed.
            foreach (var raw in value)
            {
                if (IsDiacritic(raw) || raw == Tatweel)
                    continue;

                // char.IsWhiteSpace also covers tabs and line breaks, so they fold to a single
                // ordinary space too.
                if (char.IsWhiteSpace(raw))
                {
                    // Defer the space so no leading, trailing or doubled
                    // space ends up in the folded text.
                    if (builder.Length > 0) pendingSpace = true;
                    continue;
                }

                if (pendingSpace)
                {
                    builder.Append(' ');
                    pendingSpace = false;
                }
                // Char-by-char one-to-one letter mapping only, so the folded
                // text never changes how many code units a character takes.
                builder.Append(FoldChar(raw));
            }
            return builder.ToString();
        }

        private static bool IsDiacritic(char c)
        {
            // Arabic diacritics U+064B–U+065F, superscript alef U+0670.
            return (c >= '\u064B' && c <= '\u065F') || c == '\u0670';
        }

        /// <summary>
        /// Maps a letter to its single canonical spelling, or leaves every
        /// other character untouched.
        /// </summary>
        /// <remarks>
        /// The hamza forms ءؤئ are deliberately NOT mapped: they can be the
        /// word's real spelling, so folding them would make genuinely
        /// different words compare equal.
        /// </remarks>
        private static char FoldChar(char c)
        {
            // These mappings must stay in step with the classes in ExpandLikeClasses, or Contains
            // and the database LIKE search would disagree about what matches.
            switch (c)
            {
                case 'آ':
                case 'أ':
                case 'إ':
                    return 'ا';   // alef with madda, alef with hamza above/below -> plain alef
                case 'ة':
                    return 'ه';   // teh marbuta -> plain heh
                case 'ى':
                    return 'ي';   // alef maksura -> plain yeh
                default:
                    return c;
            }
        }

        /// <summary>
        /// Escapes the two wildcards the user can type literally into the
        /// search box (<c>%</c> and <c>_</c>) plus the escape character and the
        /// opening LIKE-range bracket. The caller must supply a
        /// <c>LIKE ... ESCAPE N'~'</c> clause alongside any pattern this
        /// produces, or those escape characters are inert literal text.
        /// </summary>
        public static string EscapeLikePattern(string text)
        {
            // The tilde is doubled first, since replacing it afterwards would also double the
            // tildes just inserted before %, _ and [. Example: "5%_[a~" becomes "5~%~_~[a~~".
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return text
                .Replace("~", "~~")
                .Replace("%", "~%")
                .Replace("_", "~_")
                .Replace("[", "~[");
        }

        /// <summary>
        /// Rewrites each Arabic fold-equivalent letter in an already-escaped
        /// pattern into a SQL LIKE range class covering every variant, so the
        /// database finds what <see cref="Contains"/> finds. A pattern whose
        /// expansion would exceed MaximumLikePatternLength is returned
        /// unchanged.
        /// </summary>
        public static string ExpandLikeClasses(string escapedPattern)
        {
            // Must run on already escaped text, because the brackets it inserts would themselves
            // be escaped if EscapeLikePattern ran afterwards. Each alef, teh marbuta/heh and alef
            // maksura/yeh spelling, the plain letter included, becomes a class of all its
            // variants. Other characters, including escape pairs such as ~[, pass through
            // unchanged. Example: أحمد becomes [أإآا]حمد, 9 characters.
            if (string.IsNullOrEmpty(escapedPattern)) return string.Empty;

            var builder = new StringBuilder(escapedPattern.Length);
            foreach (var c in escapedPattern)
            {
                string replacement;
                switch (c)
                {
                    case 'آ':
                    case 'أ':
                    case 'إ':
                    case 'ا':
                        replacement = "[أإآا]";
                        break;
                    case 'ة':
                    case 'ه':
                        replacement = "[ةه]";
                        break;
                    case 'ى':
                    case 'ي':
                        replacement = "[ىي]";
                        break;
                    default:
                        replacement = null;
                        break;
                }

                if (replacement == null) builder.Append(c);
                else builder.Append(replacement);

                // The check runs after each character, so expansion stops as soon as it overshoots
                // and returns the escaped input without classes. A 120-character query of plain
                // alefs would need 720 characters, so it stops at 402 and comes back as escaped.
                // That fallback matches only the exact spelling typed, not its variants.
                if (builder.Length > MaximumLikePatternLength)
                    return escapedPattern;
            }
            return builder.ToString();
        }

        /// <summary>
        /// Whether <paramref name="needle"/> appears anywhere in
        /// <paramref name="haystack"/>, compared on folded text so عقار and
        /// عقّار (or any other variant spelling of the same letters) match
        /// one another. An empty needle always matches.
        /// </summary>
        public static bool Contains(string haystack, string needle)
        {
            // Both sides are folded on every call. A needle that folds to nothing (null,
            // whitespace or diacritics only) matches any haystack, null included.
            var foldedNeedle = Fold(needle);
            if (foldedNeedle.Length == 0) return true;

            var foldedHaystack = Fold(haystack);
            // Lengths are compared after folding, because stripped diacritics can make either text
            // shorter than it was.
            if (foldedNeedle.Length > foldedHaystack.Length) return false;
            // Once both sides are folded, a plain ordinal search is enough, with no culture-aware
            // comparison.
            return foldedHaystack.IndexOf(foldedNeedle, StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Escapes wildcards in the user's raw query, then expands Arabic
        /// letter classes into a LIKE pattern.
        /// </summary>
        public static string ToLikePattern(string rawQuery)
        {
            // Escaping comes first so the inserted class brackets stay live. Null is treated as
            // empty and yields an empty pattern. Unlike Contains, the query is not folded here:
            // its diacritics and spaces stay as typed, and no % wildcards are added around the
            // result.
            return ExpandLikeClasses(EscapeLikePattern(rawQuery ?? string.Empty));
        }
    }

    /// <summary>
    /// Immutable report request whose constructor turns an inclusive date range into a half-open
    /// whole-day range and normalizes the search text.
    /// </summary>
    public sealed class OperationalReportRequest
    {
        public const int MaximumRows = 2000;
        public OperationalReportKind Kind { get; private set; }
        public DateTime FromDate { get; private set; }
        public DateTime ToDateExclusive { get; private set; }
        public string SearchText { get; private set; }
        public OperationalReportViewMode ViewMode { get; private set; }

        /// <summary>
        /// Whether a Summary view is offered for <paramref name="kind"/>.
        /// </summary>
        public static bool SupportsSummary(OperationalReportKind kind)
        {
            // Any kind not listed here has no Summary view, so the constructor rejects Summary for
            // it.
            switch (kind)
            {
                case OperationalReportKind.JournalLines:
                case OperationalReportKind.CashLedger:
                case OperationalReportKind.InventoryMovements:
                case OperationalReportKind.SalesLines:
                case OperationalReportKind.LegacySalesLines:
                case OperationalReportKind.PurchaseLines:
                case OperationalReportKind.Purchases:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Defaults to the Analytical view, which the constructor accepts for every defined kind.
        /// </summary>
        public OperationalReportRequest(OperationalReportKind kind, DateTime fromDate, DateTime toDate, string searchText)
            : this(kind, fromDate, toDate, searchText, OperationalReportViewMode.Analytical)
        {
        }

        public OperationalReportRequest(
            OperationalReportKind kind,
            DateTime fromDate,
            DateTime toDate,
            string searchText,
            OperationalReportViewMode viewMode)
        {
            // Enum.IsDefined rejects integers cast to the enum that name no declared member.
            if (!Enum.IsDefined(typeof(OperationalReportKind), kind)) throw new InvalidOperationException("مصدر التقرير غير مسموح.");
            // The upper bound keeps toDate at least a day below DateTime.MaxValue, so the
            // AddDays(1) below cannot overflow. Only date parts are compared, so a same-day range
            // with a later start time still passes.
            if (fromDate.Date < new DateTime(1753, 1, 1) || toDate.Date >= DateTime.MaxValue.Date || fromDate.Date > toDate.Date)
                throw new InvalidOperationException("فترة التقرير غير صحيحة.");
            if (!Enum.IsDefined(typeof(OperationalReportViewMode), viewMode))
                throw new InvalidOperationException("طريقة عرض التقرير غير مسموحة.");
            if (viewMode == OperationalReportViewMode.Summary && !SupportsSummary(kind))
                throw new InvalidOperationException("هذا المصدر يعرض قائمة أو مؤشرات مجمعة أصلًا؛ اختر مصدر حركات للتقرير المختصر.");
            ViewMode = viewMode;
            Kind = kind;
            FromDate = fromDate.Date;
            // Example: a from time of 14:30 on day D and a to time of 09:00 on day E give FromDate
            // = D 00:00 and ToDateExclusive = E+1 00:00. The half-open range therefore covers all
            // of day E.
            ToDateExclusive = toDate.Date.AddDays(1);
            // Search text longer than 120 characters after trimming throws here, so no request
            // with oversized text is ever constructed.
            SearchText = ReportSearchCriteria.Normalize(searchText);
        }
    }

    /// <summary>
    /// Column descriptor. The name must be non-empty, though whitespace alone is accepted, and a
    /// data type is required.
    /// </summary>
    public sealed class OperationalReportColumn
    {
        public string Name { get; private set; }
        public Type DataType { get; private set; }
        public OperationalReportColumn(string name, Type dataType)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Column name is required.", nameof(name));
            Name = name;
            DataType = dataType ?? throw new ArgumentNullException(nameof(dataType));
        }
    }

    public sealed class OperationalReportResult
    {
        public IReadOnlyList<OperationalReportColumn> Columns { get; private set; }
        public IReadOnlyList<IReadOnlyList<object>> Rows { get; private set; }
        public OperationalReportResult(IEnumerable<OperationalReportColumn> columns, IEnumerable<object[]> rows)
        {
            var schema = (columns ?? throw new ArgumentNullException(nameof(columns))).ToArray();
            // An empty schema, a null column or two columns sharing an ordinal (case-sensitive)
            // name is rejected. "Total" and "total" are accepted together.
            if (schema.Length == 0 || schema.Any(column => column == null) ||
                schema.Select(column => column.Name).Distinct(StringComparer.Ordinal).Count() != schema.Length)
                throw new ArgumentException("Report schema must have unique named columns.", nameof(columns));
            var copiedRows = new List<IReadOnlyList<object>>();
            // Rows are enumerated once. Zero rows give an empty result, and null cells are
            // allowed.
            foreach (var row in rows ?? throw new ArgumentNullException(nameof(rows)))
            {
                if (row == null || row.Length != schema.Length)
                    throw new ArgumentException("Report row does not match its schema.", nameof(rows));
                // Clone is shallow. The row array is copied so later edits to the caller's array
                // do not show through, but reference-type cell values are still shared with the
                // caller.
                copiedRows.Add(Array.AsReadOnly((object[])row.Clone()));
            }
            Columns = Array.AsReadOnly(schema);
            Rows = copiedRows.AsReadOnly();
        }
    }

    /// <summary>
    /// Async report reader that checks one captured copy of the actor both before and after the
    /// repository call.
    /// </summary>
    public sealed class AuthorizedOperationalReportReadService : IOperationalReportAsyncReadService
    {
        private readonly IOperationalReportAsyncRepository repository;
        private readonly Func<OperationActor, bool> allowed;
        public AuthorizedOperationalReportReadService(IOperationalReportAsyncRepository repository, Func<OperationActor, bool> allowed)
        {
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
            this.allowed = allowed ?? throw new ArgumentNullException(nameof(allowed));
        }

        public async Task<OperationalReportResult> LoadAsync(OperationalReportRequest request, OperationActor actor, CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            cancellationToken.ThrowIfCancellationRequested();
            // Copies name and role up front so both checks see the same values even if the caller
            // mutates its actor during the await. A null actor yields a copy with null fields,
            // which Authorize rejects.
            var captured = new OperationActor { UserName = actor?.UserName, UserRole = actor?.UserRole };
            Authorize(captured);
            var result = await repository.LoadAsync(request, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // A permission revoked while the query ran discards the loaded result and throws
            // instead.
            Authorize(captured);
            return result;
        }

        private void Authorize(OperationActor actor)
        {
            // allowed is consulted only when both fields are non-blank, because of short-circuit
            // evaluation.
            if (!(!string.IsNullOrWhiteSpace(actor.UserName) && !string.IsNullOrWhiteSpace(actor.UserRole)) || !allowed(actor))
                throw new UnauthorizedAccessException("تغيرت جلسة المستخدم؛ أعد تحميل التقرير.");
        }
    }

    /// <summary>
    /// Synchronous report reader gated by a parameterless permission check before and after each
    /// load.
    /// </summary>
    public sealed class OperationalReportReadService : IOperationalReportReadService
    {
        private readonly IOperationalReportRepository repository;
        private readonly Func<bool> canRead;
        public OperationalReportReadService(IOperationalReportRepository repository)
            : this(repository, null)
        {
        }

        public OperationalReportReadService(IOperationalReportRepository repository, Func<bool> canRead)
        {
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
            // Without a delegate the check defaults to false. The one-argument constructor
            // therefore produces a service whose every Load throws UnauthorizedAccessException.
            this.canRead = canRead ?? (() => false);
        }

        private void Authorize()
        {
            if (!canRead()) throw new UnauthorizedAccessException("لا تملك صلاحية قراءة التقارير أو تغيرت جلسة المستخدم؛ أعد تحميل التقرير.");
        }

        public OperationalReportResult Load(OperationalReportRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            Authorize();
            var result = repository.Load(request);
            Authorize();
            return result;
        }
    }

    /// <summary>
    /// Reads recent audit and inventory-movement rows with clamped counts. Sync calls use
    /// ISystemMonitorLogRepository directly, while async calls require the same repository object
    /// to also implement IAsyncSystemMonitorLogRepository.
    /// </summary>
    public sealed class SystemMonitorLogReadService : IAsyncSystemMonitorLogReadService, ISystemMonitorLogReadService
    {
        private readonly ISystemMonitorLogRepository repository;
        private readonly Func<bool> authorize;

        public SystemMonitorLogReadService(ISystemMonitorLogRepository repository)
            : this(repository, null)
        {
        }

        public SystemMonitorLogReadService(ISystemMonitorLogRepository repository, Func<bool> authorize)
        {
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
            // Stored as given. A null delegate is not rejected here, but it makes EnsureAuthorized
            // throw on every read.
            this.authorize = authorize;
        }

        private void EnsureAuthorized()
        {
            if (authorize == null || !authorize())
                throw new UnauthorizedAccessException("System monitor read is not authorized.");
        }

        /// <summary>
        /// Checks permission around the repository call and turns a null result into
        /// InvalidOperationException.
        /// </summary>
        private OperationalReportResult Read(Func<OperationalReportResult> read)
        {
            EnsureAuthorized();
            var result = read();
            EnsureAuthorized();
            return result ?? throw new InvalidOperationException("System monitor repository returned no result.");
        }

        private async Task<OperationalReportResult> ReadAsync(
            Func<IAsyncSystemMonitorLogRepository, Task<OperationalReportResult>> read,
            CancellationToken cancellation)
        {
            EnsureAuthorized();
            cancellation.ThrowIfCancellationRequested();
            // The capability check comes after the permission check, so an unauthorized caller
            // sees UnauthorizedAccessException even on a repository without async support.
            var asyncRepository = repository as IAsyncSystemMonitorLogRepository;
            if (asyncRepository == null)
                throw new InvalidOperationException("System monitor repository does not support asynchronous reads.");
            var result = await read(asyncRepository).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            EnsureAuthorized();
            return result ?? throw new InvalidOperationException("System monitor repository returned no result.");
        }

        /// <summary>
        /// Clamp example: take 0 or -5 becomes 1, take 750 becomes 500, and take 100 stays 100.
        /// </summary>
        public OperationalReportResult GetRecentAuditLogs(int take = 100)
            => Read(() => repository.LoadAudit(Math.Max(1, Math.Min(take, 500))));

        /// <summary>
        /// Same clamping with a 1000-row ceiling, so take 1500 becomes 1000.
        /// </summary>
        public OperationalReportResult GetRecentInventoryMovements(int take = 200)
            => Read(() => repository.LoadInventoryMovements(Math.Max(1, Math.Min(take, 1000))));

        /// <summary>
        /// The async overloads have no default take but apply the same 500 and 1000 ceilings as
        /// their sync counterparts. The token goes both to the repository and to the cancellation
        /// checks.
        /// </summary>
        public Task<OperationalReportResult> GetRecentAuditLogsAsync(int take, CancellationToken cancellation)
            => ReadAsync(repo => repo.LoadAuditAsync(Math.Max(1, Math.Min(take, 500)), cancellation), cancellation);

        public Task<OperationalReportResult> GetRecentInventoryMovementsAsync(int take, CancellationToken cancellation)
            => ReadAsync(repo => repo.LoadInventoryMovementsAsync(Math.Max(1, Math.Min(take, 1000)), cancellation), cancellation);
    }

    /// <summary>
    /// Verifies whether one fixed actor may open the system monitor and keeps the outcome in a flag
    /// that any failure clears.
    /// </summary>
    public sealed class SystemMonitorAccessReadService
    {
        private readonly IAsyncEmployeePermissionRepository repository;
        /// <summary>
        /// Context check, evaluated at each stage of verification and again whenever
        /// HasVerifiedAccess is read.
        /// </summary>
        private readonly Func<bool> current;
        private readonly Func<string, bool> isManager;
        private readonly string user;
        private readonly string role;
        private readonly string employee;
        /// <summary>
        /// Marked volatile so a value written after an await on one thread is seen by readers on
        /// another.
        /// </summary>
        private volatile bool accessVerified;

        /// <summary>
        /// Requires both an earlier successful EnsureAccessAsync and a still-current context. A
        /// context change turns this false without another verification.
        /// </summary>
        public bool HasVerifiedAccess => accessVerified && current();
        public SystemMonitorAccessReadService(
            IAsyncEmployeePermissionRepository repository,
            Func<bool> current,
            Func<string, bool> isManager,
            string user,
            string role,
            string employee)
        {
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
            this.current = current ?? throw new ArgumentNullException(nameof(current));
            this.isManager = isManager ?? throw new ArgumentNullException(nameof(isManager));
            // employee may be null or blank; it only decides which lookup EnsureAccessCoreAsync
            // uses.
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(role))
                throw new ArgumentException("Monitor actor is required.");
            this.user = user;
            this.role = role;
            this.employee = employee;
        }

        private void EnsureCurrent()
        {
            if (!current()) throw new UnauthorizedAccessException("System monitor context changed.");
        }

        /// <summary>
        /// The flag is set only after the core check, a final cancellation check and a final
        /// context check all pass. Any exception, cancellation included, resets the flag to false
        /// before rethrowing. A failed re-check therefore also withdraws access granted earlier.
        /// </summary>
        public async Task EnsureAccessAsync(CancellationToken cancellation)
        {
            try
            {
                await EnsureAccessCoreAsync(cancellation).ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                EnsureCurrent();
                accessVerified = true;
            }
            catch
            {
                accessVerified = false;
                throw;
            }
        }

        private async Task EnsureAccessCoreAsync(CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            EnsureCurrent();
            // Managers skip the permission lookup entirely; only the context check above applies
            // to them.
            if (isManager(role)) return;
            // An employee id, when present, takes priority over the user name for the lookup.
            var snapshot = string.IsNullOrWhiteSpace(employee)
                ? await repository.GetByUserNameAsync(user, cancellation).ConfigureAwait(false)
                : await repository.GetByEmployeeIdAsync(employee, cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            EnsureCurrent();
            bool allowed;
            // Access requires an available snapshot whose role equals the actor's role ignoring
            // case, plus an override entry named Screen.SystemMonitor set to true. A missing entry
            // counts the same as false.
            if (!(snapshot != null && snapshot.IsAvailable && string.Equals(snapshot.Role, role, StringComparison.OrdinalIgnoreCase)
                && snapshot.Overrides != null && snapshot.Overrides.TryGetValue("Screen.SystemMonitor", out allowed) && allowed))
                throw new UnauthorizedAccessException("System monitor permission was revoked.");
        }
    }

    /// <summary>
    /// Validated alert parameters: the threshold must be zero or more, and the expiry window 0 to
    /// 3650 days.
    /// </summary>
    public sealed class InventoryAlertRequest
    {
        public int LowStockThreshold { get; private set; }
        public int ExpiringWithinDays { get; private set; }
        public IReadOnlyList<string> AffectedMedicines { get; private set; }
        public InventoryAlertRequest(int lowStockThreshold, int expiringWithinDays, IEnumerable<string> affectedMedicines)
        {
            if (lowStockThreshold < 0) throw new InvalidOperationException("حد المخزون المنخفض لا يمكن أن يكون سالبًا.");
            if (expiringWithinDays < 0 || expiringWithinDays > 3650) throw new InvalidOperationException("الأيام قبل الانتهاء يجب أن تكون بين 0 و3650 يومًا.");
            LowStockThreshold = lowStockThreshold;
            ExpiringWithinDays = expiringWithinDays;
            // Null stays null, which differs from an empty list: an empty input becomes an empty
            // array. Blank names are dropped and duplicates removed ordinally without trimming, so
            // ["A", " ", "A", "a", null] becomes ["A", "a"].
            AffectedMedicines = affectedMedicines == null ? null
                : Array.AsReadOnly(affectedMedicines.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.Ordinal).ToArray());
        }
    }

    /// <summary>
    /// Offers a synchronous alert read that only validates parameters, and a session-aware async
    /// read that checks the actor before and after loading.
    /// </summary>
    public sealed class InventoryAlertReadService : IInventoryAlertReadService, IInventoryAlertSessionReadService
    {
        private readonly IInventoryAlertRepository repository;
        private readonly Func<OperationActor, bool> canRead;
        public InventoryAlertReadService(IInventoryAlertRepository repository) : this(repository, null) { }
        /// <summary>
        /// canRead may be null, in which case the async read refuses every actor.
        /// </summary>
        public InventoryAlertReadService(IInventoryAlertRepository repository, Func<OperationActor, bool> canRead)
        { this.repository = repository ?? throw new ArgumentNullException(nameof(repository)); this.canRead = canRead; }
        /// <summary>
        /// The request is built here, so invalid thresholds throw before the repository is reached.
        /// No actor or canRead check takes part on this path.
        /// </summary>
        public OperationalReportResult GetAlerts(int lowStockThreshold, int expiringWithinDays, IEnumerable<string> affectedMedicines = null)
            => repository.Load(new InventoryAlertRequest(lowStockThreshold, expiringWithinDays, affectedMedicines));
        public async Task<OperationalReportResult> GetAlertsAsync(
            InventoryAlertRequest request, OperationActor actor, CancellationToken cancellation)
        {
            // Cancellation is checked before argument validation, so a cancelled token wins over a
            // null request.
            cancellation.ThrowIfCancellationRequested();
            if (request == null) throw new ArgumentNullException(nameof(request));
            // The shape and length checks (200 for name, 50 for role) run before canRead, so the
            // delegate never sees blank or oversized values.
            if (actor == null || string.IsNullOrWhiteSpace(actor.UserName)
                || string.IsNullOrWhiteSpace(actor.UserRole)
                || actor.UserName.Length > 200 || actor.UserRole.Length > 50
                || canRead == null)
                throw new UnauthorizedAccessException("لا تملك صلاحية قراءة تنبيهات المخزون.");
            // Both permission checks use this copy, not the caller's object.
            var captured = new OperationActor { UserName = actor.UserName, UserRole = actor.UserRole };
            if (!canRead(captured)) throw new UnauthorizedAccessException("لا تملك صلاحية قراءة تنبيهات المخزون.");
            var asyncRepository = repository as IAsyncInventoryAlertRepository;
            if (asyncRepository == null) throw new InvalidOperationException("مصدر التنبيهات لا يدعم القراءة غير المتزامنة.");
            var result = await asyncRepository.LoadAsync(request, cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            // A permission lost during the load discards the result.
            if (!canRead(captured)) throw new UnauthorizedAccessException("تغيرت صلاحية قراءة تنبيهات المخزون أثناء الطلب.");
            return result ?? throw new InvalidOperationException("لم يرجع مصدر التنبيهات نتيجة.");
        }
    }

    /// <summary>
    /// Unlike OperationalReportRequest, this keeps an inclusive ToDate and allows 200 search
    /// characters instead of 120.
    /// </summary>
    public sealed class InventoryMovementSummaryRequest
    {
        public DateTime FromDate { get; }
        public DateTime ToDate { get; }
        public string SearchText { get; }
        public InventoryMovementSummaryRequest(DateTime fromDate, DateTime toDate, string searchText)
        {
            ValidateDates(fromDate, toDate);
            FromDate = fromDate.Date;
            ToDate = toDate.Date;
            // Null or whitespace-only text becomes empty, and the length limit applies after
            // trimming.
            SearchText = string.IsNullOrWhiteSpace(searchText) ? string.Empty : searchText.Trim();
            if (SearchText.Length > 200) throw new InvalidOperationException("نص البحث لا يتجاوز 200 حرف.");
        }
        /// <summary>
        /// Shared with InventoryTurnoverRequest. It rejects a start before the year 1753, refuses
        /// the last representable day as an end (the same bounds as OperationalReportRequest), and
        /// rejects a start after the end by date part.
        /// </summary>
        internal static void ValidateDates(DateTime fromDate, DateTime toDate)
        {
            if (fromDate.Date < new DateTime(1753, 1, 1) || toDate.Date >= DateTime.MaxValue.Date || fromDate.Date > toDate.Date)
                throw new InvalidOperationException("فترة التقرير غير صحيحة.");
        }
    }

    /// <summary>
    /// Validated turnover parameters. Idle days must be 1 to 3650, so zero is refused here while
    /// InventoryAlertRequest accepts a zero-day expiry window.
    /// </summary>
    public sealed class InventoryTurnoverRequest
    {
        public DateTime FromDate { get; }
        public DateTime ToDate { get; }
        public int IdleDays { get; }
        public InventoryTurnoverRequest(DateTime fromDate, DateTime toDate, int idleDays)
        {
            InventoryMovementSummaryRequest.ValidateDates(fromDate, toDate);
            if (idleDays < 1 || idleDays > 3650) throw new InvalidOperationException("أيام الركود يجب أن تكون بين 1 و3650 يومًا.");
            FromDate = fromDate.Date;
            ToDate = toDate.Date;
            IdleDays = idleDays;
        }
    }

    /// <summary>
    /// Async inventory report reader whose two public loads differ only in the repository method
    /// they hand to the shared LoadAsync.
    /// </summary>
    public sealed class InventoryOperationalReportReadService : IInventoryOperationalReportReadService
    {
        private readonly IInventoryOperationalReportRepository repository;
        private readonly Func<OperationActor, bool> canRead;
        public InventoryOperationalReportReadService(
            IInventoryOperationalReportRepository repository, Func<OperationActor, bool> canRead)
        {
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
            // Unlike the alert and integrity services, a permission delegate is mandatory at
            // construction.
            this.canRead = canRead ?? throw new ArgumentNullException(nameof(canRead));
        }
        public Task<OperationalReportResult> LoadMovementSummaryAsync(
            InventoryMovementSummaryRequest request, OperationActor actor, CancellationToken cancellation)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // This method is not async, so a null request throws directly from the call rather
            // than from the returned task.
            return LoadAsync(actor, cancellation, token => repository.LoadMovementSummaryAsync(request, token));
        }
        public Task<OperationalReportResult> LoadTurnoverAsync(
            InventoryTurnoverRequest request, OperationActor actor, CancellationToken cancellation)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            return LoadAsync(actor, cancellation, token => repository.LoadTurnoverAsync(request, token));
        }
        /// <summary>
        /// Runs the shared sequence in order: cancellation, actor shape and lengths, permission on
        /// a captured copy, the read with the caller's token, cancellation again, permission again,
        /// then rejection of a null result.
        /// </summary>
        private async Task<OperationalReportResult> LoadAsync(
            OperationActor actor, CancellationToken cancellation,
            Func<CancellationToken, Task<OperationalReportResult>> read)
        {
            cancellation.ThrowIfCancellationRequested();
            if (actor == null || string.IsNullOrWhiteSpace(actor.UserName)
                || string.IsNullOrWhiteSpace(actor.UserRole)
                || actor.UserName.Length > 200 || actor.UserRole.Length > 50)
                throw new UnauthorizedAccessException("لا تملك صلاحية قراءة تقارير المخزون.");
            var captured = new OperationActor { UserName = actor.UserName, UserRole = actor.UserRole };
            if (!canRead(captured)) throw new UnauthorizedAccessException("لا تملك صلاحية قراءة تقارير المخزون.");
            var result = await read(cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            if (!canRead(captured)) throw new UnauthorizedAccessException("تغيرت صلاحية قراءة تقارير المخزون أثناء الطلب.");
            return result ?? throw new InvalidOperationException("لم يرجع مصدر تقرير المخزون نتيجة.");
        }
    }

    /// <summary>
    /// Same two-path shape as the alert service. Load reads directly, while LoadAsync requires a
    /// valid actor, a permission delegate and an async-capable repository.
    /// </summary>
    public sealed class InventoryIntegrityReadService : IInventoryIntegrityReadService, IInventoryIntegritySessionReadService
    {
        private readonly IInventoryIntegrityReadRepository repository;
        private readonly Func<OperationActor, bool> canRead;
        public InventoryIntegrityReadService(IInventoryIntegrityReadRepository repository) : this(repository, null) { }
        public InventoryIntegrityReadService(IInventoryIntegrityReadRepository repository, Func<OperationActor, bool> canRead)
        { this.repository = repository ?? throw new ArgumentNullException(nameof(repository)); this.canRead = canRead; }
        public OperationalReportResult Load() => repository.Load();
        public async Task<OperationalReportResult> LoadAsync(OperationActor actor, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (actor == null || string.IsNullOrWhiteSpace(actor.UserName) || string.IsNullOrWhiteSpace(actor.UserRole)
                || actor.UserName.Length > 200 || actor.UserRole.Length > 50 || canRead == null)
                throw new UnauthorizedAccessException("لا تملك صلاحية فحص مطابقة المخزون.");
            var captured = new OperationActor { UserName = actor.UserName, UserRole = actor.UserRole };
            if (!canRead(captured)) throw new UnauthorizedAccessException("لا تملك صلاحية فحص مطابقة المخزون.");
            // Permission is confirmed before the capability check, so missing async support is
            // reported only to permitted actors.
            var asyncRepository = repository as IAsyncInventoryIntegrityReadRepository;
            if (asyncRepository == null) throw new InvalidOperationException("مصدر فحص المخزون لا يدعم القراءة غير المتزامنة.");
            var result = await asyncRepository.LoadAsync(cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            if (!canRead(captured)) throw new UnauthorizedAccessException("تغيرت صلاحية فحص المخزون أثناء الطلب.");
            return result ?? throw new InvalidOperationException("لم يرجع فحص المخزون نتيجة.");
        }
    }

    /// <summary>
    /// Request for the balance of one exact account code through an
    /// inclusive date.
    /// </summary>
    public sealed class AccountBalanceReadRequest
    {
        /// <summary>
        /// The 20-character limit is measured on the trimmed code, so padded input such as "  1101
        /// " passes and is stored as "1101".
        /// </summary>
        public AccountBalanceReadRequest(string accountCode, DateTime throughDate)
        {
            if (string.IsNullOrWhiteSpace(accountCode) || accountCode.Trim().Length > 20)
                throw new ArgumentException("A valid account code is required.", nameof(accountCode));
            // Only the lower date bound is checked; the maximum date is allowed and handled
            // through ExclusiveEnd.
            if (throughDate.Date < new DateTime(1753, 1, 1))
                throw new ArgumentOutOfRangeException(nameof(throughDate));
            AccountCode = accountCode.Trim();
            ThroughDate = throughDate.Date;
            // Example: a through time of 18:00 on day D stores ThroughDate = D 00:00 and
            // ExclusiveEnd = D+1 00:00. On DateTime.MaxValue's day, AddDays(1) would overflow, so
            // null is stored instead.
            ExclusiveEnd = ThroughDate == DateTime.MaxValue.Date ? (DateTime?)null : ThroughDate.AddDays(1);
        }

        public string AccountCode { get; }
        public DateTime ThroughDate { get; }

        /// <summary>The immediately following calendar day, as a half-open boundary; null only at the maximum date, where no following day exists.</summary>
        public DateTime? ExclusiveEnd { get; }
    }
}
