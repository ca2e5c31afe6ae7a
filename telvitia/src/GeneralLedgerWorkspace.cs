/*
 * Builds the general ledger (account statement) view's data. There are two paths. The static
 * service loads account and cost-center picklists and runs a ledger query through the static
 * accounting services, returning rows plus an opening balance. The read session does the same
 * reads through injected async services, checking before and after every await that the user and
 * database context are still the one it was created for. The presentation helper turns a read
 * result into a typed DataTable with Arabic column headers for the grid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows.Forms;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    /// <summary>
    /// Holds the picklist text for the ledger filters, already formatted as "code - name" or "id -
    /// name".
    /// </summary>
    internal sealed class GeneralLedgerDefaultsSnapshot
    {
        /// <summary>
        /// Copies both lists so later changes to the caller's lists do not leak in. A null argument
        /// becomes an empty list.
        /// </summary>
        internal GeneralLedgerDefaultsSnapshot(IList<string> accounts, IList<string> costCenters)
        {
            Accounts = new List<string>(accounts ?? new List<string>());
            CostCenters = new List<string>(costCenters ?? new List<string>());
        }

        internal IList<string> Accounts { get; private set; }
        internal IList<string> CostCenters { get; private set; }
    }

    /// <summary>
    /// Immutable filter set for one ledger run. A null CostCenterId means no cost-center filter is
    /// sent, and the service decides how to treat it.
    /// </summary>
    internal sealed class GeneralLedgerQuery
    {
        internal GeneralLedgerQuery(string accountCode, DateTime fromDate, DateTime toDate, string sourceType, bool includePrevious, bool includeOpening, int? costCenterId)
        {
            AccountCode = accountCode;
            FromDate = fromDate;
            ToDate = toDate;
            SourceType = sourceType;
            IncludePrevious = includePrevious;
            IncludeOpening = includeOpening;
            CostCenterId = costCenterId;
        }

        internal string AccountCode { get; private set; }
        internal DateTime FromDate { get; private set; }
        internal DateTime ToDate { get; private set; }
        internal string SourceType { get; private set; }
        internal bool IncludePrevious { get; private set; }
        internal bool IncludeOpening { get; private set; }
        internal int? CostCenterId { get; private set; }
    }

    internal sealed class GeneralLedgerQueryResult
    {
        /// <summary>
        /// A null table from the service becomes an empty DataTable, so callers can bind Rows
        /// without a null check.
        /// </summary>
        internal GeneralLedgerQueryResult(DataTable rows, decimal previousBalance)
        {
            Rows = rows ?? new DataTable();
            PreviousBalance = previousBalance;
        }

        internal DataTable Rows { get; private set; }
        internal decimal PreviousBalance { get; private set; }
    }

    internal static class GeneralLedgerWorkspaceService
    {
        /// <summary>
        /// Loading accounts has no try block, so its exceptions reach the caller. Cost-center
        /// failures are swallowed and leave that list empty, so the form still opens without the
        /// cost-center filter.
        /// </summary>
        internal static GeneralLedgerDefaultsSnapshot LoadDefaults()
        {
            var accounts = new List<string>();
            foreach (DataRow row in AccountingLookupDesktopService.LoadAccounts(true).Rows)
            {
                var code = Convert.ToString(row["AccountCode"]);
                // Accounts whose code is null or whitespace are skipped. For example, code "1101"
                // with name "Cash" becomes "1101 - Cash".
                if (!string.IsNullOrWhiteSpace(code)) accounts.Add(code + " - " + Convert.ToString(row["AccountName"]));
            }
            var costCenters = new List<string>();
            try
            {
                foreach (DataRow row in AccountingLookupDesktopService.LoadCostCenters().Rows)
                    costCenters.Add(Convert.ToString(row["CostCenterId"]) + " - " + Convert.ToString(row["CostCenterName"]));
            }
            catch { }
            return new GeneralLedgerDefaultsSnapshot(accounts, costCenters);
        }

        /// <summary>
        /// Passes every filter unchanged to both service calls, so the balance and the rows are
        /// computed over the same source type, opening flag and cost center.
        /// </summary>
        internal static GeneralLedgerQueryResult Load(GeneralLedgerQuery query)
        {
            if (query == null) throw new ArgumentNullException(nameof(query));
            var rows = AccountingService.GetLedger(query.AccountCode, query.FromDate, query.ToDate, query.SourceType, query.IncludePrevious, query.IncludeOpening, query.CostCenterId);
            // The balance before FromDate is only queried when IncludePrevious is set. Otherwise
            // it is 0, so no extra database round trip is made.
            var previousBalance = query.IncludePrevious ? AccountingService.GetAccountBalanceBefore(query.AccountCode, query.FromDate, query.SourceType, query.IncludeOpening, query.CostCenterId) : 0m;
            return new GeneralLedgerQueryResult(rows, previousBalance);
        }
    }

    internal sealed class GeneralLedgerReadSession
    {
        private readonly IGeneralLedgerReadService ledger;
        private readonly IAccountingLookupReadService lookups;
        private readonly OperationActor actor;
        private readonly Func<bool> current;
        private readonly Func<GeneralLedgerReadRequest, System.Threading.CancellationToken, Task<GeneralLedgerTableRead>> tableReader;

        /// <summary>
        /// tableReader is optional. Without it, LoadTableAsync fails, while the other loads still
        /// work.
        /// </summary>
        internal GeneralLedgerReadSession(IGeneralLedgerReadService ledger, IAccountingLookupReadService lookups, OperationActor actor, Func<bool> current, Func<GeneralLedgerReadRequest, System.Threading.CancellationToken, Task<GeneralLedgerTableRead>> tableReader = null)
        {
            this.ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
            this.lookups = lookups ?? throw new ArgumentNullException(nameof(lookups));
            // Copies the actor's name and role into a new object, so later edits to the caller's
            // actor do not change what this session sends. A null actor gives null name and role.
            this.actor = new OperationActor { UserName = actor?.UserName, UserRole = actor?.UserRole };
            this.current = current ?? throw new ArgumentNullException(nameof(current));
            this.tableReader = tableReader;
        }

        /// <summary>
        /// Re-evaluated on every access, because the delegate reports whether the login or
        /// connection has changed since the session was built.
        /// </summary>
        internal bool IsCurrent => current();

        internal void EnsureContext()
        {
            if (!IsCurrent) throw new InvalidOperationException("تغير المستخدم أو اتصال قاعدة البيانات؛ أعد تحميل كشف الحساب.");
        }

        /// <summary>
        /// Each load checks the context before the call. After the await it checks cancellation and
        /// then the context again. A result produced for a user or connection that changed
        /// mid-flight is never returned.
        /// </summary>
        internal async Task<IReadOnlyList<AccountLookupRow>> LoadAccountsAsync(System.Threading.CancellationToken cancellation)
        {
            EnsureContext();
            var result = await lookups.LoadAccountsAsync(true, actor, cancellation);
            cancellation.ThrowIfCancellationRequested();
            EnsureContext();
            return result;
        }

        internal async Task<IReadOnlyList<CostCenterLookupRow>> LoadCostCentersAsync(System.Threading.CancellationToken cancellation)
        {
            EnsureContext();
            var result = await lookups.LoadCostCentersAsync(actor, cancellation);
            cancellation.ThrowIfCancellationRequested();
            EnsureContext();
            return result;
        }

        internal async Task<GeneralLedgerReadResult> LoadAsync(GeneralLedgerReadRequest request, System.Threading.CancellationToken cancellation)
        {
            EnsureContext();
            var result = await ledger.LoadAsync(request, actor, cancellation);
            cancellation.ThrowIfCancellationRequested();
            EnsureContext();
            return result;
        }

        internal async Task<GeneralLedgerTableRead> LoadTableAsync(GeneralLedgerReadRequest request, System.Threading.CancellationToken cancellation)
        {
            EnsureContext();
            // Checked after EnsureContext, so a stale session reports the context error first.
            if (tableReader == null) throw new InvalidOperationException("مسار قراءة الأستاذ الجدولي غير جاهز.");
            var result = await tableReader(request, cancellation);
            cancellation.ThrowIfCancellationRequested();
            EnsureContext();
            return result;
        }
    }

    internal static class GeneralLedgerPresentation
    {
        /// <summary>
        /// When sortByDocument is false, rows keep the order the service returned. When it is true,
        /// they are ordered by date, and same-date rows by document id.
        /// </summary>
        internal static DataTable ToTable(GeneralLedgerReadResult result, bool sortByDocument)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));
            var table = new DataTable();
            var columns = new[] { "التاريخ", "رقم المستند", "نوع المستند", "رقم المرجع", "مركز التكلفة", "البيان", "مدين", "دائن", "الرصيد" };
            var types = new[] { typeof(DateTime), typeof(int), typeof(string), typeof(string), typeof(string), typeof(string), typeof(decimal), typeof(decimal), typeof(decimal) };
            for (var i = 0; i < columns.Length; i++) table.Columns.Add(columns[i], types[i]);
            IEnumerable<GeneralLedgerReadRow> rows = result.Rows;
            if (sortByDocument) rows = result.Rows.OrderBy(row => row.Date).ThenBy(row => row.DocumentId);
            foreach (var row in rows)
                table.Rows.Add(row.Date, row.DocumentId, row.SourceType, row.SourceId, row.CostCenterName, (object)row.Description ?? DBNull.Value, (object)row.Debit ?? DBNull.Value, (object)row.Credit ?? DBNull.Value, row.Balance);
            return table;
        }
    }
}
