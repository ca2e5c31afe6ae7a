/*
 * Holds the application-side read services for accounting lookups, journal history, integrity
 * checks and accounting reports, along with the request types that validate their date ranges.
 * Each service wraps a repository with a permission predicate and follows the same sequence. It
 * copies the actor's name and role, authorizes the copy, checks cancellation, calls the
 * repository, checks cancellation again and authorizes the same copy a second time. Finally it
 * rejects a null repository result. List results are copied into read-only snapshots, so the
 * caller never holds the repository's own list. A missing predicate denies access wherever the
 * constructor supplies a default.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PharmacyManagement.Application
{
    public sealed class AccountLookupRow
    {
        public AccountLookupRow(string code, string name, string type, string parentCode, bool active)
        { Code = code; Name = name; Type = type; ParentCode = parentCode; Active = active; }
        public string Code { get; }
        public string Name { get; }
        public string Type { get; }
        public string ParentCode { get; }
        public bool Active { get; }
    }

    public sealed class CostCenterLookupRow
    {
        public CostCenterLookupRow(int id, string name) { Id = id; Name = name; }
        public int Id { get; }
        public string Name { get; }
    }

    /// <summary>
    /// Read-only lookup lists for accounts and cost centers, gated by canRead; each sync and async
    /// pair shares the same capture, authorize, read, authorize, snapshot sequence.
    /// </summary>
    public sealed class AccountingLookupReadService : IAccountingLookupReadService
    {
        private readonly IAccountingLookupReadRepository repository;
        private readonly Func<OperationActor, bool> canRead;
        public AccountingLookupReadService(IAccountingLookupReadRepository repository, Func<OperationActor, bool> canRead)
        {
            this.repository = repository ?? throw new ArgumentNullException("repository");
            this.canRead = canRead ?? throw new ArgumentNullException("canRead");
        }
        private void Authorize(OperationActor actor)
        {
            // Unlike the account write check, this one needs only a user name; the role may be
            // blank.
            if (actor == null || String.IsNullOrWhiteSpace(actor.UserName) || !canRead(actor))
                throw new UnauthorizedAccessException("لا تملك صلاحية قراءة خيارات المحاسبة.");
        }
        /// <summary>
        /// A null repository result throws. Otherwise the rows are copied into a new list and
        /// wrapped read-only, so later changes to the source list don't show in what is returned.
        /// </summary>
        private static IReadOnlyList<T> Snapshot<T>(IReadOnlyList<T> rows)
        {
            if (rows == null) throw new InvalidOperationException("Accounting lookup source returned no result.");
            return new List<T>(rows).AsReadOnly();
        }
        /// <summary>
        /// A null actor produces a copy with null fields, so it fails with
        /// UnauthorizedAccessException rather than a null reference error. The copy also keeps the
        /// second check from seeing later changes to the caller's object.
        /// </summary>
        private OperationActor CaptureActor(OperationActor actor)
        {
            var captured = new OperationActor { UserName = actor == null ? null : actor.UserName, UserRole = actor == null ? null : actor.UserRole };
            Authorize(captured);
            return captured;
        }
        public IReadOnlyList<AccountLookupRow> LoadAccounts(bool activeOnly, OperationActor actor)
        {
            OperationActor captured = CaptureActor(actor);
            IReadOnlyList<AccountLookupRow> rows = repository.LoadAccounts(activeOnly);
            // The second check runs after the read; if it fails, the rows already loaded are
            // discarded and never returned.
            Authorize(captured);
            return Snapshot(rows);
        }

        public async Task<IReadOnlyList<AccountLookupRow>> LoadAccountsAsync(bool activeOnly, OperationActor actor)
        {
            // Delegates to the cancellable overload with CancellationToken.None, so only the
            // authorization checks can stop it.
            return await LoadAccountsAsync(activeOnly, actor, System.Threading.CancellationToken.None).ConfigureAwait(false);
        }

        public async Task<IReadOnlyList<AccountLookupRow>> LoadAccountsAsync(bool activeOnly, OperationActor actor, System.Threading.CancellationToken cancellationToken)
        {
            OperationActor captured = CaptureActor(actor);
            // Checked before the read so a token that is already cancelled never reaches the
            // repository.
            cancellationToken.ThrowIfCancellationRequested();
            IReadOnlyList<AccountLookupRow> rows = await repository.LoadAccountsAsync(activeOnly, cancellationToken).ConfigureAwait(false);
            // Checked again after the await so a cancellation during the read discards its rows.
            cancellationToken.ThrowIfCancellationRequested();
            Authorize(captured);
            return Snapshot(rows);
        }
        public IReadOnlyList<CostCenterLookupRow> LoadCostCenters(OperationActor actor)
        {
            OperationActor captured = CaptureActor(actor);
            IReadOnlyList<CostCenterLookupRow> rows = repository.LoadCostCenters();
            Authorize(captured);
            return Snapshot(rows);
        }

        public async Task<IReadOnlyList<CostCenterLookupRow>> LoadCostCentersAsync(OperationActor actor, System.Threading.CancellationToken cancellationToken)
        {
            OperationActor captured = CaptureActor(actor);
            cancellationToken.ThrowIfCancellationRequested();
            IReadOnlyList<CostCenterLookupRow> rows = await repository.LoadCostCentersAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            Authorize(captured);
            return Snapshot(rows);
        }
    }

    /// <summary>
    /// Date filter for journal history. Both bounds are reduced to whole days, and the end is
    /// expressed as an exclusive upper bound.
    /// </summary>
    public sealed class JournalHistoryReadRequest
    {
        public JournalHistoryReadRequest(DateTime from, DateTime to, string sourceType)
        {
            // The year-1753 lower bound applies to the date part of from; to only needs to be on
            // or after from.
            if (from.Date < new DateTime(1753, 1, 1)) throw new ArgumentOutOfRangeException("from");
            if (to.Date < from.Date) throw new ArgumentOutOfRangeException("to");
            // A null source type becomes an empty string rather than null, and the 50-character
            // limit is checked after trimming.
            SourceType = (sourceType ?? string.Empty).Trim();
            if (SourceType.Length > 50) throw new ArgumentException("Source type exceeds its stored length.", "sourceType");
            From = from.Date; To = to.Date;
            // ExclusiveEnd is midnight of the day after To, so entries at any time on the last day
            // fall below it. When To is the last representable day, AddDays would throw, so null
            // marks an open end instead.
            ExclusiveEnd = To == DateTime.MaxValue.Date ? (DateTime?)null : To.AddDays(1d);
        }
        public DateTime From { get; }
        public DateTime To { get; }
        public DateTime? ExclusiveEnd { get; }
        public string SourceType { get; }
    }

    public sealed class JournalHistoryRow
    {
        public JournalHistoryRow(int id, DateTime date, string sourceType, string sourceId, string description, decimal? debit, decimal? credit, string createdBy)
        { Id = id; Date = date; SourceType = sourceType; SourceId = sourceId; Description = description; Debit = debit; Credit = credit; CreatedBy = createdBy; }
        public int Id { get; }
        public DateTime Date { get; }
        public string SourceType { get; }
        public string SourceId { get; }
        public string Description { get; }
        public decimal? Debit { get; }
        public decimal? Credit { get; }
        public string CreatedBy { get; }
    }

    /// <summary>
    /// Journal history reads, using the same capture, authorize, read, re-authorize and snapshot
    /// sequence as the lookup service.
    /// </summary>
    public sealed class JournalHistoryReadService : IJournalHistoryReadService
    {
        private readonly IJournalHistoryReadRepository repository;
        private readonly Func<OperationActor, bool> canRead;
        public JournalHistoryReadService(IJournalHistoryReadRepository repository, Func<OperationActor, bool> canRead)
        {
            this.repository = repository ?? throw new ArgumentNullException("repository");
            this.canRead = canRead ?? throw new ArgumentNullException("canRead");
        }
        private void Authorize(OperationActor actor)
        {
            if (actor == null || String.IsNullOrWhiteSpace(actor.UserName) || !canRead(actor))
                throw new UnauthorizedAccessException("لا تملك صلاحية قراءة سجل القيود.");
        }
        private static IReadOnlyList<JournalHistoryRow> Snapshot(IReadOnlyList<JournalHistoryRow> rows)
        {
            if (rows == null) throw new InvalidOperationException("Journal history source returned no result.");
            return new List<JournalHistoryRow>(rows).AsReadOnly();
        }
        private OperationActor CaptureActor(OperationActor actor)
        {
            var captured = new OperationActor { UserName = actor == null ? null : actor.UserName, UserRole = actor == null ? null : actor.UserRole };
            Authorize(captured);
            return captured;
        }
        public IReadOnlyList<JournalHistoryRow> Load(JournalHistoryReadRequest request, OperationActor actor)
        {
            OperationActor captured = CaptureActor(actor);
            // The null-request check comes after actor capture, so an unauthorized caller gets
            // UnauthorizedAccessException even when request is null.
            if (request == null) throw new ArgumentNullException("request");
            IReadOnlyList<JournalHistoryRow> rows = repository.Load(request);
            Authorize(captured);
            return Snapshot(rows);
        }

        public async Task<IReadOnlyList<JournalHistoryRow>> LoadAsync(JournalHistoryReadRequest request, OperationActor actor)
        {
            // Uses CancellationToken.None, leaving only the two authorization checks able to stop
            // the read.
            return await LoadAsync(request, actor, System.Threading.CancellationToken.None).ConfigureAwait(false);
        }

        public async Task<IReadOnlyList<JournalHistoryRow>> LoadAsync(JournalHistoryReadRequest request, OperationActor actor, System.Threading.CancellationToken cancellationToken)
        {
            OperationActor captured = CaptureActor(actor);
            if (request == null) throw new ArgumentNullException("request");
            cancellationToken.ThrowIfCancellationRequested();
            // The request is passed through as given; its own constructor has already normalized
            // the dates.
            IReadOnlyList<JournalHistoryRow> rows = await repository.LoadAsync(request, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            Authorize(captured);
            return Snapshot(rows);
        }
    }

    /// <summary>
    /// Integrity-check period. Any invalid range throws InvalidOperationException, unlike the
    /// journal request's argument exceptions.
    /// </summary>
    public sealed class AccountingIntegrityRequest
    {
        public AccountingIntegrityRequest(DateTime from, DateTime to)
        {
            // to must fall before the last representable day, and from must fall on or after year
            // 1753 and no later than to.
            if (from.Date < new DateTime(1753, 1, 1) || from.Date > to.Date || to.Date >= DateTime.MaxValue.Date)
                throw new InvalidOperationException("فترة فحص سلامة القيود غير صحيحة.");
            FromDate = from.Date;
            ToDate = to.Date;
        }
        public DateTime FromDate { get; private set; }
        public DateTime ToDate { get; private set; }
    }

    /// <summary>Runs one protected repository provider and returns its result.</summary>
    public sealed class AccountingIntegrityReadService : IAccountingIntegrityReadService, IAsyncAccountingIntegrityReadService
    {
        private readonly IAccountingIntegrityReadRepository repository;
        /// <summary>
        /// Takes no actor; the predicate decides alone whether the check may run.
        /// </summary>
        private readonly Func<bool> canRead;
        /// <summary>
        /// With no predicate the service falls back to one that returns false, so every call is
        /// refused.
        /// </summary>
        public AccountingIntegrityReadService(IAccountingIntegrityReadRepository repository) : this(repository, null) { }

        public AccountingIntegrityReadService(IAccountingIntegrityReadRepository repository, Func<bool> canRead)
        {
            this.repository = repository ?? throw new ArgumentNullException("repository");
            this.canRead = canRead ?? (() => false);
        }

        private void Authorize() { if (!canRead()) throw new UnauthorizedAccessException("لا تملك صلاحية فحص سلامة القيود أو تغيرت جلسة المستخدم؛ أعد فتح الفحص."); }
        /// <summary>
        /// The request is built first, so an invalid period throws before the permission check
        /// runs.
        /// </summary>
        public OperationalReportResult Load(DateTime from, DateTime to)
        {
            var request = new AccountingIntegrityRequest(from, to);
            Authorize();
            // Authorization is repeated after the read and before the null-result check, so a
            // refused caller never learns whether a result came back.
            var result = repository.Load(request); Authorize(); return result ?? throw new InvalidOperationException("لم يرجع فحص سلامة القيود نتيجة.");
        }

        public async Task<OperationalReportResult> LoadAsync(DateTime from, DateTime to, System.Threading.CancellationToken cancellation)
        {
            var request = new AccountingIntegrityRequest(from, to);
            cancellation.ThrowIfCancellationRequested(); Authorize();
            // The async path needs the repository to also implement the async interface. If it
            // doesn't, the call throws instead of falling back to the synchronous Load.
            var asyncRepository = repository as IAsyncAccountingIntegrityReadRepository;
            if (asyncRepository == null) throw new InvalidOperationException("مصدر فحص سلامة القيود لا يدعم القراءة غير المتزامنة.");
            var result = await asyncRepository.LoadAsync(request, cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested(); Authorize();
            return result ?? throw new InvalidOperationException("لم يرجع فحص سلامة القيود نتيجة.");
        }
    }

    /// <summary>
    /// Report query parameters, validated in the constructor so an instance always holds an
    /// accepted report key and an ordered, in-range, day-level date pair.
    /// </summary>
    public sealed class AccountingReportReadRequest
    {
        public AccountingReportReadRequest(string reportKey, DateTime fromDate, DateTime toDate, int? costCenterId, bool includePreviousBalance, bool excludeInventoryValue)
        {
            // The key must exactly match one of six names; the comparison is case-sensitive, so
            // "taxes" or "tax" is rejected.
            if (reportKey != "Tax" && reportKey != "CostCenters" && reportKey != "GeneralJournal" && reportKey != "TrialBalance" && reportKey != "ProfitLoss" && reportKey != "BalanceSheet")
                throw new ArgumentException("نوع التقرير غير صالح.", "reportKey");
            var min = new DateTime(1753, 1, 1);
            var max = new DateTime(9998, 12, 31);
            // Both dates are checked on their date part against the year-1753 lower bound and the
            // last day of year 9998.
            if (fromDate.Date < min || fromDate.Date > max || toDate.Date < min || toDate.Date > max)
                throw new ArgumentException("التاريخ خارج النطاق المدعوم.");
            if (fromDate.Date > toDate.Date)
                throw new ArgumentException("تاريخ البداية يجب ألا يتجاوز تاريخ النهاية.");
            // A null cost center passes; a present value must be positive, so 0 and negatives
            // throw.
            if (costCenterId.HasValue && costCenterId.Value <= 0) throw new ArgumentException("مركز التكلفة غير صالح.", "costCenterId");
            ReportKey = reportKey; FromDate = fromDate.Date; ToDate = toDate.Date; CostCenterId = costCenterId;
            IncludePreviousBalance = includePreviousBalance; ExcludeInventoryValue = excludeInventoryValue;
        }
        public string ReportKey { get; }
        public DateTime FromDate { get; }
        public DateTime ToDate { get; }
        public int? CostCenterId { get; }
        public bool IncludePreviousBalance { get; }
        public bool ExcludeInventoryValue { get; }
    }

    /// <summary>
    /// Async-only report reader. It requires both name and role, and defaults to denying everyone
    /// when no predicate is given.
    /// </summary>
    public sealed class AccountingReportsReadService
    {
        private readonly IAccountingReportsReadRepository repository;
        private readonly Func<OperationActor, bool> canRead;
        public AccountingReportsReadService(IAccountingReportsReadRepository repository, Func<OperationActor, bool> canRead = null)
        {
            this.repository = repository ?? throw new ArgumentNullException("repository");
            this.canRead = canRead ?? (_ => false);
        }
        private void Authorize(OperationActor actor)
        {
            if (actor == null || String.IsNullOrWhiteSpace(actor.UserName) || String.IsNullOrWhiteSpace(actor.UserRole) || !canRead(actor))
                throw new UnauthorizedAccessException("لا تملك صلاحية قراءة التقارير المحاسبية.");
        }
        public async Task<OperationalReportResult> LoadAsync(AccountingReportReadRequest request, OperationActor actor, System.Threading.CancellationToken cancellationToken)
        {
            // Unlike the other read services here, the null request is rejected before the actor
            // is checked.
            if (request == null) throw new ArgumentNullException("request");
            var captured = new OperationActor { UserName = actor == null ? null : actor.UserName, UserRole = actor == null ? null : actor.UserRole };
            Authorize(captured);
            cancellationToken.ThrowIfCancellationRequested();
            var result = await repository.LoadAsync(request, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            Authorize(captured);
            // The null-result check follows the second authorization, matching the integrity
            // service.
            if (result == null) throw new InvalidOperationException("لم يُرجع مصدر التقرير نتيجة صالحة.");
            return result;
        }
    }
}
