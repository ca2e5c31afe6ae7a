/*
 * Runs owned-QA self-tests on the detailed receipt form, the legacy voucher form and voucher
 * history reads. Each test starts with RequireOwnedTemporaryQa, and the first three compare a
 * financial snapshot taken before and after. The detailed-form test reads accounts, cost centers,
 * currencies and recent history straight from SQL and checks that the form shows the same values.
 * A separate connection then holds exclusive table locks so the form's reads really wait, and the
 * test checks that closing the form or a same-user relogin makes those stale reads fail. Forms are
 * shown far off-screen, so no native input is involved.
 */
namespace telvitia
{
	using PharmacyManagement.Application;
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SqlClient;
	using System.Diagnostics;
	using System.Drawing;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Windows.Forms;

    internal static partial class PermissionSelfTests
    {
        /// <summary>
        /// Checks the detailed receipt form's first load against independent queries. Then, for
        /// each of four tables and each close mode, it holds an exclusive lock and checks how a
        /// blocked reload is rejected.
        /// </summary>
        private static void VerifyOwnedQaReceiptInitial(string user, string password, string employeeId, string ownerToken)
        {
            QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            // Captured before any probe so the final comparison can show that none of the reads,
            // locks or relogins changed financial data.
            string before = PermissionOwnedSnapshot(true);
            // Pumps the message loop with DoEvents instead of blocking, so continuations posted
            // back to this UI thread can still run. It gives up after 30 seconds, and GetResult
            // then rethrows any fault from the task.
            Action<Task> wait = task =>
            {
                var sw = Stopwatch.StartNew();
                while (!task.IsCompleted)
                {
                    Application.DoEvents();
                    Thread.Sleep(1);
                    if (sw.ElapsedMilliseconds > 30000)
                        throw new TimeoutException("Owned detailed voucher options did not finish.");
                }
                task.GetAwaiter().GetResult();
            };

            var accounts = new List<string>();
            var centers = new List<string>();
            var currencies = new List<string>();
            // Ends up holding the code of the last row flagged IsSystemCurrency. The count check
            // that follows requires exactly one such row, so the value is unambiguous.
            string windowsUser = null;
            int systemCurrencyCount = 0;
            using (var source = Database.CreateConnection())
            {
                source.Open();
                using (var command = source.CreateCommand())
                {
                    // Formatted as "code - name" in code order, matching how the combo boxes list
                    // accounts.
                    command.CommandText = "SELECT AccountCode,AccountName FROM dbo.AccountsTb WHERE IsActive=1 ORDER BY AccountCode";
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                            accounts.Add(reader.GetString(0) + " - " + reader.GetString(1));
                    // Cost centers are ordered by name, not by id, and formatted as "id - name".
                    command.CommandText = "SELECT CostCenterId,CostCenterName FROM dbo.CostCentersTb WHERE IsActive=1 ORDER BY CostCenterName";
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                            centers.Add(reader.GetInt32(0) + " - " + reader.GetString(1));
                    // The system currency sorts first. A trimmed code already seen is skipped, so
                    // rows "USD " and "USD" yield one entry, kept at its first position.
                    command.CommandText = "SELECT CurrencyCode,IsSystemCurrency FROM dbo.CurrencySettingsTb ORDER BY IsSystemCurrency DESC,CountryNameAr";
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            string code = reader.GetString(0).Trim();
                            if (!currencies.Contains(code))
                                currencies.Add(code);
                            if (reader.GetBoolean(1))
                            {
                                windowsUser = code;
                                systemCurrencyCount++;
                            }
                        }
                }
            }
            AssertAllowed("Detailed voucher independent source contains one system currency", systemCurrencyCount == 1);

