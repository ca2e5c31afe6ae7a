/*
 * Runs voucher self-tests against a live SQL Server database and real WinForms forms. Every
 * routine first calls RequireOwnedTemporaryQa with the owner token. Three of them compare a
 * PermissionOwnedSnapshot taken at the start with one taken at the end, so any SQL write must be
 * undone before returning. Asynchronous form methods are driven on the calling thread by pumping
 * the message loop until their tasks finish. The lock probes hold an exclusive table lock on one
 * connection while a second connection asks CountOwnedQaBlockedRequests whether the form's read is
 * waiting. Results are judged by AssertAllowed and reported with PASS lines on the console.
 */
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
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;
using AntdUI;

namespace telvitia
{
    internal static partial class PermissionSelfTests
    {
        /// <summary>
        /// Checks the draft currency rule in three stages. The older CreateVoucher entry point must
        /// reject an invalid currency with no SQL write. VoucherForm must report the database's
        /// system currency in the requests it builds. SqlVoucherPostRepository.PostInTransaction
        /// must accept a draft only while its currency still equals the single system currency row.
        /// Four drift cases cover the last stage, each inside a transaction that is rolled back.
        /// </summary>
        private static void VerifyOwnedQaVoucherCurrencyGuard(string ownerToken)
        {
            // The ownership check comes first, ahead of the snapshot and every database call in
            // the method.
            QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            // Snapshot taken before any work so the final comparison proves every write below was
            // rolled back.
            string before = PermissionOwnedSnapshot(true, null);
            // Stays false if CreateVoucher returns normally or throws an InvalidOperationException
            // whose message lacks the draft currency text. Exception types other than
            // InvalidOperationException are not caught here and leave the method.
            bool oldFormApiRejected = false;
            try
            {
                // Zero amount and an invalid currency code are passed together so the test can
                // tell which validation runs first; no SQL write happens because both are invalid.
                AccountingService.CreateVoucher(
                    "ReceiptExternal",
                    DateTime.Today,
                    "QA no write",
                    "1100",
                    0m,
                    null,
                    "1000",
                    null,
                    "Y3R");
            }
            catch (InvalidOperationException error)
            {
                // Only a rejection whose message names the draft currency counts; a zero-amount
                // rejection would carry a different message and leave this false, proving currency
                // is checked before amount.
                oldFormApiRejected = error.Message.Contains("رمز عملة المسودة");
            }
            // A false flag here covers both failure modes: the wrapper accepted the bad currency,
            // or it rejected the zero amount first.
            AssertAllowed(
                "Owned compatibility wrapper forwards explicit currency before amount validation without SQL write",
                oldFormApiRejected);
            Console.WriteLine("PASS owned voucher compatibility wrapper: explicit invalid currency reaches domain validation before zero-amount rejection; no SQL posting.");

            // One open connection serves the fixture queries and every drift-case transaction
            // below. SqlConnection does not allow parallel transactions, so each loop pass must
            // end its transaction before the next BeginTransaction.
            using (SqlConnection connection = Database.CreateConnection())
            {
                connection.Open();
                // The voucher needs two distinct active accounts; ordering by code keeps the pick
                // repeatable between runs.
                List<string> activeAccounts = new List<string>();
                // Both fixture readers are closed by their using blocks before the next command
                // runs on this same connection.
                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandText =
                        "SELECT TOP 2 AccountCode FROM dbo.AccountsTb " +
                        "WHERE IsActive=1 ORDER BY AccountCode";
                    using (SqlDataReader rows = command.ExecuteReader())
                    {
                        while (rows.Read())
                        {
                            activeAccounts.Add(rows.GetString(0));
                        }
                    }
                }
                // Exactly two codes are required, because the form check and Prepare below index
                // activeAccounts[0] and activeAccounts[1] directly.
                AssertAllowed(
                    "Owned voucher currency active account fixture",
                    activeAccounts.Count == 2);

                // Used three ways below: as the expected code in the form check, as the draft
                // currency in the matching, changed and missing cases, and as the base from which
                // a different code, ZZZ or YYY, is chosen.
                string systemCode;
                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandText =
                        "SELECT CurrencyCode FROM dbo.CurrencySettingsTb " +
                        "WHERE IsSystemCurrency=1";
                    using (SqlDataReader rows = command.ExecuteReader())
                    {
                        // If no row has IsSystemCurrency=1, this assertion receives false before
                        // GetString is reached.
                        AssertAllowed(
                            "Owned currency unique system fixture",
                            rows.Read());
                        // Trimmed because a fixed-width column can pad the code; the form's
                        // expected code is compared upper-cased against this value.
                        systemCode = rows.GetString(0).Trim();
                        // A second row would mean more than one system currency, which the later
                        // drift cases cannot interpret.
                        AssertAllowed(
                            "Owned currency unique system fixture count",
                            !rows.Read());
                    }
                }

