/*
 * Runs self-checks of the general ledger read path against an owned temporary QA database. The
 * constructor reads every journal line for one account straight from SQL as a seed. VerifyResult
 * then rebuilds, in memory, the previous balance, running balances and totals that the
 * application's read session must return for each filter. Other entry points assign a temporary
 * cost center, hold the ledger batch inside a caller's SQL lock chain to test cancellation and
 * stale authorization, race a writer against the reader, and time legacy and current reads into
 * XML reports. Create must run first, and every mutation is undone in a finally block before
 * VerifyUnchanged rereads the seed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    // Explicit owned-token process only. It uses the captured production root/repository.
    internal sealed class GeneralLedgerReadQaSelfTests
    {
        /// <summary>
        /// One journal line exactly as ReadSeed's query returns it. Source falls back to 'Manual',
        /// Reference and CenterName fall back to empty text, and Center, Description, Debit and
        /// Credit stay nullable. VerifyResult filters and sums these rows to derive the expected
        /// ledger.
        /// </summary>
        private sealed class Raw { internal DateTime Date; internal int Id; internal int Line; internal string Source, Reference, CenterName, Description; internal int? Center; internal decimal? Debit, Credit; }
        /// <summary>
        /// database is the owned QA database name, which most direct connections compare against
        /// connection.Database before doing anything. account is the code on the lowest-numbered
        /// line of the accepted journal, and every ledger request here targets it.
        /// </summary>
        private readonly string database, account;
        /// <summary>
        /// Captured once in the constructor, ordered by entry date, journal id and line id.
        /// VerifyUnchanged compares a fresh read against it position by position, so the order must
        /// stay deterministic.
        /// </summary>
        private readonly List<Raw> seed;
        /// <summary>
        /// Session created while an authorized actor was current. VerifyStale later expects this
        /// same instance to report IsCurrent false after reauthentication, so it must not be
        /// replaced by a new session.
        /// </summary>
        private readonly GeneralLedgerReadSession original;
        /// <summary>
        /// Default request built from the seed's date range. VerifyCancellation, BeginLockedRead,
        /// VerifyFresh and VerifySignedOut reuse it, and VerifyCurrent reuses its From and To
        /// dates.
        /// </summary>
        private readonly GeneralLedgerReadRequest request;
        /// <summary>
        /// cases counts VerifyResult calls and compared counts the period rows they matched. Both
        /// are per instance, so a scoped instance keeps its own totals.
        /// </summary>
        private int cases, compared;

        /// <summary>
        /// The order is required. Ownership is checked first, then the account is resolved, the
        /// seed is read, the session is created and must be current, the lookups are loaded, and
        /// only then is the default date window derived from the seed.
        /// </summary>
        private GeneralLedgerReadQaSelfTests(string token, int acceptedId)
        {
            // The returned name is what every later connection of this instance must report as its
            // database.
            database = QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(token);
            using (SqlConnection connection = Database.CreateConnection())
            {
                connection.Open(); Check(connection.Database == database, "Ledger fixture escaped owned QA.");
                // TOP (1) with ORDER BY line id makes the choice deterministic. If the journal has
                // no lines, the scalar converts to an empty account, and the check two statements
                // later rejects it.
                using (SqlCommand command = new SqlCommand(@"SELECT TOP (1) AccountCode FROM dbo.JournalEntryLinesTb WHERE JournalEntryId=@Id ORDER BY JournalEntryLineId", connection))
                { command.Parameters.Add("@Id", SqlDbType.Int).Value = acceptedId; account = Convert.ToString(command.ExecuteScalar()); }
            }
            Check(!string.IsNullOrWhiteSpace(account), "Owned accepted journal account is missing.");
            // An empty seed would leave no dates for Min and Max, so it is rejected before the
            // date window is computed.
            seed = ReadSeed(); Check(seed.Count > 0, "Owned ledger comparison seed is empty.");
            original = ApplicationServices.CreateGeneralLedgerReadSession();
            Check(original.IsCurrent, "Ledger root did not capture a current authorized actor.");
            // The account must appear in the session's own account lookup, so the session and the
            // journal agree on the code.
            Check(Await(original.LoadAccountsAsync(CancellationToken.None)).Any(row => row.Code == account), "Owned ledger account lookup differs from journal.");
            // The cost center lookup result is discarded. This call only requires the lookup to
            // complete through the session without throwing.
            Await(original.LoadCostCentersAsync(CancellationToken.None));
            // Both bounds are cut to whole days. Example: if the first line is on day 0 and the
            // last on day 45, FromDate becomes day 30, so days 0–29 feed the previous balance and
            // days 30–45 are period rows. If the span is only 10 days, FromDate equals the last
            // day.
            DateTime min = seed.Min(row => row.Date).Date, max = seed.Max(row => row.Date).Date;
            // The arguments are: no source filter, previous balance included, opening entries
            // included, and no cost center filter. VerifyCurrent varies the same four positions.
            request = new GeneralLedgerReadRequest(account, min.AddDays(Math.Min(30, (max - min).Days)), max, null, true, true, null);
        }

        /// <summary>
        /// The only way to build an instance. Scoped tests call it again after changing data so
        /// that the new seed and session see those changes.
        /// </summary>
        internal static GeneralLedgerReadQaSelfTests Create(string token, int acceptedId) { return new GeneralLedgerReadQaSelfTests(token, acceptedId); }
        /// <summary>
        /// Every failed expectation surfaces as InvalidOperationException carrying the given
        /// message.
        /// </summary>
        private static void Check(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
        /// <summary>
        /// Polls instead of blocking and pumps Windows Forms messages on each pass, so
        /// continuations posted back to this UI thread can still run. It gives up after 25 seconds.
        /// GetAwaiter().GetResult() rethrows the task's own exception rather than an
        /// AggregateException, which lets callers catch OperationCanceledException or
        /// UnauthorizedAccessException directly.
        /// </summary>
        private static T Await<T>(Task<T> task) { var watch = Stopwatch.StartNew(); while (!task.IsCompleted) { if (watch.Elapsed > TimeSpan.FromSeconds(25)) throw new TimeoutException("Owned ledger UI-context completion timed out."); Application.DoEvents(); Thread.Sleep(1); } return task.GetAwaiter().GetResult(); }
        /// <summary>
        /// Reads the account's journal lines on a separate connection, with no help from the ledger
        /// code. The result is the reference data for both VerifyResult and VerifyUnchanged.
        /// </summary>
        private List<Raw> ReadSeed()
        {
            List<Raw> rows = new List<Raw>();
            using (SqlConnection connection = Database.CreateConnection())
            {
                connection.Open(); Check(connection.Database == database, "Ledger seed escaped owned QA.");
                // The ISNULL defaults make columns 3, 4 and 6 non-null, which is why the reader
                // uses plain GetString for them. The ORDER BY is the row order the ledger result
                // must match.
                using (SqlCommand command = new SqlCommand(@"SELECT e.EntryDate,e.JournalEntryId,l.JournalEntryLineId,ISNULL(e.SourceType,N'Manual'),ISNULL(e.SourceId,N''),
l.CostCenterId,ISNULL(c.CostCenterName,N''),e.Description,l.Debit,l.Credit
FROM dbo.JournalEntryLinesTb l JOIN dbo.JournalEntriesTb e ON e.JournalEntryId=l.JournalEntryId
LEFT JOIN dbo.CostCentersTb c ON c.CostCenterId=l.CostCenterId WHERE l.AccountCode=@Account
ORDER BY e.EntryDate,e.JournalEntryId,l.JournalEntryLineId", connection))
                {
                    command.Parameters.Add("@Account", SqlDbType.NVarChar, 20).Value = account;
                    // Ordinals follow the SELECT list. Center, Description, Debit and Credit are
                    // null-checked because they can come back as NULL.
                    using (SqlDataReader reader = command.ExecuteReader()) while (reader.Read()) rows.Add(new Raw { Date = reader.GetDateTime(0), Id = reader.GetInt32(1), Line = reader.GetInt32(2), Source = reader.GetString(3), Reference = reader.GetString(4), Center = reader.IsDBNull(5) ? (int?)null : reader.GetInt32(5), CenterName = reader.GetString(6), Description = reader.IsDBNull(7) ? null : reader.GetString(7), Debit = reader.IsDBNull(8) ? (decimal?)null : reader.GetDecimal(8), Credit = reader.IsDBNull(9) ? (decimal?)null : reader.GetDecimal(9) });
                }
            }
            return rows;
        }

        /// <summary>
        /// Builds the full filter matrix: 2 previous flags × 2 opening flags × 6 source filters × 2
        /// or 3 centers. That gives 48 cases, or 72 with a positive center. One empty-period case
        /// is added, plus two positive-center empty cases when positiveCenter is set, for totals of
        /// 49 or 75 VerifyResult calls.
        /// </summary>
        internal void VerifyCurrent(int? positiveCenter = null)
        {
            // In VerifyResult's predicate, null means all lines and 0 means only lines with no
            // cost center.
            List<int?> centers = new List<int?> { null, 0 };
            // A positive center must actually be on a seeded line; otherwise its filter could only
            // ever be compared against empty results.
            if (positiveCenter.HasValue) { Check(positiveCenter.Value > 0 && seed.Any(row => row.Center == positiveCenter), "Positive ledger center has no seeded line."); centers.Add(positiveCenter); }
            // Source types absent from the seed simply produce empty expected sets, which still
            // checks that previous and ending balances are zero or carried correctly.
            foreach (bool previous in new[] { false, true }) foreach (bool opening in new[] { false, true }) foreach (string filter in new string[] { null, "Manual", "Voucher", "SalesInvoice", "PurchaseInvoice", "OpeningEntry" }) foreach (int? center in centers)
            {
                GeneralLedgerReadRequest row = new GeneralLedgerReadRequest(account, request.FromDate, request.ToDate, filter, previous, opening, center);
                VerifyResult(row, Await(original.LoadAsync(row, CancellationToken.None)));
            }
            // request.ToDate is the last seeded day, so every seeded line is dated before this
            // FromDate. No period rows can appear, and with previous included the previous balance
            // is the account's whole net.
            GeneralLedgerReadRequest empty = new GeneralLedgerReadRequest(account, request.ToDate.AddDays(1), request.ToDate.AddDays(2), null, true, true, null);
            VerifyResult(empty, Await(original.LoadAsync(empty, CancellationToken.None)));
            if (positiveCenter.HasValue)
            {
                // Compare the positive caption through the root on a real empty period, not by accepting cross-center rows.
                foreach (bool previous in new[] { false, true })
                {
                    // The positive center is applied to the empty period, so the previous balance
                    // can only come from lines assigned to that center.
                    GeneralLedgerReadRequest row = new GeneralLedgerReadRequest(account, empty.FromDate, empty.ToDate, null, previous, true, positiveCenter);
                    GeneralLedgerReadResult result = Await(original.LoadAsync(row, CancellationToken.None));
                    VerifyResult(row, result);
                    // With no rows, ending must equal previous. When previous is included, the
                    // assigned line's net must make it nonzero, which shows that the center filter
                    // reached the previous-balance computation.
                    Check(result.Rows.Count == 0 && result.EndingBalance == result.PreviousBalance && (!previous || result.PreviousBalance != 0M), "Positive center empty period lost its actual previous balance.");
                }
            }
            // Reads must not write, so the seed is reread and compared line by line.
            VerifyUnchanged();
            Console.WriteLine("PASS owned ledger captured root SQL parity: " + cases + " filter/empty cases, " + compared + " raw rows; previous/period/ending/order/null/text; authorized account/center lookups; positiveCenter=" + positiveCenter.HasValue + "; no writes from reads.");
        }

        /// <summary>
        /// Temporarily assigns a new cost center to the accepted journal's line. It first snapshots
        /// the center table, inserts the center and links the line in one transaction, then runs
        /// the full VerifyCurrent matrix on a freshly created instance. A finally block unlinks the
        /// line and deletes the center. Afterwards this instance's seed, captured before the
        /// change, must match again, and the center table must be identical.
        /// </summary>
        internal void VerifyPositiveCostCenter(string token, int acceptedId)
        {
            // The token must resolve to the same database this instance was built against.
            Check(QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(token) == database, "Positive center scope differs from owned database.");
            // Single throws unless exactly one seeded line belongs to the accepted journal,
            // carries source QAJournalAcceptance and has the token as its reference.
            Raw line = seed.Single(row => row.Id == acceptedId && row.Source == "QAJournalAcceptance" && row.Reference == token);
            // The test assumes the line starts unassigned, because cleanup restores the center to
            // NULL rather than to a prior value.
            Check(!line.Center.HasValue, "Owned ledger positive-center line was not initially unassigned.");
            // The caption mixes Arabic and Latin text with digits and ends with the token. It must
            // round-trip exactly through the lookup, and the token makes it unique to this run.
            string caption = "مركز مُختبر 500 mg " + token;
            // committed is set only after Commit succeeds, so the finally block undoes changes
            // only when they actually exist.
            int center = 0; bool committed = false;
            // Taken before any insert, so the later comparison covers the whole table, including
            // rows this test does not own.
            string centerSnapshot = CenterSnapshot();
            try
            {
                using (SqlConnection connection = Database.CreateConnection())
                {
                    connection.Open(); Check(connection.Database == database, "Center fixture escaped owned QA.");
                    using (SqlTransaction transaction = connection.BeginTransaction())
                    {
                        // OUTPUT INSERTED returns the new identity in the same statement;
                        // ExecuteScalar takes it and it becomes the center used everywhere after.
                        using (SqlCommand command = new SqlCommand("INSERT INTO dbo.CostCentersTb(CostCenterName,IsActive) OUTPUT INSERTED.CostCenterId VALUES(@Name,1)", connection, transaction))
                        { command.Parameters.Add("@Name", SqlDbType.NVarChar, 200).Value = caption; center = Convert.ToInt32(command.ExecuteScalar()); }
                        // Each predicate narrows the update to the one owned line. It must still
                        // be unassigned and match the account, the journal, the QA source type,
                        // the token and the current user as creator, so exactly one row is
                        // expected.
                        using (SqlCommand command = new SqlCommand(@"UPDATE l SET CostCenterId=@Center FROM dbo.JournalEntryLinesTb l
JOIN dbo.JournalEntriesTb e ON e.JournalEntryId=l.JournalEntryId
WHERE l.JournalEntryLineId=@Line AND l.CostCenterId IS NULL AND l.AccountCode=@Account AND e.JournalEntryId=@Id
AND e.SourceType=N'QAJournalAcceptance' AND e.SourceId=@Token AND e.CreatedBy=@User", connection, transaction))
                        { AddOwned(command, token, acceptedId, line.Line, center, caption); Check(command.ExecuteNonQuery() == 1, "Positive center did not target exactly one owned fixture line."); }
                        // Commit must happen before the scoped instance is built, because that
                        // instance reads through other connections that cannot see uncommitted
                        // work.
                        transaction.Commit(); committed = true;
                    }
                }
                // The new instance's seed now has Center set and CenterName equal to the caption,
                // and its session loads fresh lookups.
                GeneralLedgerReadQaSelfTests scoped = GeneralLedgerReadQaSelfTests.Create(token, acceptedId);
                // Requires exactly one lookup entry where both the id and the exact caption match.
                Check(Await(scoped.original.LoadCostCentersAsync(CancellationToken.None)).Count(row => row.Id == center && row.Name == caption) == 1, "Active owned center lookup lost exact caption/id.");
                // Runs the 75-case matrix on the scoped instance; its PASS line reports that
                // instance's counts.
                scoped.VerifyCurrent(center);
            }
            finally
            {
                // Cleanup reverses both steps in one transaction. The UPDATE requires the line to
                // still carry this center, and the DELETE requires both the id and the caption, so
                // each must touch exactly one row.
                if (committed) using (SqlConnection connection = Database.CreateConnection())
                {
                    connection.Open(); Check(connection.Database == database, "Center cleanup escaped owned QA.");
                    using (SqlTransaction transaction = connection.BeginTransaction())
                    {
                        using (SqlCommand command = new SqlCommand(@"UPDATE l SET CostCenterId=NULL FROM dbo.JournalEntryLinesTb l
JOIN dbo.JournalEntriesTb e ON e.JournalEntryId=l.JournalEntryId
WHERE l.JournalEntryLineId=@Line AND l.CostCenterId=@Center AND l.AccountCode=@Account AND e.JournalEntryId=@Id
AND e.SourceType=N'QAJournalAcceptance' AND e.SourceId=@Token AND e.CreatedBy=@User", connection, transaction))
                        { AddOwned(command, token, acceptedId, line.Line, center, caption); Check(command.ExecuteNonQuery() == 1, "Owned center link cleanup did not restore exactly one line."); }
                        using (SqlCommand command = new SqlCommand("DELETE FROM dbo.CostCentersTb WHERE CostCenterId=@Center AND CostCenterName=@Name", connection, transaction))
                        { command.Parameters.Add("@Center", SqlDbType.Int).Value = center; command.Parameters.Add("@Name", SqlDbType.NVarChar, 200).Value = caption; Check(command.ExecuteNonQuery() == 1, "Owned center cleanup did not remove exactly one center."); }
                        transaction.Commit();
                    }
                }
            }
            // This instance's seed was read before the center existed, so a match proves the line
            // is back to an unassigned center.
            VerifyUnchanged();
            // The XML string must equal the pre-test snapshot exactly, so any inserted, leftover
            // or altered center row fails the check.
            Check(CenterSnapshot() == centerSnapshot, "Existing center rows changed after temporary fixture.");
            Console.WriteLine("PASS owned ledger positive cost center: token-owned accepted fixture line temporarily assigned, all/unassigned/positive filters and exact active mixed-Arabic caption compared; original line/center rows restored; no extra journal/audit.");
        }
        private void AddOwned(SqlCommand command, string token, int id, int line, int center, string caption)
        { command.Parameters.Add("@Center", SqlDbType.Int).Value = center; command.Parameters.Add("@Line", SqlDbType.Int).Value = line; command.Parameters.Add("@Id", SqlDbType.Int).Value = id; command.Parameters.Add("@Account", SqlDbType.NVarChar, 20).Value = account; command.Parameters.Add("@Token", SqlDbType.NVarChar, 50).Value = token; command.Parameters.Add("@User", SqlDbType.NVarChar, 200).Value = SessionContext.CurrentUser; }
        /// <summary>
        /// Serializes every column of every center row, ordered by id, into one XML string.
        /// Comparing two such strings compares the whole table's content.
        /// </summary>
        private string CenterSnapshot()
        {
            using (SqlConnection connection = Database.CreateConnection()) { connection.Open(); Check(connection.Database == database, "Center snapshot escaped owned QA."); using (SqlCommand command = new SqlCommand("SELECT CONVERT(nvarchar(max),(SELECT * FROM dbo.CostCentersTb ORDER BY CostCenterId FOR XML RAW('r'),ROOT('rows'),TYPE))", connection)) return Convert.ToString(command.ExecuteScalar()); }
        }

        /// <summary>
        /// Computes the expected ledger for a request from the seed and compares it with the
        /// session's result. The checks cover row count, previous balance, each row's fields and
        /// running balance in order, the ending balance and the period totals.
        /// </summary>
        private void VerifyResult(GeneralLedgerReadRequest filter, GeneralLedgerReadResult actual)
        {
            // A row is visible when it matches the source filter and opening entries are allowed
            // or it is not an OpeningEntry. For the center filter, null accepts every row, 0
            // accepts only rows with no center, and any other value requires an equal center. For
            // example, filter 0 and a row with center 5 falls to 5 == 0, which is false.
            Raw[] visible = seed.Where(row => (filter.SourceType == null || row.Source == filter.SourceType) && (filter.IncludeOpeningEntries || row.Source != "OpeningEntry") && (!filter.CostCenterId.HasValue || (filter.CostCenterId == 0 && !row.Center.HasValue) ? true : row.Center == filter.CostCenterId)).ToArray();
            // Only visible lines dated before FromDate count. Each contributes Debit minus Credit,
            // and if either side is null the lifted difference is null and the line adds 0. With
            // the flag off, previous is 0.
            decimal previous = filter.IncludePreviousBalance ? visible.Where(row => row.Date < filter.FromDate).Sum(row => (row.Debit - row.Credit) ?? 0) : 0;
            // The period runs from FromDate inclusive to the request's ExclusiveEnd exclusive, so
            // lines with a time of day on the last date still fall inside when ExclusiveEnd is
            // past that date.
            Raw[] selected = visible.Where(row => row.Date >= filter.FromDate && row.Date < filter.ExclusiveEnd).ToArray();
            decimal running = previous;
            // Count and previous are checked before the loop so that indexing actual.Rows cannot
            // run past its end.
            Check(actual != null && actual.Rows.Count == selected.Length && actual.PreviousBalance == previous, "Owned ledger count/previous parity failed.");
            for (int index = 0; index < selected.Length; index++)
            {
                // Example: previous 50, then a line with Debit 20 and Credit 0, then one with
                // Debit 0 and Credit 5. The running balances are 70 and 65, so the ending balance
                // is 65, period debit 20 and period credit 5.
                Raw raw = selected[index]; GeneralLedgerReadRow row = actual.Rows[index]; running += (raw.Debit - raw.Credit) ?? 0;
                // Every row field, including the null-valued ones, and the running balance must
                // match in this exact order.
                Check(row.Date == raw.Date && row.DocumentId == raw.Id && row.SourceType == raw.Source && row.SourceId == raw.Reference && row.CostCenterName == raw.CenterName && row.Description == raw.Description && row.Debit == raw.Debit && row.Credit == raw.Credit && row.Balance == running, "Owned ledger exact row/order/running parity failed.");
            }
            // Period totals treat a null side as 0, while the ending balance is the last running
            // value, or previous when there are no rows.
            Check(actual.EndingBalance == running && actual.PeriodDebit == selected.Sum(row => row.Debit ?? 0) && actual.PeriodCredit == selected.Sum(row => row.Credit ?? 0), "Owned ledger totals parity failed.");
            cases++; compared += selected.Length;
        }

        /// <summary>
        /// Polls the server's request views every 20 ms for up to 8 seconds. The recursive CTE
        /// collects requests in this database that the blocker session blocks directly or through
        /// other waiters, up to 32 levels deep. It then keeps only lock waits whose batch text
        /// contains the ledger batch's opening-balance DECLARE. The caller must already hold a lock
        /// on the blocker session.
        /// </summary>
        private void WaitBlocked(SqlConnection observer, int blocker)
        {
            Check(observer.Database == database, "Ledger SQL observer escaped owned QA.");
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(8))
            {
                using (SqlCommand command = new SqlCommand(@"WITH owned_waiters AS (
SELECT session_id FROM sys.dm_exec_requests WHERE database_id=DB_ID() AND blocking_session_id=@Blocker
UNION ALL SELECT r.session_id FROM sys.dm_exec_requests r JOIN owned_waiters w ON r.blocking_session_id=w.session_id WHERE r.database_id=DB_ID())
SELECT r.session_id,r.blocking_session_id,r.wait_type FROM sys.dm_exec_requests r JOIN owned_waiters w ON r.session_id=w.session_id
CROSS APPLY sys.dm_exec_sql_text(r.sql_handle) t
WHERE r.wait_type LIKE N'LCK%' AND t.text LIKE N'%DECLARE @OpeningBalance DECIMAL%' OPTION(MAXRECURSION 32)", observer))
                {
                    command.Parameters.Add("@Blocker", SqlDbType.Int).Value = blocker;
                    // Column 1 is the waiter's blocking session, which may be an intermediate
                    // waiter rather than the owned blocker. A second matching request fails the
                    // check, so only one ledger batch may be in the chain.
                    using (SqlDataReader reader = command.ExecuteReader()) if (reader.Read()) { int session = Convert.ToInt32(reader[0]), waiter = Convert.ToInt32(reader[1]); string wait = reader.GetString(2); Check(!reader.Read(), "More than one ledger request entered this owned blocker chain."); Console.WriteLine("Owned ledger SQL wait: session=" + session + "; blocker=" + waiter + "; wait=" + wait + "; ownedBlocker=" + blocker + "; observed_ms=" + watch.ElapsedMilliseconds); return; }
                }
                Thread.Sleep(20);
            }
            // Reached only if the ledger command never showed up as a lock waiter within 8
            // seconds.
            throw new TimeoutException("Ledger command was not observed inside the owned SQL blocker chain.");
        }
        /// <summary>
        /// The caller's blocker session must already hold a lock the ledger batch needs. The read
        /// is cancelled while that lock is still held, so the only way for the read to end is
        /// through cancellation.
        /// </summary>
        internal void VerifyCancellation(SqlConnection observer, int blocker)
        {
            using (CancellationTokenSource cancellation = new CancellationTokenSource()) {
            // The pending check proves the command was genuinely waiting when Cancel fired, rather
            // than having completed already.
            Task<GeneralLedgerReadResult> pending = original.LoadAsync(request, cancellation.Token); WaitBlocked(observer, blocker); Check(!pending.IsCompleted, "Observed locked ledger unexpectedly completed."); cancellation.Cancel();
            // Await rethrows the task's own exception, and TaskCanceledException derives from
            // OperationCanceledException. Any other exception propagates and ends the test.
            bool cancellationDelivered = false; try { Await(pending); } catch (OperationCanceledException) { cancellationDelivered = true; } Check(cancellationDelivered, "Observed ledger lock did not cancel through the desktop root.");
            }
            Console.WriteLine("PASS owned ledger cancellation: actual captured desktop/root SQL command observed under owned header lock, canceled before releasing blocker; no result/write.");
        }
        /// <summary>
        /// Starts the default read with no cancellation and returns it while it is observed waiting
        /// in the blocker chain. VerifyStale expects this task after the session has stopped being
        /// current.
        /// </summary>
        internal Task<GeneralLedgerReadResult> BeginLockedRead(SqlConnection observer, int blocker)
        {
            Task<GeneralLedgerReadResult> pending = original.LoadAsync(request, CancellationToken.None); WaitBlocked(observer, blocker); Check(!pending.IsCompleted, "Stale ledger read was not pending at observed lock."); return pending;
        }
        internal void VerifyStale(Task<GeneralLedgerReadResult> pending)
        {
            // The original session must already report not current, meaning the actor was
            // reauthenticated after the read began.
            Check(!original.IsCurrent, "Same-user reauthentication retained old ledger root.");
            // The delayed SQL result must be rejected with UnauthorizedAccessException when it
            // arrives, rather than delivered to the caller.
            bool denied = false; try { Await(pending); } catch (UnauthorizedAccessException) { denied = true; }
            Check(denied, "Actual delayed SQL ledger result escaped post-read authorization after reauthentication.");
            Console.WriteLine("PASS owned ledger stale SQL response denied: same-user actual reauthentication while command waited in observed blocker chain; old result not delivered.");
        }
        internal void VerifyFresh()
        {
            // A session created after reauthentication must be current and must return exactly the
            // seed-derived result for the default request.
            GeneralLedgerReadSession fresh = ApplicationServices.CreateGeneralLedgerReadSession(); Check(fresh.IsCurrent, "Fresh ledger root is not authorized."); VerifyResult(request, Await(fresh.LoadAsync(request, CancellationToken.None))); VerifyUnchanged();
        }
        internal void VerifySignedOut()
        {
            // With no one signed in, the factory still returns a session, but IsCurrent must be
            // false.
            GeneralLedgerReadSession anonymous = ApplicationServices.CreateGeneralLedgerReadSession(); Check(!anonymous.IsCurrent, "Anonymous ledger factory is current.");
            // Loading through that session must fault with InvalidOperationException. The Check
            // before the try throws the same type, so it is placed outside the try to keep its
            // failure from counting as a denial.
            bool denied = false; try { Await(anonymous.LoadAsync(request, CancellationToken.None)); } catch (InvalidOperationException) { denied = true; } Check(denied, "Signed-out desktop ledger root was not denied.");
            Console.WriteLine("PASS owned ledger fresh recovery and signed-out factory denial; accounting rows unchanged, no journal/audit writes from reads.");
        }
        /// <summary>
        /// ReadSeed's fixed ORDER BY lets the two lists be compared index by index. Any added,
        /// removed, reordered or altered line fails.
        /// </summary>
        private void VerifyUnchanged() { List<Raw> after = ReadSeed(); Check(after.Count == seed.Count, "Ledger raw seed count changed."); for (int index = 0; index < seed.Count; index++) { Raw before = seed[index], final = after[index]; Check(before.Date == final.Date && before.Id == final.Id && before.Line == final.Line && before.Source == final.Source && before.Reference == final.Reference && before.Center == final.Center && before.CenterName == final.CenterName && before.Description == final.Description && before.Debit == final.Debit && before.Credit == final.Credit, "Ledger raw seed changed."); } }
        /// <summary>
        /// Uses two token-owned journals on the same day: the opening one, with SourceId equal to
        /// the token, and the period one, with SourceId equal to the token plus "-A". The opening
        /// journal is moved one day earlier so that a one-day request reads it as previous balance
        /// and the period journal as rows. A table lock stalls the reader between those two reads
        /// while a writer tries to add 1 to every amount. The reader must return all-old values and
        /// a fresh reader all-new values; everything is restored afterwards.
        /// </summary>
        internal void VerifyConcurrentSnapshot(string token, int openingId)
        {
            Check(QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(token) == database, "Ledger contention escaped owned QA.");
            string user = SessionContext.CurrentUser;
            // periodId and oldest are the period journal's id and date; initial is the opening
            // journal's date.
            List<OwnedAmount> amounts = new List<OwnedAmount>(); int periodId; DateTime initial, oldest;
            using (SqlConnection seedConnection = Database.CreateConnection())
            {
                seedConnection.Open(); Check(seedConnection.Database == database, "Contention seed escaped owned QA.");
                // The journals are filtered by QA source type, both source ids and the current
                // user as creator, so only this run's two documents qualify.
                using (SqlCommand command = new SqlCommand("SELECT JournalEntryId,EntryDate,SourceId FROM dbo.JournalEntriesTb WHERE SourceType=N'QAJournalAcceptance' AND SourceId IN(@Token,@Async) AND CreatedBy=@User ORDER BY SourceId", seedConnection))
                {
                    command.Parameters.Add("@Token", SqlDbType.NVarChar, 50).Value = token; command.Parameters.Add("@Async", SqlDbType.NVarChar, 50).Value = token + "-A"; command.Parameters.Add("@User", SqlDbType.NVarChar, 200).Value = user;
                    Dictionary<string, Tuple<int, DateTime>> documents = new Dictionary<string, Tuple<int, DateTime>>();
                    // Dictionary.Add throws if two journals share a SourceId.
                    using (SqlDataReader reader = command.ExecuteReader()) while (reader.Read()) documents.Add(reader.GetString(2), Tuple.Create(reader.GetInt32(0), reader.GetDateTime(1)));
                    // Exactly two documents must exist, and the token's document must be the one
                    // the caller passed as openingId.
                    Check(documents.Count == 2 && documents.ContainsKey(token) && documents.ContainsKey(token + "-A") && documents[token].Item1 == openingId, "Contention requires exactly the two owned posted sources.");
                    initial = documents[token].Item2; periodId = documents[token + "-A"].Item1; oldest = documents[token + "-A"].Item2;
                }
                // Both journals must start on the same day, so moving one back by a day cleanly
                // separates them.
                Check(initial.Date == oldest.Date, "Owned contention documents require a common initial day.");
                using (SqlCommand command = new SqlCommand("SELECT JournalEntryLineId,JournalEntryId,Debit,Credit FROM dbo.JournalEntryLinesTb WHERE JournalEntryId IN(@Opening,@Period) ORDER BY JournalEntryId,JournalEntryLineId", seedConnection))
                {
                    command.Parameters.Add("@Opening", SqlDbType.Int).Value = openingId; command.Parameters.Add("@Period", SqlDbType.Int).Value = periodId;
                    // Debit and Credit are read without null checks, so these lines are expected
                    // to carry both amounts.
                    using (SqlDataReader reader = command.ExecuteReader()) while (reader.Read()) amounts.Add(new OwnedAmount { Line = reader.GetInt32(0), Journal = reader.GetInt32(1), Debit = reader.GetDecimal(2), Credit = reader.GetDecimal(3) });
                }
            }
            // Each journal must have two one-sided lines whose Debit minus Credit sums to zero,
            // which means one debit line and one credit line of equal amount. The +1 delta keeps
            // each journal balanced only under that shape.
            Check(amounts.Count == 4 && amounts.GroupBy(row => row.Journal).All(group => group.Count()==2 && group.Sum(row => row.Debit - row.Credit)==0) && amounts.All(row => (row.Debit>0 && row.Credit==0) || (row.Credit>0 && row.Debit==0)), "Owned contention lines are not exactly two balanced two-line documents.");
            // An XML image of both headers and all their lines, used to prove exact restoration at
            // the end.
            string ownedSnapshot = OwnedSnapshot(token, user, openingId, periodId);
            // moved is the day before the period journal's day. dateChanged, writer and read tell
            // the finally block which cleanup and drains are needed.
            DateTime moved = oldest.Date.AddDays(-1); bool dateChanged = false; Task<int> writer = null; Task<GeneralLedgerReadResult> read = null;
            try
            {
                // dateChanged is set only after the compare-and-set update succeeds, so cleanup
                // never moves a date that was not moved.
                ChangeOwnedDate(token, user, openingId, initial, moved); dateChanged = true;
                // Created after the date move so that its seed and its expectations reflect the
                // moved opening journal.
                GeneralLedgerReadQaSelfTests scoped = Create(token, openingId);
                // A single-day request on the period journal's day, with previous balance and
                // opening entries included and no filters.
                GeneralLedgerReadRequest contended = new GeneralLedgerReadRequest(account, oldest.Date, oldest.Date, null, true, true, null);
                // Baseline totals, taken before any lock or writer, that the contended read must
                // reproduce exactly.
                GeneralLedgerReadResult oldResult = Await(scoped.original.LoadAsync(contended, CancellationToken.None));
                scoped.VerifyResult(contended, oldResult);
                using (SqlConnection observer = Database.CreateConnection()) using (SqlConnection blocker = Database.CreateConnection())
                {
                    observer.Open(); blocker.Open(); Check(observer.Database == database && blocker.Database == database, "Snapshot observer/blocker escaped owned QA.");
                    // The blocker's session id lets the server's request views identify what it is
                    // blocking.
                    int blockerSpid; using (SqlCommand command = new SqlCommand("SELECT @@SPID", blocker)) blockerSpid = Convert.ToInt32(command.ExecuteScalar());
                    Stopwatch elapsed = Stopwatch.StartNew();
                    using (SqlTransaction transaction = blocker.BeginTransaction()) {
                    bool rolledBack = false;
                        try
                        {
                        // TABLOCKX with HOLDLOCK takes an exclusive lock on the whole center table
                        // and keeps it until this transaction ends. WaitAtRowsSelect then requires
                        // the reader to be stuck on it at the rows SELECT, after the opening
                        // balance has already been read.
                        using (SqlCommand command = new SqlCommand("SELECT COUNT_BIG(*) FROM dbo.CostCentersTb WITH(TABLOCKX,HOLDLOCK)", blocker, transaction)) command.ExecuteScalar();
                        // The contended read starts only after the lock is held, so its rows phase
                        // is sure to block.
                        read = scoped.original.LoadAsync(contended, CancellationToken.None);
                        int readerSpid = WaitAtRowsSelect(observer, blockerSpid);
                        Check(!read.IsCompleted, "Rows-phase reader completed despite observed owned center lock.");
                        // The writer publishes its session id before it updates anything, so the
                        // main thread can watch it in the server's request views.
                        TaskCompletionSource<int> writerSession = new TaskCompletionSource<int>();
                        // Runs on the thread pool because this thread must keep polling, and it
                        // will block until the reader's transaction ends.
                        writer = Task.Run(() => WriteOwnedDelta(token, user, openingId, periodId, amounts, writerSession));
                        // The writer must be seen waiting on a lock held by the reader's session,
                        // and must not have committed yet.
                        int writerSpid = Await(writerSession.Task); WaitForWriter(observer, writerSpid, readerSpid); Check(!writer.IsCompleted, "Concurrent writer committed before serializable reader completed.");
                        // Releasing the center lock lets the reader finish its rows SELECT while
                        // the writer is still blocked behind it. rolledBack keeps the inner
                        // finally from rolling back a second time.
                        transaction.Rollback(); rolledBack = true;
                        GeneralLedgerReadResult completed = Await(read); scoped.VerifyResult(contended, completed);
                        // All four totals must equal the baseline. A reader that read the old
                        // opening balance but new period amounts would fail here.
                        Check(completed.PreviousBalance == oldResult.PreviousBalance && completed.PeriodDebit == oldResult.PeriodDebit && completed.PeriodCredit == oldResult.PeriodCredit && completed.EndingBalance == oldResult.EndingBalance, "Reader mixed an old opening balance with modified period values.");
                        // SetOwnedAmount's count is summed over the four lines, and all four were
                        // updated in one committed transaction.
                        Check(Await(writer) == 4, "Concurrent writer did not atomically update exactly four owned lines.");
                        // A new instance rereads the seed and creates a new session, so it
                        // observes the committed amounts.
                        GeneralLedgerReadQaSelfTests next = Create(token, openingId); GeneralLedgerReadResult newResult = Await(next.original.LoadAsync(contended, CancellationToken.None)); next.VerifyResult(contended, newResult);
                        // The expected deltas are: previous +1, period debit +1, period credit
                        // unchanged, and ending +2. This assumes the account's line is the debit
                        // side in both journals, since each positive side grows by 1.
                        Check(newResult.PreviousBalance == oldResult.PreviousBalance + 1M && newResult.PeriodDebit == oldResult.PeriodDebit + 1M && newResult.PeriodCredit == oldResult.PeriodCredit && newResult.EndingBalance == oldResult.EndingBalance + 2M, "Fresh reader did not receive the complete committed new opening/period values.");
                        Console.WriteLine("PASS owned ledger concurrent snapshot: reader=" + readerSpid + "; writer=" + writerSpid + "; rowsBlocker=" + blockerSpid + "; fixture_elapsed_ms=" + elapsed.ElapsedMilliseconds + "; opening and rows old together, writer blocked on reader then committed four balanced owned lines, fresh root sees both deltas; no mixed result. Artificial contention timing is not product performance.");
                } finally { if (!rolledBack) transaction.Rollback(); }
            }
                }
            }
            finally { if (read != null) try { Await(read); } catch (Exception exception) { Console.WriteLine("Owned snapshot read drain: " + exception.GetType().Name); } if (writer != null) try { Await(writer); } catch (Exception exception) { Console.WriteLine("Owned snapshot writer drain: " + exception.GetType().Name); } if (dateChanged) { RestoreOwnedAmounts(token, user, openingId, periodId, amounts); ChangeOwnedDate(token, user, openingId, moved, initial); } }
            // Header and line XML must match the pre-test image exactly after the amounts and date
            // are restored.
            Check(OwnedSnapshot(token, user, openingId, periodId) == ownedSnapshot, "Owned contention header/line values did not restore exactly.");
            // The seed must also match, confirming the restore covered everything this instance
            // reads.
            VerifyUnchanged(); Console.WriteLine("PASS owned ledger snapshot restoration: exact original header/line XML and raw ledger seed restored; no additional journal or audit, source unchanged checked by outer gate.");
        }
        /// <summary>
        /// Polls every 10 ms for up to 8 seconds for a ledger request that the blocker session
        /// blocks directly. The SUBSTRING uses the request's byte offsets, halved for nvarchar,
        /// with -1 meaning the end of the batch, to extract the statement currently running. That
        /// statement must begin with the rows SELECT. The session id is returned so that
        /// WaitForWriter can check who the writer waits on.
        /// </summary>
        private int WaitAtRowsSelect(SqlConnection observer, int blocker)
        {
            Stopwatch elapsed = Stopwatch.StartNew();
            while (elapsed.Elapsed < TimeSpan.FromSeconds(8))
            {
                using (SqlCommand command = new SqlCommand(@"SELECT r.session_id,r.wait_type,SUBSTRING(t.text,r.statement_start_offset/2+1,
(CASE WHEN r.statement_end_offset=-1 THEN DATALENGTH(t.text) ELSE r.statement_end_offset END-r.statement_start_offset)/2+1)
FROM sys.dm_exec_requests r CROSS APPLY sys.dm_exec_sql_text(r.sql_handle) t
WHERE r.database_id=DB_ID() AND r.blocking_session_id=@Blocker AND r.wait_type LIKE N'LCK%'
AND t.text LIKE N'%DECLARE @OpeningBalance DECIMAL%'", observer))
                {
                    command.Parameters.Add("@Blocker", SqlDbType.Int).Value = blocker;
                    // Finding the wait at the rows SELECT, rather than at the opening-balance
                    // statement, shows that the first result set had already been computed before
                    // the stall.
                    using (SqlDataReader reader = command.ExecuteReader()) if (reader.Read()) { int session = Convert.ToInt32(reader[0]); string wait = reader.GetString(1); Check(reader.GetString(2).Trim().StartsWith("SELECT e.EntryDate", StringComparison.OrdinalIgnoreCase), "Owned snapshot wait was not at the rows SELECT after opening computation."); Check(!reader.Read(), "Multiple ledger readers entered the snapshot fixture."); Console.WriteLine("Owned ledger snapshot phase: reader=" + session + "; rowsBlocker=" + blocker + "; phase=rows-select; wait=" + wait + "; observed_ms=" + elapsed.ElapsedMilliseconds); return session; }
                }
                Thread.Sleep(10);
            }
            throw new TimeoutException("Actual ledger reader was not observed at its second SELECT under the owned center lock.");
        }
        /// <summary>
        /// Succeeds once the writer session is seen in a lock wait whose blocking session is the
        /// reader. A NULL scalar means no such row has appeared yet, so polling continues every 10
        /// ms for up to 8 seconds.
        /// </summary>
        private void WaitForWriter(SqlConnection observer, int writer, int reader)
        {
            Stopwatch elapsed = Stopwatch.StartNew();
            while (elapsed.Elapsed < TimeSpan.FromSeconds(8))
            {
                using (SqlCommand command = new SqlCommand("SELECT wait_type FROM sys.dm_exec_requests WHERE database_id=DB_ID() AND session_id=@Writer AND blocking_session_id=@Reader AND wait_type LIKE N'LCK%'", observer))
                {
                    command.Parameters.Add("@Writer", SqlDbType.Int).Value = writer; command.Parameters.Add("@Reader", SqlDbType.Int).Value = reader;
                    object wait = command.ExecuteScalar(); if (wait != null && wait != DBNull.Value) { Console.WriteLine("Owned ledger snapshot writer wait: writer=" + writer + "; reader=" + reader + "; wait=" + Convert.ToString(wait) + "; observed_ms=" + elapsed.ElapsedMilliseconds); return; }
                }
                Thread.Sleep(10);
            }
            throw new TimeoutException("Owned concurrent writer was not observed waiting on the serializable ledger reader.");
        }
        /// <summary>
        /// Publishes its own session id first, then updates all four lines in one transaction:
        /// opening journal lines first, then period lines, each by line id. If anything throws,
        /// TrySetException faults the id task so the main thread's Await ends immediately. It does
        /// nothing once the id was already set, and the rethrow faults the writer task itself.
        /// </summary>
        private int WriteOwnedDelta(string token, string user, int opening, int period, List<OwnedAmount> amounts, TaskCompletionSource<int> id)
        {
            try {
            using (SqlConnection connection = Database.CreateConnection())
            {
                connection.Open(); Check(connection.Database == database, "Writer escaped owned QA.");
                using (SqlCommand command = new SqlCommand("SELECT @@SPID", connection)) id.SetResult(Convert.ToInt32(command.ExecuteScalar()));
                using (SqlTransaction transaction = connection.BeginTransaction()) {
                    int updated = 0;
                    foreach (OwnedAmount amount in amounts.OrderBy(row => row.Journal == opening ? 0 : 1).ThenBy(row => row.Line))
                        updated += SetOwnedAmount(connection, transaction, token, user, opening, amount, true);
                    transaction.Commit(); return updated;
                }
            }
            }
            catch (Exception exception) { id.TrySetException(exception); throw; }
        }
        /// <summary>
        /// Writes the original amounts back in one transaction. SetOwnedAmount matches a line at
        /// either its old or its incremented amounts, so this works whether or not the writer
        /// committed.
        /// </summary>
        private void RestoreOwnedAmounts(string token, string user, int opening, int period, List<OwnedAmount> amounts)
        { using (SqlConnection connection = Database.CreateConnection()) { connection.Open(); Check(connection.Database == database, "Writer restoration escaped owned QA."); using (SqlTransaction transaction = connection.BeginTransaction()) { foreach (OwnedAmount amount in amounts) SetOwnedAmount(connection, transaction, token, user, opening, amount, false); transaction.Commit(); } } }
        /// <summary>
        /// Sets one owned line to its original amounts, or to its incremented amounts when delta is
        /// true. The WHERE accepts the line in either state, which makes repeating the call
        /// harmless, and it also requires the line's journal, QA source and creator. Exactly one
        /// row must change.
        /// </summary>
        private int SetOwnedAmount(SqlConnection connection, SqlTransaction transaction, string token, string user, int opening, OwnedAmount row, bool delta)
        {
            using (SqlCommand command = new SqlCommand(@"UPDATE l SET Debit=@Debit,Credit=@Credit FROM dbo.JournalEntryLinesTb l
JOIN dbo.JournalEntriesTb e ON e.JournalEntryId=l.JournalEntryId
WHERE l.JournalEntryLineId=@Line AND e.JournalEntryId=@Id AND e.SourceType=N'QAJournalAcceptance' AND e.SourceId=@Source AND e.CreatedBy=@User
AND ((l.Debit=@OldDebit AND l.Credit=@OldCredit) OR (l.Debit=@NewDebit AND l.Credit=@NewCredit))", connection, transaction))
            {
                // Only the positive side grows. Example: Debit 100 and Credit 0 become 101 and 0,
                // while Debit 0 and Credit 100 become 0 and 101.
                decimal newDebit = row.Debit + (row.Debit > 0 ? 1 : 0), newCredit = row.Credit + (row.Credit > 0 ? 1 : 0);
                // Caps a blocked update at 10 seconds instead of the default 30.
                command.CommandTimeout = 10;
                Money(command, "@Debit", delta ? newDebit : row.Debit); Money(command, "@Credit", delta ? newCredit : row.Credit); Money(command, "@OldDebit", row.Debit); Money(command, "@OldCredit", row.Credit); Money(command, "@NewDebit", newDebit); Money(command, "@NewCredit", newCredit);
                // The opening journal's source is the bare token and the period journal's is the
                // token plus "-A", which selects the right header for each line.
                command.Parameters.Add("@Line", SqlDbType.Int).Value = row.Line; command.Parameters.Add("@Id", SqlDbType.Int).Value = row.Journal; command.Parameters.Add("@Source", SqlDbType.NVarChar, 50).Value = token + (row.Journal == opening ? "" : "-A"); command.Parameters.Add("@User", SqlDbType.NVarChar, 200).Value = user;
                int changed = command.ExecuteNonQuery(); Check(changed == 1, "Amount mutation/restoration did not target exactly one known owned line."); return changed;
            }
        }
        /// <summary>
        /// Every amount parameter is typed as decimal(18,2), so all six compare and assign with the
        /// same precision and scale.
        /// </summary>
        private static void Money(SqlCommand command, string name, decimal value) { SqlParameter parameter = command.Parameters.Add(name, SqlDbType.Decimal); parameter.Precision=18; parameter.Scale=2; parameter.Value=value; }
        /// <summary>
        /// Compare-and-set on the entry date: the update applies only if the date still equals
        /// expected. It matches only the journal whose SourceId is the bare token, so only the
        /// opening document can be moved. Exactly one row must change.
        /// </summary>
        private void ChangeOwnedDate(string token, string user, int opening, DateTime expected, DateTime date) { using (SqlConnection connection = Database.CreateConnection()) { connection.Open(); Check(connection.Database == database, "Date mutation escaped owned QA."); using (SqlCommand command = new SqlCommand("UPDATE dbo.JournalEntriesTb SET EntryDate=@Date WHERE JournalEntryId=@Id AND SourceType=N'QAJournalAcceptance' AND SourceId=@Source AND CreatedBy=@User AND EntryDate=@Expected", connection)) { command.Parameters.Add("@Date", SqlDbType.DateTime).Value = date; command.Parameters.Add("@Expected", SqlDbType.DateTime).Value = expected; command.Parameters.Add("@Id", SqlDbType.Int).Value = opening; command.Parameters.Add("@Source", SqlDbType.NVarChar, 50).Value = token; command.Parameters.Add("@User", SqlDbType.NVarChar, 200).Value = user; Check(command.ExecuteNonQuery() == 1, "Owned date mutation/restoration did not match exact original document."); } } }
        /// <summary>
        /// Concatenates two XML images into one string: the two owned headers, each matched by its
        /// own id and SourceId pair under the QA source type and creator, and then every line of
        /// both journals ordered by line id.
        /// </summary>
        private string OwnedSnapshot(string token, string user, int opening, int period)
        {
            using (SqlConnection connection = Database.CreateConnection()) { connection.Open(); Check(connection.Database == database, "Owned snapshot escaped QA.");
                using (SqlCommand command = new SqlCommand(@"SELECT CONVERT(nvarchar(max),(SELECT * FROM dbo.JournalEntriesTb
WHERE (JournalEntryId=@Opening AND SourceId=@Token OR JournalEntryId=@Period AND SourceId=@Async) AND SourceType=N'QAJournalAcceptance' AND CreatedBy=@User
ORDER BY JournalEntryId FOR XML RAW('r'),ROOT('headers'),TYPE))+
CONVERT(nvarchar(max),(SELECT * FROM dbo.JournalEntryLinesTb WHERE JournalEntryId IN(@Opening,@Period) ORDER BY JournalEntryLineId FOR XML RAW('r'),ROOT('lines'),TYPE))", connection))
                { command.Parameters.Add("@Opening", SqlDbType.Int).Value=opening; command.Parameters.Add("@Period", SqlDbType.Int).Value=period; command.Parameters.Add("@Token",SqlDbType.NVarChar,50).Value=token; command.Parameters.Add("@Async",SqlDbType.NVarChar,50).Value=token+"-A"; command.Parameters.Add("@User", SqlDbType.NVarChar, 200).Value=user; return Convert.ToString(command.ExecuteScalar()); }
            }
        }
        /// <summary>
        /// Times three busy accounts through the legacy service and the current session, with
        /// parity checked on every pair. It writes ledger-read-performance.xml and
        /// ledger-read-plans.xml into the owned artifact directory and finally confirms the seed is
        /// untouched.
        /// </summary>
        internal void VerifyReadPerformance(string token)
        {
            Check(QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(token) == database, "Ledger measurement escaped owned QA.");
            // Allocation counters are only available after monitoring is switched on.
            AppDomain.MonitoringIsEnabled = true;
            // The trailing separator is removed so GetParent returns the directory above the
            // application folder rather than that same folder.
            DirectoryInfo artifact = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // Reports are written only into a directory whose name carries this run's token.
            Check(artifact != null && artifact.Name == "qa-journal-posting-" + token, "Ledger measurement artifact directory is not owned.");
            List<GeneralLedgerReadRequest> corpus = new List<GeneralLedgerReadRequest>();
            using (SqlConnection connection = Database.CreateConnection()) { connection.Open(); Check(connection.Database == database, "Ledger corpus escaped owned QA.");
                // Picks the three accounts with the most lines, with ties broken by code. Each
                // window uses the constructor's rule: at most 30 days after the first entry, up to
                // the last entry's day.
                using (SqlCommand command = new SqlCommand(@"SELECT TOP (3) l.AccountCode,MIN(e.EntryDate),MAX(e.EntryDate)
FROM dbo.JournalEntryLinesTb l JOIN dbo.JournalEntriesTb e ON e.JournalEntryId=l.JournalEntryId
GROUP BY l.AccountCode ORDER BY COUNT_BIG(*) DESC,l.AccountCode", connection)) using (SqlDataReader reader = command.ExecuteReader())
                    while (reader.Read()) { DateTime start = reader.GetDateTime(1).Date, end = reader.GetDateTime(2).Date; corpus.Add(new GeneralLedgerReadRequest(reader.GetString(0), start.AddDays(Math.Min(30, (end-start).Days)), end, null, true, true, null)); }
            }
            // The report expects exactly three accounts, so a smaller database fails here.
            Check(corpus.Count == 3, "Ledger performance requires three existing account samples.");
            GeneralLedgerReadSession scoped = ApplicationServices.CreateGeneralLedgerReadSession(); Check(scoped.IsCurrent, "Ledger measurement session is not current.");
            // Measurement runs on a worker thread with no UI synchronization context, so its
            // blocking GetResult calls don't depend on the message loop that Await pumps here.
            XElement report = Await(Task.Run(() => MeasureCorpus(scoped, corpus, token)));
            string path = Path.Combine(artifact.FullName, "ledger-read-performance.xml"); report.Save(path);
            CaptureLedgerPlans(token, Path.Combine(artifact.FullName, "ledger-read-plans.xml"));
            VerifyUnchanged(); Console.WriteLine("OBSERVED owned ledger read performance: three accounts, two paired warmups each, ten alternating legacy/current rounds each; exact row/previous parity every pair; within15Percent=" + (string)report.Attribute("within15Percent") + "; report=" + path + "; no SQL writes, UI rendering/lock-duration acceptance remains separate.");
        }
        /// <summary>
        /// For each account: two untimed warmup pairs, then ten timed pairs that alternate which
        /// path runs first, with every pair compared cell by cell. Ten diagnostic rounds follow and
        /// do not count toward acceptance. Per account, current median and p95 must stay within 15%
        /// of legacy, and separately within legacy plus 1 ms.
        /// </summary>
        private static XElement MeasureCorpus(GeneralLedgerReadSession session, List<GeneralLedgerReadRequest> corpus, string token)
        {
            XElement report = new XElement("OwnedLedgerReadPerformance", new XAttribute("token", token), new XAttribute("utc", DateTime.UtcNow.ToString("O")), new XAttribute("rounds", 10), new XAttribute("warmupPairs", 2), new XAttribute("scope", "SQL read plus projection on one worker; no UI paint/input"), new XAttribute("p95Method", "nearest rank, ten samples: maximum"));
            bool maximumPass = true, absolutePass = true;
            // A repository built directly on the connection string. It is used only in the
            // diagnostic rounds, outside the session.
            string batch = Database.ConnectionString; SqlGeneralLedgerReadRepository legacyRepository = new SqlGeneralLedgerReadRepository(() => new SqlConnection(batch));
            foreach (GeneralLedgerReadRequest request in corpus)
            {
                // Warmups alternate the order too, so both paths get warmed before timing starts.
                for (int warmup = 0; warmup < 2; warmup++) using (BenchPair pair = MeasurePair(session, request, warmup % 2 == 0)) ComparePair(pair);
                List<double> legacy = new List<double>(), current = new List<double>(), directOnly = new List<double>(); XElement samples = new XElement("Samples"); XElement diagnostics = new XElement("Diagnostics", new XAttribute("scope", "after all ten timed pairs for this account; excluded from acceptance"));
                int rows = 0;
                // round 0 runs legacy first, round 1 current first, and so on, so each path runs
                // first five times.
                for (int round = 0; round < 10; round++)
                    using (BenchPair pair = MeasurePair(session, request, round % 2 == 0))
                    { ComparePair(pair); rows = pair.Current.Rows.Rows.Count; legacy.Add(pair.LegacyMs); current.Add(pair.CurrentMs); samples.Add(new XElement("Pair", new XAttribute("round", round+1), new XAttribute("first", round % 2 == 0 ? "Legacy" : "Current"), new XAttribute("legacyMs", Number(pair.LegacyMs)), new XAttribute("currentMs", Number(pair.CurrentMs)), new XAttribute("currentReadMs", Number(pair.ReadMs)), new XAttribute("projectionMs", Number(pair.ProjectionMs)), new XAttribute("legacyGcBefore", pair.LegacyGcBefore), new XAttribute("legacyGcAfter", pair.LegacyGcAfter), new XAttribute("currentGcBefore", pair.CurrentGcBefore), new XAttribute("currentGcAfter", pair.CurrentGcAfter), new XAttribute("legacyAllocatedBytes", pair.LegacyAllocatedBytes), new XAttribute("currentAllocatedBytes", pair.CurrentAllocatedBytes), new XAttribute("readAllocatedBytes", pair.ReadAllocatedBytes), new XAttribute("projectionAllocatedBytes", pair.ProjectionAllocatedBytes))); }
                // One pair is measured once and reused as the expected data for all ten diagnostic
                // rounds.
                using (BenchPair warm = MeasurePair(session, request, true)) for (int round = 0; round < 10; round++)
                {
                    ComparePair(warm);
                    // Times the repository call plus its projection through
                    // GeneralLedgerPresentation.ToTable, then compares that table with the warm
                    // pair's current result.
                    Stopwatch repositoryWrapper = Stopwatch.StartNew();
                    GeneralLedgerReadResult legacyRepositoryResult = legacyRepository.LoadAsync(request, CancellationToken.None).GetAwaiter().GetResult();
                    using (System.Data.DataTable table = GeneralLedgerPresentation.ToTable(legacyRepositoryResult, false)) {
                    directOnly.Add(repositoryWrapper.Elapsed.TotalMilliseconds);
                    ComparePair(new BenchPair { Legacy = warm.Current, Current = new GeneralLedgerQueryResult(table, legacyRepositoryResult.PreviousBalance) });
                    }
                    // Averages ten IsCurrent calls to show what the session's context check costs
                    // per call.
                    Stopwatch contextCheck = Stopwatch.StartNew(); for (int repeat = 0; repeat < 10; repeat++) Check(session.IsCurrent, "Timing root context changed."); double contextMs = contextCheck.Elapsed.TotalMilliseconds / 10;
                    // The first call runs the batch text as stored; the second runs it with lines
                    // trimmed and joined by spaces. The second element is renamed
                    // CompactSqlReadPhases so the two can be told apart in the report.
                    XElement compactPhases = MeasureReadPhases(batch, request, warm.Current, token).GetAwaiter().GetResult(); XElement canonicalPhases = MeasureReadPhases(batch, request, warm.Current, token, true).GetAwaiter().GetResult(); canonicalPhases.Name = "CompactSqlReadPhases";
                    diagnostics.Add(new XElement("Round", new XAttribute("round", round+1), new XAttribute("directRepositoryMs", Number(directOnly.Last())), new XAttribute("contextCheckMs", Number(contextMs)), compactPhases, canonicalPhases));
                }
                double medianLegacy = Median(legacy), medianCurrent = Median(current), p95Legacy = P95(legacy), p95Current = P95(current);
                // A zero legacy baseline would make the ratios meaningless, so it stops the run.
                Check(medianLegacy > 0 && p95Legacy > 0, "Ledger timing baseline is not measurable.");
                // Example: legacy median 10 ms and current 11.2 ms gives a ratio of 1.12, which
                // passes. The p95 values must pass the same way.
                bool ratioPass = medianCurrent <= medianLegacy*1.15 && p95Current <= p95Legacy*1.15;
                maximumPass &= ratioPass;
                // Using the same example, the absolute budget is 10 + 1 = 11 ms, so current at
                // 11.2 ms fails this check even though it passes the ratio check.
                bool fixtureAbsolutePass = medianCurrent <= medianLegacy + 1 && p95Current <= p95Legacy + 1;
                absolutePass &= fixtureAbsolutePass;
                List<double> noTransaction = new List<double>();
                // Ten reads that skip the transaction give a median. Subtracting it from the
                // current median yields readTransactionOverheadMs.
                for (int index = 0; index < 10; index++) noTransaction.Add(MeasureTableReadWithoutTransaction(batch, request));
                double medianNoTransaction = Median(noTransaction);
                report.Add(new XElement("Account", new XAttribute("code", request.AccountCode), new XAttribute("from", request.FromDate.ToString("O")), new XAttribute("to", request.ToDate.ToString("O")), new XAttribute("rows", rows), new XAttribute("legacyMedianMs", Number(medianLegacy)), new XAttribute("currentMedianMs", Number(medianCurrent)), new XAttribute("legacyP95Ms", Number(p95Legacy)), new XAttribute("currentP95Ms", Number(p95Current)), new XAttribute("medianRatio", Number(medianCurrent/medianLegacy)), new XAttribute("p95Ratio", Number(p95Current/p95Legacy)), new XAttribute("within15Percent", ratioPass), new XAttribute("withinAbsoluteBudget", fixtureAbsolutePass), new XAttribute("absoluteBudgetMs", Number(1)), new XAttribute("directRepositoryMedianMs", Number(Median(directOnly))), new XAttribute("noTransactionMedianMs", Number(medianNoTransaction)), new XAttribute("readTransactionOverheadMs", Number(medianCurrent-medianNoTransaction)), samples, diagnostics));
            }
            // rawParity can be written as true because any mismatch would already have thrown. The
            // report-level flags are the AND of every account's flags.
            report.Add(new object[] { new XAttribute("rawParity", true), new XAttribute("within15Percent", maximumPass) }); report.Add(new XAttribute("withinAbsoluteBudget", absolutePass)); return report;
        }
        /// <summary>
        /// Reaches the repository's non-public CreateCommand and CreateLedgerTable by reflection
        /// and runs the same command without a transaction. It times opening the connection,
        /// executing the batch, reading the opening balance row and filling the table from the
        /// second result set. A renamed member would come back as a null MethodInfo and fail at
        /// Invoke.
        /// </summary>
        private static double MeasureTableReadWithoutTransaction(string connectionString, GeneralLedgerReadRequest request)
        {
            SqlGeneralLedgerReadRepository repository = new SqlGeneralLedgerReadRepository(() => new SqlConnection(connectionString));
            MethodInfo commandFactory = typeof(SqlGeneralLedgerReadRepository).GetMethod("CreateCommand", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo tableFactory = typeof(SqlGeneralLedgerReadRepository).GetMethod("CreateLedgerTable", BindingFlags.Static | BindingFlags.NonPublic);
            Stopwatch watch = Stopwatch.StartNew();
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                // The null argument is the transaction, so the command runs without one.
                using (SqlCommand command = (SqlCommand)commandFactory.Invoke(repository, new object[] { connection, null, request }))
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read()) reader.GetDecimal(0);
                    if (reader.NextResult())
                    {
                        // The row's nine values follow the rows result's column order, and DBNull
                        // stands in for the nullable text and amount columns.
                        DataTable table = (DataTable)tableFactory.Invoke(null, null);
                        while (reader.Read()) table.Rows.Add(reader.GetDateTime(0), reader.GetInt32(1), reader.IsDBNull(2) ? DBNull.Value : (object)reader.GetString(2), reader.IsDBNull(3) ? DBNull.Value : (object)reader.GetString(3), reader.IsDBNull(4) ? DBNull.Value : (object)reader.GetString(4), reader.IsDBNull(5) ? DBNull.Value : (object)reader.GetString(5), reader.IsDBNull(6) ? DBNull.Value : (object)reader.GetDecimal(6), reader.IsDBNull(7) ? DBNull.Value : (object)reader.GetDecimal(7), reader.GetDecimal(8));
                    }
                }
            }
            return watch.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Measures both paths for one request in the given order. If either throws, tables already
        /// loaded into the pair are disposed before rethrowing.
        /// </summary>
        private static BenchPair MeasurePair(GeneralLedgerReadSession session, GeneralLedgerReadRequest request, bool legacyFirst)
        {
            BenchPair pair = new BenchPair();
            try { if (legacyFirst) { MeasureLegacy(pair, request); MeasureCurrent(pair, session, request); } else { MeasureCurrent(pair, session, request); MeasureLegacy(pair, request); } return pair; }
            catch { pair.Dispose(); throw; }
        }
        /// <summary>
        /// Formats the generation 0, 1 and 2 collection counts as three numbers separated by
        /// slashes; before and after values show collections during a measurement.
        /// </summary>
        private static string GcCounts() { return GC.CollectionCount(0) + "/" + GC.CollectionCount(1) + "/" + GC.CollectionCount(2); }
        /// <summary>
        /// Converts the request into the legacy query shape and times
        /// GeneralLedgerWorkspaceService.Load. The allocation figure covers the whole AppDomain, so
        /// allocations by other threads during the call are included.
        /// </summary>
        private static void MeasureLegacy(BenchPair pair, GeneralLedgerReadRequest request)
        { long beforeBytes = AppDomain.CurrentDomain.MonitoringTotalAllocatedMemorySize; pair.LegacyGcBefore = GcCounts(); Stopwatch legacyWatch = Stopwatch.StartNew(); pair.Legacy = GeneralLedgerWorkspaceService.Load(new GeneralLedgerQuery(request.AccountCode, request.FromDate, request.ToDate, request.SourceType, request.IncludePreviousBalance, request.IncludeOpeningEntries, request.CostCenterId)); pair.LegacyMs = legacyWatch.Elapsed.TotalMilliseconds; pair.LegacyAllocatedBytes = AppDomain.CurrentDomain.MonitoringTotalAllocatedMemorySize - beforeBytes; pair.LegacyGcAfter = GcCounts(); }

        /// <summary>
        /// Splits the current path into two parts. The read is LoadTableAsync, waited on
        /// synchronously. The projection wraps the table and previous balance in a
        /// GeneralLedgerQueryResult. CurrentMs and CurrentAllocatedBytes are the sums of the two
        /// parts.
        /// </summary>
        private static void MeasureCurrent(BenchPair pair, GeneralLedgerReadSession session, GeneralLedgerReadRequest request)
        { long beforeBytes = AppDomain.CurrentDomain.MonitoringTotalAllocatedMemorySize; pair.CurrentGcBefore = GcCounts(); Stopwatch currentWatch = Stopwatch.StartNew(); GeneralLedgerTableRead read = session.LoadTableAsync(request, CancellationToken.None).GetAwaiter().GetResult(); pair.ReadMs = currentWatch.Elapsed.TotalMilliseconds; long afterReadBytes = AppDomain.CurrentDomain.MonitoringTotalAllocatedMemorySize; pair.ReadAllocatedBytes = afterReadBytes - beforeBytes; currentWatch.Restart(); pair.Current = new GeneralLedgerQueryResult(read.Table, read.PreviousBalance); pair.ProjectionMs = currentWatch.Elapsed.TotalMilliseconds; pair.CurrentMs = pair.ReadMs + pair.ProjectionMs; pair.CurrentAllocatedBytes = AppDomain.CurrentDomain.MonitoringTotalAllocatedMemorySize - beforeBytes; pair.ProjectionAllocatedBytes = pair.CurrentAllocatedBytes - pair.ReadAllocatedBytes; pair.CurrentGcAfter = GcCounts(); }

        /// <summary>
        /// Requires the same previous balance, row count, column names, column types and order, and
        /// equal cells by object.Equals. DBNull equals DBNull, and decimals compare by value, so
        /// 1.0 equals 1.00.
        /// </summary>
        private static void ComparePair(BenchPair pair) { DataTable legacy = pair.Legacy.Rows, current = pair.Current.Rows; Check(pair.Legacy.PreviousBalance == pair.Current.PreviousBalance && legacy.Rows.Count == current.Rows.Count && legacy.Columns.Count == current.Columns.Count, "Ledger timed pair previous/count mismatch."); for (int column=0; column<legacy.Columns.Count; column++) Check(legacy.Columns[column].ColumnName == current.Columns[column].ColumnName && legacy.Columns[column].DataType == current.Columns[column].DataType, "Ledger timed pair schema changed."); for (int row=0; row<legacy.Rows.Count; row++) for (int column=0; column<legacy.Columns.Count; column++) Check(object.Equals(legacy.Rows[row][column], current.Rows[row][column]), "Ledger timed pair changed raw cell/order."); }

        private static void CaptureLedgerPlans(string token, string path)
        {
            XElement document = new XElement("OwnedLedgerCachedPlans", new XAttribute("token", token));
            // GetRawConstantValue reads the text of a const field. It is used to tell whether a
            // cached batch contains the repository's SQL verbatim.
            string needle = (string)typeof(SqlGeneralLedgerReadRepository).GetField("LedgerSql", BindingFlags.Static | BindingFlags.NonPublic).GetRawConstantValue();
            using (SqlConnection connection = Database.CreateConnection())
            {
                connection.Open(); Check(connection.Database == QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(token), "Plan diagnostic escaped owned QA.");
                // For each (table, column) pair, looks for an enabled, unfiltered unique index
                // with exactly one key column, which must be that column and non-nullable. All
                // three pairs must qualify.
                using (SqlCommand index = new SqlCommand(@"SELECT COUNT(*) FROM (VALUES(N'JournalEntryLinesTb',N'JournalEntryLineId'),(N'JournalEntriesTb',N'JournalEntryId'),(N'CostCentersTb',N'CostCenterId')) v(TableName,ColumnName)
WHERE EXISTS(SELECT 1 FROM sys.indexes i WHERE i.object_id=OBJECT_ID(N'dbo.'+v.TableName) AND i.is_unique=1 AND i.is_disabled=0 AND i.has_filter=0
AND (SELECT COUNT(*) FROM sys.index_columns k WHERE k.object_id=i.object_id AND k.index_id=i.index_id AND k.key_ordinal>0)=1
AND EXISTS(SELECT 1 FROM sys.index_columns k JOIN sys.columns c ON c.object_id=k.object_id AND c.column_id=k.column_id
WHERE k.object_id=i.object_id AND k.index_id=i.index_id AND k.key_ordinal=1 AND c.name=v.ColumnName AND c.is_nullable=0))", connection)) { Check(Convert.ToInt32(index.ExecuteScalar()) == 3, "Ledger line/header/center ordering joins are not backed by unique nonnullable keys."); }
                document.Add(new XAttribute("orderingKeysUnique", true));
                // The seed document is read from the same directory the plan report will be
                // written to, and must have been produced earlier for this token.
                XElement seedDocument = XElement.Load(Path.Combine(Path.GetDirectoryName(path), "ledger-plan-seed.xml"));
                // The seed must name this token, this database and account '1', and must record
                // zero lines for that account before the workload.
                Check((string)seedDocument.Attribute("token") == token && (string)seedDocument.Attribute("database") == connection.Database && (string)seedDocument.Attribute("account") == "1" && (long)seedDocument.Attribute("rowsBeforeWorkload") == 0, "Owned initial cold account snapshot is missing or mismatched.");
                using (SqlCommand count = new SqlCommand("SELECT COUNT_BIG(*) FROM dbo.JournalEntryLinesTb WHERE AccountCode=N'1'", connection)) document.Add(new XAttribute("cacheSeedRowsAfterOwnedWorkload", Convert.ToInt64(count.ExecuteScalar())));
                document.Add(new XAttribute("cacheSeedAccountHasNoLines", true));
                // Plan-cache rows from this database only, using the dbid plan attribute. The
                // offset SUBSTRING isolates each statement, and the rows are ordered by creation
                // time and offset.
                using (SqlCommand command = new SqlCommand(@"SELECT t.text,s.execution_count,s.total_worker_time,s.total_elapsed_time,s.creation_time,s.last_execution_time,p.query_plan,
SUBSTRING(t.text,(s.statement_start_offset/2)+1,((CASE s.statement_end_offset WHEN -1 THEN DATALENGTH(t.text) ELSE s.statement_end_offset END-s.statement_start_offset)/2)+1)
FROM sys.dm_exec_query_stats s
CROSS APPLY sys.dm_exec_sql_text(s.sql_handle) t
CROSS APPLY sys.dm_exec_query_plan(s.plan_handle) p
WHERE EXISTS(SELECT 1 FROM sys.dm_exec_plan_attributes(s.plan_handle) a WHERE a.attribute=N'dbid' AND CONVERT(int,a.value)=DB_ID())
AND t.text LIKE N'%DECLARE @OpeningBalance DECIMAL%' AND t.text LIKE N'%SELECT e.EntryDate%'
ORDER BY s.creation_time,s.statement_start_offset", connection))
                using (SqlDataReader reader = command.ExecuteReader()) while (reader.Read())
                    document.Add(new XElement("Statement", new XAttribute("productionBatch", reader.GetString(0).Contains(needle)), new XAttribute("executions", reader.GetInt64(1)), new XAttribute("workerUs", reader.GetInt64(2)), new XAttribute("elapsedUs", reader.GetInt64(3)), new XAttribute("created", reader.GetDateTime(4).ToString("O")), new XAttribute("lastExecution", reader.GetDateTime(5).ToString("O")), new XElement("Batch", reader.GetString(0)), new XElement("Sql", reader.GetString(7)), reader.IsDBNull(6) ? null : XElement.Parse(reader.GetString(6))));
            }
            // Some servers expose no plan rows to this login. In that case the report records the
            // reason and returns without failing the run.
            if (!document.Elements("Statement").Any())
            {
                document.Add(new XAttribute("captureStatus", "unavailable"), new XAttribute("captureReason", "SQL Server exposed no matching cached plan rows to this QA connection."));
                document.Save(path);
                Console.WriteLine("OBSERVED owned ledger plan capture unavailable: no matching cached plan rows were exposed; performance timing/parity remains separate and no plan acceptance is claimed.");
                return;
            }
            document.Save(path);
            // Keeps statements from the production batch whose own text starts with the rows
            // SELECT.
            List<XElement> rows = document.Elements("Statement").Where(row => (bool)row.Attribute("productionBatch") && ((string)row.Element("Sql")).TrimStart().StartsWith("SELECT e.EntryDate", StringComparison.Ordinal)).ToList();
            // A plan counts only if one of its ColumnReference elements shows @AccountCode
            // compiled with the value N'1'.
            Check(rows.Count > 0 && rows.Any(row => row.Descendants().Any(column => column.Name.LocalName == "ColumnReference" && (string)column.Attribute("Column") == "@AccountCode" && (string)column.Attribute("ParameterCompiledValue") == "N'1'")), "Actual production plan was not compiled for the empty regression account.");
            document.Add(new XAttribute("productionRowsPlanCaptured", true), new XAttribute("coldEmptyAccountPlanVerified", true)); document.Save(path);
        }

        /// <summary>
        /// Runs a copy of the repository's batch under a Serializable transaction and times each
        /// stage: open, begin, execute, opening read, NextResult, row reads, reader close and
        /// commit. Connection statistics add bytes and buffers sent and received. The rows are
        /// projected and compared with the expected result before the timings are returned as XML.
        /// ConfigureAwait(false) keeps continuations off any captured context, since the caller
        /// waits with GetResult.
        /// </summary>
        private static async Task<XElement> MeasureReadPhases(string connectionString, GeneralLedgerReadRequest request, GeneralLedgerQueryResult expected, string token, bool compact = false)
        {
            Stopwatch total = Stopwatch.StartNew(), phase = Stopwatch.StartNew();
            double open, begin, execute, opening, next, rowsRead, readerClose, commit;
            List<GeneralLedgerReadRow> rows = new List<GeneralLedgerReadRow>(); decimal previous;
            System.Collections.IDictionary statistics = null; int packetSize = 0, sqlCharacters = 0;
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync(CancellationToken.None).ConfigureAwait(false); open = phase.Elapsed.TotalMilliseconds;
                // Ownership is checked after the open timing is captured, so the check is kept out
                // of openMs.
                Check(connection.Database == QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(token), "Read-phase diagnostic escaped owned QA."); phase.Restart();
                using (SqlTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                using (SqlCommand command = connection.CreateCommand())
                {
                    begin = phase.Elapsed.TotalMilliseconds;
                    command.Transaction = transaction; command.CommandTimeout = 15;
                    command.CommandText = (string)typeof(SqlGeneralLedgerReadRepository).GetField("LedgerSql", BindingFlags.Static | BindingFlags.NonPublic).GetRawConstantValue();
                    // compact splits on CR and LF, drops empty lines, trims each line and joins
                    // the result with single spaces. Example: "SELECT a", a newline, then "   FROM
                    // b" becomes "SELECT a FROM b".
                    if (compact) command.CommandText = string.Join(" ", command.CommandText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()));
                    sqlCharacters = command.CommandText.Length;
                    packetSize = connection.PacketSize;
                    command.Parameters.Add("@AccountCode", SqlDbType.NVarChar, 20).Value = request.AccountCode;
                    command.Parameters.Add("@FromDate", SqlDbType.DateTime).Value = request.FromDate;
                    command.Parameters.Add("@ToDate", SqlDbType.DateTime).Value = request.ToDate;
                    // A null source filter or cost center is sent as DBNull rather than left out.
                    command.Parameters.Add("@SourceType", SqlDbType.NVarChar, 50).Value = (object)request.SourceType ?? DBNull.Value;
                    command.Parameters.Add("@IncludePreviousBalance", SqlDbType.Bit).Value = request.IncludePreviousBalance;
                    command.Parameters.Add("@IncludeOpeningEntries", SqlDbType.Bit).Value = request.IncludeOpeningEntries;
                    command.Parameters.Add("@CostCenterId", SqlDbType.Int).Value = (object)request.CostCenterId ?? DBNull.Value;
                    // Statistics are reset just before execution, so they cover only this batch.
                    connection.StatisticsEnabled = true; connection.ResetStatistics(); phase.Restart();
                    SqlDataReader reader = await command.ExecuteReaderAsync(CancellationToken.None).ConfigureAwait(false); execute = phase.Elapsed.TotalMilliseconds;
                    try {
                    // The first result set must contain one row holding the previous balance.
                    phase.Restart(); Check(await reader.ReadAsync(CancellationToken.None).ConfigureAwait(false), "Phase opening result missing."); previous = reader.GetDecimal(0); opening = phase.Elapsed.TotalMilliseconds;
                    phase.Restart(); Check(await reader.NextResultAsync(CancellationToken.None).ConfigureAwait(false), "Phase rows result missing."); next = phase.Elapsed.TotalMilliseconds;
                    phase.Restart(); while (await reader.ReadAsync(CancellationToken.None).ConfigureAwait(false)) rows.Add(new GeneralLedgerReadRow(reader.GetDateTime(0), reader.GetInt32(1), PhaseText(reader,2), PhaseText(reader,3), PhaseText(reader,4), PhaseText(reader,5), PhaseMoney(reader,6), PhaseMoney(reader,7), reader.GetDecimal(8))); rowsRead = phase.Elapsed.TotalMilliseconds;
                    } finally { phase.Restart(); reader.Dispose(); readerClose=phase.Elapsed.TotalMilliseconds; }
                    statistics = connection.RetrieveStatistics(); connection.StatisticsEnabled=false; phase.Restart(); transaction.Commit(); commit = phase.Elapsed.TotalMilliseconds; total.Stop(); }
            }
            // Projecting through the same presentation step as the repository path lets
            // ComparePair hold this copy to the timed result, so the phase timings describe a read
            // that gave identical data.
            using (System.Data.DataTable projected = GeneralLedgerPresentation.ToTable(new GeneralLedgerReadResult(rows, previous), false)) ComparePair(new BenchPair { Legacy = expected, Current = new GeneralLedgerQueryResult(projected, previous) });
            return new XElement("ReadPhases", new XAttribute("scope", "diagnostic clone of repository; not root benchmark"), new XAttribute("totalMs", Number(total.Elapsed.TotalMilliseconds)), new XAttribute("openMs", Number(open)), new XAttribute("beginMs", Number(begin)), new XAttribute("executeReaderMs", Number(execute)), new XAttribute("openingReadMs", Number(opening)), new XAttribute("nextResultMs", Number(next)), new XAttribute("rowsReadMs", Number(rowsRead)), new XAttribute("readerCloseMs", Number(readerClose)), new XAttribute("commitMs", Number(commit)), new XAttribute("packetSize", packetSize), new XAttribute("sqlCharacters", sqlCharacters), new XAttribute("bytesSent", statistics["BytesSent"]), new XAttribute("buffersSent", statistics["BuffersSent"]), new XAttribute("buffersReceived", statistics["BuffersReceived"]), new XAttribute("networkServerTimeMs", statistics["NetworkServerTime"]));
        }
        /// <summary>
        /// Returns null for a database NULL, otherwise the string.
        /// </summary>
        private static string PhaseText(SqlDataReader reader, int ordinal) { return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal); }
        /// <summary>
        /// Returns null for a database NULL, otherwise the decimal.
        /// </summary>
        private static decimal? PhaseMoney(SqlDataReader reader, int ordinal) { return reader.IsDBNull(ordinal) ? (decimal?)null : reader.GetDecimal(ordinal); }
        /// <summary>
        /// "R" with the invariant culture writes a value that reads back as the same double under
        /// any locale.
        /// </summary>
        private static string Number(double value) { return value.ToString("R", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Written for exactly ten samples: the median is the mean of the 5th and 6th sorted
        /// values. Example: 1 through 10 gives (5 + 6) / 2 = 5.5.
        /// </summary>
        private static double Median(IEnumerable<double> values) { double[] array=values.OrderBy(value => value).ToArray(); return (array[4]+array[5])/2; }
        /// <summary>
        /// Nearest rank for the 95th percentile of ten samples is rank 10, which is the maximum, as
        /// the report's p95Method attribute says.
        /// </summary>
        private static double P95(IEnumerable<double> values) { return values.OrderBy(value => value).ElementAt(9); }
        /// <summary>
        /// One owned line's original amounts and its ids, kept for both the +1 writer and the
        /// restore.
        /// </summary>
        private sealed class OwnedAmount { internal int Line, Journal; internal decimal Debit, Credit; }
        /// <summary>
        /// Holds one legacy/current measurement pair together with its timings, GC counts and
        /// allocation figures. Dispose frees whichever result tables were loaded.
        /// </summary>
        private sealed class BenchPair : IDisposable { internal GeneralLedgerQueryResult Legacy, Current; internal double LegacyMs,CurrentMs,ReadMs,ProjectionMs; internal string LegacyGcBefore,LegacyGcAfter,CurrentGcBefore,CurrentGcAfter; internal long LegacyAllocatedBytes,CurrentAllocatedBytes,ReadAllocatedBytes,ProjectionAllocatedBytes; public void Dispose() { if (Legacy != null) Legacy.Rows.Dispose(); if (Current != null) Current.Rows.Dispose(); } }
    }
}