            using (var expected = new DataTable())
            {
                using (var source = Database.CreateConnection())
                using (var command = source.CreateCommand())
                {
                    // Builds the nine-column history the form should show: a fixed Arabic type
                    // label, NULL text replaced with empty strings, newest first, with VoucherId
                    // breaking date ties. If today is the 15th, the range runs from the 15th of
                    // last month at 00:00 up to, but not including, tomorrow at 00:00.
                    command.CommandText = @"
SELECT VoucherId,VoucherDate,N'قبض خارجي',ISNULL(PartyName,N''),ISNULL(AccountCode,N''),Amount,ISNULL(Notes,N''),JournalEntryId,ISNULL(CreatedBy,N'')
FROM dbo.AccountingVouchersTb WHERE VoucherType=N'ReceiptExternal' AND VoucherDate>=@From AND VoucherDate<@End ORDER BY VoucherDate DESC,VoucherId DESC";
                    command.Parameters.Add("@From", SqlDbType.DateTime2).Value = DateTime.Today.AddMonths(-1);
                    command.Parameters.Add("@End", SqlDbType.DateTime2).Value = DateTime.Today.AddDays(1);
                    using (var adapter = new SqlDataAdapter(command))
                        adapter.Fill(expected);
                }

                using (var form = new ReceiptVoucherForm("ReceiptExternal", true))
                {
                    form.ShowInTaskbar = false;
                    form.StartPosition = FormStartPosition.Manual;
                    form.Show();
                    // The form is moved off-screen only after Show, so it has real handles and
                    // runs its load logic while staying out of view.
                    form.Location = new Point(-20000, -20000);
                    var initial = form.LoadReceiptInitialAsync();
                    wait(initial);
                    // Find with searchAll walks nested containers. Single throws if the named
                    // control is missing or appears twice.
                    var accountList = form.Controls.Find("receiptVoucherPartyAccount", true).OfType<ComboBox>().Single();
                    var settlementList = form.Controls.Find("receiptVoucherSettlementAccount", true).OfType<ComboBox>().Single();
                    var costCenterList = form.Controls.Find("receiptVoucherCostCenter", true).OfType<ComboBox>().Single();
                    var currencyList = form.Controls.Find("receiptVoucherCurrency", true).OfType<ComboBox>().Single();
                    var history = form.Controls.Find("receiptVoucherHistory", true).OfType<DataGridView>().Single();
                    // The party and settlement lists must both equal the same active-account list,
                    // in the same order.
                    AssertAllowed("Detailed voucher full independent accounts/settlement parity", initial.Result &&
                        accountList.Items.Cast<string>().SequenceEqual(accounts) &&
                        settlementList.Items.Cast<string>().SequenceEqual(accounts));
                    // The cost-center list must be the fixed leading placeholder entry followed by
                    // every active center.
                    AssertAllowed("Detailed voucher full independent active centers parity", costCenterList.Items.Cast<string>()
                        .SequenceEqual(new[] { "بدون" }.Concat(centers)));
                    // The currency shown as selected must be the single system currency found
                    // above.
                    AssertAllowed("Detailed voucher full independent currencies/system parity", currencyList.Items.Cast<string>().SequenceEqual(currencies)
                        && currencyList.Text == windowsUser);
                    var actual = history.DataSource as DataTable;
                    AssertAllowed("Detailed voucher history independent shape", actual != null &&
                        actual.Columns.Count == 9 && actual.Rows.Count == expected.Rows.Count);
                    // Equals on boxed cell values also compares types, so an Int32 1 and an Int64
                    // 1, or a DateTime and its string form, count as different.
                    for (int r = 0; r < expected.Rows.Count; r++)
                        for (int c = 0; c < 9; c++)
                            AssertAllowed("Detailed voucher history raw cell " + r + ":" + c,
                                Equals(actual.Rows[r][c], expected.Rows[r][c]));
                    Console.WriteLine("PASS owned detailed voucher independent initial parity: accounts=" + accounts.Count +
                        ", active centers=" + centers.Count + ", currencies=" + currencies.Count + ", history rows=" + expected.Rows.Count +
                        " (nine fields, date/type filtering and order).");
                    form.Close();
                }

                // Eight probes in total: four tables times two close modes. Each gets fresh
                // connections and a fresh form, so no lock or session state carries over.
                foreach (string blockedTable in new[] { "AccountsTb", "CostCentersTb", "CurrencySettingsTb", "AccountingVouchersTb" })
                    foreach (bool closeDuringLockWait in new[] { false, true })
                        using (var blockedSource = Database.CreateConnection())
                        using (var observer = Database.CreateConnection())
                        using (var form = new ReceiptVoucherForm("ReceiptExternal", true))
                        {
                            Console.WriteLine("BEGIN owned detailed voucher SQL probe " + blockedTable + " close=" + closeDuringLockWait);
                            blockedSource.Open();
                            observer.Open();
                            // The lock holder's session id lets the observer connection count
                            // requests that are waiting behind this connection.
                            int blockedSpid; using (var command = blockedSource.CreateCommand()) { command.CommandText = "SELECT @@SPID"; blockedSpid = Convert.ToInt32(command.ExecuteScalar()); }
                            form.ShowInTaskbar = false;
                            form.StartPosition = FormStartPosition.Manual;
                            form.Show();
                            form.Location = new Point(-20000, -20000);
                            // A non-empty amount is entered so the relogin branch can later prove
                            // the draft was cleared.
                            var amount = form.Controls.Find("receiptVoucherAmount", true).OfType<AntdUI.Input>().Single();
                            amount.Text = "123.45";
                            var accountList = form.Controls.Find("receiptVoucherPartyAccount", true).OfType<ComboBox>().Single();
                            using (var transaction = blockedSource.BeginTransaction())
                            {
                                bool committed = false;
                                try
                                {
                                    using (var command = blockedSource.CreateCommand())
                                    {
                                        command.Transaction = transaction;
                                        // TABLOCKX with HOLDLOCK keeps an exclusive table lock
                                        // until the transaction ends, so any read of this table by
                                        // the form must wait. The table name comes only from the
                                        // fixed list above.
                                        command.CommandText = "SELECT COUNT_BIG(*) FROM dbo.[" + blockedTable + "] WITH(TABLOCKX,HOLDLOCK)";
                                        command.ExecuteScalar();
                                    }

                                    var reload = form.LoadReceiptInitialAsync();
                                    // Polls for up to 8 seconds. The loop stops when the observer
                                    // sees a request blocked by this session, or when the reload
                                    // finishes early; finishing early fails the assertion below.
                                    var waitWatch = Stopwatch.StartNew(); bool blocked = false;
                                    while (waitWatch.ElapsedMilliseconds < 8000)
                                    {
                                        Application.DoEvents();
                                        if (CountOwnedQaBlockedRequests(observer, blockedSpid, true) > 0) { blocked = true; break; }
                                        if (reload.IsCompleted) break;
                                        Thread.Sleep(5);
                                    }
                                    // While the load is pending, the account list must stay
                                    // disabled.
                                    AssertAllowed("Detailed voucher actual pending SQL lock " + blockedTable + " close=" + closeDuringLockWait,
                                        blocked && !reload.IsCompleted && !accountList.Enabled);
                                    // Close mode closes the form while the lock is still held. The
                                    // reload must then finish within 5 seconds, return false and
                                    // leave nothing waiting on the lock.
                                    if (closeDuringLockWait)
                                    {
                                        form.Close();
                                        waitWatch.Restart();
                                        while (!reload.IsCompleted && waitWatch.ElapsedMilliseconds < 5000) { Application.DoEvents(); Thread.Sleep(1); }
                                        AssertAllowed("Detailed voucher actual close completes under held lock " + blockedTable,
                                            form.IsDisposed && reload.IsCompleted);
                                        // Rethrows any fault, so the cancelled reload must end
                                        // with a plain false result rather than an exception.
                                        wait(reload);
                                        AssertAllowed("Detailed voucher close rejected delivery " + blockedTable,
                                            !reload.Result && CountOwnedQaBlockedRequests(observer, blockedSpid, false) == 0);
                                    }
                                    else
                                    {
                                        // Relogin happens before the lock is released, so the read
                                        // that completes afterwards belongs to the earlier session
                                        // and must be discarded. Setting committed stops the
                                        // finally block from rolling back a second time.
                                        AuthenticatePermissionFixture(user, password, employeeId, "Manager");
                                        transaction.Rollback(); committed = true;
                                        wait(reload);
                                        AssertAllowed("Detailed voucher rejects old SQL result after same-user login " + blockedTable,
                                            !reload.Result && !accountList.Enabled && accountList.Items.Count == 0);
                                        // After the rejection, a fresh load must re-enable the
                                        // list and show all accounts. The amount entered earlier
                                        // must be gone.
                                        var recovery = form.LoadReceiptInitialAsync();
                                        wait(recovery);
                                        AssertAllowed("Detailed voucher fresh options recover empty draft " + blockedTable,
                                            recovery.Result && accountList.Enabled && amount.Text.Length == 0 &&
                                            accountList.Items.Cast<string>().SequenceEqual(accounts));
                                        form.Close();
                                    }
                                }
                                finally { if (!committed) transaction.Rollback(); }
                            }
                            Console.WriteLine("PASS owned detailed voucher actual " + blockedTable + " SQL wait: " +
                                (closeDuringLockWait ? "Form.Close cancels before lock release; no waiting requests" :
                                "same-user SQL reauthentication rejects old options; empty draft recovery"));
                        }
            }