                // The form is constructed and given a handle but never shown; it is disposed when
                // the using block ends.
                using (VoucherForm form = new VoucherForm(
                    "ReceiptExternal",
                    true))
                {
                    // Reading Handle forces the window handle to exist so the form's async work
                    // can marshal back to the UI thread without the form being shown.
                    IntPtr handle = form.Handle;
                    // Pumps the message loop while waiting, because the form's continuations run
                    // on this UI thread and blocking on the task alone would deadlock.
                    void PumpAndComplete(Task task)
                    {
                        // The 30-second limit turns a load that never finishes into a
                        // TimeoutException instead of an endless loop.
                        Stopwatch timer = Stopwatch.StartNew();
                        while (!task.IsCompleted)
                        {
                            Application.DoEvents();
                            Thread.Sleep(1);
                            if (timer.ElapsedMilliseconds > 30000)
                            {
                                throw new TimeoutException(
                                    "Owned short currency read did not finish.");
                            }
                        }
                        // Rethrows any exception from the task only after it has completed.
                        task.GetAwaiter().GetResult();
                    }
                    // The load is started here and completed by the pump, so its continuations can
                    // run on this thread.
                    Task<bool> load = form.LoadVoucherOptionsAsync();
                    PumpAndComplete(load);
                    // The && makes CreateVoucherRequest run only after a load that returned true.
                    // The request uses activeAccounts[1] and an amount of 10. Its
                    // ExpectedSystemCurrencyCode is compared with the upper-cased database code,
                    // so a stored code with lower-case letters passes only if the request carries
                    // the upper-case form.
                    AssertAllowed(
                        "Owned short currency actual root/UI read",
                        load.GetAwaiter().GetResult() &&
                        form.CreateVoucherRequest(
                            DateTime.Today,
                            10m,
                            activeAccounts[1])
                            .ExpectedSystemCurrencyCode ==
                        systemCode.ToUpperInvariant());
                }

