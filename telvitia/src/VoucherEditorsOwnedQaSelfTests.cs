/*
 * Drives the real voucher editor forms and the voucher post service against a dedicated SQL Server
 * clone database. It checks that saves, rejections, lost commit responses, session changes,
 * closing an editor mid-write and cancellation each leave exactly the expected voucher, journal
 * and audit rows. Verify runs the parent sequence and starts the application's own executable with
 * reader arguments; VerifyReader is the counterpart that writes the reader-proof file the parent
 * reads back. The BeforePost and AfterPost hooks and the static fields are shared state, armed
 * only between Initialize and the reset of activeDatabase. Assertions go through Check, and async
 * work is awaited by pumping Windows messages on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    internal static class VoucherEditorsOwnedQaSelfTests
    {
        /// <summary>
        /// Reflection flags for the private instance fields and methods of the forms that the tests
        /// reach into.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Results the hooks observed, keyed by request id. AfterPost fills this before any
        /// injected fault, so VerifyCore's cleanup can delete each committed voucher even when the
        /// editor never learned of it. Replays of an already posted request overwrite the same key,
        /// so the count rises once per distinct request.
        /// </summary>
        private static readonly Dictionary<Guid, VoucherPostResult> posted =
            new Dictionary<Guid, VoucherPostResult>();
        /// <summary>
        /// Set by Initialize. A non-null activeDatabase arms the hooks. activeUser is the session
        /// user that tags every created row, and cleanup deletes by that user.
        /// </summary>
        private static string activeDatabase, activeToken, activeUser;
        /// <summary>
        /// True in child reader mode. BeforePost then refuses any post, so recovery has to come
        /// from an existing acceptance.
        /// </summary>
        private static bool readerOnly;
        /// <summary>
        /// One-shot faults consumed by the next AfterPost of a fresh (not AlreadyPosted) result.
        /// reloginNext restarts the same user's session. suppressNext throws after the commit, so
        /// the editor sees a lost response.
        /// </summary>
        private static bool suppressNext, reloginNext;
        /// <summary>
        /// Number of passed checks. Each verify run resets it, and the PASS lines print it.
        /// </summary>
        private static int checks;

        /// <summary>
        /// The hooks act only while all four conditions hold, so with any other database, profile
        /// or user they pass results through untouched. Switching SessionContext to another user,
        /// as VerifyCommitContextBoundary does, disarms them until the user is restored.
        /// </summary>
        internal static bool QuietNotifications
        {
            get
            {
                return activeDatabase != null
                    && RuntimeSettingsStore.IsBuildConnectionProfileForced
                    && Database.GetConnectionProfile().DatabaseName == activeDatabase
                    && SessionContext.CurrentUser == activeUser;
            }
        }
        /// <summary>
        /// Temp folder named by the token; it holds the owner marker and the reader proof. It is
        /// null when the hooks are not armed, so combining a path with it at that time throws
        /// ArgumentNullException.
        /// </summary>
        internal static string DirectoryOverride
        {
            get
            {
                return QuietNotifications
                    ? Path.Combine(Path.GetTempPath(), "PharmacyVoucherEditorsSql-" + activeToken)
                    : null;
            }
        }
        /// <summary>
        /// Guards the child process: with the hooks armed in read-only mode, any post attempt
        /// throws, so a passing reader run proves that recovery used an existing acceptance.
        /// </summary>
        internal static void BeforePost(VoucherPostRequest request)
        {
            if (QuietNotifications && readerOnly)
                throw new InvalidOperationException("Read-only recovery child must not post.");
        }
        /// <summary>
        /// Records the result first, then applies at most one relogin and one suppression. Both
        /// skip replays (AlreadyPosted), so only a new commit consumes them. When both flags are
        /// set, the relogin happens before the throw, so the editor faces a renewed session and a
        /// lost response for the same commit.
        /// </summary>
        internal static VoucherPostResult AfterPost(
            VoucherPostResult result,
            VoucherPostRequest request)
        {
            if (!QuietNotifications) return result;
            posted[request.RequestId.Value] = result;
            if (reloginNext && !result.AlreadyPosted)
            {
                reloginNext = false;
                SessionContext.Start(activeUser, "Manager", "QA-VOUCHER-EDITOR");
            }
            if (suppressNext && !result.AlreadyPosted)
            {
                suppressNext = false;
                throw new IOException("Controlled UI loss of real SQL commit response.");
            }
            return result;
        }
        /// <summary>
        /// Assertion helper. It throws with the message on failure and counts only passes, so the
        /// printed totals are the number of conditions that held.
        /// </summary>
        private static void Check(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
            checks++;
        }
        /// <summary>
        /// Reads a private instance field by name from the object's runtime type. An unknown name
        /// makes GetField return null, which surfaces as a NullReferenceException; a wrong T
        /// surfaces as an InvalidCastException.
        /// </summary>
        private static T Field<T>(object form, string name)
        {
            return (T)form.GetType().GetField(name, Private).GetValue(form);
        }
        /// <summary>
        /// Waits on the UI thread by pumping messages every 5 ms for up to 35 seconds, so
        /// continuations queued to the WinForms context can run. GetResult rethrows the task's own
        /// exception rather than an AggregateException, which lets callers catch
        /// OperationCanceledException or UnauthorizedAccessException directly.
        /// </summary>
        private static void Pump(Task task)
        {
            var watch = Stopwatch.StartNew();
            while (!task.IsCompleted && watch.ElapsedMilliseconds < 35000)
            {
                PumpUiMessages();
                Thread.Sleep(5);
            }
            if (!task.IsCompleted) throw new TimeoutException("Owned voucher UI task timed out.");
            task.GetAwaiter().GetResult();
        }
        private static int Scalar(SqlConnection connection, string sql)
        {
            using (var command = new SqlCommand(sql, connection))
                return Convert.ToInt32(command.ExecuteScalar());
        }
        /// <summary>
        /// Fingerprints eight financial, audit and configuration tables. Each table is read in a
        /// fixed key order and rendered as XML with binary columns in base64. The results are
        /// concatenated and hashed with SHA-256. Equal hashes before and after a scenario mean no
        /// row in those tables was added, removed or changed.
        /// </summary>
        private static string Snapshot(SqlConnection connection)
        {
            var text = new StringBuilder();
            foreach (var query in new[] {
                "AccountingVouchersTb ORDER BY VoucherId",
                "JournalEntriesTb ORDER BY JournalEntryId",
                "JournalEntryLinesTb ORDER BY JournalEntryLineId",
                "AuditLogTb ORDER BY AuditId",
                "CurrencySettingsTb ORDER BY CurrencyId",
                "AccountsTb ORDER BY AccountCode",
                "CostCentersTb ORDER BY CostCenterId",
                "AccountingPeriodsTb ORDER BY PeriodId"
            })
                using (var command = new SqlCommand("SELECT CONVERT(nvarchar(max),(SELECT * FROM dbo."
                    + query + " FOR XML RAW('r'),ROOT('rows'),BINARY BASE64,TYPE))", connection))
                    text.Append(Convert.ToString(command.ExecuteScalar()));
            // BitConverter emits pairs joined by dashes; removing the dashes leaves a 64-character
            // uppercase hex string.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())))
                    .Replace("-", "");
        }
        /// <summary>
        /// Arms a run only on the owned clone. The forced profile must target local server "." and
        /// exactly this database. The token must be a non-empty GUID in 32-digit "N" form. The
        /// database name must match PharmacyRestore_, fourteen digits, the token, then _qa. The
        /// caller owns the returned open connection; if anything here fails, the connection is
        /// disposed and nothing is armed.
        /// </summary>
        private static SqlConnection Initialize(
            string database, string token, bool readOnly)
        {
            Guid owner;
            var profile = Database.GetConnectionProfile();
            Check(RuntimeSettingsStore.IsBuildConnectionProfileForced
                && profile.ServerName == "."
                && profile.DatabaseName == database
                && Guid.TryParseExact(token, "N", out owner)
                && owner != Guid.Empty
                && Regex.IsMatch(database, "^PharmacyRestore_[0-9]{14}_" + token + "_qa$"),
                "Forced owned clone profile required.");
            var connection = Database.CreateConnection();
            connection.Open();
            try
            {
                // The database must carry exactly one database-level (class 0) QaTest.Owner
                // property, and it must equal the token. A second row fails the check, so only a
                // clone stamped for this token is touched.
                using (var command = new SqlCommand(
                    "SELECT DB_NAME(),CONVERT(nvarchar(32),value) FROM sys.extended_properties "
                    + "WHERE class=0 AND name=N'QaTest.Owner'", connection))
                using (var reader = command.ExecuteReader())
                    Check(reader.Read() && reader.GetString(0) == database
                        && reader.GetString(1) == token && !reader.Read(), "QA owner not verified.");
                // Static state is set only after ownership is proven. Fault flags and recorded
                // posts from any earlier run are cleared.
                activeDatabase = database;
                activeToken = token;
                activeUser = "QA-VoucherEditor-" + token;
                readerOnly = readOnly;
                suppressNext = false;
                reloginNext = false;
                posted.Clear();
                // Starts the Manager session that the editors run under and that
                // QuietNotifications compares against activeUser.
                SessionContext.Start(activeUser, "Manager", "QA-VOUCHER-EDITOR");
                AppFonts.Initialize();
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Builds a receipt-family editor of the given type and loads its options through the real
        /// async loader, failing if they are not ready. The caller owns and must dispose the
        /// returned form; if loading fails, the form is disposed here.
        /// </summary>
        private static ReceiptVoucherForm OpenReceipt(string type)
        {
            var form = new ReceiptVoucherForm(type, false);
            try
            {
                form.ShowInTaskbar = false;
                form.CreateControl();
                var task = form.LoadReceiptInitialAsync(null);
                Pump(task);
                Check(task.Result, "Real receipt options not ready.");
                return form;
            }
            catch
            {
                form.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Invokes the form's private SaveVoucherAsync directly. The checks treat a result above 0
        /// as the accepted voucher id and 0 as not accepted.
        /// </summary>
        private static Task<int> Save(ReceiptVoucherForm form)
        {
            return (Task<int>)typeof(ReceiptVoucherForm)
                .GetMethod("SaveVoucherAsync", Private)
                .Invoke(form, null);
        }
        /// <summary>
        /// Enters a fixed draft: USD at rate 2.5 for amount 10.005, the party account by code,
        /// settlement account "1000", and cheque details. The same values are checked after reopen
        /// and in stored rows. For example, 10.005 × 2.5 = 25.0125, which the cheque test expects
        /// to be stored as 25.01.
        /// </summary>
        private static void Fill(ReceiptVoucherForm form, string account, string method)
        {
            Field<AntdUI.DatePicker>(form, "voucherDate").Value = new DateTime(1900, 1, 1);
            Field<TextBox>(form, "partyName").Text = "طرف UI عربي Cash 500 mg";
            VoucherEditorRecovery.SelectAccount(
                Field<ComboBox>(form, "partyAccount"), account);
            VoucherEditorRecovery.SelectAccount(
                Field<ComboBox>(form, "settlementAccount"), "1000");
            var currency = Field<ComboBox>(form, "currency");
            // USD must already be offered by the clone's currency list; the test does not add it.
            Check(currency.Items.Contains("USD"), "USD fixture option absent.");
            currency.SelectedItem = "USD";
            Field<AntdUI.Input>(form, "amount").Text = "10.005";
            Field<AntdUI.Input>(form, "exchangeRate").Text = "2.5";
            Field<TextBox>(form, "notes").Text = " ملاحظات UI أصلية A&B ";
            // Sets the payment method through the form's private SetPaymentMethod, passing the
            // methods container, rather than by writing a field.
            typeof(ReceiptVoucherForm).GetMethod("SetPaymentMethod", Private)
                .Invoke(form, new object[] { method, Field<Control>(form, "paymentMethodsContainer") });
            Field<AntdUI.Input>(form, "chequeNumber").Text = "000127";
            Field<TextBox>(form, "chequeBank").Text = "بنك عربي 500 mg";
            Field<AntdUI.DatePicker>(form, "chequeDate").Value = new DateTime(1900, 1, 2);
            Field<AntdUI.Select>(form, "chequeStatus").Text = "قيد التحصيل";
        }
        /// <summary>
        /// Request id of the editor's unresolved pending operation; throws if nothing is pending.
        /// </summary>
        private static Guid PendingIdentity(ReceiptVoucherForm form)
        {
            return Field<VoucherEditorRecovery>(form, "receiptRecovery").Operation.Pending
                .Request.RequestId.Value;
        }
        /// <summary>
        /// Child-process entry. In a separate process, it checks that a receipt editor of a multi
        /// type restores the parent's pending request and settles it, running under a WinForms
        /// synchronization context.
        /// </summary>
        internal static void VerifyReader(
            string database, string token, string expectedIdentity, string type = "PaymentMulti")
        {
            RunWithUiContext(delegate
            {
                VerifyReaderCore(database, token, expectedIdentity, type);
            });
        }

        /// <summary>
        /// Runs read-only. BeforePost refuses posts, so Save can return a voucher id only by
        /// recognising the earlier acceptance. The owner file shows the parent's folder exists. The
        /// restored draft must carry the expected request id, the Bank method and the original
        /// 10.005 at rate 2.5, with the editor frozen. On success it writes "request|voucherId|pid"
        /// to reader-proof.
        /// </summary>
        private static void VerifyReaderCore(
            string database, string token, string expectedIdentity, string type)
        {
            checks = 0;
            using (var connection = Initialize(database, token, true))
            {
                Check(type == "PaymentMulti" || type == "ReceiptMulti",
                    "Unsupported owned reader type.");
                var expected = Guid.ParseExact(expectedIdentity, "N");
                Check(File.ReadAllText(Path.Combine(DirectoryOverride, "owner")) == token,
                    "Owned pending directory missing.");
                var beforeVouchers = Scalar(connection,
                    "SELECT COUNT(*) FROM dbo.AccountingVouchersTb");
                using (var form = OpenReceipt(type))
                {
                    var recovery = Field<VoucherEditorRecovery>(form, "receiptRecovery");
                    Check(recovery != null && recovery.Operation.Pending != null
                        && recovery.Operation.Pending.DraftInputs != null
                        && recovery.Operation.Pending.Request.RequestId == expected
                        && recovery.Operation.Pending.DraftInputs.PaymentMethod == "Bank",
                        "Independent editor restored wrong request/inputs.");
                    Check(Field<AntdUI.Input>(form, "amount").Text == "10.005"
                        && Field<AntdUI.Input>(form, "exchangeRate").Text == "2.5"
                        && !Field<Control>(form, "voucherEditor").Enabled,
                        "Independent editor did not restore/freeze original conversion.");
                    // Save on a frozen editor with a pending request must settle that request: a
                    // positive id, a matching print id and a cleared Pending show that the
                    // acceptance was found.
                    var save = Save(form);
                    Pump(save);
                    Check(save.Result > 0
                        && form.ResolveVoucherPrintId(null) == save.Result
                        && recovery.Operation.Pending == null,
                        "Independent editor did not recover acceptance/print identity.");
                    // An actual post would have thrown in BeforePost or been recorded by
                    // AfterPost; an empty dictionary shows neither happened.
                    Check(posted.Count == 0, "Recovery child posted.");
                    // The process id lets the parent confirm that the proof came from a process
                    // other than itself.
                    File.WriteAllText(Path.Combine(DirectoryOverride, "reader-proof"),
                        expected.ToString("N") + "|" + save.Result.ToString() + "|"
                        + Process.GetCurrentProcess().Id.ToString());
                }
                // The voucher count is compared directly, independent of the hooks, so a row added
                // by any path fails the run.
                Check(Scalar(connection, "SELECT COUNT(*) FROM dbo.AccountingVouchersTb")
                    == beforeVouchers, "Independent editor added a voucher.");
                Console.WriteLine(
                    "PASS owned independent receipt editor SQL recovery: " + checks.ToString()
                    + " checks; no post.");
            }
            // Disarms the hooks and ends the session; this is reached only when every check
            // passed.
            activeDatabase = null;
            SessionContext.Clear();
        }
        /// <summary>
        /// Counts requests in this database that the given session is blocking in a lock wait (wait
        /// types beginning LCK_M) and whose SQL text contains the needle. A positive count proves
        /// the code under test reached that exact statement and is parked inside its transaction.
        /// The needle is matched with LIKE, so % and _ inside it act as wildcards.
        /// </summary>
        private static int BlockedSqlCommandCount(
            SqlConnection connection, int blocker, string needle)
        {
            using (var command = new SqlCommand(
                "SELECT COUNT(*) FROM sys.dm_exec_requests r "
                + "CROSS APPLY sys.dm_exec_sql_text(r.sql_handle) s "
                + "WHERE r.database_id=DB_ID() AND r.blocking_session_id=@Blocker "
                + "AND r.wait_type LIKE 'LCK_M%' AND s.text LIKE @Needle", connection))
            {
                command.Parameters.AddWithValue("@Blocker", blocker);
                command.Parameters.AddWithValue("@Needle", "%" + needle + "%");
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }
        /// <summary>
        /// Confirms an accepted request settled once and replays idempotently. The voucher row for
        /// the id and request must join to exactly one journal, with both currency columns equal to
        /// the request's captured system currency. Two more posts through a fresh async session
        /// must each report AlreadyPosted with the same id, and the table must still hold one row
        /// for the request.
        /// </summary>
        private static void VerifyNativeReplay(
            VoucherPostRequest request, int expectedId, Func<bool> editorCurrent,
            SqlConnection connection)
        {
            using (var check = new SqlCommand(
                "SELECT v.RequestCurrencyCode,j.SystemCurrencyCode FROM dbo.AccountingVouchersTb v "
                + "INNER JOIN dbo.JournalEntriesTb j ON j.JournalEntryId=v.JournalEntryId "
                + "WHERE v.VoucherId=@Id AND v.RequestId=@Request", connection))
            {
                check.Parameters.AddWithValue("@Id", expectedId);
                check.Parameters.AddWithValue("@Request", request.RequestId.Value);
                using (var reader = check.ExecuteReader())
                {
                    Check(reader.Read(), "Accepted voucher journal link missing.");
                    Check(!reader.IsDBNull(0)
                        && reader.GetString(0) == request.ExpectedSystemCurrencyCode,
                        "Accepted voucher changed captured currency.");
                    Check(!reader.IsDBNull(1)
                        && reader.GetString(1) == request.ExpectedSystemCurrencyCode,
                        "Accepted voucher journal lost captured system currency.");
                    Check(!reader.Read(), "Accepted voucher journal link duplicated.");
                }
            }
            var session = ApplicationServices.CreateVoucherPostSessionForEditor(editorCurrent);
            var service = session.Service as IAsyncVoucherPostService;
            Check(service != null, "Native replay writer missing.");
            // Because posted is keyed by request id, replays passing through AfterPost overwrite
            // the existing entry and do not raise the count.
            for (var iteration = 0; iteration < 2; iteration += 1)
            {
                var task = service.PostAsync(request, session.Actor, CancellationToken.None);
                Pump(task);
                Check(task.Result.AlreadyPosted && task.Result.VoucherId == expectedId,
                    "Cancelled request replay duplicated or changed acceptance.");
            }
            using (var count = new SqlCommand(
                "SELECT COUNT(*) FROM dbo.AccountingVouchersTb WHERE RequestId=@Request",
                connection))
            {
                count.Parameters.AddWithValue("@Request", request.RequestId.Value);
                Check(Convert.ToInt32(count.ExecuteScalar()) == 1,
                    "Cancelled request resumed more than once.");
            }
        }

        /// <summary>
        /// Reads with READUNCOMMITTED so it sees a journal header inserted by another connection's
        /// still-open transaction. Rows are matched on the QA user, the voucher source type and the
        /// description.
        /// </summary>
        private static int PartialJournalCount(SqlConnection connection, string description)
        {
            using (var command = new SqlCommand(
                "SELECT COUNT(*) FROM dbo.JournalEntriesTb WITH(READUNCOMMITTED) "
                + "WHERE CreatedBy=@User AND SourceType=N'Voucher' AND Description=@Description",
                connection))
            {
                command.Parameters.AddWithValue("@User", activeUser);
                command.Parameters.AddWithValue("@Description", description);
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Holds an exclusive lock on journal lines in a separate transaction, so the native post
        /// writes its journal header and then blocks on the line insert. While the lock is still
        /// held, it cancels and requires an OperationCanceledException carrying the same token, no
        /// blocked request and no dirty header. After the blocker rolls back, the snapshot and
        /// request receipt count must be unchanged.
        /// </summary>
        private static void VerifyPartialNativeCancellation(SqlConnection connection, string account)
        {
            var before = Snapshot(connection);
            string currency;
            using (var command = new SqlCommand(
                "SELECT CurrencyCode FROM dbo.CurrencySettingsTb WHERE IsSystemCurrency=1",
                connection))
                currency = Convert.ToString(command.ExecuteScalar());
            var request = new VoucherPostRequest(
                "ReceiptExternal", new DateTime(2026, 10, 6),
                "QA native partial " + Guid.NewGuid().ToString("N"), account, 1M,
                "Cancellation after journal header", "1000", null, currency, Guid.NewGuid());
            // The header check below searches by the prepared description, so that value must
            // match what the service writes.
            var prepared = VoucherPostService.PrepareRequest(request);
            var session = ApplicationServices.CreateVoucherPostSession();
            var service = session.Service as IAsyncVoucherPostService;
            Check(service != null, "Native voucher service missing.");
            using (var owner = new Control())
            using (var source = new CancellationTokenSource())
            using (var blocker = Database.CreateConnection())
            {
                // Reading Handle creates the control's window, giving BeginInvoke below a message
                // target on this thread.
                var owned = owner.Handle;
                blocker.Open();
                // BlockedSqlCommandCount filters on this session id.
                var blockingSpid = Scalar(blocker, "SELECT @@SPID");
                using (var transaction = blocker.BeginTransaction())
                {
                    try
                    {
                        // TABLOCKX with HOLDLOCK takes an exclusive table lock kept until this
                        // transaction ends, so every insert into the table waits on this session.
                        using (var lockCommand = new SqlCommand(
                            "SELECT TOP 1 JournalEntryId FROM dbo.JournalEntryLinesTb WITH(TABLOCKX,HOLDLOCK)",
                            blocker, transaction))
                            lockCommand.ExecuteScalar();
                        var task = service.PostAsync(request, session.Actor, source.Token);
                        var blocked = false;
                        var wait = Stopwatch.StartNew();
                        while (!blocked && !task.IsCompleted && wait.ElapsedMilliseconds < 10000)
                        {
                            PumpUiMessages();
                            blocked = BlockedSqlCommandCount(
                                connection, blockingSpid, "INSERT INTO dbo.JournalEntryLinesTb") > 0;
                            if (!blocked) Thread.Sleep(10);
                        }
                        Check(blocked, "Native voucher journal-line SQL wait not observed.");
                        Check(PartialJournalCount(connection, prepared.Description) == 1,
                            "Partial uncommitted journal header not observed before cancellation.");
                        // A callback queued to this thread must run during pumping while the write
                        // is still blocked, showing that the blocked SQL does not hold the UI
                        // thread.
                        var pumped = false;
                        owner.BeginInvoke(new Action(delegate { pumped = true; }));
                        PumpUiMessages();
                        Check(pumped && !task.IsCompleted, "Native voucher write blocked owned UI callback.");
                        var cancelWatch = Stopwatch.StartNew();
                        // The service must abandon the blocked command and roll back within 8
                        // seconds, even though the lock stays held the whole time.
                        source.Cancel();
                        try
                        {
                            // Completing without an exception is itself a failure. It is thrown as
                            // InvalidOperationException, which the catch below does not take, so
                            // it propagates.
                            Pump(task);
                            throw new InvalidOperationException(
                                "Cancelled native voucher returned acceptance.");
                        }
                        catch (OperationCanceledException cancellation)
                        {
                            Check(cancellation.CancellationToken == source.Token,
                                "Native write lost cancellation token.");
                        }
                        Check(cancelWatch.ElapsedMilliseconds < 8000
                            && BlockedSqlCommandCount(connection, blockingSpid,
                                "INSERT INTO dbo.JournalEntryLinesTb") == 0,
                            "Cancelled native SQL request remained while blocker held.");
                        Check(PartialJournalCount(connection, prepared.Description) == 0,
                            "Cancelled native write retained uncommitted journal header.");
                        Console.WriteLine("PASS partial native voucher cancellation: observed journal-line lock and uncommitted journal header, owned UI callback, original cancellation token, SQL request/header gone before unlocking; elapsed_ms=" + cancelWatch.ElapsedMilliseconds.ToString());
                    }
                    finally
                    {
                        // Rolling back releases the table lock on every path; the blocker only
                        // read, so nothing else is undone.
                        transaction.Rollback();
                    }
                }
            }
            Check(Snapshot(connection) == before,
                "Cancelled partial native write left financial/audit changes.");
            using (var receipt = new SqlCommand(
                "SELECT COUNT(*) FROM dbo.AccountingVouchersTb WHERE RequestId=@Request",
                connection))
            {
                receipt.Parameters.AddWithValue("@Request", request.RequestId.Value);
                Check(Convert.ToInt32(receipt.ExecuteScalar()) == 0,
                    "Cancelled partial write left request receipt.");
            }
        }

        /// <summary>
        /// Classic counterpart of OpenReceipt, using VoucherForm and its options loader, with the
        /// same disposal rule.
        /// </summary>
        private static VoucherForm OpenClassic(string type)
        {
            var form = new VoucherForm(type, false);
            try
            {
                form.ShowInTaskbar = false;
                form.CreateControl();
                var task = form.LoadVoucherOptionsAsync(null);
                Pump(task);
                Check(task.Result, "Classic lifecycle options not ready.");
                return form;
            }
            catch
            {
                form.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Repeats the disposal test for the classic VoucherForm. Its private SaveVoucher returns
        /// nothing, so progress is read from the voucherWriteBusy flag. The write is parked on an
        /// exclusive CurrencySettingsTb lock, and closing the form must cancel it and end the SQL
        /// before the lock is released. Afterwards no row may exist. A reopened editor must restore
        /// the same request and raw text, stay frozen, and settle it once on retry.
        /// </summary>
        private static void VerifyDisposedClassicBoundary(SqlConnection connection, string account)
        {
            var before = Snapshot(connection);
            Guid identity;
            VoucherPostRequest request;
            // Looked up once and reused for both the first form and the reopened one.
            var method = typeof(VoucherForm).GetMethod("SaveVoucher", Private);
            using (var form = OpenClassic("PaymentInternal"))
            {
                Field<AntdUI.DatePicker>(form, "voucherDate").Value = new DateTime(1900, 1, 1);
                Field<TextBox>(form, "party").Text = "المورد";
                Field<AntdUI.Input>(form, "amount").Text = "10.01";
                Field<TextBox>(form, "notes").Text = "Classic QA lifecycle A&B";
                VoucherEditorRecovery.SelectAccount(
                    Field<ComboBox>(form, "account"), account);
                using (var blocker = Database.CreateConnection())
                {
                    blocker.Open();
                    var blockingSpid = Scalar(blocker, "SELECT @@SPID");
                    using (var transaction = blocker.BeginTransaction())
                    {
                        try
                        {
                            using (var lockCommand = new SqlCommand(
                                "SELECT TOP 1 CurrencyCode FROM dbo.CurrencySettingsTb WITH(TABLOCKX,HOLDLOCK)",
                                blocker, transaction))
                                lockCommand.ExecuteScalar();
                            method.Invoke(form, null);
                            var blocked = false;
                            var lockWait = Stopwatch.StartNew();
                            // Polls until the application's own CurrencySettingsTb statement is
                            // seen waiting on the blocker, the write stops being busy, or 10
                            // seconds pass. The needle is the application's statement text, not
                            // the blocker's.
                            while (!blocked && Field<bool>(form, "voucherWriteBusy")
                                && lockWait.ElapsedMilliseconds < 10000)
                            {
                                PumpUiMessages();
                                blocked = BlockedSqlCommandCount(
                                    connection, blockingSpid,
                                    "CurrencySettingsTb WITH(TABLOCK,HOLDLOCK)") > 0;
                                if (!blocked) Thread.Sleep(10);
                            }
                            Check(blocked, "Classic editor write lock not observed.");
                            // The pending request already exists while the SQL is blocked, proving
                            // the identity is persisted before any commit.
                            request = Field<VoucherEditorRecovery>(
                                form, "voucherRecovery").Operation.Pending.Request;
                            identity = request.RequestId.Value;
                            Check(identity != Guid.Empty, "Classic editor stable request not persisted.");
                            // Reads the recovery's own token source so that cancellation on close
                            // can be checked after the form is gone.
                            var cancellation = Field<CancellationTokenSource>(
                                Field<VoucherEditorRecovery>(form, "voucherRecovery"), "cancellation").Token;
                            var closeEvents = 0;
                            form.FormClosing += delegate(object sender, FormClosingEventArgs args)
                            {
                                Check(args.CloseReason == CloseReason.UserClosing,
                                    "Classic close did not use UserClosing.");
                                closeEvents += 1;
                            };
                            // Reading Handle creates the window if needed. Close raises
                            // FormClosing with UserClosing only for a form whose handle exists,
                            // and the handler counts that event.
                            var handle = form.Handle;
                            form.Close();
                            Check(closeEvents == 1 && form.IsDisposed,
                                "Classic pending editor UserClosing was blocked.");
                            Check(cancellation.IsCancellationRequested,
                                "Classic close did not cancel write token.");
                            var unloadWatch = Stopwatch.StartNew();
                            // Waits up to 8 seconds, with the lock still held, for the write to
                            // stop and its blocked statement to disappear. Success proves that
                            // cancellation, not the release of the lock, ended the write.
                            while ((Field<bool>(form, "voucherWriteBusy")
                                || BlockedSqlCommandCount(
                                    connection, blockingSpid,
                                    "CurrencySettingsTb WITH(TABLOCK,HOLDLOCK)") > 0)
                                && unloadWatch.ElapsedMilliseconds < 8000)
                            {
                                PumpUiMessages();
                                Thread.Sleep(5);
                            }
                            Check(!Field<bool>(form, "voucherWriteBusy")
                                && BlockedSqlCommandCount(
                                    connection, blockingSpid,
                                    "CurrencySettingsTb WITH(TABLOCK,HOLDLOCK)") == 0
                                && unloadWatch.ElapsedMilliseconds < 8000,
                                "Classic native write did not stop before unlocking.");
                            Console.WriteLine("PASS classic native SQL write stopped before unlocking; elapsed_ms=" + unloadWatch.ElapsedMilliseconds.ToString());
                        }
                        finally
                        {
                            transaction.Rollback();
                        }
                    }
                }
                // After rollback, the form's async tail may still be running; it must finish
                // without a committed voucher id.
                var wait = Stopwatch.StartNew();
                while (Field<bool>(form, "voucherWriteBusy") && wait.ElapsedMilliseconds < 35000)
                {
                    PumpUiMessages();
                    Thread.Sleep(5);
                }
                Check(!Field<bool>(form, "voucherWriteBusy")
                    && Field<int>(form, "knownCommittedVoucherId") == 0,
                    "Disposed classic editor write did not finish rejected.");
            }
            Check(Snapshot(connection) == before,
                "Disposed classic editor committed financial/audit changes.");
            using (var receipt = new SqlCommand(
                "SELECT COUNT(*) FROM dbo.AccountingVouchersTb WHERE RequestId=@Request",
                connection))
            {
                receipt.Parameters.AddWithValue("@Request", identity);
                Check(Convert.ToInt32(receipt.ExecuteScalar()) == 0,
                    "Disposed classic editor left request receipt.");
            }
            // A new editor of the same type must pick up the unresolved request with its raw
            // entries, stay non-editable, and write nothing until save is invoked.
            using (var reopened = OpenClassic("PaymentInternal"))
            {
                var recovery = Field<VoucherEditorRecovery>(reopened, "voucherRecovery");
                Check(recovery.Operation.Pending.Request.RequestId == identity
                    && !recovery.Editable,
                    "Classic reopen lost/replaced stable request or enabled draft.");
                Check(Field<TextBox>(reopened, "party").Text == "المورد"
                    && Field<AntdUI.Input>(reopened, "amount").Text == "10.01"
                    && Field<TextBox>(reopened, "notes").Text == "Classic QA lifecycle A&B",
                    "Classic reopen changed raw party/amount/notes.");
                Check(Snapshot(connection) == before, "Classic reopen wrote before retry.");
                // Retries through the same handler, waiting for both the write and the history
                // reload to finish.
                method.Invoke(reopened, null);
                var wait = Stopwatch.StartNew();
                while ((Field<bool>(reopened, "voucherWriteBusy")
                    || Field<bool>(reopened, "voucherHistoryLoading"))
                    && wait.ElapsedMilliseconds < 35000)
                {
                    PumpUiMessages();
                    Thread.Sleep(5);
                }
                var voucherId = Field<int>(reopened, "knownCommittedVoucherId");
                Check(voucherId > 0 && !Field<bool>(reopened, "voucherWriteBusy")
                    && recovery.Operation.Pending == null,
                    "Classic cancelled request did not resume/settle.");
                // The delegate tells the replay session whether the reopened editor is still live.
                VerifyNativeReplay(request, voucherId,
                    delegate { return !reopened.IsDisposed && !reopened.Disposing; },
                    connection);
            }
            Console.WriteLine("PASS disposed classic editor SQL boundary: actual save handler, observed lock, no committed ID/voucher/journal/audit, same encrypted request and raw party/amount/notes restored before retry, one resumed acceptance and two native replays.");
        }

        /// <summary>
        /// Receipt-editor version of the disposal boundary, using the Fill draft with the cheque
        /// method. While the lock is still held, the Save task must complete normally with 0 within
        /// 8 seconds of close. A reopened editor must then restore the same identity and the cheque
        /// and conversion fields, followed by one resumed acceptance and two replays.
        /// </summary>
        private static void VerifyDisposedEditorBoundary(SqlConnection connection, string account)
        {
            var before = Snapshot(connection);
            Guid identity;
            VoucherPostRequest request;
            using (var form = OpenReceipt("ReceiptExternal"))
            {
                Fill(form, account, "Cheque");
                // Declared outside the lock scope so the task can be awaited again after the
                // blocker rolls back.
                Task<int> disposedSave = null;
                using (var blocker = Database.CreateConnection())
                {
                    blocker.Open();
                    var blockingSpid = Scalar(blocker, "SELECT @@SPID");
                    using (var transaction = blocker.BeginTransaction())
                    {
                        try
                        {
                            using (var lockCommand = new SqlCommand(
                                "SELECT TOP 1 CurrencyCode FROM dbo.CurrencySettingsTb WITH(TABLOCKX,HOLDLOCK)",
                                blocker, transaction))
                                lockCommand.ExecuteScalar();
                            disposedSave = Save(form);
                            var blocked = false;
                            var wait = Stopwatch.StartNew();
                            while (!blocked && !disposedSave.IsCompleted
                                && wait.ElapsedMilliseconds < 10000)
                            {
                                PumpUiMessages();
                                blocked = BlockedSqlCommandCount(
                                    connection, blockingSpid,
                                    "CurrencySettingsTb WITH(TABLOCK,HOLDLOCK)") > 0;
                                if (!blocked) Thread.Sleep(10);
                            }
                            Check(blocked, "Editor write SQL lock not observed.");
                            request = Field<VoucherEditorRecovery>(
                                form, "receiptRecovery").Operation.Pending.Request;
                            identity = request.RequestId.Value;
                            Check(identity != Guid.Empty,
                                "Editor did not persist a stable request before SQL write.");
                            var cancellation = Field<CancellationTokenSource>(
                                Field<VoucherEditorRecovery>(form, "receiptRecovery"), "cancellation").Token;
                            var closeEvents = 0;
                            form.FormClosing += delegate(object sender, FormClosingEventArgs args)
                            {
                                Check(args.CloseReason == CloseReason.UserClosing,
                                    "Receipt close did not use UserClosing.");
                                closeEvents += 1;
                            };
                            var handle = form.Handle;
                            form.Close();
                            Check(closeEvents == 1 && form.IsDisposed,
                                "Receipt pending editor UserClosing was blocked.");
                            Check(cancellation.IsCancellationRequested,
                                "Receipt close did not cancel write token.");
                            Console.WriteLine("Owned disposed editor: SQL lock observed; persisted identity="
                                + identity.ToString("N") + "; awaiting write completion.");
                            var unloadWatch = Stopwatch.StartNew();
                            while ((!disposedSave.IsCompleted || BlockedSqlCommandCount(
                                connection, blockingSpid,
                                "CurrencySettingsTb WITH(TABLOCK,HOLDLOCK)") > 0)
                                && unloadWatch.ElapsedMilliseconds < 8000)
                            {
                                PumpUiMessages();
                                Thread.Sleep(5);
                            }
                            Check(disposedSave.Status == TaskStatus.RanToCompletion
                                && disposedSave.Result == 0
                                && BlockedSqlCommandCount(
                                    connection, blockingSpid,
                                    "CurrencySettingsTb WITH(TABLOCK,HOLDLOCK)") == 0
                                && unloadWatch.ElapsedMilliseconds < 8000,
                                "Receipt native write did not stop before unlocking.");
                            Console.WriteLine("PASS receipt native SQL write stopped before unlocking; elapsed_ms=" + unloadWatch.ElapsedMilliseconds.ToString());
                        }
                        finally
                        {
                            transaction.Rollback();
                        }
                    }
                }
                // Awaiting again after rollback makes sure no late continuation turned the result
                // into an acceptance.
                Pump(disposedSave);
                Check(disposedSave.Result == 0,
                    "Disposed editor write was accepted after an observed pre-commit SQL lock.");
            }
            Check(Snapshot(connection) == before,
                "Disposed editor committed financial changes after its lifetime ended under an observed SQL lock.");
            using (var receipt = new SqlCommand(
                "SELECT COUNT(*) FROM dbo.AccountingVouchersTb WHERE RequestId=@Request",
                connection))
            {
                receipt.Parameters.AddWithValue("@Request", identity);
                Check(Convert.ToInt32(receipt.ExecuteScalar()) == 0,
                    "Disposed editor left a committed request receipt.");
            }
            using (var reopened = OpenReceipt("ReceiptExternal"))
            {
                Check(PendingIdentity(reopened) == identity,
                    "Reopened editor replaced or lost the unresolved request identity.");
                // The reopened form must show the exact raw text entered by Fill, including the
                // leading zeros of the cheque number and the 10.005 at rate 2.5 conversion.
                Check(Field<AntdUI.Input>(reopened, "chequeNumber").Text == "000127"
                    && Field<TextBox>(reopened, "chequeBank").Text == "بنك عربي 500 mg"
                    && Field<AntdUI.Input>(reopened, "amount").Text == "10.005"
                    && Field<AntdUI.Input>(reopened, "exchangeRate").Text == "2.5",
                    "Reopened editor lost original cheque/conversion fields.");
                var reopenedRecovery = Field<VoucherEditorRecovery>(reopened, "receiptRecovery");
                Check(!reopenedRecovery.Editable,
                    "Reopened unresolved editor allowed a replacement draft.");
                Check(Snapshot(connection) == before, "Receipt reopen wrote before retry.");
                var retry = Save(reopened);
                Pump(retry);
                Check(retry.Result > 0 && Field<VoucherEditorRecovery>(reopened, "receiptRecovery")
                    .Operation.Pending == null,
                    "Receipt cancelled request did not resume/settle.");
                VerifyNativeReplay(request, retry.Result,
                    delegate { return !reopened.IsDisposed && !reopened.Disposing; },
                    connection);
            }
            Console.WriteLine("PASS disposed receipt editor SQL boundary: stable encrypted request and raw cheque/conversion fields restored; no voucher/journal/audit write after disposal; no new request/post on reopen, then one resumed acceptance and two native replays.");
        }

        /// <summary>
        /// Runs twice: the session is restarted mid-write, first for the same user and then for a
        /// different one. In both cases the post is held by a CurrencySettingsTb lock after
        /// capturing its actor. Once the lock lifts, it must fail with UnauthorizedAccessException
        /// and leave the snapshot and request receipt unchanged.
        /// </summary>
        private static void VerifyCommitContextBoundary(SqlConnection connection, string account)
        {
            foreach (bool differentUser in new[] { false, true })
            {
                // Each pass starts a fresh session for activeUser, so the post session captures
                // that context.
                SessionContext.Start(activeUser, "Manager", "QA-VOUCHER-EDITOR");
                var session = ApplicationServices.CreateVoucherPostSession();
                string currency;
                using (var command = new SqlCommand(
                    "SELECT CurrencyCode FROM dbo.CurrencySettingsTb WHERE IsSystemCurrency=1",
                    connection))
                    currency = Convert.ToString(command.ExecuteScalar());
                var request = new VoucherPostRequest(
                    "ReceiptExternal", new DateTime(2026, 10, 6),
                    "QA commit boundary", account, 1M, "Owned context guard", "1000",
                    null, currency, Guid.NewGuid());
                var before = Snapshot(connection);
                Task<VoucherPostResult> task = null;
                using (var blocker = Database.CreateConnection())
                {
                    blocker.Open();
                    var blockingSpid = Scalar(blocker, "SELECT @@SPID");
                    using (var transaction = blocker.BeginTransaction())
                    {
                        try
                        {
                            using (var lockCommand = new SqlCommand(
                                "SELECT TOP 1 CurrencyCode FROM dbo.CurrencySettingsTb WITH(TABLOCKX,HOLDLOCK)",
                                blocker, transaction))
                                lockCommand.ExecuteScalar();
                            // The synchronous Post runs on a pool thread, keeping this thread free
                            // to watch the lock and change the session.
                            task = Task.Run(
                                () => session.Service.Post(request, session.Actor));
                            var blocked = false;
                            var wait = Stopwatch.StartNew();
                            while (!blocked && !task.IsCompleted
                                && wait.ElapsedMilliseconds < 10000)
                            {
                                blocked = BlockedSqlCommandCount(
                                    connection, blockingSpid,
                                    "CurrencySettingsTb WITH(TABLOCK,HOLDLOCK)") > 0;
                                if (!blocked)
                                {
                                    PumpUiMessages();
                                    Thread.Sleep(10);
                                }
                            }
                            Check(blocked, "Voucher write lock was not observed before context change.");
                            // Rejection is required in both passes, so even a restart of the same
                            // user must invalidate the captured context. With differentUser,
                            // QuietNotifications also turns false until the user is restored.
                            SessionContext.Start(
                                differentUser ? activeUser + "-Other" : activeUser, "Manager",
                                "QA-VOUCHER-EDITOR");
                        }
                        finally
                        {
                            transaction.Rollback();
                        }
                    }
                }
                try
                {
                    // The expected path is an exception from Pump; any normal completion is
                    // converted into a failure.
                    Pump(task);
                    throw new InvalidOperationException(
                        "Voucher committed after its captured user context changed under an observed SQL lock.");
                }
                catch (UnauthorizedAccessException)
                {
                    // Counts the expected rejection as a passed check.
                    Check(true, "Captured voucher context rejected before commit.");
                }
                finally
                {
                    // Restores the original user's session whatever happened, which re-arms the
                    // hooks for the next pass.
                    SessionContext.Start(activeUser, "Manager", "QA-VOUCHER-EDITOR");
                }
                Check(Snapshot(connection) == before,
                    "Rejected voucher context left financial/audit changes.");
                using (var receipt = new SqlCommand(
                    "SELECT COUNT(*) FROM dbo.AccountingVouchersTb WHERE RequestId=@Request",
                    connection))
                {
                    receipt.Parameters.AddWithValue("@Request", request.RequestId.Value);
                    Check(Convert.ToInt32(receipt.ExecuteScalar()) == 0,
                        "Rejected context left a voucher request receipt.");
                }
                Console.WriteLine("PASS voucher commit context boundary: differentUser="
                    + differentUser.ToString()
                    + "; observed SQL lock, stale context rejected, financial snapshot unchanged, no request receipt.");
            }
        }

        /// <summary>
        /// Parent entry point; runs the full sequence under a WinForms synchronization context.
        /// </summary>
        internal static void Verify(string database, string token)
        {
            RunWithUiContext(delegate { VerifyCore(database, token); });
        }

        /// <summary>
        /// Installs a WinForms synchronization context, so form async continuations are queued to
        /// this thread and run when messages are pumped. The previous context is restored
        /// afterwards, even on failure.
        /// </summary>
        private static void RunWithUiContext(Action action)
        {
            var originalContext = SynchronizationContext.Current;
            using (var uiContext = new WindowsFormsSynchronizationContext())
            {
                try
                {
                    SynchronizationContext.SetSynchronizationContext(uiContext);
                    action();
                }
                finally
                {
                    SynchronizationContext.SetSynchronizationContext(originalContext);
                }
            }
        }

        /// <summary>
        /// Processes pending Windows messages, which runs queued continuations. It then puts back
        /// the synchronization context that was current before, in case message processing replaced
        /// it.
        /// </summary>
        private static void PumpUiMessages()
        {
            var originalContext = SynchronizationContext.Current;
            try
            {
                System.Windows.Forms.Application.DoEvents();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(originalContext);
            }
        }

        /// <summary>
        /// Parent sequence on a writable clone. It proves each editor path in turn, tracking
        /// vouchers, journals and audits as counts above a baseline, then runs the disposal and
        /// cancellation boundaries. Finally it deletes every recorded post and its audit rows and
        /// requires the snapshot to equal the one taken at the start.
        /// </summary>
        private static void VerifyCore(string database, string token)
        {
            checks = 0;
            using (var connection = Initialize(database, token, false))
            {
                var baseline = Snapshot(connection);
                var directory = DirectoryOverride;
                // The folder must not already exist, so the owner file written next marks it as
                // this run's. Cleanup deletes the folder only if that file still holds the token.
                Check(!Directory.Exists(directory), "Owned QA directory already exists.");
                Directory.CreateDirectory(directory);
                File.WriteAllText(Path.Combine(directory, "owner"), token);
                Exception failure = null;
                try
                {
                    string account;
                    // Picks the first active account other than "1000", which Fill uses as the
                    // settlement account, so the party and settlement accounts differ.
                    using (var command = new SqlCommand(
                        "SELECT TOP 1 AccountCode FROM dbo.AccountsTb WHERE IsActive=1 "
                        + "AND AccountCode<>N'1000' ORDER BY AccountCode", connection))
                        account = Convert.ToString(command.ExecuteScalar());
                    Check(!string.IsNullOrWhiteSpace(account), "QA account missing.");
                    // Runs before the counts are taken because its posts are rejected and leave no
                    // rows.
                    VerifyCommitContextBoundary(connection, account);
                    var beforeVouchers = Scalar(connection,
                        "SELECT COUNT(*) FROM dbo.AccountingVouchersTb");
                    var beforeJournals = Scalar(connection,
                        "SELECT COUNT(*) FROM dbo.JournalEntriesTb");
                    var beforeAudits = Scalar(connection,
                        "SELECT COUNT(*) FROM dbo.AuditLogTb");
                    Guid identity;
                    int known;
                    Guid sessionIdentity;
                    int sessionKnown;
                    // Classic happy path through the private SaveVoucher; it must commit and clear
                    // its pending operation, giving the first counted voucher.
                    using (var classic = new VoucherForm("ReceiptExternal", false))
                    {
                        classic.ShowInTaskbar = false;
                        classic.CreateControl();
                        var loaded = classic.LoadVoucherOptionsAsync(null);
                        Pump(loaded);
                        Check(loaded.Result, "Real classic options not ready.");
                        Field<AntdUI.DatePicker>(classic, "voucherDate").Value = new DateTime(1900, 1, 1);
                        Field<TextBox>(classic, "party").Text = "طرف سند قديم UI";
                        Field<AntdUI.Input>(classic, "amount").Text = "10.015";
                        VoucherEditorRecovery.SelectAccount(
                            Field<ComboBox>(classic, "account"), account);
                        typeof(VoucherForm).GetMethod("SaveVoucher", Private)
                            .Invoke(classic, null);
                        var wait = Stopwatch.StartNew();
                        while ((Field<bool>(classic, "voucherWriteBusy")
                            || Field<bool>(classic, "voucherHistoryLoading"))
                            && wait.ElapsedMilliseconds < 35000)
                        {
                            PumpUiMessages();
                            Thread.Sleep(5);
                        }
                        Check(Field<int>(classic, "knownCommittedVoucherId") > 0
                            && !Field<bool>(classic, "voucherWriteBusy"),
                            "Classic actual save handler did not accept.");
                        Check(Field<VoucherEditorRecovery>(classic, "voucherRecovery")
                            .Operation.Pending == null, "Classic accepted pending not cleared.");
                    }
                    using (var cheque = OpenReceipt("PaymentExternal"))
                    {
                        Fill(cheque, account, "Cheque");
                        var save = Save(cheque);
                        Pump(save);
                        Check(save.Result > 0
                            && cheque.ResolveVoucherPrintId(null) == save.Result,
                            "Actual cheque handler did not accept/retain print id.");
                        var accepted = Field<VoucherEditorRecovery>(cheque, "receiptRecovery")
                            .Operation.Accepted;
                        // The stored amount must be 25.01 (10.005 × 2.5 = 25.0125), and the notes
                        // must contain the cheque number and the cheque date. Filtering by the QA
                        // user ensures only this run's voucher matches.
                        using (var command = new SqlCommand(
                            "SELECT Amount,Notes FROM dbo.AccountingVouchersTb WHERE VoucherId=@Id "
                            + "AND CreatedBy=@User", connection))
                        {
                            command.Parameters.AddWithValue("@Id", accepted.VoucherId);
                            command.Parameters.AddWithValue("@User", activeUser);
                            using (var reader = command.ExecuteReader())
                                Check(reader.Read() && reader.GetDecimal(0) == 25.01M
                                    && reader.GetString(1).Contains("000127")
                                    && reader.GetString(1).Contains("1900-01-02"),
                                    "Actual cheque financial payload differs.");
                        }
                    }
                    using (var classic = OpenReceipt("ReceiptInternal"))
                    {
                        Fill(classic, account, "Cash");
                        // Deactivates the party account so the next save is rejected. Exactly one
                        // row must change, proving the account was active beforehand.
                        using (var makeInactive = new SqlCommand(
                            "UPDATE dbo.AccountsTb SET IsActive=0 WHERE AccountCode=@Code "
                            + "AND IsActive=1", connection))
                        {
                            makeInactive.Parameters.AddWithValue("@Code", account);
                            Check(makeInactive.ExecuteNonQuery() == 1, "Owned inactive-account fixture missing.");
                        }
                        Guid rejectedIdentity;
                        try
                        {
                            var rejected = Save(classic);
                            Pump(rejected);
                            var revision = Field<VoucherEditorRecovery>(classic, "receiptRecovery");
                            rejectedIdentity = revision.Operation.Pending.Request.RequestId.Value;
                            Check(rejected.Result == 0 && revision.Operation.CanCorrectRejected
                                && Field<Control>(classic, "voucherEditor").Enabled,
                                "Actual rejected editor did not permit proven correction.");
                            // Still two above the baseline (the classic and cheque saves) after
                            // the rejection, so the rejected save wrote nothing.
                            Check(Scalar(connection, "SELECT COUNT(*) FROM dbo.AccountingVouchersTb") == beforeVouchers + 2
                                && Scalar(connection, "SELECT COUNT(*) FROM dbo.JournalEntriesTb") == beforeJournals + 2
                                && Scalar(connection, "SELECT COUNT(*) FROM dbo.AuditLogTb") == beforeAudits + 2,
                                "Actual rejected UI wrote financial rows.");
                        }
                        finally
                        {
                            // Reactivates the account in finally, so a failure here cannot leave
                            // the clone altered.
                            using (var restore = new SqlCommand(
                                "UPDATE dbo.AccountsTb SET IsActive=1 WHERE AccountCode=@Code", connection))
                            {
                                restore.Parameters.AddWithValue("@Code", account);
                                restore.ExecuteNonQuery();
                            }
                        }
                        // The correction must reuse the rejected request. 11.005 × 2.5 = 27.5125,
                        // expected to be stored as 27.51 with RequestId equal to the rejected
                        // GUID.
                        Field<AntdUI.Input>(classic, "amount").Text = "11.005";
                        var corrected = Save(classic);
                        Pump(corrected);
                        Check(corrected.Result > 0 && posted.ContainsKey(rejectedIdentity)
                            && Field<VoucherEditorRecovery>(classic, "receiptRecovery").Operation.Pending == null,
                            "Actual UI correction changed GUID or did not accept.");
                        using (var command = new SqlCommand(
                            "SELECT Amount,RequestId FROM dbo.AccountingVouchersTb WHERE VoucherId=@Id "
                            + "AND CreatedBy=@User", connection))
                        {
                            command.Parameters.AddWithValue("@Id", corrected.Result);
                            command.Parameters.AddWithValue("@User", activeUser);
                            using (var reader = command.ExecuteReader())
                                Check(reader.Read() && reader.GetDecimal(0) == 27.51M
                                    && reader.GetGuid(1) == rejectedIdentity,
                                    "Corrected amount/identity differ.");
                        }
                        Console.WriteLine("PASS actual editor rollback, same-GUID corrected conversion and one acceptance.");
                    }

                    using (var multi = OpenReceipt("PaymentMulti"))
                    {
                        Fill(multi, account, "Bank");
                        // The commit succeeds, but AfterPost throws, so the editor returns 0 and
                        // keeps the request pending. The real voucher id is taken from posted.
                        suppressNext = true;
                        var unknown = Save(multi);
                        Pump(unknown);
                        Check(unknown.Result == 0,
                            "Controlled loss returned new acceptance to editor.");
                        identity = PendingIdentity(multi);
                        known = posted[identity].VoucherId;
                        Check(Field<VoucherEditorRecovery>(multi, "receiptRecovery")
                            .Operation.Pending.DraftInputs.ExchangeRate == 2.5M
                            && !Field<Control>(multi, "voucherEditor").Enabled,
                            "Unknown UI request lost original inputs/lock.");
                        // The private New action must not drop an unresolved request; the identity
                        // and amount must stay.
                        typeof(ReceiptVoucherForm).GetMethod("NewVoucher", Private)
                            .Invoke(multi, null);
                        Check(PendingIdentity(multi) == identity
                            && Field<AntdUI.Input>(multi, "amount").Text == "10.005",
                            "Actual New action discarded unknown request.");
                    }
                    // Starts this executable as a separate reader for the pending request, with no
                    // type argument. Output is read asynchronously before waiting, so full pipes
                    // cannot stall the child. A child still running after 45 seconds is killed.
                    var readerStart = new ProcessStartInfo(System.Windows.Forms.Application.ExecutablePath,
                        "--owned-voucher-editors-reader " + database + " " + token + " "
                        + identity.ToString("N")
                        + " --confirm-owned-voucher-editor-writes") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                    using (var process = Process.Start(readerStart))
                    {
                        var childOutput = process.StandardOutput.ReadToEndAsync();
                        var childError = process.StandardError.ReadToEndAsync();
                        if (!process.WaitForExit(45000))
                        {
                            process.Kill();
                            process.WaitForExit();
                            throw new TimeoutException("Owned editor child timed out.");
                        }
                        Console.Write(childOutput.GetAwaiter().GetResult());
                        Console.Error.Write(childError.GetAwaiter().GetResult());
                        Check(process.ExitCode == 0, "Independent editor failed.");
                    }
                    // The proof must name the same request and the voucher id learned through
                    // posted, and it must come from a process id other than this one.
                    var proof = File.ReadAllText(Path.Combine(directory, "reader-proof"))
                        .Split('|');
                    Check(proof[0] == identity.ToString("N") && proof[1] == known.ToString()
                        && proof[2] != Process.GetCurrentProcess().Id.ToString(),
                        "Independent acceptance proof mismatch.");

                    using (var stale = OpenReceipt("PaymentInternal"))
                    {
                        Fill(stale, account, "Cash");
                        // The relogin happens inside AfterPost after the commit, so the saved id
                        // is known but the session is newer. The editor must keep that id, clear
                        // the draft and summary, and refuse both printing and another save. posted
                        // must hold five distinct requests: classic, cheque, corrected, suppressed
                        // multi and this one.
                        var staleRevision = SessionContext.CurrentSessionRevision;
                        reloginNext = true;
                        var save = Save(stale);
                        Pump(save);
                        Check(SessionContext.CurrentSessionRevision > staleRevision
                            && save.Result > 0
                            && Field<int>(stale, "lastSavedVoucherId") == save.Result,
                            "Known commit not retained after real same-user relogin.");
                        Check(!Field<bool>(stale, "receiptOptionsReady")
                            && !Field<Control>(stale, "voucherEditor").Enabled
                            && Field<AntdUI.Input>(stale, "amount").Text == string.Empty
                            && Field<string>(stale, "lastSavedVoucherSummary") == string.Empty,
                            "Stale committed editor exposed old draft/summary.");
                        var deniedPrint = false;
                        try { stale.ResolveVoucherPrintId(save.Result); }
                        catch (UnauthorizedAccessException) { deniedPrint = true; }
                        Check(deniedPrint, "Stale known commit allowed printing.");
                        var repeatSave = Save(stale);
                        Pump(repeatSave);
                        Check(repeatSave.Result == 0 && posted.Count == 5,
                            "Stale known commit allowed another save.");
                        Console.WriteLine("PASS actual committed editor same-user relogin: retained known ID; old draft, print and repeat save denied.");
                    }
                    using (var add = OpenReceipt("ReceiptMulti"))
                    {
                        Fill(add, account, "Bank");
                        // Initialises the recovery explicitly through the private
                        // InitializeReceiptRecovery, which must report true.
                        Check((bool)typeof(ReceiptVoucherForm).GetMethod("InitializeReceiptRecovery", Private)
                            .Invoke(add, null), "Session fixture recovery did not initialize.");
                        var recovery = Field<VoucherEditorRecovery>(add, "receiptRecovery");
                        var staleRevision = SessionContext.CurrentSessionRevision;
                        // Applies both faults to one commit: the session is renewed, then the
                        // response is lost. The request must stay pending without the correction
                        // route, and the old input must be hidden. Printing and resaving must be
                        // refused, and posted reaches six.
                        reloginNext = true;
                        suppressNext = true;
                        var loss = Save(add);
                        Pump(loss);
                        Check(loss.Result == 0 && SessionContext.CurrentSessionRevision > staleRevision
                            && recovery.Operation.Pending != null
                            && !recovery.Operation.CanCorrectRejected,
                            "Session loss discarded unknown request or permitted correction.");
                        sessionIdentity = recovery.Operation.Pending.Request.RequestId.Value;
                        sessionKnown = posted[sessionIdentity].VoucherId;
                        Check(!Field<bool>(add, "receiptOptionsReady")
                            && !Field<Control>(add, "voucherEditor").Enabled
                            && Field<AntdUI.Input>(add, "amount").Text == string.Empty,
                            "Unknown stale editor did not hide old input.");
                        var deniedPrint = false;
                        try { add.ResolveVoucherPrintId(sessionKnown); }
                        catch (UnauthorizedAccessException) { deniedPrint = true; }
                        Check(deniedPrint, "Unknown stale editor permitted printing.");
                        var repeatSave = Save(add);
                        Pump(repeatSave);
                        Check(repeatSave.Result == 0 && posted.Count == 6,
                            "Unknown stale editor dispatched another save.");
                    }
                    // Second child reader, this time for ReceiptMulti and the request left by the
                    // session-loss case; it overwrites reader-proof.
                    var multiReader = new ProcessStartInfo(System.Windows.Forms.Application.ExecutablePath,
                        "--owned-voucher-editors-reader " + database + " " + token + " "
                        + sessionIdentity.ToString("N")
                        + " ReceiptMulti --confirm-owned-voucher-editor-writes")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    using (var process = Process.Start(multiReader))
                    {
                        var output = process.StandardOutput.ReadToEndAsync();
                        var error = process.StandardError.ReadToEndAsync();
                        if (!process.WaitForExit(45000))
                        {
                            process.Kill();
                            process.WaitForExit();
                            throw new TimeoutException("Owned session recovery child timed out.");
                        }
                        Console.Write(output.GetAwaiter().GetResult());
                        Console.Error.Write(error.GetAwaiter().GetResult());
                        Check(process.ExitCode == 0, "Independent session recovery failed.");
                    }
                    var multiProof = File.ReadAllText(Path.Combine(directory, "reader-proof"))
                        .Split('|');
                    Check(multiProof[0] == sessionIdentity.ToString("N") && multiProof[1] == sessionKnown.ToString()
                        && multiProof[2] != Process.GetCurrentProcess().Id.ToString(),
                        "Independent session acceptance proof mismatch.");
                    Console.WriteLine("PASS actual same-user relogin plus suppressed commit response: stale actions denied; independent editor recovered same original inputs and accepted ID without posting.");
                    // Six distinct accepted requests so far, each with exactly one voucher,
                    // journal and audit row.
                    Check(posted.Count == 6 && Scalar(connection,
                        "SELECT COUNT(*) FROM dbo.AccountingVouchersTb") == beforeVouchers + 6
                        && Scalar(connection, "SELECT COUNT(*) FROM dbo.JournalEntriesTb") == beforeJournals + 6
                        && Scalar(connection, "SELECT COUNT(*) FROM dbo.AuditLogTb") == beforeAudits + 6,
                        "Actual UI save/recovery duplicated financial rows.");
                    // Each disposal test resumes its cancelled request once, bringing posted to
                    // seven and then eight; the partial cancellation adds nothing.
                    VerifyDisposedEditorBoundary(connection, account);
                    VerifyDisposedClassicBoundary(connection, account);
                    VerifyPartialNativeCancellation(connection, account);
                    Check(posted.Count == 8 && Scalar(connection,
                        "SELECT COUNT(*) FROM dbo.AccountingVouchersTb") == beforeVouchers + 8
                        && Scalar(connection, "SELECT COUNT(*) FROM dbo.JournalEntriesTb") == beforeJournals + 8
                        && Scalar(connection, "SELECT COUNT(*) FROM dbo.AuditLogTb") == beforeAudits + 8,
                        "Cancelled/resumed requests duplicated financial effects.");
                    Console.WriteLine("PASS owned actual voucher editor save: classic/cheque/bank, original conversion, controlled post-commit loss and independent editor reopen; parent checks=" + checks.ToString()
                        + "; six types and eight vouchers/journals/audits only; two cancelled requests resumed once each.");
                }
                catch (Exception exception)
                {
                    // Kept so that cleanup can tell whether it is running after a failure.
                    failure = exception;
                    throw;
                }
                finally
                {
                    // Cleanup runs in one transaction. For each recorded request id, it removes
                    // the lines, voucher and journal created by the QA user; it then removes all
                    // voucher-creation audit rows for that user.
                    using (var transaction = connection.BeginTransaction())
                    {
                        foreach (var item in posted)
                        {
                            // Lines are deleted before the voucher and the journal. Each delete is
                            // limited to the QA user, and the journal delete is also limited to
                            // the voucher source and the voucher's id. A request with no voucher
                            // row is skipped.
                            using (var command = new SqlCommand(
                                "DECLARE @Journal int,@Voucher int;"
                                + "SELECT @Voucher=VoucherId,@Journal=JournalEntryId FROM dbo.AccountingVouchersTb "
                                + "WHERE RequestId=@Request AND CreatedBy=@User;\r\n"
                                + "IF @Voucher IS NOT NULL BEGIN DELETE dbo.JournalEntryLinesTb "
                                + "WHERE JournalEntryId=@Journal;DELETE dbo.AccountingVouchersTb "
                                + "WHERE VoucherId=@Voucher AND RequestId=@Request AND CreatedBy=@User;"
                                + "DELETE dbo.JournalEntriesTb WHERE JournalEntryId=@Journal "
                                + "AND CreatedBy=@User AND SourceType=N'Voucher' "
                                + "AND SourceId=CONVERT(nvarchar(50),@Voucher);END", connection, transaction))
                            {
                                command.Parameters.AddWithValue("@Request", item.Key);
                                command.Parameters.AddWithValue("@User", activeUser);
                                command.ExecuteNonQuery();
                            }
                        }
                        using (var command = new SqlCommand(
                            "DELETE dbo.AuditLogTb WHERE UserName=@User AND UserRole=N'Manager' "
                            + "AND ActionName=N'AccountingVoucherCreated' AND EntityName=N'AccountingVouchers'",
                            connection, transaction))
                        {
                            command.Parameters.AddWithValue("@User", activeUser);
                            command.ExecuteNonQuery();
                        }
                        transaction.Commit();
                    }
                    try
                    {
                        // The folder is removed only if its owner file still holds this token.
                        if (Directory.Exists(directory) && File.ReadAllText(
                            Path.Combine(directory, "owner")) == token)
                            Directory.Delete(directory, true);
                    }
                    catch (IOException cleanupFailure) when (failure != null)
                    {
                        Console.Error.WriteLine(
                            "Owned voucher fixture cleanup also failed: " + cleanupFailure.Message);
                    }
                    finally
                    {
                        // Always disarms the hooks and ends the session, even if folder cleanup
                        // throws.
                        SessionContext.Clear();
                        activeDatabase = null;
                    }
                }
                // Final proof that cleanup returned the eight fingerprinted tables to their state
                // before the run, including the reactivated account.
                Check(Snapshot(connection) == baseline,
                    "Old clone financial/configuration data changed after owned UI cleanup.");
                Console.WriteLine("PASS owned UI cleanup and old data hash=" + baseline);
            }
        }
    }
}