            // Every lock was taken only for reads and then rolled back, so the snapshot must match
            // exactly.
            AssertAllowed("Detailed voucher initial live probes leave financial snapshot unchanged", before == PermissionOwnedSnapshot(true));
            Console.WriteLine("PASS owned detailed voucher initial integrated SQL read/cancellation/session probes; financial snapshot unchanged; no native input or voucher posting.");
        }

        /// <summary>
        /// Repeats the close-under-lock probe on the legacy form. The AccountsTb lock blocks the
        /// option load and the AccountingVouchersTb lock blocks the history refresh, each tested
        /// with its own connections and form.
        /// </summary>
        private static void VerifyOwnedQaLegacyVoucherClose(string ownerToken)
        {
            QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            string before = PermissionOwnedSnapshot(true);
            foreach (string tableName in new[] { "AccountsTb", "AccountingVouchersTb" })
                using (var blockedSource = Database.CreateConnection())
                using (var observer = Database.CreateConnection())
                using (var form = new VoucherForm("ReceiptExternal", true))
                {
                    blockedSource.Open();
                    observer.Open();
                    int blockedSpid;
                    using (var command = blockedSource.CreateCommand()) { command.CommandText = "SELECT @@SPID"; blockedSpid = Convert.ToInt32(command.ExecuteScalar()); }
                    form.ShowInTaskbar = false;
                    form.StartPosition = FormStartPosition.Manual;
                    form.Show();
                    form.Location = new Point(-20000, -20000);
                    using (var transaction = blockedSource.BeginTransaction())
                    {
                        try
                        {
                            using (var command = blockedSource.CreateCommand())
                            {
                                command.Transaction = transaction;
                                command.CommandText = "SELECT COUNT_BIG(*) FROM dbo.[" + tableName + "] WITH(TABLOCKX,HOLDLOCK)";
                                command.ExecuteScalar();
                            }
                            // The task chosen must read the table being locked in this iteration,
                            // otherwise it would never block.
                            var readTask = tableName == "AccountsTb" ? form.LoadVoucherOptionsAsync() : form.RefreshVoucherHistoryAsync();
                            var waitWatch = Stopwatch.StartNew(); bool blocked = false;
                            while (waitWatch.ElapsedMilliseconds < 8000)
                            {
                                Application.DoEvents();
                                if (CountOwnedQaBlockedRequests(observer, blockedSpid, true) > 0) { blocked = true; break; }
                                if (readTask.IsCompleted) break;
                                Thread.Sleep(5);
                            }
                            // Same polling rule as the detailed probe: the read must still be
                            // pending and a real lock wait must be visible before the form is
                            // closed.
                            AssertAllowed("Live legacy voucher actual pending lock " + tableName, blocked && !readTask.IsCompleted);
                            form.Close();
                            waitWatch.Restart();
                            while (!readTask.IsCompleted && waitWatch.ElapsedMilliseconds < 5000) { Application.DoEvents(); Thread.Sleep(1); }
                            AssertAllowed("Live legacy voucher close completes cancelled read " + tableName, form.IsDisposed && readTask.IsCompleted);
                            // The cancelled read must complete without a fault, since any
                            // exception is rethrown here.
                            readTask.GetAwaiter().GetResult();
                            AssertAllowed("Live legacy voucher has no SQL wait while lock remains " + tableName,
                                CountOwnedQaBlockedRequests(observer, blockedSpid, false) == 0);
                        }
                        finally { transaction.Rollback(); }
                    }
                }
            AssertAllowed("Live legacy voucher close probes have no financial effect", before == PermissionOwnedSnapshot(true));
            Console.WriteLine("PASS owned actual legacy voucher close: account and history LCK_M waits cancelled by Form.Close while locks remained held; read tasks finished, no blocked requests; financial snapshot unchanged. No native input.");
        }

