/*
 * Permission self-tests that run real SQL Server reads and WinForms journal editors against an
 * owned temporary QA database. Every test calls RequireOwnedTemporaryQa first, and most of them
 * compare a PermissionOwnedSnapshot taken at the start with one taken at the end, so any change to
 * financial or catalog rows fails the run. Voucher history is checked against two inserted fixture
 * rows, which a finally block deletes again. Journal reads are checked for denial through
 * VerifyOwnedQaBlockedRead and for real cancellation while a second connection holds an exclusive
 * table lock. Editor forms are checked to clear stale drafts and options after same-user
 * reauthentication and to recover fully when reloaded.
 */
using AntdUI;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    internal static partial class PermissionSelfTests
    {
        /// <summary>
        /// Inserts two vouchers tagged with an owner-specific marker, reads them back raw and
        /// through the voucher history service, checks field-by-field parity, ordering and type
        /// filters, then deletes exactly those rows.
        /// </summary>
        private static void VerifyOwnedQaVoucherHistoryRows(string ownerToken)
        {
            QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            // The snapshot is taken before any insert so that the final comparison proves cleanup
            // left no trace.
            string before = PermissionOwnedSnapshot(true);
            // Holds only ids whose INSERT returned, so the finally block never tries to delete a
            // row that was not created.
            List<int> inserted = new List<int>();
            List<int> fixtureJournals = new List<int>();
            // Maps each voucher id to the journal id it was linked to; the delete uses this
            // mapping as an extra match condition.
            Dictionary<int, int> journalById = new Dictionary<int, int>();
            // Notes carry this marker, which lets every later query and filter isolate the fixture
            // rows from real vouchers.
            string marker = "QA-History-" + ownerToken;
            int fixtureJournal;
            using (SqlConnection connection = Database.CreateConnection())
            using (SqlCommand command = connection.CreateCommand())
            {
                connection.Open();
                // Takes the two lowest journal ids with no voucher yet, so linking the fixtures
                // cannot collide with an existing voucher link.
                command.CommandText = "SELECT TOP(2) e.JournalEntryId FROM dbo.JournalEntriesTb e WHERE NOT EXISTS(SELECT 1 FROM dbo.AccountingVouchersTb v WHERE v.JournalEntryId=e.JournalEntryId) ORDER BY e.JournalEntryId";
                using (SqlDataReader reader = command.ExecuteReader()) { while (reader.Read()) fixtureJournals.Add(reader.GetInt32(0)); }
            }
            // Fails before anything is written if the database has fewer than two free journals.
            AssertAllowed("Two unlinked journal identities for read fixture", fixtureJournals.Count == 2);
            try
            {
                using (SqlConnection connection = Database.CreateConnection())
                {
                    connection.Open();
                    foreach (string type in new[] { "ReceiptExternal", "PaymentInternal" })
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "INSERT dbo.AccountingVouchersTb(VoucherDate,VoucherType,PartyName,AccountCode,Amount,Notes,JournalEntryId,CreatedBy) OUTPUT INSERTED.VoucherId VALUES(@Date,@Type,@Party,@Account,@Amount,@Notes,@Journal,@User)";
                        // ReceiptExternal is stamped at 12:34 today and PaymentInternal at 13:34
                        // today, so a newest-first ordering puts PaymentInternal first.
                        command.Parameters.Add("@Date", SqlDbType.DateTime).Value = DateTime.Today.AddHours(type == "ReceiptExternal" ? 12 : 13).AddMinutes(34);
                        command.Parameters.Add("@Type", SqlDbType.NVarChar, 50).Value = type;
                        // Only the receipt gets a party name, mixing Arabic and Latin text; the
                        // payment stores NULL, which tests null mapping.
                        command.Parameters.Add("@Party", SqlDbType.NVarChar, 200).Value = type == "ReceiptExternal" ? (object)"عميل Pharmacy 500 mg" : DBNull.Value;
                        command.Parameters.Add("@Account", SqlDbType.NVarChar, 20).Value = "1000";
                        SqlParameter amount = command.Parameters.Add("@Amount", SqlDbType.Decimal);
                        // 1250.37 with scale 2 makes the decimal round-trip exact, so the equality
                        // check below is meaningful.
                        amount.Precision = 18; amount.Scale = 2; amount.Value = 1250.37m;
                        command.Parameters.Add("@Notes", SqlDbType.NVarChar, 500).Value = marker;
                        command.Parameters.Add("@User", SqlDbType.NVarChar, 200).Value = "qa-history-reader";
                        // inserted.Count is 0 for the first type and 1 for the second, so each
                        // voucher takes its own journal from fixtureJournals.
                        fixtureJournal = fixtureJournals[inserted.Count];
                        command.Parameters.Add("@Journal", SqlDbType.Int).Value = fixtureJournal;
                        int id = Convert.ToInt32(command.ExecuteScalar());
                        inserted.Add(id);
                        journalById.Add(id, fixtureJournal);
                    }
                }
                DataTable raw = new DataTable();
                using (SqlConnection connection = Database.CreateConnection())
                using (SqlCommand command = connection.CreateCommand())
                {
                    // The raw query uses the same newest-first order the service result is
                    // expected to have, so rows can be compared index by index.
                    command.CommandText = "SELECT VoucherId,VoucherDate,VoucherType,PartyName,AccountCode,Amount,Notes,JournalEntryId,CreatedBy FROM dbo.AccountingVouchersTb WHERE Notes=@Marker ORDER BY VoucherDate DESC,VoucherId DESC";
                    command.Parameters.Add("@Marker", SqlDbType.NVarChar, 500).Value = marker;
                    using (SqlDataAdapter adapter = new SqlDataAdapter(command)) adapter.Fill(raw);
                }
                AssertAllowed("Voucher raw row fixture count", raw.Rows.Count == 2);
                VoucherHistoryReadSession session = ApplicationServices.CreateVoucherHistoryReadSession();
                // An empty type string requests every voucher type for today; the result is then
                // narrowed to the marker rows.
                IEnumerable<VoucherDocumentSnapshot> loaded = session.Service.LoadAsync(new VoucherHistoryReadRequest(DateTime.Today, DateTime.Today, string.Empty), session.Actor, CancellationToken.None).GetAwaiter().GetResult();
                VoucherDocumentSnapshot[] rows = loaded.Where(row => row.Notes == marker).ToArray();
                // Exactly two marker rows must come back, otherwise the index pairing below would
                // be meaningless.
                AssertAllowed("Voucher SQL row fixture order/count", rows.Length == 2);
                for (int index = 0; index < rows.Length; index++)
                {
                    VoucherDocumentSnapshot row = rows[index];
                    DataRow expected = raw.Rows[index];
                    string label = "Voucher full raw row parity " + index;
                    int expectedJournal = Convert.ToInt32(expected["JournalEntryId"]);
                    int? stableJournal = row.JournalEntryId;
                    // Compares all nine columns. The journal check also requires HasValue, so a
                    // null JournalEntryId cannot pass by defaulting to a matching 0.
                    AssertAllowed(label, row.VoucherId == Convert.ToInt32(expected["VoucherId"]) && row.Date == Convert.ToDateTime(expected["VoucherDate"]) && row.Type == Convert.ToString(expected["VoucherType"]) && row.PartyName == Convert.ToString(expected["PartyName"]) && row.AccountCode == Convert.ToString(expected["AccountCode"]) && row.Amount == Convert.ToDecimal(expected["Amount"]) && row.Notes == Convert.ToString(expected["Notes"]) && row.CreatedBy == Convert.ToString(expected["CreatedBy"]) && stableJournal.GetValueOrDefault() == expectedJournal && stableJournal.HasValue);
                }
                // ReceiptMulti has no fixture row, so it must return zero marker rows; every type
                // must also return only rows of the requested type.
                foreach (string type in new[] { "ReceiptExternal", "PaymentInternal", "ReceiptMulti" })
                {
                    IReadOnlyList<VoucherDocumentSnapshot> filtered = session.Service.LoadAsync(new VoucherHistoryReadRequest(DateTime.Today, DateTime.Today, type), session.Actor, CancellationToken.None).GetAwaiter().GetResult();
                    AssertAllowed("Voucher fixture type filter " + type, filtered.Count(row => row.Notes == marker) == (type == "ReceiptMulti" ? 0 : 1) && filtered.All(row => row.Type == type));
                }
                // The receipt and document checks reuse the marker, so they run while the fixture
                // rows still exist.
                VerifyOwnedQaReceiptInitialRows(ownerToken, marker);
                VerifyOwnedQaVoucherDocumentRows(ownerToken, marker);
                raw.Dispose();
            }
            finally
            {
                using (SqlConnection connection = Database.CreateConnection())
                {
                    connection.Open();
                    foreach (int id in inserted)
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        // The delete matches id, marker, creator and journal together, and exactly
                        // one affected row is asserted, so it cannot remove anything other than
                        // the fixture it inserted.
                        command.CommandText = "DELETE dbo.AccountingVouchersTb WHERE VoucherId=@Id AND Notes=@Marker AND CreatedBy=N'qa-history-reader' AND JournalEntryId=@Journal";
                        command.Parameters.Add("@Id", SqlDbType.Int).Value = id;
                        command.Parameters.Add("@Marker", SqlDbType.NVarChar, 500).Value = marker;
                        command.Parameters.Add("@Journal", SqlDbType.Int).Value = journalById[id];
                        AssertAllowed("Owned voucher raw fixture exact cleanup", command.ExecuteNonQuery() == 1);
                    }
                }
            }
            // Runs after the finally block, so it checks the state left by cleanup even when the
            // deletes succeeded only partly.
            AssertAllowed("Voucher row mapping fixture financial snapshot restored", before == PermissionOwnedSnapshot(true));
            Console.WriteLine("PASS owned voucher history rows: 2 temporary raw rows, 9 fields including Arabic/mixed text and NULL, order/type filters; exact cleanup and financial snapshot restored. This is a read fixture, not voucher posting acceptance.");
        }

        /// <summary>
        /// Picks an existing balanced journal, checks that each of its four source tables yields
        /// the saved-journal denial, checks real SQL cancellation on JournalEntriesTb, then reads
        /// it through the desktop service.
        /// </summary>
        private static void VerifyOwnedQaSavedJournalRead(string user, string password, string employeeId, string ownerToken)
        {
            QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            int id;
            using (SqlConnection connection = Database.CreateConnection())
            {
                connection.Open();
                using (SqlCommand command = connection.CreateCommand())
                {
                    // Selects the lowest journal id with at least two lines, equal debit and
                    // credit totals, and a nonzero debit total. With no such journal ExecuteScalar
                    // returns null, Convert.ToInt32 gives 0, and the next assertion fails.
                    command.CommandText = "SELECT TOP(1) e.JournalEntryId FROM dbo.JournalEntriesTb e INNER JOIN dbo.JournalEntryLinesTb l ON l.JournalEntryId=e.JournalEntryId GROUP BY e.JournalEntryId HAVING COUNT(*)>=2 AND SUM(l.Debit)=SUM(l.Credit) AND SUM(l.Debit)>0 ORDER BY e.JournalEntryId";
                    id = Convert.ToInt32(command.ExecuteScalar());
                }
            }
            AssertAllowed("Saved journal fixture actual accepted id", id > 0);
            JournalDocumentReadRequest request = new JournalDocumentReadRequest(id);
            foreach (string table in new[] { "JournalEntriesTb", "JournalEntryLinesTb", "AccountsTb", "CostCentersTb" })
            {
                // The factory builds a new session each time it is invoked, so every check works
                // with the permission state that exists at that moment and not with a cached
                // session.
                VerifyOwnedQaBlockedRead("SavedJournal" + table, table,
                    () => { JournalDocumentReadSession session = ApplicationServices.CreateJournalDocumentReadSession(); return token => BoxInventoryQaRead(session.Service.LoadAsync(request, session.Actor, token)); }, "لا تملك صلاحية قراءة القيد المحفوظ.", user, password, employeeId, ownerToken);
            }
            JournalDocumentReadSession current = ApplicationServices.CreateJournalDocumentReadSession();
            VerifyOwnedSqlReadCancellation(ownerToken, "JournalEntriesTb", token => BoxInventoryQaRead(current.Service.LoadAsync(request, current.Actor, token)));
            // The desktop read is polled while Application.DoEvents pumps messages, so work posted
            // to the UI thread can run; it gives up after 30 seconds.
            Task<JournalDocumentSnapshot> read = JournalDocumentDesktopService.ReadAsync(id);
            Stopwatch timeout = Stopwatch.StartNew();
            while (!read.IsCompleted) { Application.DoEvents(); Thread.Sleep(1); if (timeout.ElapsedMilliseconds > 30000) throw new TimeoutException("Saved journal desktop read timed out."); }
            JournalDocumentSnapshot snapshot = read.GetAwaiter().GetResult();
            // At least two lines are required because the query above chose only journals with two
            // or more lines.
            AssertAllowed("Saved journal desktop root delivered correct complete document", snapshot.Id == id && snapshot.Lines.Count >= 2);
            Console.WriteLine("PASS owned saved journal: four SQL join-source lock/relogin rejections and fresh full DTO parity; actual SQL cancellation; desktop pinned read returns accepted id/lines. No write/native print.");
        }

        /// <summary>
        /// Runs the shared cancellation check against the journal editor lookup load while
        /// CurrencySettingsTb is locked.
        /// </summary>
        private static void VerifyOwnedJournalEditorSqlCancellation(string ownerToken)
        {
            JournalEditorReadSession session = ApplicationServices.CreateJournalEditorReadSession();
            VerifyOwnedSqlReadCancellation(ownerToken, "CurrencySettingsTb", token => BoxInventoryQaRead(session.Service.LoadAsync(session.Actor, token)));
        }

        /// <summary>
        /// Holds an exclusive lock on one table in an open transaction, starts the read, confirms
        /// it is waiting on that lock, cancels it, and requires cancellation to finish before the
        /// lock is released.
        /// </summary>
        private static void VerifyOwnedSqlReadCancellation(string ownerToken, string table, Func<CancellationToken, Task<object>> read)
        {
            // The table name is concatenated into the locking SQL, so only these three fixed names
            // are accepted.
            if (table != "CurrencySettingsTb" && table != "JournalEntriesTb" && table != "AccountingVouchersTb") throw new InvalidOperationException("Cancellation fixture table not permitted.");
            // The returned owned database name is compared with both connections' databases, so
            // locking cannot happen anywhere else.
            string owner = QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            string before = PermissionOwnedSnapshot(true);
            using (SqlConnection blocker = Database.CreateConnection())
            using (SqlConnection metadata = Database.CreateConnection())
            using (CancellationTokenSource cancellation = new CancellationTokenSource())
            {
                blocker.Open(); metadata.Open(); AssertAllowed("Journal cancel connections owned", blocker.Database == owner && metadata.Database == owner);
                int blockerSpid;
                // The blocker's session id is recorded so that blocked requests can be counted
                // against this session alone.
                using (SqlCommand command = blocker.CreateCommand()) { command.CommandText = "SELECT @@SPID"; blockerSpid = Convert.ToInt32(command.ExecuteScalar()); }
                using (SqlTransaction transaction = blocker.BeginTransaction())
                {
                    Task<object> task = null;
                    try
                    {
                        // TABLOCKX with HOLDLOCK inside the transaction keeps an exclusive table
                        // lock until rollback, so any read of the table has to wait.
                        using (SqlCommand command = blocker.CreateCommand()) { command.Transaction = transaction; command.CommandText = "SELECT COUNT_BIG(*) FROM dbo.[" + table + "] WITH(TABLOCKX,HOLDLOCK)"; command.ExecuteScalar(); }
                        task = read(cancellation.Token);
                        Stopwatch wait = Stopwatch.StartNew(); bool observed = false;
                        // Polls for up to 8 seconds until the metadata connection counts a request
                        // blocked behind the blocker; a read that completes first ends the loop
                        // without it being observed.
                        while (wait.ElapsedMilliseconds < 8000 && !task.IsCompleted)
                        {
                            if (CountOwnedQaBlockedRequests(metadata, blockerSpid, true) > 0) { observed = true; break; }
                            Thread.Sleep(10);
                        }
                        // Requires the read to be genuinely stuck on the lock; a read that
                        // finished or was never seen blocking would make the cancellation test
                        // vacuous.
                        AssertAllowed("Journal currency real SQL cancellation lock wait", observed && !task.IsCompleted);
                        cancellation.Cancel();
                        // The lock is still held while this loop runs, so completion within 5
                        // seconds can come only from the token and not from the lock being
                        // released.
                        wait.Restart(); while (!task.IsCompleted && wait.ElapsedMilliseconds < 5000) Thread.Sleep(10);
                        AssertAllowed("Journal SQL cancellation completes while blocker still held", task.IsCompleted);
                        // Task cancellation surfaces as OperationCanceledException;
                        // TaskCanceledException derives from it. Any result or other exception
                        // counts as failure.
                        bool cancelled = false; try { task.GetAwaiter().GetResult(); } catch (OperationCanceledException) { cancelled = true; }
                        AssertAllowed("Journal SQL cancellation observed, no result delivered", cancelled);
                        // After cancellation no request may still be waiting behind the blocker
                        // session.
                        AssertAllowed("Journal SQL cancellation leaves no blocked request", CountOwnedQaBlockedRequests(metadata, blockerSpid, false) == 0);
                    }
                    finally
                    {
                        // Cancelling again is harmless when the token is already cancelled;
                        // rolling back releases the lock, and no data changes because the
                        // transaction only read.
                        cancellation.Cancel(); transaction.Rollback();
                        // Gives a read that is still running up to 5 seconds to finish before the
                        // connections are disposed and the snapshot is compared.
                        if (task != null && !task.IsCompleted) { Stopwatch drain = Stopwatch.StartNew(); while (!task.IsCompleted && drain.ElapsedMilliseconds < 5000) Thread.Sleep(10); }
                    }
                }
            }
            AssertAllowed("Journal SQL cancellation financial/currency rows unchanged", before == PermissionOwnedSnapshot(true));
            Console.WriteLine("PASS owned actual SQL cancellation " + table + ": LCK_M wait, token cancels while lock remains held, no delivered result/blocked request, financial/currency snapshot unchanged.");
        }

        /// <summary>
        /// For both the Manual and OpeningEntry editor types, checks option parity with the lookup
        /// services, then checks that same-user reauthentication makes the open form refuse writes
        /// and clear itself, and that reloading restores it.
        /// </summary>
        private static void VerifyOwnedQaFullJournalEditor(string user, string password, string employeeId, string ownerToken)
        {
            QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            string before = PermissionOwnedSnapshot(true);
            // Pumps messages while waiting so form continuations on the UI thread can run, fails
            // after 30 seconds, rethrows any fault through GetResult, and pumps once more so
            // pending UI updates are applied.
            Action<Task> wait = task => { Stopwatch timer = Stopwatch.StartNew(); while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(1); if (timer.ElapsedMilliseconds > 30000) throw new TimeoutException("Owned journal editor read timed out."); } task.GetAwaiter().GetResult(); Application.DoEvents(); };
            foreach (string table in new[] { "AccountsTb", "CostCentersTb", "CurrencySettingsTb" })
            {
                VerifyOwnedQaBlockedRead("JournalEditor" + table, table, () => { JournalEditorReadSession session = ApplicationServices.CreateJournalEditorReadSession(); return token => BoxInventoryQaRead(session.Service.LoadAsync(session.Actor, token)); }, "لا تملك صلاحية قراءة خيارات القيد.", user, password, employeeId, ownerToken);
            }
            VerifyOwnedJournalEditorSqlCancellation(ownerToken);
            foreach (string type in new[] { "Manual", "OpeningEntry" })
            {
                // Expected values are loaded fresh for each editor type so that both iterations
                // compare against current SQL data.
                JournalEntryLookupSnapshot expectedLookup = JournalEntryLookupService.Load();
                DataTable expectedCostCenters = AccountingLookupDesktopService.LoadCostCenters();
                // Each cost center becomes "id - name", for example row 3 named Main gives "3 -
                // Main", after a fixed leading option.
                string[] expectedCenterOptions = new[] { "بدون" }.Concat(expectedCostCenters.Rows.Cast<DataRow>().Select(r => Convert.ToString(r["CostCenterId"]) + " - " + Convert.ToString(r["CostCenterName"]))).ToArray();
                using (JournalEntriesForm form = new JournalEntriesForm("QA journal", type, false))
                {
                    // Forcing control creation and the window handle gives the form a live window
                    // before its async loads start.
                    form.CreateControl(); _ = form.Handle;
                    Task<bool> load = form.LoadInitialLookupsAsync(); wait(load);
                    BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
                    // The editor keeps its controls and line table in non-public instance fields,
                    // so they are read through reflection by field name.
                    Func<string, object> field = name => typeof(JournalEntriesForm).GetField(name, flags).GetValue(form);
                    ComboBox account = (ComboBox)field("account"); Select currency = (Select)field("currency"); TextBox description = (TextBox)field("headerDescription"); DataTable lines = (DataTable)field("lines"); ComboBox center = (ComboBox)field("costCenter");
                    AssertAllowed("Owned full/opening actual SQL option parity", load.Result && account.Items.Count > 0 && account.Items.Cast<string>().SequenceEqual(expectedLookup.Accounts) && currency.Items.Cast<string>().SequenceEqual(expectedLookup.Currencies) && currency.Text == expectedLookup.SystemCurrencyCode && center.Items.Cast<string>().SequenceEqual(expectedCenterOptions));
                    // A draft is typed before reauthenticating, so the next assertion can show
                    // that the stale draft is cleared.
                    description.Text = "مسودة قديمة 500 mg";
                    AuthenticatePermissionFixture(user, password, employeeId, "Manager");
                    int writerCalls = 0;
                    // The writer delegate only counts calls; writerCalls staying 0 proves the form
                    // denied the write before running it, and 700 would show up if it had run.
                    Task<int> denied = form.RunJournalWriteAsync(() => { writerCalls++; return Task.FromResult(700); }, false);
                    wait(denied);
                    // The denial must also empty the lines, description, account list and currency
                    // list, so no stale data stays visible.
                    AssertAllowed("Actual relogin full/opening cached editor denied before dispatch", denied.Result == 0 && writerCalls == 0 && lines.Rows.Count == 0 && description.Text.Length == 0 && account.Items.Count == 0 && currency.Items.Count == 0);
                    // Reloading after the denial must bring back the full options with an empty
                    // draft.
                    load = form.LoadInitialLookupsAsync(); wait(load);
                    AssertAllowed("Actual SQL full/opening recovery full options with blank draft", load.Result && lines.Rows.Count == 0 && description.Text.Length == 0 && account.Items.Cast<string>().SequenceEqual(expectedLookup.Accounts) && currency.Items.Cast<string>().SequenceEqual(expectedLookup.Currencies) && currency.Text == expectedLookup.SystemCurrencyCode && center.Items.Cast<string>().SequenceEqual(expectedCenterOptions));
                }
            }
            AssertAllowed("Owned full/opening retained editor/recovery no finance/catalog changes", before == PermissionOwnedSnapshot(true));
            Console.WriteLine("PASS owned SQL full/opening journal: actual accounts/currency full option parity, actual same-user reauthentication denies stale editor before dispatch, fresh recovery empty/full; no journal writes/native input. Pinned lookup SQL uses actual async accounts/currencies/active cost centers with cancellation.");
        }

        /// <summary>
        /// Drives the quick journal form through loading, same-user reauthentication and reloading,
        /// and checks old and fresh posting sessions with an unbalanced request that can never be
        /// written.
        /// </summary>
        private static void VerifyOwnedQaQuickJournalSession(string user, string password, string employeeId, string ownerToken)
        {
            QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            string before = PermissionOwnedSnapshot(true);
            // Waits up to 20 seconds per task while pumping messages, then rethrows any fault.
            Action<Task> wait = t => { DateTime deadline = DateTime.UtcNow.AddSeconds(20); while (!t.IsCompleted) { if (DateTime.UtcNow > deadline) throw new InvalidOperationException("Owned QA quick journal read timed out."); Application.DoEvents(); Thread.Sleep(1); } t.GetAwaiter().GetResult(); };
            // Starting at 2020-01-01 with today as the end gives the range used both for the
            // expected history and for the form's date pickers.
            DateTime from = new DateTime(2020, 1, 1), to = DateTime.Today;
            using (DataTable expectedHistory = JournalEntriesQuickReadService.Load(from, to, string.Empty))
            using (DataTable expectedAccounts = AccountingLookupDesktopService.LoadAccounts(true))
            using (JournalEntriesQuickForm form = new JournalEntriesQuickForm(false, null, text => { }))
            {
                // Forcing the handle creates the form's window before dates are set and loads
                // start.
                _ = form.Handle;
                AntdDateInput.SetDate((DatePicker)form.Controls.Find("quickJournalFromDate", true)[0], from);
                AntdDateInput.SetDate((DatePicker)form.Controls.Find("quickJournalToDate", true)[0], to);
                // Accounts are loaded before history, and the second load starts only after the
                // first has finished.
                wait(form.LoadQuickJournalAccountsAsync()); wait(form.RefreshQuickJournalHistoryAsync());
                DataGridView grid = (DataGridView)form.Controls.Find("accountingDataGrid", true)[0];
                ComboBox debit = (ComboBox)form.Controls.Find("quickJournalDebitAccount", true)[0], credit = (ComboBox)form.Controls.Find("quickJournalCreditAccount", true)[0];
                Input amount = (Input)form.Controls.Find("quickJournalAmount", true)[0]; TextBox description = (TextBox)form.Controls.Find("quickJournalDescription", true)[0];
                // Builds the expected combo text as "code - name", for example code 1000 with name
                // Cash gives "1000 - Cash".
                string[] expectedOptions = expectedAccounts.Rows.Cast<DataRow>().Select(row => Convert.ToString(row["AccountCode"]) + " - " + Convert.ToString(row["AccountName"])).ToArray();
                // History must have rows, otherwise grid.Rows[0] below would fail and the parity
                // check would prove nothing.
                AssertAllowed("Quick journal actual SQL full history and account parity", expectedHistory.Rows.Count > 0 && InventoryQaDataSnapshot(grid.DataSource) == InventoryQaDataSnapshot(expectedHistory) && debit.Items.Cast<string>().SequenceEqual(expectedOptions) && credit.Items.Cast<string>().SequenceEqual(expectedOptions));
                grid.CurrentCell = grid.Rows[0].Cells[0];
                AssertAllowed("Quick actual current row copy available", form.SelectedQuickHistoryText() != null);
                amount.Text = "17.50"; description.Text = "old draft Cash 500 mg";
                // This session is created before reauthentication, so it is the stale writer
                // tested below.
                JournalPostSession oldWriter = ApplicationServices.CreateJournalPostSession();
                AssertAllowed("Current journal posting policy initially allowed", oldWriter.IsCurrent);
                AuthenticatePermissionFixture(user, password, employeeId, "Manager");
                // Reauthentication by itself, without a reload, must clear the copy selection,
                // grid, both account lists and the draft inputs.
                AssertAllowed("Quick actual SQL relogin rejects old copy and clears editor/history/options", form.SelectedQuickHistoryText() == null && grid.Rows.Count == 0 && debit.Items.Count == 0 && credit.Items.Count == 0 && amount.Text.Length == 0 && description.Text.Length == 0);
                decimal staleAmount; string staleCurrency, staleError;
                AssertAllowed("Quick actual old editor input denied", !form.TryReadQuickManualInput(out staleAmount, out staleCurrency, out staleError));
                // One line with debit 1 and credit 0 is unbalanced, so a posting can never pass
                // validation and reach a write.
                JournalPostRequest unbalanced = new JournalPostRequest(DateTime.Now, "Manual", null, "QA no SQL validation", new[] { new JournalLineValues("1000", 1m, 0m, null, null) });
                // The old session must be denied by permission before validation is reached.
                ExpectEmployeeAdministrationDenied(() => oldWriter.Service.Post(unbalanced, oldWriter.Actor), "Old pinned journal posting session rejected before validation/SQL");
                JournalPostSession freshWriter = ApplicationServices.CreateJournalPostSession();
                // A fresh session passes the permission check and must fail only in domain
                // validation with InvalidOperationException.
                bool validationRejected = false; try { freshWriter.Service.Post(unbalanced, freshWriter.Actor); } catch (InvalidOperationException) { validationRejected = true; }
                AssertAllowed("Fresh pinned journal posting reaches domain validation without SQL write", freshWriter.IsCurrent && validationRejected);
                // Reloading after recovery must bring back the full history while the draft stays
                // empty.
                wait(form.LoadQuickJournalAccountsAsync()); wait(form.RefreshQuickJournalHistoryAsync());
                AssertAllowed("Quick fresh SQL recovery has empty editor and full history", amount.Text.Length == 0 && description.Text.Length == 0 && InventoryQaDataSnapshot(grid.DataSource) == InventoryQaDataSnapshot(expectedHistory));
                // Second round: a new draft is typed, then reauthentication is followed directly
                // by reloads, with no check of the cleared state in between.
                amount.Text = "18"; description.Text = "old options draft";
                AuthenticatePermissionFixture(user, password, employeeId, "Manager");
                wait(form.LoadQuickJournalAccountsAsync()); wait(form.RefreshQuickJournalHistoryAsync());
                // The direct reload must still drop the draft and restore full accounts and
                // history.
                AssertAllowed("Quick direct reload after SQL relogin clears draft and restores full data", amount.Text.Length == 0 && description.Text.Length == 0 && debit.Items.Cast<string>().SequenceEqual(expectedOptions) && InventoryQaDataSnapshot(grid.DataSource) == InventoryQaDataSnapshot(expectedHistory));
            }
            // Neither the denied post nor the rejected fresh post may change any financial or
            // catalog data.
            AssertAllowed("Quick journal SQL/relogin/denied post and granted validation do not change financial/catalog data", before == PermissionOwnedSnapshot(true));
            Console.WriteLine("PASS live QA quick journal: complete SQL accounts/history binding, real SQL same-user relogin denies retained copy/editor and old posting service, fresh recovery clears draft, granted posting reaches unbalanced validation; no journal writes/native input.");
        }
    }
}
