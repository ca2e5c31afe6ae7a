/*
 * Loads the option lists and history tables that the journal-entry and voucher screens show, and
 * posts journal entries from the desktop. Each async loader follows the same order: create a read
 * session, await the service, check cancellation, check that the session is still current, and
 * only then project the rows. The projections turn lookup rows into "code - name" strings or into
 * DataTables whose column names and types the grids bind to. The two snapshot classes copy
 * whatever lists they receive, so a loaded result does not change after it is built. Posting goes
 * through a post session, either asynchronously through IAsyncJournalPostService or synchronously
 * through Post.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// Copies the lists, so later changes to the caller's lists do not reach the snapshot. Null
    /// lists become empty, and a null currency code becomes an empty string.
    /// </summary>
    internal sealed class JournalEntryLookupSnapshot
    {
        /// <summary>
        /// costCenters is optional. Callers that pass only three arguments, such as the synchronous
        /// Load, get an empty CostCenters list and not null.
        /// </summary>
        internal JournalEntryLookupSnapshot(IList<string> accounts, IList<string> currencies,
            string systemCurrencyCode, IList<string> costCenters = null)
        {
            this.Accounts = new List<string>(accounts ?? new List<string>());
            this.Currencies = new List<string>(currencies ?? new List<string>());
            this.SystemCurrencyCode = systemCurrencyCode ?? string.Empty;
            this.CostCenters = new List<string>(costCenters ?? new List<string>());
        }

        /// <summary>
        /// Only the constructor assigns these properties. The lists are still List&lt;string&gt;
        /// behind IList, so code holding the snapshot can add or remove items.
        /// </summary>
        internal IList<string> CostCenters { get; private set; }
        internal IList<string> Accounts { get; private set; }
        internal IList<string> Currencies { get; private set; }
        internal string SystemCurrencyCode { get; private set; }
    }

    /// <summary>
    /// Builds journal lookups in three ways: an async snapshot with a session check, an async
    /// account table for quick entry, and a synchronous snapshot read from desktop services.
    /// </summary>
    internal static class JournalEntryLookupService
    {
        /// <summary>
        /// After the await, cancellation and session currency are checked again. A result loaded
        /// for a session that changed during the load is rejected instead of shown.
        /// </summary>
        internal static async Task<JournalEntryLookupSnapshot> LoadAsync(CancellationToken cancellationToken)
        {
            // The same session object is queried for IsCurrent after the await, so the check
            // refers to the session that started this load.
            var session = ApplicationServices.CreateJournalEditorReadSession();
            JournalEditorLookupSnapshot lookups = await session.Service.LoadAsync(session.Actor, cancellationToken);
            // Cancellation is checked before the session check, so a cancelled load throws
            // OperationCanceledException even when the session has also changed.
            cancellationToken.ThrowIfCancellationRequested();
            if (!session.IsCurrent)
            {
                throw new System.UnauthorizedAccessException("تغيرت جلسة خيارات القيد.");
            }

            var accounts = new List<string>();
            var currencies = new List<string>();
            var costCenters = new List<string>();
            // Accounts are neither trimmed nor deduplicated here. Code "1101" with name "Cash"
            // becomes "1101 - Cash".
            foreach (AccountLookupRow row in lookups.Accounts)
            {
                accounts.Add(row.Code + " - " + row.Name);
            }

            // Codes are trimmed before the duplicate check. Two codes that differ only by
            // surrounding spaces collapse into one entry, and the first one seen keeps its place.
            foreach (JournalCurrencyLookupRow row in lookups.Currencies)
            {
                string code = row.Code.Trim();
                if (!currencies.Contains(code))
                {
                    currencies.Add(code);
                }
            }

            // Cost centers use the numeric Id and not a code. Id 5 with name "Main" becomes "5 -
            // Main".
            foreach (CostCenterLookupRow row in lookups.CostCenters)
            {
                costCenters.Add(row.Id + " - " + row.Name);
            }

            // The system currency is trimmed here but not upper-cased, unlike
            // LoadQuickAccountsAsync, which upper-cases it.
            return new JournalEntryLookupSnapshot(
                accounts,
                currencies,
                lookups.SystemCurrency.Code.Trim(),
                costCenters);
        }

        /// <summary>
        /// Uses the same session pattern as LoadAsync but returns only the accounts as a table. The
        /// currencies and cost centers in the loaded lookups are ignored.
        /// </summary>
        internal static async Task<DataTable> LoadQuickAccountsAsync(CancellationToken token)
        {
            var session = ApplicationServices.CreateJournalEditorReadSession();
            JournalEditorLookupSnapshot lookups = await session.Service.LoadAsync(session.Actor, token);
            token.ThrowIfCancellationRequested();
            if (!session.IsCurrent)
            {
                throw new System.UnauthorizedAccessException("تغيرت جلسة خيارات القيد السريع.");
            }
            // AccountingLookupTableProjection.Accounts throws ArgumentNullException when
            // lookups.Accounts is null.
            DataTable table = AccountingLookupTableProjection.Accounts(lookups.Accounts);
            // Stored in ExtendedProperties so the system currency travels with the table to the
            // grid that binds it.
            table.ExtendedProperties["SystemCurrencyCode"] = lookups.SystemCurrency.Code.Trim().ToUpperInvariant();
            return table;
        }

        /// <summary>
        /// Synchronous path with no session check. Accounts with blank codes are skipped, and no
        /// cost centers are loaded.
        /// </summary>
        internal static JournalEntryLookupSnapshot Load()
        {
            var accounts = new List<string>();
            var currencies = new List<string>();
            foreach (DataRow row in AccountingLookupDesktopService.LoadAccounts(activeOnly: true).Rows)
            {
                // Convert.ToString turns DBNull into an empty string, so accounts whose code is
                // null in the table are dropped by the blank check below.
                string code = Convert.ToString(row["AccountCode"]);
                string name = Convert.ToString(row["AccountName"]);
                if (!string.IsNullOrWhiteSpace(code))
                {
                    accounts.Add(code + " - " + name);
                }
            }

            // If the system currency has neither a code nor a symbol, systemCurrency becomes null
            // here and the snapshot constructor turns it into an empty string.
            string systemCurrency = string.Empty;
            try
            {
                CurrencyInfo system = CurrencyWorkspaceService.GetSystemCurrency();
                // Uses the currency symbol when the system currency has no code.
                systemCurrency = string.IsNullOrWhiteSpace(system.CurrencyCode)
                    ? system.CurrencySymbol
                    : system.CurrencyCode;
                // Unlike the async paths, codes are not trimmed here, so "YER" and " YER" are
                // listed as two entries.
                foreach (DataRow row in CurrencyWorkspaceService.GetCurrencies().Rows)
                {
                    // Reads the code by column position 3. Reordering the columns of GetCurrencies
                    // changes what is listed here.
                    string code = Convert.ToString(row[3]);
                    if (!string.IsNullOrWhiteSpace(code) && !currencies.Contains(code))
                    {
                        currencies.Add(code);
                    }
                }
            }
            catch
            {
                // Any failure while reading currencies replaces the system currency with the
                // display value. Currencies already added before the failure stay in the list.
                systemCurrency = CurrencyWorkspaceService.GetSystemCurrencyDisplay();
            }

            // Passes no cost-center list, so this snapshot always has an empty CostCenters.
            return new JournalEntryLookupSnapshot(accounts, currencies, systemCurrency);
        }
    }

    /// <summary>
    /// Reads journal history for a date range and source type and hands the projected table to
    /// AccountingLookupDesktopService.AcceptCurrent with a session-currency check.
    /// </summary>
    internal static class JournalEntriesQuickReadService
    {
        internal static DataTable Load(DateTime fromDate, DateTime toDate, string sourceType)
        {
            var session = ApplicationServices.CreateAccountingReadSession();
            // This synchronous path has no token of its own, so it passes CancellationToken.None
            // to AcceptCurrent.
            DataTable table = JournalHistoryTableProjection.Create(session.History.Load(
                new JournalHistoryReadRequest(fromDate, toDate, sourceType),
                session.Actor));
            // The currency delegate is evaluated when the table is accepted, after the load has
            // finished.
            return AccountingLookupDesktopService.AcceptCurrent(table, () => session.IsHistoryCurrent,
                CancellationToken.None,
                "لا تملك صلاحية قراءة سجل القيود.");
        }

        /// <summary>
        /// Convenience overload that cannot be cancelled.
        /// </summary>
        internal static Task<DataTable> LoadAsync(JournalHistoryReadRequest request)
        {
            return LoadAsync(request, CancellationToken.None);
        }

        internal static async Task<DataTable> LoadAsync(JournalHistoryReadRequest request, CancellationToken cancellationToken)
        {
            var session = ApplicationServices.CreateAccountingReadSession();
            // Cancellation is checked right after the await, before the rows are projected and
            // accepted.
            IReadOnlyList<JournalHistoryRow> rows = await session.History.LoadAsync(request, session.Actor, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            return AccountingLookupDesktopService.AcceptCurrent(JournalHistoryTableProjection.Create(rows),
                () => session.IsHistoryCurrent,
                cancellationToken,
                "لا تملك صلاحية قراءة سجل القيود.");
        }
    }

    /// <summary>
    /// Follows the same copy rules as JournalEntryLookupSnapshot. A null history becomes a new
    /// DataTable with no columns, unlike the nine-column table built by VoucherTableProjection.
    /// </summary>
    internal sealed class ReceiptVoucherInitialDataSnapshot
    {
        internal ReceiptVoucherInitialDataSnapshot(IList<string> accounts, IList<string> costCenters,
            IList<string> currencies, string systemCurrencyCode, DataTable history)
        {
            this.Accounts = new List<string>(accounts ?? new List<string>());
            this.CostCenters = new List<string>(costCenters ?? new List<string>());
            this.Currencies = new List<string>(currencies ?? new List<string>());
            this.SystemCurrencyCode = systemCurrencyCode ?? string.Empty;
            this.History = history ?? new DataTable();
        }

        internal IList<string> Accounts { get; private set; }
        internal IList<string> CostCenters { get; private set; }
        internal IList<string> Currencies { get; private set; }
        internal string SystemCurrencyCode { get; private set; }
        internal DataTable History { get; private set; }
    }

    /// <summary>
    /// Loads voucher screens from two sessions: the journal editor session for selectors and the
    /// voucher history session for past documents.
    /// </summary>
    internal static class ReceiptVoucherWorkspaceService
    {
        /// <summary>
        /// Both sessions are checked before the first load and again after each await. A change in
        /// either session during the two loads discards everything.
        /// </summary>
        internal static async Task<ReceiptVoucherInitialDataSnapshot> LoadInitialAsync(string voucherType, CancellationToken cancellationToken)
        {
            // Both sessions are created before the first check, so the later checks compare
            // against these two objects.
            var lookups = ApplicationServices.CreateJournalEditorReadSession();
            var history = ApplicationServices.CreateVoucherHistoryReadSession();
            cancellationToken.ThrowIfCancellationRequested();
            if (!lookups.IsCurrent || !history.IsCurrent)
            {
                throw new System.UnauthorizedAccessException("تغيرت جلسة خيارات السند.");
            }

            JournalEditorLookupSnapshot selectors = await lookups.Service.LoadAsync(lookups.Actor, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (!lookups.IsCurrent || !history.IsCurrent)
            {
                throw new System.UnauthorizedAccessException("تغيرت جلسة خيارات السند.");
            }

            // The history load starts only after the selector load has finished and been checked,
            // so the two loads run one after the other.
            IReadOnlyList<VoucherDocumentSnapshot> documents = await history.Service.LoadAsync(
                HistoryRequest(voucherType), history.Actor, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (!lookups.IsCurrent || !history.IsCurrent)
            {
                throw new System.UnauthorizedAccessException("تغيرت جلسة خيارات السند.");
            }

            // Formatting matches JournalEntryLookupService.LoadAsync: "code - name" accounts, "id
            // - name" cost centers, and trimmed currency codes with the first occurrence kept.
            var accounts = new List<string>();
            var costCenters = new List<string>();
            var currencies = new List<string>();
            foreach (AccountLookupRow row in selectors.Accounts)
            {
                accounts.Add(row.Code + " - " + row.Name);
            }

            foreach (CostCenterLookupRow row in selectors.CostCenters)
            {
                costCenters.Add(row.Id + " - " + row.Name);
            }

            foreach (JournalCurrencyLookupRow row in selectors.Currencies)
            {
                string code = row.Code.Trim();
                if (!currencies.Contains(code))
                {
                    currencies.Add(code);
                }
            }

            // The system currency is trimmed but not upper-cased, as in
            // JournalEntryLookupService.LoadAsync.
            return new ReceiptVoucherInitialDataSnapshot(accounts, costCenters, currencies,
                selectors.SystemCurrency.Code.Trim(),
                VoucherTableProjection.Create(documents));
        }

        /// <summary>
        /// This synchronous path does no session check after the load.
        /// </summary>
        internal static DataTable LoadHistory(string voucherType)
        {
            var session = ApplicationServices.CreateVoucherHistoryReadSession();
            return VoucherTableProjection.Create(session.Service.Load(
                HistoryRequest(voucherType), session.Actor));
        }

        internal static Task<DataTable> LoadHistoryAsync(string voucherType)
        {
            return LoadHistoryAsync(voucherType, CancellationToken.None);
        }

        internal static async Task<DataTable> LoadHistoryAsync(string voucherType, CancellationToken cancellationToken)
        {
            var session = ApplicationServices.CreateVoucherHistoryReadSession();
            IReadOnlyList<VoucherDocumentSnapshot> documents = await session.Service.LoadAsync(
                HistoryRequest(voucherType), session.Actor, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // Only the history session is checked here, because no selector session is involved.
            if (!session.IsCurrent)
            {
                throw new System.UnauthorizedAccessException("تغيرت جلسة سجل السندات.");
            }

            return VoucherTableProjection.Create(documents);
        }

        private static VoucherHistoryReadRequest HistoryRequest(string type)
        {
            // The window runs from one month before today's local date up to today's date.
            return new VoucherHistoryReadRequest(DateTime.Today.AddMonths(-1), DateTime.Today, type);
        }
    }

    /// <summary>
    /// Builds display tables for vouchers and the caption strings used when printing them.
    /// </summary>
    internal static class VoucherTableProjection
    {
        internal static DataTable Create(IEnumerable<VoucherDocumentSnapshot> documents)
        {
            if (documents == null)
            {
                throw new ArgumentNullException("documents");
            }

            // DataRowCollection.Add fills columns by position, so the nine columns added here must
            // stay in the same order as the values in Rows.Add below.
            var table = new DataTable();
            table.Columns.Add("رقم السند", typeof(int));
            table.Columns.Add("التاريخ", typeof(DateTime));
            table.Columns.Add("نوع السند", typeof(string));
            table.Columns.Add("الطرف", typeof(string));
            table.Columns.Add("الحساب", typeof(string));
            table.Columns.Add("المبلغ", typeof(decimal));
            table.Columns.Add("ملاحظات", typeof(string));
            table.Columns.Add("رقم القيد", typeof(int));
            table.Columns.Add("المستخدم", typeof(string));
            foreach (VoucherDocumentSnapshot document in documents)
            {
                // A null JournalEntryId becomes DBNull.Value so the int column accepts the row.
                // The type is passed through TypeDisplay, so the grid shows the mapped label and
                // not the stored key.
                table.Rows.Add(
                    document.VoucherId,
                    document.Date,
                    TypeDisplay(document.Type),
                    document.PartyName,
                    document.AccountCode,
                    document.Amount,
                    document.Notes,
                    (object)document.JournalEntryId ?? DBNull.Value,
                    document.CreatedBy);
            }

            return table;
        }

        internal static string CurrencyCaption(VoucherDocumentSnapshot document, bool english)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            // Only a null SystemCurrencyCode gets the unverified caption. An empty string is kept
            // as is. For example, "YER" with english set gives "Voucher currency: YER".
            return (english ? "Voucher currency: " : "عملة السند: ") +
                (document.SystemCurrencyCode ?? (english ? "Unverified (historical record)" : "غير موثقة (سجل قديم)"));
        }

        internal static string PrintSubtitle(VoucherDocumentSnapshot document, bool english)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            // Amount is formatted with "N2" in the current culture. Under en-US, party "A", amount
            // 1500 and code "YER" in English give "A - 1,500.00 - Voucher currency: YER".
            return document.PartyName + " - " + document.Amount.ToString("N2") + " - " + CurrencyCaption(document, english);
        }

        internal static string TypeDisplay(string type)
        {
            // Matching ignores case. An unknown type is returned unchanged, and a null type
            // returns null.
            switch ((type ?? string.Empty).ToUpperInvariant())
            {
                case "RECEIPTINTERNAL": return "قبض داخلي";
                case "RECEIPTEXTERNAL": return "قبض خارجي";
                case "RECEIPTMULTI": return "قبض متعدد";
                case "PAYMENTINTERNAL": return "صرف داخلي";
                case "PAYMENTEXTERNAL": return "صرف خارجي";
                case "PAYMENTMULTI": return "صرف متعدد";
                default: return type;
            }
        }
    }

    /// <summary>
    /// Turns lookup rows into DataTables whose column names are the keys the consuming grids read
    /// by name.
    /// </summary>
    internal static class AccountingLookupTableProjection
    {
        internal static DataTable Accounts(IReadOnlyList<AccountLookupRow> rows)
        {
            if (rows == null)
            {
                throw new ArgumentNullException("rows");
            }

            var table = new DataTable();
            table.Columns.Add("AccountCode", typeof(string));
            table.Columns.Add("AccountName", typeof(string));
            table.Columns.Add("AccountType", typeof(string));
            table.Columns.Add("ParentAccountCode", typeof(string));
            table.Columns.Add("IsActive", typeof(bool));
            foreach (AccountLookupRow row in rows)
            {
                // ParentCode is cast to object so that ?? can fall back to DBNull.Value, because a
                // top-level account has no parent.
                table.Rows.Add(row.Code, row.Name, row.Type, row.ParentCode ?? (object)DBNull.Value, row.Active);
            }

            return table;
        }

        internal static DataTable CostCenters(IReadOnlyList<CostCenterLookupRow> rows)
        {
            if (rows == null)
            {
                throw new ArgumentNullException("rows");
            }

            var table = new DataTable();
            // The id column is typed int, and each row.Id is stored in it as given.
            table.Columns.Add("CostCenterId", typeof(int));
            table.Columns.Add("CostCenterName", typeof(string));
            foreach (CostCenterLookupRow row in rows)
            {
                table.Rows.Add(row.Id, row.Name);
            }

            return table;
        }
    }

    /// <summary>
    /// Posts journal entries through a post session and returns the new entry id.
    /// </summary>
    internal static class JournalPostingDesktopService
    {
        internal static Task<int> PostAsync(JournalPostRequest request)
        {
            return PostAsync(request, CancellationToken.None);
        }

        internal static async Task<int> PostAsync(JournalPostRequest request, CancellationToken token)
        {
            // A null request is rejected before any session is created.
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            var session = ApplicationServices.CreateJournalPostSession();
            // Throws before anything is sent when the service has no asynchronous posting, instead
            // of falling back to the synchronous Post.
            if (!(session.Service is IAsyncJournalPostService asyncService))
            {
                throw new InvalidOperationException("لا تتوفر كتابة القيود الأصلية غير المتزامنة؛ لم يرسل الحفظ.");
            }

            // ConfigureAwait(false) means the caller's continuation may not resume on the UI
            // thread.
            JournalPostResult result = await asyncService
                .PostAsync(request, session.Actor, token)
                .ConfigureAwait(false);
            // Returns only the id from the post result. The rest of JournalPostResult is not
            // passed back to the caller.
            return result.Id;
        }

        /// <summary>
        /// Builds a JournalPostRequest from desktop line inputs and posts it synchronously. There
        /// is no cancellation or session check here.
        /// </summary>
        internal static int Post(DateTime date, string sourceType, string sourceId,
            string description, IEnumerable<JournalLineInput> lines)
        {
            var session = ApplicationServices.CreateJournalPostSession();
            // A null lines collection stays null and a null line maps to null. Validating the
            // lines is left to the posting service.
            JournalPostResult result = session.Service.Post(
                new JournalPostRequest(date, sourceType, sourceId, description,
                    lines == null ? null : System.Linq.Enumerable.Select(lines, line => line == null ? null :
                        new PharmacyManagement.Domain.JournalLineValues(line.AccountCode, line.Debit, line.Credit,
                            line.Description, line.CostCenterId))),
                session.Actor);
            // Enumerable.Select is deferred, so each line is mapped to JournalLineValues only when
            // the request or the service enumerates the sequence.
            return result.Id;
        }
    }
}