        /// <summary>
        /// Checks that a same-user relogin invalidates the legacy form's retained draft and
        /// history, and that a posting session created before the relogin is denied.
        /// </summary>
        private static void VerifyOwnedQaLegacyVoucherEditor(string user, string password, string employeeId, string ownerToken)
        {
            QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            string before = PermissionOwnedSnapshot(true);
            // Created before the relogin, so it stays tied to the earlier login. Later it must
            // report not current and be refused.
            VoucherPostSession writer = ApplicationServices.CreateVoucherPostSession();
            var accounts = new List<string>();
            using (var source = Database.CreateConnection())
            using (var command = source.CreateCommand())
            {
                source.Open();
                command.CommandText = "SELECT AccountCode,AccountName FROM dbo.AccountsTb WHERE IsActive=1 ORDER BY AccountCode";
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        accounts.Add(reader.GetString(0) + " - " + reader.GetString(1));
            }
            Action<Task> wait = task => {
                var sw = Stopwatch.StartNew();
                while (!task.IsCompleted)
                {
                    Application.DoEvents(); Thread.Sleep(1);
                    if (sw.ElapsedMilliseconds > 30000) throw new TimeoutException("Owned legacy voucher UI read timed out.");
                }
                task.GetAwaiter().GetResult();
            };
            using (var form = new VoucherForm("ReceiptExternal", true))
            {
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Show();
                form.Location = new Point(-20000, -20000);
                var load = form.LoadVoucherOptionsAsync();
                wait(load);
                var accountList = form.Controls.Find("legacyVoucherAccount", true).OfType<ComboBox>().Single();
                var amount = form.Controls.Find("legacyVoucherAmount", true).OfType<AntdUI.Input>().Single();
                var party = form.Controls.Find("legacyVoucherParty", true).OfType<TextBox>().Single();
                var date = form.Controls.Find("legacyVoucherDate", true).OfType<AntdUI.DatePicker>().Single();
                var itemEditor = form.Controls.Find("accountingDataEditor", true).Single();
                var grid = form.Controls.Find("accountingDataGrid", true).OfType<DataGridView>().Single();
                AssertAllowed("Live voucher active account full independent parity",
                    load.Result && accountList.Items.Cast<string>().SequenceEqual(accounts) && itemEditor.Enabled);

                // Non-default values are entered so clearing is observable; a date five days back
                // differs from the today default.
                amount.Text = "1250.37";
                party.Text = "مسودة Pharmacy";
                date.Value = DateTime.Today.AddDays(-5);
                AuthenticatePermissionFixture(user, password, employeeId, "Manager"); // same SQL principal fresh login
                AssertAllowed("Old pinned voucher writer denies without SQL", !writer.IsCurrent);
                // Attempts a one-unit post through the stale session. The helper expects a denial,
                // and the final snapshot confirms nothing was posted.
                ExpectEmployeeAdministrationDenied(() => writer.Service.Post(new VoucherPostRequest(
                    "ReceiptExternal", DateTime.Today, "QA", "1000", 1m, "", "1000", null), writer.Actor), "Old voucher writer session");
                // Invalidation means no selected history row, a disabled editor and an unbound
                // grid. The text fields must be empty and the date reset to today.
                AssertAllowed("Live voucher retained editor/history is invalidated",
                    form.SelectedVoucherHistoryText() == null && !itemEditor.Enabled && grid.DataSource == null &&
                    amount.Text.Length == 0 && party.Text.Length == 0 && date.Value == DateTime.Today);

                // Recovery must reload every active account while keeping the cleared draft empty.
                load = form.LoadVoucherOptionsAsync();
                wait(load);
                AssertAllowed("Live voucher empty draft fresh options recovery",
                    load.Result && itemEditor.Enabled && amount.Text.Length == 0 && party.Text.Length == 0 &&
                    accountList.Items.Cast<string>().SequenceEqual(accounts));
                form.Close();
            }
            AssertAllowed("Live voucher UI and denied old writer no financial effect", before == PermissionOwnedSnapshot(true));
            Console.WriteLine("PASS owned legacy voucher UI: active accounts independently matched, actual SQL same-user relogin clears retained fields/date/history, fresh empty recovery, old pinned writer denied; no voucher posting/native input.");
        }