                // matching must post; mismatched sends a draft currency other than the system one;
                // changed renames the system currency inside the transaction; missing clears the
                // system flag. Each non-matching case must be rejected.
                foreach (string driftCase in new[]
                {
                    "matching",
                    "mismatched",
                    "changed",
                    "missing"
                })
                {
                    // Each case gets its own transaction on the shared connection; the finally
                    // block below rolls it back before the next case begins another.
                    using (SqlTransaction transaction =
                        connection.BeginTransaction())
                    {
                        try
                        {
                            // The matching and mismatched cases leave the currency table alone and
                            // differ only in the currency handed to Prepare.
                            if (driftCase == "changed" ||
                                driftCase == "missing")
                            {
                                using (SqlCommand update =
                                    connection.CreateCommand())
                                {
                                    update.Transaction = transaction;
                                    update.CommandText = driftCase == "missing"
                                        ? "UPDATE dbo.CurrencySettingsTb " +
                                          "SET IsSystemCurrency=0 " +
                                          "WHERE IsSystemCurrency=1"
                                        : "UPDATE dbo.CurrencySettingsTb " +
                                          "SET CurrencyCode=@Code " +
                                          "WHERE IsSystemCurrency=1";
                                    // The parameter is added for both update texts; the "missing"
                                    // statement simply ignores it. The replacement code is always
                                    // different from the current system code.
                                    update.Parameters.Add(
                                        "@Code",
                                        SqlDbType.NVarChar,
                                        10).Value =
                                        systemCode == "ZZZ" ? "YYY" : "ZZZ";
                                    // This update runs in the transaction before Prepare, while
                                    // Prepare is still given the systemCode read earlier. In the
                                    // changed case the draft therefore carries the code the system
                                    // currency had before the rename. In the missing case no row
                                    // is flagged as the system currency at all.
                                    update.ExecuteNonQuery();
                                }
                            }

                            // 10.005 is passed deliberately so the matching case can check the
                            // stored amount is rounded to 10.
                            PreparedVoucher prepared =
                                VoucherPreparation.Prepare(
                                    "ReceiptExternal",
                                    "QA currency Arabic",
                                    activeAccounts[1],
                                    activeAccounts[0],
                                    10.005m,
                                    "QA rollback only",
                                    null,
                                    driftCase == "mismatched"
                                        ? (systemCode == "ZZZ" ? "YYY" : "ZZZ")
                                        : systemCode);
                            // These two values let the assertion tell a post from an
                            // InvalidOperationException rejection. Any other exception leaves the
                            // try, and the finally still rolls back.
                            bool rejected = false;
                            VoucherPostResult posted = null;
                            try
                            {
                                // The fixed 1900 date is the posting date handed to the
                                // repository; everything runs in the caller's transaction so the
                                // rollback below undoes it.
                                posted = SqlVoucherPostRepository.PostInTransaction(
                                    connection,
                                    transaction,
                                    new DateTime(1900, 1, 1),
                                    prepared,
                                    new OperationActor
                                    {
                                        UserName = "QA-Currency",
                                        UserRole = "Manager"
                                    });
                            }
                            catch (InvalidOperationException)
                            {
                                rejected = true;
                            }
                            // Matching passes only with no rejection and both VoucherId and
                            // JournalEntryId above zero. Mismatched, changed and missing each pass
                            // only when the repository threw InvalidOperationException and posted
                            // is still null.
                            AssertAllowed(
                                "Owned currency transaction guard " + driftCase,
                                driftCase == "matching"
                                    ? !rejected && posted != null &&
                                      posted.VoucherId > 0 &&
                                      posted.JournalEntryId > 0
                                    : rejected && posted == null);
                            // Only the matching case has a voucher row to read back; it exists
                            // only inside the open transaction.
                            if (driftCase == "matching")
                            {
                                using (SqlCommand verify =
                                    connection.CreateCommand())
                                {
                                    // SqlClient refuses to run a command on a connection with a
                                    // pending local transaction unless the command is enlisted in
                                    // that transaction, so this assignment is required.
                                    verify.Transaction = transaction;
                                    verify.CommandText =
                                        "SELECT Amount FROM dbo.AccountingVouchersTb " +
                                        "WHERE VoucherId=@Id";
                                    verify.Parameters.Add(
                                        "@Id",
                                        SqlDbType.Int).Value = posted.VoucherId;
                                    // Confirms rounding to two places: 10.005 must be stored as
                                    // exactly 10.
                                    AssertAllowed(
                                        "Owned currency precision unchanged",
                                        Convert.ToDecimal(
                                            verify.ExecuteScalar()) == 10m);
                                }
                            }
                        }
                        finally
                        {
                            // Every case rolls back, including the successful post, so no voucher
                            // or currency change survives.
                            transaction.Rollback();
                        }
                    }
                }
            }
            // Taken after the connection is disposed, so it sees only what survived the four
            // rollbacks.
            AssertAllowed(
                "Owned voucher currency all writes rolled back",
                before == PermissionOwnedSnapshot(true, null));
            // Printed only after every assertion above has run, including the final snapshot
            // comparison.
            Console.WriteLine("PASS owned voucher draft currency SQL transaction guard: short form root/UI currency matched; matching rounded amount, mismatched draft, changed system code, missing system currency; all writes rollback, financial/currency snapshot unchanged. No concurrent writer or durable commit acceptance.");
        }

        /// <summary>
        /// Checks ReceiptVoucherForm when its saved-voucher preview and its history refresh are
        /// both held by a real SQL table lock. On one pass the form is closed while they wait. On
        /// the other pass the same user signs in again before the lock is released. Afterwards it
        /// checks that nothing was presented, stale rows and draft fields were discarded, and a
        /// fresh session and the print action still work.
        /// </summary>
        private static void VerifyOwnedQaVoucherDocumentLifetime(
            string user,
            string password,
            string employeeId,
            string ownerToken)
        {
            // The same ownership check as the other routines, run before the snapshot is taken.
            QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            string before = PermissionOwnedSnapshot(true, null);
            // Same pump-and-wait as in the currency check: continuations need the UI thread
            // running.
            Action<Task> complete = task =>
            {
                Stopwatch timer = Stopwatch.StartNew();
                while (!task.IsCompleted)
                {
                    Application.DoEvents();
                    Thread.Sleep(1);
                    if (timer.ElapsedMilliseconds > 30000)
                    {
                        throw new TimeoutException(
                            "Owned saved voucher lifecycle did not finish.");
                    }
                }
                // Rethrows a task fault or cancellation, so callers of complete get an exception
                // instead of a silently failed task.
                task.GetAwaiter().GetResult();
            };
            // false exercises re-login while a read is blocked; true exercises closing the form
            // while it is blocked.
            foreach (bool closeWhileBlocked in new[] { false, true })
            {
                // Each pass opens two connections. The blocker owns the locking transaction. The
                // observer is used only to ask CountOwnedQaBlockedRequests about requests waiting
                // on the blocker's session. The form is created fresh for each pass.
                using (SqlConnection blocker = Database.CreateConnection())
                using (SqlConnection observer = Database.CreateConnection())
                using (ReceiptVoucherForm form =
                    new ReceiptVoucherForm("ReceiptExternal", true))
                {
                    blocker.Open();
                    observer.Open();
                    // The blocker's session id lets the observer count requests waiting on this
                    // exact session.
                    int blockerSpid;
                    // @@SPID is read before the transaction starts, on the blocker connection
                    // itself.
                    using (SqlCommand spid = blocker.CreateCommand())
                    {
                        spid.CommandText = "SELECT @@SPID";
                        blockerSpid = Convert.ToInt32(spid.ExecuteScalar());
                    }
                    // Taskbar and manual positioning are set before Show, so the Location
                    // assignment after Show places the form where intended.
                    form.ShowInTaskbar = false;
                    form.StartPosition = FormStartPosition.Manual;
                    form.Show();
                    // Moved off-screen after Show so the form is live but not visible.
                    form.Location = new Point(-20000, -20000);
                    // The lock transaction starts only after the form is shown, so the form has
                    // been displayed before its reads are blocked.
                    using (SqlTransaction transaction =
                        blocker.BeginTransaction())
                    {
                        bool rolledBack = false;
                        try
                        {
                            // TABLOCKX with HOLDLOCK takes an exclusive table lock held until
                            // rollback, so any voucher read from the form waits.
                            using (SqlCommand command = blocker.CreateCommand())
                            {
                                command.Transaction = transaction;
                                command.CommandText =
                                    "SELECT COUNT_BIG(*) " +
                                    "FROM dbo.AccountingVouchersTb WITH(TABLOCKX,HOLDLOCK)";
                                // The count is discarded; the statement runs only for the
                                // exclusive lock it leaves in place until rollback.
                                command.ExecuteScalar();
                            }
                            // The draft fields are filled while the lock is held, so the re-login
                            // branch can check that they were cleared. Single() throws if the name
                            // matches no TextBox or more than one.
                            form.Controls.Find(
                                    "receiptVoucherPartyName",
                                    true)
                                .OfType<TextBox>()
                                .Single().Text = "جلسة سابقة Pharmacy";
                            form.Controls.Find(
                                    "receiptVoucherAmount",
                                    true)
                                .OfType<Input>()
                                .Single().Text = "1250.50";
                            form.Controls.Find(
                                    "receiptVoucherNotes",
                                    true)
                                .OfType<TextBox>()
                                .Single().Text = "مسودة قديمة";
                            // Captured by the delegate below; after either branch any value other
                            // than zero fails the test.
                            int presentations = 0;
                            // int.MaxValue is a voucher id that should not exist; the delegate
                            // counts how often a document would be presented.
                            Task<bool> preview = form.OpenVoucherPrintAsync(
                                int.MaxValue,
                                document =>
                                {
                                    presentations++;
                                    return true;
                                });
                            // Both reads are started before the wait loop, so they are pending
                            // under the same lock at the same time.
                            Task history = form.RefreshVoucherHistoryAsync();
                            Stopwatch startup = Stopwatch.StartNew();
                            bool blocked = false;
                            // Waits up to 8 seconds for the observer to see a blocked request; an
                            // early preview completion would mean the read was not held by the
                            // lock.
                            while (startup.ElapsedMilliseconds < 8000)
                            {
                                Application.DoEvents();
                                // The observer is polled every 5 ms with message pumping in
                                // between, giving the form's asynchronous code the chance to reach
                                // its SQL call.
                                if (CountOwnedQaBlockedRequests(
                                        observer,
                                        blockerSpid,
                                        true) >= 1)
                                {
                                    blocked = true;
                                    break;
                                }
                                if (preview.IsCompleted)
                                {
                                    break;
                                }
                                Thread.Sleep(5);
                            }
                            // Needs all three: a waiting request was seen, and neither the preview
                            // nor the history task has finished yet.
                            AssertAllowed(
                                "Owned saved voucher actual lock close=" +
                                closeWhileBlocked,
                                blocked && !preview.IsCompleted && !history.IsCompleted);

                            if (closeWhileBlocked)
                            {
                                // Closing a modeless form that was shown also disposes it, which
                                // the next assertion checks through IsDisposed; the using block's
                                // later Dispose has nothing left to release.
                                form.Close();
                                startup.Restart();
                                // Close must end both tasks within 5 seconds while the lock is
                                // still held, which proves cancellation rather than lock release.
                                while ((!preview.IsCompleted || !history.IsCompleted) &&
                                       startup.ElapsedMilliseconds < 5000)
                                {
                                    Application.DoEvents();
                                    Thread.Sleep(1);
                                }
                                AssertAllowed(
                                    "Owned saved voucher close finishes under held lock",
                                    form.IsDisposed && preview.IsCompleted &&
                                    history.IsCompleted);
                                // complete rethrows cancellation or faults, so the close must end
                                // both tasks normally for the test to go on.
                                complete(preview);
                                complete(history);
                                // After close no document was presented and nothing is still
                                // waiting on the blocker.
                                AssertAllowed(
                                    "Owned saved voucher close no delivery/wait",
                                    !preview.Result && presentations == 0 &&
                                    CountOwnedQaBlockedRequests(
                                        observer,
                                        blockerSpid,
                                        false) == 0);
                            }
                            else
                            {
                                // Logging in again as the same user happens before releasing the
                                // lock, so the blocked reads finish under a newer login and their
                                // results must be discarded.
                                AuthenticatePermissionFixture(
                                    user,
                                    password,
                                    employeeId,
                                    "Manager");
                                // Rollback is marked so the finally block does not roll back a
                                // second time.
                                transaction.Rollback();
                                // Set straight after the rollback so an assertion failure below
                                // does not make the finally block call Rollback again.
                                rolledBack = true;
                                // The rollback has released the lock, so both pending reads can
                                // now finish; each gets up to 30 seconds.
                                complete(preview);
                                complete(history);

                                // The grid is looked up by control name; Single() fails the run if
                                // no DataGridView or more than one is found.
                                DataGridView historyGrid = form.Controls
                                    .Find("receiptVoucherHistory", true)
                                    .OfType<DataGridView>()
                                    .Single();
                                // Rows read under the old login must not be shown or selectable.
                                AssertAllowed(
                                    "Owned history rejects old login rows and selection",
                                    historyGrid.DataSource == null &&
                                    form.SelectedReceiptHistoryText() == null);
                                TextBox party = form.Controls
                                    .Find("receiptVoucherPartyName", true)
                                    .OfType<TextBox>().Single();
                                Input amount = form.Controls
                                    .Find("receiptVoucherAmount", true)
                                    .OfType<Input>().Single();
                                TextBox notes = form.Controls
                                    .Find("receiptVoucherNotes", true)
                                    .OfType<TextBox>().Single();
                                // All three draft fields filled before the lock must be empty now,
                                // even though the user is the same one.
                                AssertAllowed(
                                    "Owned detailed draft cleared after actual SQL relogin",
                                    party.Text.Length == 0 &&
                                    amount.Text.Length == 0 &&
                                    notes.Text.Length == 0);
                                AssertAllowed(
                                    "Owned saved voucher same-user relogin no preview",
                                    !preview.Result && presentations == 0);
                                // A fresh session must be current and reach the service; the
                                // missing id must surface as InvalidOperationException rather than
                                // an authorization failure.
                                VoucherDocumentReadSession session =
                                    ApplicationServices.CreateVoucherDocumentReadSession();
                                {
                                    // Stays false if LoadAsync returns a result or throws another
                                    // exception type; other types leave the method.
                                    bool missing = false;
                                    try
                                    {
                                        session.Service.LoadAsync(
                                            new VoucherDocumentReadRequest(
                                                int.MaxValue),
                                            session.Actor).GetAwaiter().GetResult();
                                    }
                                    catch (InvalidOperationException)
                                    {
                                        missing = true;
                                    }
                                    // IsCurrent is read after the load, so the session must still
                                    // be current once the lookup of the missing id is done.
                                    AssertAllowed(
                                        "Owned fresh saved voucher root authorized missing record",
                                        session.IsCurrent && missing);
                                    // Reloading under the current login should re-enable the
                                    // cashier print action.
                                    Task initial = form.LoadReceiptInitialAsync();
                                    // The reload runs after the lock was released, so only the
                                    // 30-second limit in complete bounds it.
                                    complete(initial);
                                    AssertAllowed(
                                        "Owned saved voucher print action recovery",
                                        form.Controls
                                            .Find(
                                                "receiptVoucherAction_Print_طباعة كاشير",
                                                true)
                                            .OfType<AntdUI.Button>().Single().Enabled);
                                    // The form is closed here in this branch; the close branch
                                    // above closes it earlier, before its assertions.
                                    form.Close();
                                }
                            }
                        }
                        finally
                        {
                            // Covers assertion failures and the close branch, which never roll
                            // back themselves.
                            if (!rolledBack)
                            {
                                // Without this rollback the blocker's exclusive table lock would
                                // stay until the connection is disposed.
                                transaction.Rollback();
                            }
                        }
                    }
                    // Printed once per pass, after the transaction has been rolled back.
                    Console.WriteLine(
                        "PASS owned saved voucher AND detailed history pending under observed SQL lock: " +
                        (closeWhileBlocked
                             ? "Form.Close cancels under held lock, no presentation or waiting request"
                             : "same-user SQL reauthentication rejects old document, fresh root and print action recover"));
                }
            }
            // Compared only after both passes, so any write left by either pass or by the re-login
            // fails the check.
            AssertAllowed(
                "Owned saved voucher lifecycle leaves financial snapshot unchanged",
                before == PermissionOwnedSnapshot(true, null));
        }

        /// <summary>
        /// Checks account balances in four ways. Every account code and one unknown code are
        /// compared with sums built in C# from raw journal lines, at three end dates. A forged
        /// actor and a cancelled token must be refused. The form's balance label must match the
        /// reference for today. The form's balance refresh is then blocked by a lock on each
        /// journal table in turn and tested under close and under same-user re-login.
        /// </summary>
        private static void VerifyOwnedQaVoucherBalance(
            string user,
            string password,
            string employeeId,
            string ownerToken)
        {
            QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            // Every probe in this routine reads or rolls back, so the closing comparison uses this
            // snapshot.
            string before = PermissionOwnedSnapshot(true, null);
            Action<Task> complete = task =>
            {
                Stopwatch timer = Stopwatch.StartNew();
                while (!task.IsCompleted)
                {
                    Application.DoEvents();
                    Thread.Sleep(1);
                    if (timer.ElapsedMilliseconds > 30000)
                    {
                        throw new TimeoutException(
                            "Owned voucher balance did not finish.");
                    }
                }
                task.GetAwaiter().GetResult();
            };
            // Reference balances come from raw journal lines summed in C#, independent of any SQL
            // SUM used by the service.
            DataTable raw = new DataTable();
            // Filled in AccountCode order from AccountsTb, including inactive accounts, because
            // that query has no filter.
            List<string> codes = new List<string>();
            // The single command is reused for both queries; the second only replaces CommandText,
            // because neither query uses parameters.
            using (SqlConnection connection = Database.CreateConnection())
            {
                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandText =
                        "SELECT l.AccountCode,e.EntryDate,l.Debit,l.Credit " +
                        "FROM dbo.JournalEntryLinesTb l " +
                        "INNER JOIN dbo.JournalEntriesTb e " +
                        "ON e.JournalEntryId=l.JournalEntryId";
                    using (SqlDataAdapter adapter =
                        new SqlDataAdapter(command))
                    {
                        // The adapter opens and closes the connection itself, so Open is only
                        // needed for the reader below.
                        adapter.Fill(raw);
                    }
                    // Opened only after Fill, so the adapter found it closed and handled open and
                    // close by itself.
                    connection.Open();
                    command.CommandText =
                        "SELECT AccountCode FROM dbo.AccountsTb ORDER BY AccountCode";
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            codes.Add(reader.GetString(0));
                        }
                    }
                }
            }
            // An account code that does not exist must load a balance of zero, matching the empty
            // reference sum.
            codes.Add("QA-no-account");
            // Balance is debit minus credit for all lines on or before the end date, comparing
            // dates only. Lines of 100 debit and 30 credit give 70.
            Func<string, DateTime, decimal> expected = (account, date) =>
            {
                decimal amount = 0m;
                foreach (DataRow row in raw.Rows)
                {
                    // Both sides are cut to whole dates, so a line posted at 15:30 today counts
                    // toward an end date of DateTime.Today.
                    if (Convert.ToString(row[0]) == account &&
                        Convert.ToDateTime(row[1]).Date <= date.Date)
                    {
                        amount += Convert.ToDecimal(row[2]) -
                                  Convert.ToDecimal(row[3]);
                    }
                }
                return amount;
            };
            // Every load below uses this session's Service; its Actor is the legitimate
            // counterpart of the forged actor checked later.
            AccountBalanceReadSession session =
                ApplicationServices.CreateAccountBalanceReadSession();
            // Ends at three times the number of codes; for example 40 accounts plus the unknown
            // code give 123 checks.
            int checks = 0;
            foreach (string code in codes)
            {
                // 1753-01-01 is the SQL datetime minimum, so it should include almost nothing; the
                // max date includes every line.
                foreach (DateTime endDate in new[]
                {
                    new DateTime(1753, 1, 1),
                    DateTime.Today,
                    DateTime.MaxValue.Date
                })
                {
                    // Each load is waited on synchronously, with no message pumping, before its
                    // result is compared.
                    decimal actual = session.Service.LoadAsync(
                        new AccountBalanceReadRequest(
                            code,
                            endDate),
                        session.Actor, CancellationToken.None).GetAwaiter().GetResult();
                    // Code and end year are put into the assertion name, so a failure identifies
                    // the exact pair.
                    AssertAllowed(
                        "Owned balance independent decimal line sum " +
                        code + " " + endDate.Year,
                        actual == expected(code, endDate));
                    checks++;
                }
            }
            // An actor built by hand, not issued by the session, must be refused even with the
            // Manager role.
            ExpectEmployeeAdministrationDenied(
                () => session.Service.LoadAsync(
                    new AccountBalanceReadRequest(
                        codes[0],
                        DateTime.Today),
                    new OperationActor
                    {
                        UserName = "forged",
                        UserRole = "Manager"
                    }, CancellationToken.None).GetAwaiter().GetResult(),
                "Owned balance forged actor");
            // The source is disposed at the end of this block, after the cancelled call has
            // returned or thrown.
            using (CancellationTokenSource cancelled =
                new CancellationTokenSource())
            {
                // Cancelled before the call so the service must throw OperationCanceledException
                // before doing any work.
                cancelled.Cancel();
                bool cancelledBeforeUse = false;
                try
                {
                    session.Service.LoadAsync(
                        new AccountBalanceReadRequest(
                            codes[0],
                            DateTime.Today),
                        session.Actor,
                        cancelled.Token).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    cancelledBeforeUse = true;
                }
                AssertAllowed(
                    "Owned balance precancelled request",
                    cancelledBeforeUse);
            }

            // The cast on null is required so the compiler can pick the constructor overload that
            // takes IAccountBalanceReadService.
            using (ReceiptVoucherForm form =
                new ReceiptVoucherForm("ReceiptExternal", true, (IAccountBalanceReadService)null, false))
            {
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Show();
                form.Location = new Point(-20000, -20000);
                // The initial load is finished before the balance refresh starts, so the two never
                // overlap.
                complete(form.LoadReceiptInitialAsync());
                complete(form.RefreshBalanceAsync());
                ComboBox party = form.Controls
                    .Find("receiptVoucherPartyAccount", true)
                    .OfType<ComboBox>().Single();
                System.Windows.Forms.Label balance = form.Controls
                    .Find("receiptVoucherBalance", true)
                    .OfType<System.Windows.Forms.Label>().Single();
                // The combo text is shown as "code - name"; the part before the separator is the
                // account code.
                string account = party.Text.Split(new[] { " - " }, StringSplitOptions.None)[0];
                // N2 formats with the current culture, so under en-US a reference of 1234.5 must
                // read "1,234.50" on the label.
                AssertAllowed(
                    "Owned actual voucher displayed balance parity",
                    balance.Text == expected(account, DateTime.Today).ToString("N2"));
                // Closed explicitly; the using block then disposes the form.
                form.Close();
            }
            Console.WriteLine(
                "PASS owned voucher balance independent decimal raw-line sum: cases=" +
                checks + ", raw lines=" + raw.Rows.Count +
                "; actual UI parity, forged actor and precancelled denial; no SUM used in reference.");

            // Each journal table is locked in turn, since the balance read joins both and must be
            // blocked by either.
            foreach (string table in new[] { "JournalEntryLinesTb", "JournalEntriesTb" })
            {
                // Inside the table loop this makes four passes: each journal table is probed once
                // with close and once with re-login.
                foreach (bool closeWhileBlocked in new[] { false, true })
                {
                    using (SqlConnection blocker = Database.CreateConnection())
                    using (SqlConnection observer = Database.CreateConnection())
                    using (ReceiptVoucherForm form =
                        new ReceiptVoucherForm("ReceiptExternal", true, (IAccountBalanceReadService)null, false))
                    {
                        // Printed before any blocking step, so the console shows which probe is
                        // running if it stops responding.
                        Console.WriteLine(
                            "BEGIN owned voucher balance SQL probe " + table +
                            " close=" + closeWhileBlocked);
                        blocker.Open();
                        observer.Open();
                        // Read from the blocker connection itself, for the same reason as in the
                        // saved voucher lifetime probe.
                        int blockerSpid;
                        using (SqlCommand spid = blocker.CreateCommand())
                        {
                            spid.CommandText = "SELECT @@SPID";
                            blockerSpid = Convert.ToInt32(spid.ExecuteScalar());
                        }
                        form.ShowInTaskbar = false;
                        form.StartPosition = FormStartPosition.Manual;
                        form.Show();
                        form.Location = new Point(-20000, -20000);
                        // Initial refresh completes unblocked so the label has a settled value
                        // before the lock is taken.
                        complete(form.RefreshBalanceAsync());
                        System.Windows.Forms.Label balance = form.Controls
                            .Find("receiptVoucherBalance", true)
                            .OfType<System.Windows.Forms.Label>().Single();
                        ComboBox party = form.Controls
                            .Find("receiptVoucherPartyAccount", true)
                            .OfType<ComboBox>().Single();
                        using (SqlTransaction transaction =
                            blocker.BeginTransaction())
                        {
                            bool rolledBack = false;
                            try
                            {
                                using (SqlCommand command = blocker.CreateCommand())
                                {
                                    command.Transaction = transaction;
                                    // The table name comes only from the two-element array above
                                    // and is wrapped in brackets.
                                    command.CommandText =
                                        "SELECT COUNT_BIG(*) " +
                                        "FROM dbo.[" + table +
                                        "] WITH(TABLOCKX,HOLDLOCK)";
                                    command.ExecuteScalar();
                                }
                                Task refresh = form.RefreshBalanceAsync();
                                Stopwatch startup = Stopwatch.StartNew();
                                bool blocked = false;
                                while (startup.ElapsedMilliseconds < 8000)
                                {
                                    Application.DoEvents();
                                    // The observer is polled with pumping in between; an early
                                    // finished refresh ends the loop with blocked still false.
                                    if (CountOwnedQaBlockedRequests(
                                            observer,
                                            blockerSpid,
                                            true) > 0)
                                    {
                                        blocked = true;
                                        break;
                                    }
                                    if (refresh.IsCompleted)
                                    {
                                        break;
                                    }
                                    Thread.Sleep(5);
                                }
                                // While blocked the label must show the pending marker "...".
                                AssertAllowed(
                                    "Voucher balance actual SQL lock " + table +
                                    " close=" + closeWhileBlocked,
                                    blocked && !refresh.IsCompleted &&
                                    balance.Text == "...");
                                if (closeWhileBlocked)
                                {
                                    // Closing while the lock is still held means only cancellation
                                    // can end the refresh within the 5-second window.
                                    form.Close();
                                    startup.Restart();
                                    while (!refresh.IsCompleted &&
                                           startup.ElapsedMilliseconds < 5000)
                                    {
                                        Application.DoEvents();
                                        Thread.Sleep(1);
                                    }
                                    AssertAllowed(
                                        "Voucher balance close task finished under held lock " +
                                        table,
                                        form.IsDisposed && refresh.IsCompleted);
                                    // complete rethrows if the refresh ended faulted or cancelled,
                                    // so the close must finish it normally.
                                    complete(refresh);
                                    // Called after the task has finished, while the blocker still
                                    // holds its lock.
                                    AssertAllowed(
                                        "Voucher balance close removes SQL wait before lock release " +
                                        table,
                                        CountOwnedQaBlockedRequests(
                                            observer,
                                            blockerSpid,
                                            false) == 0);
                                }
                                else
                                {
                                    // The same user signs in again while the refresh is still
                                    // waiting, so its eventual result belongs to the older login.
                                    AuthenticatePermissionFixture(
                                        user,
                                        password,
                                        employeeId,
                                        "Manager");
                                    transaction.Rollback();
                                    // Marked at once so the finally block does not issue a second
                                    // Rollback.
                                    rolledBack = true;
                                    // With the lock released, the stale refresh can now complete.
                                    complete(refresh);
                                    // The stale result from the old login is replaced by "—" and
                                    // the account picker is disabled.
                                    AssertAllowed(
                                        "Voucher balance old login result rejected " +
                                        table,
                                        balance.Text == "—" &&
                                        !party.Enabled);
                                    // Reloading the form and refreshing the balance in that order
                                    // runs both under the new login.
                                    complete(form.LoadReceiptInitialAsync());
                                    complete(form.RefreshBalanceAsync());
                                    // After reloading, the balance must be a real value, not
                                    // pending, unavailable or the rejected marker.
                                    AssertAllowed(
                                        "Voucher balance current login recovery " + table,
                                        party.Enabled &&
                                        balance.Text != "..." &&
                                        balance.Text != "غير متاح" &&
                                        balance.Text != "—");
                                    form.Close();
                                }
                            }
                            finally
                            {
                                // Covers the close branch and any assertion failure, neither of
                                // which rolls back by itself.
                                if (!rolledBack)
                                {
                                    transaction.Rollback();
                                }
                            }
                        }
                        Console.WriteLine(
                            "PASS owned voucher balance " + table + ": " +
                            (closeWhileBlocked
                                 ? "actual close cancellation under held lock, no waiting SQL"
                                 : "same-user SQL relogin rejects old balance, current session recovers"));
                    }
                }
            }
            // Every probe above only reads or rolls back, so the snapshot must match.
            AssertAllowed(
                "Owned balance financial state unchanged",
                before == PermissionOwnedSnapshot(true, null));
            // Printed only after the snapshot comparison above has passed.
            Console.WriteLine(
                "PASS owned voucher balance pinned SQL/service/UI read parity and lifetime probes; no financial posting/native input.");
        }

        /// <summary>
        /// Checks that the form's initial history grid matches an independent SQL query for
        /// vouchers whose Notes equal marker, across three voucher types. It expects exactly one
        /// such row for ReceiptExternal and PaymentInternal and none for ReceiptMulti. Unlike the
        /// other routines it takes no snapshot and writes nothing.
        /// </summary>
        private static void VerifyOwnedQaReceiptInitialRows(
            string ownerToken,
            string marker)
        {
            // Compares history rows shown by the form with an independent query for the same
            // marker, for three voucher types.
            QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            foreach (string type in new[]
            {
                "ReceiptExternal",
                "PaymentInternal",
                "ReceiptMulti"
            })
            {
                // A fresh table for each type, so rows from one type never mix with the next.
                DataTable expected = new DataTable();
                // The connection is not opened here; the adapter opens and closes it around Fill.
                using (SqlConnection connection = Database.CreateConnection())
                using (SqlCommand command = connection.CreateCommand())
                {
                    // The CASE mirrors the Arabic labels the grid is expected to show; ISNULL
                    // turns NULL into empty strings so cells compare equal to the grid's values.
                    command.CommandText =
                        "SELECT VoucherId,VoucherDate," +
                        "CASE VoucherType WHEN N'ReceiptExternal' THEN N'قبض خارجي' " +
                        "WHEN N'PaymentInternal' THEN N'صرف داخلي' ELSE VoucherType END," +
                        "ISNULL(PartyName,N''),ISNULL(AccountCode,N'')," +
                        "Amount,ISNULL(Notes,N''),JournalEntryId,ISNULL(CreatedBy,N'') " +
                        "FROM dbo.AccountingVouchersTb " +
                        "WHERE Notes=@Marker AND VoucherType=@Type AND " +
                        "VoucherDate>=@From AND VoucherDate<@End " +
                        "ORDER BY VoucherDate DESC,VoucherId DESC";
                    // Sizes are fixed here: 500 characters for the marker and 50 for the type.
                    command.Parameters.Add(
                        "@Marker",
                        SqlDbType.NVarChar,
                        500).Value = marker;
                    command.Parameters.Add(
                        "@Type",
                        SqlDbType.NVarChar,
                        50).Value = type;
                    // The window runs from one month back to the start of tomorrow, so today's
                    // vouchers are included.
                    command.Parameters.Add(
                        "@From",
                        SqlDbType.DateTime2).Value =
                        DateTime.Today.AddMonths(-1);
                    command.Parameters.Add(
                        "@End",
                        SqlDbType.DateTime2).Value =
                        DateTime.Today.AddDays(1);
                    using (SqlDataAdapter adapter =
                        new SqlDataAdapter(command))
                    {
                        adapter.Fill(expected);
                    }
                }
                using (ReceiptVoucherForm form =
                    new ReceiptVoucherForm(type, true))
                {
                    form.ShowInTaskbar = false;
                    form.StartPosition = FormStartPosition.Manual;
                    form.Show();
                    form.Location = new Point(-20000, -20000);
                    // The same pump-and-wait pattern as the other routines, written inline with
                    // its own timeout message.
                    Task<bool> initial = form.LoadReceiptInitialAsync();
                    Stopwatch timer = Stopwatch.StartNew();
                    while (!initial.IsCompleted)
                    {
                        Application.DoEvents();
                        Thread.Sleep(1);
                        if (timer.ElapsedMilliseconds > 30000)
                        {
                            throw new TimeoutException(
                                "Detailed voucher nonempty row probe timed out.");
                        }
                    }
                    // GetResult is called only after the loop, so it returns the finished load's
                    // result without blocking.
                    AssertAllowed(
                        "Detailed voucher nonempty initial read " + type,
                        initial.GetAwaiter().GetResult());
                    // The grid's DataSource is cast to DataTable and filtered by column 6, which
                    // holds Notes in the query's column order.
                    DataRow[] actual = ((DataTable)form.Controls
                        .Find("receiptVoucherHistory", true)
                        .OfType<DataGridView>().Single().DataSource)
                        .Rows.Cast<DataRow>()
                        .Where(row => Convert.ToString(row[6]) == marker)
                        .ToArray();
                    // ReceiptExternal must show one row in both the grid and the query;
                    // ReceiptMulti must show none in either.
                    AssertAllowed(
                        "Detailed voucher nonempty type filter " + type,
                        actual.Length == expected.Rows.Count &&
                        actual.Length == (type == "ReceiptMulti" ? 0 : 1));
                    // Rows are paired by index, so the grid must keep the query's order, newest
                    // date first and then highest id.
                    for (int rowIndex = 0; rowIndex < actual.Length; rowIndex++)
                    {
                        // All nine columns are compared, including date, amount and ids, in the
                        // same order as the query.
                        for (int column = 0; column < 9; column++)
                        {
                            // object.Equals compares boxed values by type and value, so an int and
                            // a long holding the same number count as unequal.
                            AssertAllowed(
                                "Detailed voucher independent nonempty cell " +
                                type + " " + column,
                                Equals(actual[rowIndex][column],
                                       expected.Rows[rowIndex][column]));
                        }
                    }
                    form.Close();
                }
            }
            // Printed once, after all three voucher types have passed.
            Console.WriteLine(
                "PASS owned detailed voucher nonempty initial UI: two existing temporary history fixtures, full independent nine-cell Arabic/mixed/NULL/date/amount/id parity and three type filters; no extra fixture rows.");
        }
    }
}