        /// <summary>
        /// Runs the shared blocked-read and SQL-cancellation probes on the voucher history service.
        /// It then checks the desktop history projection and the raw-row fixtures.
        /// </summary>
        private static void VerifyOwnedQaVoucherHistoryRead(string user, string password, string employeeId, string ownerToken)
        {
            QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            // The widest date range with an empty filter, so the read always touches the vouchers
            // table whatever data exists.
            var pending = new VoucherHistoryReadRequest(new DateTime(1753, 1, 1), DateTime.MaxValue, string.Empty);
            // The factory creates a new session each time it is invoked. The returned delegate
            // passes the probe's cancellation token through to LoadAsync.
            VerifyOwnedQaBlockedRead("VoucherHistory", "AccountingVouchersTb", () => {
                VoucherHistoryReadSession s = ApplicationServices.CreateVoucherHistoryReadSession();
                return token => BoxInventoryQaRead(s.Service.LoadAsync(pending, s.Actor, token));
            }, "لا تملك صلاحية قراءة سجل السندات.", user, password, employeeId, ownerToken);
            // A separate session used only for the lock-cancellation probe.
            VoucherHistoryReadSession current = ApplicationServices.CreateVoucherHistoryReadSession();
            VerifyOwnedSqlReadCancellation(ownerToken, "AccountingVouchersTb",
                token => BoxInventoryQaRead(current.Service.LoadAsync(pending, current.Actor, token)));
            // Loaded without a cancellation token and polled with DoEvents for up to 30 seconds.
            // Only column presence is checked here; row content is left to the fixture check that
            // follows.
            var visibleRead = ReceiptVoucherWorkspaceService.LoadHistoryAsync("ReceiptExternal", CancellationToken.None);
            var wait = Stopwatch.StartNew();
            while (!visibleRead.IsCompleted) { Application.DoEvents(); Thread.Sleep(1); if (wait.ElapsedMilliseconds > 30000) throw new TimeoutException("Voucher history desktop read timed out."); }
            // The using block disposes the returned table once its shape has been checked.
            using (DataTable visible = visibleRead.GetAwaiter().GetResult())
                AssertAllowed("Voucher history pinned desktop projection exists", visible.Columns.Count > 0);
            VerifyOwnedQaVoucherHistoryRows(ownerToken);
            Console.WriteLine("PASS owned voucher history: SQL lock/relogin rejection, actual SQL cancellation, desktop projection and two temporary raw-row mapping/filter/order fixtures; no financial posting/native input.");
        }

    }
}
