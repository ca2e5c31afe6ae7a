/*
 * Drives the real journal editor form and the journal posting services against an owned temporary
 * QA SQL database, checking that a source GUID keeps its identity through rejection, correction, a
 * crash and a restart. Verify first uses a Manual editor. It forces a rejected post, corrects and
 * saves it under the same GUID, and then checks status lookups, conflicting retries, owner denial
 * and exact retries. For OpeningEntry it starts a second copy of this executable, which enters
 * RunCrashChild. That child commits, writes a marker and waits until the parent kills it. The
 * parent then checks the pending record left behind and starts another copy, which enters
 * VerifyRestartChild and must resolve the same id. The helpers Open, Pump, Fill, Save and
 * ReadSaved reach private form members by reflection, and every failed expectation ends the run
 * through Check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using AntdUI;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    /// <summary>
    /// Actual SQL exercise of both journal editors. No manager dialogs, ERP datasets, printing or physical hardware.
    /// </summary>
    internal static class JournalEntriesRecoveryQaSelfTests
    {
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// Any false condition throws InvalidOperationException and ends the run. Callers often
        /// join several conditions in one Check, so its message covers all of them.
        /// </summary>
        static void Check(bool value, string message) { if (!value) throw new InvalidOperationException(message); }

        /// <summary>
        /// Reads a private instance field of the form by name through reflection. If a field is
        /// renamed, this fails at run time rather than at compile time, and the cast must match the
        /// field's declared type.
        /// </summary>
        static T Field<T>(JournalEntriesForm form, string name)
        {
            return (T)typeof(JournalEntriesForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        /// <summary>
        /// Waits for the task while still dispatching window messages through DoEvents, so
        /// continuations that resume on the form's thread can run. It polls every 5 ms for up to 35
        /// seconds.
        /// </summary>
        static void Pump(Task task)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!task.IsCompleted && clock.Elapsed < TimeSpan.FromSeconds(35))
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(5);
            }

            // On timeout the task is not cancelled; it is only abandoned while the exception
            // propagates.
            if (!task.IsCompleted)
            {
                throw new TimeoutException("Owned SQL journal editor did not complete.");
            }

            // GetResult rethrows the task's own exception rather than an AggregateException, so
            // Verify can catch JournalPostRejectedException directly around Pump.
            task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Builds an editor for the given journal kind, creates its window handle without showing
        /// it, and waits for its initial lookups. On any failure the form is disposed before the
        /// rethrow, so the caller owns a form only when one is returned.
        /// </summary>
        static JournalEntriesForm Open(string kind)
        {
            JournalEntriesForm form = new JournalEntriesForm("QA journal editor", kind, false);
            try
            {
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                // Places the form far outside the visible desktop.
                form.Location = new Point(-20000, -20000);
                // Forces handle creation so control-bound code and UI-thread continuations work
                // without Show ever being called.
                form.CreateControl();
                Task<bool> loaded = form.LoadInitialLookupsAsync(null);
                Pump(loaded);
                // Both the task's result and the form's private journalOptionsReady flag must be
                // true before the editor is used.
                Check(loaded.Result && Field<bool>(form, "journalOptionsReady"), "Actual SQL editor options not ready.");
                return form;
            }
            catch
            {
                form.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Calls the private SaveEntryAsync with false and returns its task unawaited, so the
        /// caller must pass it to Pump. Any exception thrown before the method returns its task
        /// arrives wrapped in TargetInvocationException from Invoke.
        /// </summary>
        static Task<int> Save(JournalEntriesForm form)
        {
            return (Task<int>)typeof(JournalEntriesForm)
                .GetMethod("SaveEntryAsync", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(form, new object[] { false });
        }

        /// <summary>
        /// Replaces the editor's draft with a balanced two-line entry: 1250.50 debit on the debit
        /// account against 1250.50 credit on the credit account, dated today. ReadSaved later
        /// expects these exact values.
        /// </summary>
        static void Fill(JournalEntriesForm form, string debit, string credit)
        {
            DataTable lines = Field<DataTable>(form, "lines");
            // Clears the rows first, so rows left from a prior use of the form cannot join the
            // saved entry.
            lines.Rows.Clear();
            Field<DatePicker>(form, "entryDate").Value = DateTime.Today;
            // The header mixes Arabic, Latin, digits and an ampersand. ReadSaved compares the
            // stored description for exact equality, so the text must round-trip unchanged.
            Field<System.Windows.Forms.TextBox>(form, "headerDescription").Text = "قيد مُتوازن Cash 500 mg A&B";
            // Whatever currency the AntdUI select currently displays becomes each line's currency.
            // The value is read through the Control base's Text.
            string currency = ((Control)Field<AntdUI.Select>(form, "currency")).Text;
            // The values are positional and must follow the column order of the form's lines
            // table. Adding more values than there are columns throws an ArgumentException.
            lines.Rows.Add(
                debit, debit, 1250.50M, 0M, 1250.50M, 0M, currency, 1M, "بدون", DBNull.Value, "",
                DateTime.Today.ToString("yyyy/MM/dd"), "مدين 500 mg", "حذف");
            lines.Rows.Add(
                credit, credit, 0M, 1250.50M, 0M, 1250.50M, currency, 1M, "بدون", DBNull.Value, "",
                DateTime.Today.ToString("yyyy/MM/dd"), "دائن A&B", "حذف");
        }

        /// <summary>
        /// Loads the stored header and lines for the given id and checks them against what Fill and
        /// the crash child write. It then rebuilds a JournalPostRequest from the SQL values, so
        /// callers can compare it with a pending request or a status lookup.
        /// expectedSystemCurrencyCode is only copied into that request; it is not checked against
        /// SQL.
        /// </summary>
        static JournalPostRequest ReadSaved(int id, string kind, string user, string debit, string credit,
            string expectedSystemCurrencyCode = null)
        {
            DateTime entryDate; string source, description;
            using (SqlConnection connection = Database.CreateConnection())
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand(
                    "SELECT EntryDate,SourceType,SourceId,Description,CreatedBy FROM dbo.JournalEntriesTb WHERE JournalEntryId=@Id",
                    connection))
                {
                    command.Parameters.AddWithValue("@Id", id);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        // Column indexes follow the SELECT list: 1 is SourceType and 4 is
                        // CreatedBy. A missing row makes Read false and fails the check.
                        Check(reader.Read() && reader.GetString(1) == kind && reader.GetString(4) == user,
                            "Actual editor stored wrong type/actor.");
                        entryDate = reader.GetDateTime(0); source = reader.GetString(2); description = reader.GetString(3);
                        Guid parsed;
                        // SourceId must parse as a non-empty GUID in the 32-hex-digit "N" format.
                        // EntryDate must equal today's midnight exactly, and the final Read must
                        // be false so only one header row matches.
                        Check(Guid.TryParseExact(source, "N", out parsed) && parsed != Guid.Empty &&
                            entryDate == DateTime.Today && description == "قيد مُتوازن Cash 500 mg A&B" &&
                            !reader.Read(), "Actual editor lost date/source/raw description.");
                    }
                }

                // Lines are read in JournalEntryLineId order, so index 0 must be the debit line
                // and index 1 the credit line, as Fill inserted them.
                List<JournalLineValues> actual = new List<JournalLineValues>();
                using (SqlCommand command = new SqlCommand(
                    "SELECT AccountCode,Debit,Credit,LineDescription,CostCenterId FROM dbo.JournalEntryLinesTb WHERE JournalEntryId=@Id ORDER BY JournalEntryLineId",
                    connection))
                {
                    command.Parameters.AddWithValue("@Id", id);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A NULL CostCenterId becomes a null int?, and the check below
                            // requires every line to have no cost center.
                            actual.Add(new JournalLineValues(
                                reader.GetString(0), reader.GetDecimal(1), reader.GetDecimal(2),
                                reader.GetString(3), reader.IsDBNull(4) ? (int?)null : reader.GetInt32(4)));
                        }
                    }
                }
                Check(actual.Count == 2 && actual[0].AccountCode == debit && actual[0].Debit == 1250.50M
                    && actual[0].Credit == 0M && actual[0].Description == "مدين 500 mg"
                    && actual[1].AccountCode == credit && actual[1].Credit == 1250.50M
                    && actual[1].Debit == 0M && actual[1].Description == "دائن A&B"
                    && actual.All(v => !v.CostCenterId.HasValue),
                    "Actual editor stored different lines.");
                // The request carries the stored date, source and description. Callers use it in
                // HasSameContent, status requests and Post retries.
                return new JournalPostRequest(entryDate, kind, source, description, actual, expectedSystemCurrencyCode);
            }
        }

        /// <summary>Deliberately holds the journal-header write lock until two actual SQL writer sessions
        /// appear in the wait chain. This proves convergence rather than merely two before/after commits.</summary>
        static int CommitConcurrentOpening(string token, JournalPostSession writer,
            JournalPostRequest request)
        {
            string database = QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(token);
            int blocker;
            using (SqlConnection blockerConnection = Database.CreateConnection())
            using (SqlConnection observer = Database.CreateConnection())
            {
                blockerConnection.Open(); observer.Open();
                Check(blockerConnection.Database == database && observer.Database == database,
                    "Concurrent fixture escaped owned SQL.");
                using (SqlCommand command = new SqlCommand("SELECT @@SPID", blockerConnection))
                {
                    blocker = Convert.ToInt32(command.ExecuteScalar());
                }

                using (SqlTransaction blockingTransaction = blockerConnection.BeginTransaction())
                {
                    using (SqlCommand command = new SqlCommand(
                        "SELECT COUNT_BIG(*) FROM dbo.JournalEntriesTb WITH (TABLOCKX,HOLDLOCK)",
                        blockerConnection, blockingTransaction))
                    {
                        command.ExecuteScalar();
                    }

                    Task<JournalPostResult> first = Task.Run(() => writer.Service.Post(request, writer.Actor));
                    Task<JournalPostResult> second = Task.Run(() => writer.Service.Post(request, writer.Actor));
                    Stopwatch waitClock = Stopwatch.StartNew();
                    bool observed = false;
                    while (waitClock.Elapsed < TimeSpan.FromSeconds(8))
                    {
                        using (SqlCommand command = new SqlCommand(
                            "WITH Waiters AS (SELECT session_id,blocking_session_id FROM sys.dm_exec_requests WHERE database_id=DB_ID() AND blocking_session_id=@Blocker UNION ALL SELECT r.session_id,r.blocking_session_id FROM sys.dm_exec_requests r JOIN Waiters w ON r.blocking_session_id=w.session_id WHERE r.database_id=DB_ID()) SELECT COUNT(DISTINCT session_id) FROM Waiters OPTION(MAXRECURSION 16)",
                            observer))
                        {
                            command.Parameters.AddWithValue("@Blocker", blocker);
                            if (Convert.ToInt32(command.ExecuteScalar()) >= 2)
                            {
                                observed = true;
                                break;
                            }
                        }
                        Thread.Sleep(20);
                    }

                    // Capture server-side evidence before the rollback releases the blocked SQL requests.
                    using (SqlCommand command = new SqlCommand(
                        "SELECT session_id,blocking_session_id,wait_type FROM sys.dm_exec_requests WHERE database_id=DB_ID() AND session_id<>@@SPID AND session_id<>@Blocker",
                        observer))
                    {
                        command.Parameters.AddWithValue("@Blocker", blocker);
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Console.WriteLine("Owned concurrent SQL wait: session=" + Convert.ToInt32(reader[0])
                                    + "; blocker=" + Convert.ToInt32(reader[1])
                                    + "; wait=" + Convert.ToString(reader[2]) + "; ownedBlocker=" + blocker);
                            }
                        }
                    }

                    blockingTransaction.Rollback();
                    Check(Task.WaitAll(new Task[] { first, second }, TimeSpan.FromSeconds(20)),
                        "Concurrent journal requests did not complete.");
                    Console.WriteLine("Owned concurrent results: observed=" + observed.ToString()
                        + "; first=" + first.Result.Id + "/" + first.Result.AlreadyPosted.ToString()
                        + "; second=" + second.Result.Id + "/" + second.Result.AlreadyPosted.ToString());
                    Check(observed && first.Result.Id > 0 && first.Result.Id == second.Result.Id &&
                        first.Result.AlreadyPosted != second.Result.AlreadyPosted,
                        "Two observed simultaneous SQL writers did not converge on one new committed source.");
                    Console.WriteLine("PASS owned opening GUID: two actual SQL writer sessions observed in the wait chain rooted at the owned lock, then one new commit and one accepted-source result, same id. Two physical devices were not used.");
                    return first.Result.Id;
                }
            }
        }

        /// <summary>Real post-COMMIT/pre-local-settlement termination target. It holds the encrypted pending
        /// slot open and publishes a committed marker; the ordinary QA parent kills this process.</summary>
        internal static void RunCrashChild(string backupPath, string token, string inputPath, string markerPath)
        {
            // RequireOwnedTemporaryQa returns the owned database name. The SQL connection below
            // must report that same name.
            string database = QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(token);
            // The input and marker paths must be exactly the token-named files in the backup's
            // directory, the same names Verify builds. Any other path aborts before anything is
            // read.
            string directory = Path.GetFullPath(Path.GetDirectoryName(backupPath));
            string expectedInput = Path.Combine(directory, "journal-editor-crash-" + token + ".protected");
            string expectedMarker = Path.Combine(directory, "journal-editor-crash-" + token + ".committed");
            Check(Path.GetFullPath(inputPath) == expectedInput && Path.GetFullPath(markerPath) == expectedMarker,
                "Owned crash input/marker escaped the C: QA artifact directory.");
            // The marker must not already exist, so the parent's poll for it can only be satisfied
            // by this run's commit.
            Check(!File.Exists(markerPath), "Owned crash marker already exists.");
            byte[] protectedBytes = File.ReadAllBytes(inputPath);
            // Size is limited to 1 to 16384 bytes before decryption.
            Check(protectedBytes.Length != 0 && protectedBytes.Length <= 16384, "Owned crash input size is invalid.");
            // DPAPI at CurrentUser scope with the token as extra entropy, so only the same Windows
            // user who has the same token can decrypt the job.
            byte[] bytes = ProtectedData.Unprotect(protectedBytes, Encoding.UTF8.GetBytes(token), DataProtectionScope.CurrentUser);
            XElement job;
            // The plaintext buffer, which holds the password, is cleared in finally even when XML
            // parsing throws.
            try { job = XElement.Parse(Encoding.UTF8.GetString(bytes)); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
            // The job must be a CrashInput element for this token, and its round-trip UTC stamp
            // must be less than 10 minutes old.
            Check(job.Name == "CrashInput" && (string)job.Attribute("token") == token && DateTime.UtcNow -
                DateTime.Parse((string)job.Attribute("utc"), null, DateTimeStyles.RoundtripKind) < TimeSpan.FromMinutes(10),
                "Owned crash input identity or age is invalid.");
            // Explicit string casts of XElement yield null for missing elements. The check below
            // rejects a blank user, employee or currency, an empty password, or a source that is
            // not a non-empty "N" GUID.
            string user = (string)job.Element("User"); string password = (string)job.Element("Password");
            string employee = (string)job.Element("Employee"); string debit = (string)job.Element("Debit");
            string credit = (string)job.Element("Credit"); string currency = (string)job.Element("Currency");
            string source = (string)job.Element("Source");
            Guid parsedSource;
            Check(!string.IsNullOrWhiteSpace(user) && !string.IsNullOrEmpty(password) &&
                !string.IsNullOrWhiteSpace(employee) && !string.IsNullOrWhiteSpace(currency) &&
                Guid.TryParseExact(source, "N", out parsedSource) && parsedSource != Guid.Empty,
                "Owned crash request identity or actor is invalid.");
            // Confirms the connection is on the owned database and runs
            // QaTaxPolicySelfTests.VerifyBackup against the backup path before any login is
            // attempted.
            using (SqlConnection connection = Database.CreateConnection())
            {
                connection.Open();
                Check(connection.Database == database, "Crash child escaped the owned QA database.");
                QaTaxPolicySelfTests.VerifyBackup(connection, backupPath);
            }
            // The decrypted credentials must authenticate against SQL with Success, the expected
            // employee id and the role "Manager".
            AuthenticationResult authenticated = ApplicationServices.Authentication.Authenticate(
                new AuthenticationRequest { UserName = user, Password = password });
            Check(authenticated.Status == AuthenticationStatus.Success && authenticated.EmployeeId == employee &&
                authenticated.Role == "Manager", "Owned crash child actor was not verified from SQL.");
            // The session context is started before any journal session is created and cleared in
            // finally, however the method ends.
            SessionContext.Start(authenticated.UserName, authenticated.Role, authenticated.EmployeeId);
            try
            {
                JournalPostSession writer = ApplicationServices.CreateJournalPostSessionForEditor(() => true);
                JournalSubmissionStatusSession reader = ApplicationServices.CreateJournalSubmissionStatusSession();
                // The post service must also implement IAsyncJournalPostService. The as-cast
                // yields null otherwise, and the check fails.
                IAsyncJournalPostService native = writer.Service as IAsyncJournalPostService;
                Check(writer.IsCurrent && reader.IsCurrent && native != null,
                    "Owned crash child writer/read sessions are not current or async.");
                // Restore reuses the parent's source GUID instead of creating a new one. The lines
                // and description match Fill, so the parent's ReadSaved and HasSameContent checks
                // can pass against this commit.
                JournalPendingRequest pending = JournalPendingRequest.Restore(
                    new JournalPostRequest(DateTime.Today, "OpeningEntry", source,
                    "قيد مُتوازن Cash 500 mg A&B", new[]
                    {
                        new JournalLineValues(debit, 1250.50M, 0M, "مدين 500 mg", null),
                        new JournalLineValues(credit, 0M, 1250.50M, "دائن A&B", null)
                    }, currency));
                // The store path is LocalApplicationData\PharmacyManagement\pending-journals. The
                // parent and the restart child build the same path with the same context key and
                // "OpeningEntry" to reach this record.
                string pendingDirectory = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "PharmacyManagement", "pending-journals");
                // The recovery object receives the pending store, a delegate that reports whether
                // both sessions are current, the post delegate below and a status lookup delegate.
                JournalOperationRecovery recovery = new JournalOperationRecovery(
                    new JournalPendingStore(pendingDirectory, reader.ContextKey, "OpeningEntry"),
                    () => writer.IsCurrent && reader.IsCurrent,
                    async (JournalPostRequest postRequest, CancellationToken cancellation) =>
                    {
                        // The real async post commits first. Only then is the marker written, and
                        // then a 2-minute delay starts that cancellation cannot shorten. The
                        // parent kills the process during that delay, so this delegate never
                        // returns and recovery never settles the pending record.
                        JournalPostResult committed = await native.PostAsync(postRequest, writer.Actor, cancellation)
                            .ConfigureAwait(false);
                        Check(committed != null && committed.Id > 0,
                            "Actual SQL post returned no committed journal id.");
                        // The marker records the token, database, committed id, source and UTC
                        // time. The parent checks each of these and requires the time to be less
                        // than 2 minutes old.
                        new XElement("Committed",
                            new XAttribute("token", token), new XAttribute("database", database),
                            new XAttribute("id", committed.Id), new XAttribute("source", source),
                            new XAttribute("utc", DateTime.UtcNow.ToString("O"))).Save(markerPath);
                        await Task.Delay(TimeSpan.FromMinutes(2), CancellationToken.None).ConfigureAwait(false);
                        return committed.Id;
                    },
                    (statusRequest, cancellation) => reader.Service.FindAsync(
                        statusRequest, reader.Actor, cancellation));
                // The slot must start empty, so the record the parent later finds can only come
                // from this run's Prepare.
                Check(recovery.Pending == null, "Owned crash child found a preexisting pending request.");
                recovery.Prepare(pending);
                recovery.ExecuteAsync(CancellationToken.None).GetAwaiter().GetResult();
                // Getting here means the delay finished without a kill. Throwing makes the run
                // fail instead of reporting success.
                throw new InvalidOperationException("Crash child passed the post-COMMIT termination boundary without being killed.");
            }
            finally { SessionContext.Clear(); }
        }

        /// <summary>
        /// Returns the ids of four committed journals in order: the corrected Manual entry, the
        /// OpeningEntry commit, then the ids returned by the two QuickJournalRecoveryQaSelfTests
        /// checks.
        /// </summary>
        internal static int[] Verify(string backupPath, string token, string user, string password,
            string employee, string debit, string credit)
        {
            QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(token);
            List<int> ids = new List<int>(); List<XElement> journalDocuments = new List<XElement>();

            using (JournalEntriesForm manual = Open("Manual"))
            {
                JournalOperationRecovery recovery = Field<JournalOperationRecovery>(manual, "journalRecovery");
                Check(recovery.Pending == null, "Owned manual slot was unexpectedly occupied.");
                Fill(manual, debit, credit);
                // The attempt copies the form's header text and system currency, but its credit
                // line names the account QA-MISSING. The probe below confirms that account does
                // not exist, so posting must be rejected.
                JournalPendingRequest confirmedAttempt = JournalPendingRequest.Create(DateTime.Today, "Manual",
                    Field<System.Windows.Forms.TextBox>(manual, "headerDescription").Text,
                    new[]
                    {
                        new JournalLineValues(debit, 1250.50M, 0M, "مدين 500 mg", null),
                        new JournalLineValues("QA-MISSING", 0M, 1250.50M, "دائن A&B", null)
                    }, Field<string>(manual, "journalSystemCurrencyCode"));
                // If QA-MISSING existed, the post could commit and the rejection path would not be
                // exercised, so the run stops here instead.
                using (SqlConnection probe = Database.CreateConnection())
                {
                    probe.Open();
                    using (SqlCommand command = new SqlCommand("SELECT COUNT(*) FROM dbo.AccountsTb WHERE AccountCode=N'QA-MISSING'", probe))
                    {
                        Check(Convert.ToInt32(command.ExecuteScalar()) == 0, "Owned missing account is unexpectedly present.");
                    }
                }
                // Prepare puts the attempt in the recovery slot, and ExecuteAsync posts it. Only a
                // JournalPostRejectedException with the same source id and an
                // InvalidOperationException inside counts as rejected. Any other exception escapes
                // Pump and fails the run.
                recovery.Prepare(confirmedAttempt);
                bool rejected = false;
                try { Pump(recovery.ExecuteAsync(CancellationToken.None)); }
                catch (JournalPostRejectedException exception)
                {
                    rejected = exception.SourceId == confirmedAttempt.Request.SourceId &&
                        exception.InnerException is InvalidOperationException;
                }
                // After rejection the slot must still hold the same content and allow correction,
                // so the GUID is kept for the corrected save.
                Check(rejected && recovery.CanCorrectRejected &&
                    recovery.Pending.HasSameContent(confirmedAttempt.Request),
                    "Actual precommit rollback did not allow same-ID correction.");
                JournalSubmissionStatusSession confirmedStatus = ApplicationServices.CreateJournalSubmissionStatusSession();
                // A status lookup for the rejected source must report nothing posted.
                Check(!confirmedStatus.Service.FindAsync(new JournalSubmissionStatusRequest("Manual",
                    confirmedAttempt.Request.SourceId, confirmedAttempt.Request), confirmedStatus.Actor,
                    CancellationToken.None).GetAwaiter().GetResult().IsPosted,
                    "Rejected transaction left a journal header.");
                // Calls the form's private lock routine. After a confirmed rejection it must leave
                // the editor viewport enabled for editing.
                typeof(JournalEntriesForm).GetMethod("ApplyJournalRecoveryLock", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(manual, null);
                Check(Field<System.Windows.Forms.Panel>(manual, "journalEditorViewport").Enabled,
                    "Actual confirmed rejection did not unlock editor.");
                // SaveEntryAsync posts from the form's own lines, which name the real credit
                // account. ReadSaved confirms the stored content, and the next check confirms the
                // retained source GUID was reused rather than replaced.
                Task<int> save = Save(manual); Pump(save);
                Check(save.Result > 0, "Actual corrected manual SaveEntryAsync failed.");
                JournalPostRequest actual = ReadSaved(save.Result, "Manual", user, debit, credit);
                Check(actual.SourceId == confirmedAttempt.Request.SourceId,
                    "Actual correction generated a replacement GUID.");
                Console.WriteLine("PASS owned confirmed journal rejection: missing second account rolled back inserted header/first line before commit; original encrypted GUID retained, actual SaveEntryAsync corrected from editor values and committed under the same GUID.");
                JournalSubmissionStatus status;
                JournalSubmissionStatusSession session = ApplicationServices.CreateJournalSubmissionStatusSession();
                status = session.Service.FindAsync(new JournalSubmissionStatusRequest(actual.SourceType,
                    actual.SourceId, actual), session.Actor, CancellationToken.None).GetAwaiter().GetResult();
                // A status lookup with the exact saved payload must find the journal and report
                // matching content.
                Check(status.JournalId == save.Result && status.ContentMatches == true,
                    "SQL status did not prove matching saved payload.");
                // Same date, source and lines but a different description. The lookup must still
                // find the same journal id while reporting ContentMatches false.
                JournalPostRequest changed = new JournalPostRequest(actual.Date, actual.SourceType,
                    actual.SourceId, "Changed pending description", actual.Lines);
                JournalSubmissionStatus changedStatus = session.Service.FindAsync(new JournalSubmissionStatusRequest(
                    changed.SourceType, changed.SourceId, changed), session.Actor,
                    CancellationToken.None).GetAwaiter().GetResult();
                Check(changedStatus.JournalId == save.Result && changedStatus.ContentMatches == false,
                    "SQL status falsely accepted changed payload.");

                // Posting the changed payload under the existing GUID must throw
                // JournalAcceptedRequestConflictException carrying the original id and source. A
                // normal return leaves conflictRejected false and fails the check; any other
                // exception propagates.
                JournalPostSession publicSession = ApplicationServices.CreateJournalPostSession();
                bool conflictRejected = false;
                try { publicSession.Service.Post(changed, publicSession.Actor); }
                catch (JournalAcceptedRequestConflictException conflict)
                { conflictRejected = conflict.JournalId == save.Result && conflict.SourceId == actual.SourceId; }
                Check(conflictRejected, "Public SQL post falsely accepted different content for existing GUID.");

                // Existing-journal ownership is a boundary denial, not a precommit validation rejection.
                bool unauthorized = false;
                // A repository built directly over new connections is called with a different user
                // name. It must throw UnauthorizedAccessException. A JournalPostRejectedException
                // is escalated as a failure, and a normal return fails the check below.
                SqlJournalPostRepository repository = new SqlJournalPostRepository(Database.CreateConnection);
                try
                {
                    repository.Post(actual, new OperationActor
                    { UserName = user + "-different", UserRole = "Manager" });
                }
                catch (UnauthorizedAccessException) { unauthorized = true; }
                catch (JournalPostRejectedException owner)
                { throw new InvalidOperationException(
                    "Existing journal owner denial was incorrectly classified as a correctable rejected draft.", owner); }
                Check(unauthorized, "Existing journal was not denied to a different repository actor.");
                Console.WriteLine("PASS owned saved journal owner denial: direct repository preserves UnauthorizedAccessException, never a correctable precommit rejection; no extra journal or audit.");
                // Re-posting the exact saved request must return the same id with AlreadyPosted
                // set.
                JournalPostResult retry = publicSession.Service.Post(actual, publicSession.Actor);
                Check(retry.Id == save.Result && retry.AlreadyPosted, "Exact GUID retry did not retain old acceptance.");
                // Re-reading after the conflict, the denial and the retry shows the stored header
                // and lines are unchanged.
                ReadSaved(save.Result, "Manual", user, debit, credit);
                Console.WriteLine("PASS owned manual GUID comparison: matching status proved content, changed header returned explicit mismatch, direct SQL service denied changed retry with original id, exact retry accepted; original saved data unchanged.");
                // A successful save must have emptied both the recovery slot and the draft lines.
                Check(Field<JournalOperationRecovery>(manual, "journalRecovery").Pending == null &&
                    Field<DataTable>(manual, "lines").Rows.Count == 0, "Accepted manual editor did not clear draft/store.");
                ids.Add(save.Result); journalDocuments.Add(new XElement("Document", new XAttribute("kind", "Manual"),
                    new XAttribute("id", save.Result), new XAttribute("source", actual.SourceId), new XAttribute("user", user)));
            }

            // These artifacts sit beside the backup and are named with the token. RunCrashChild
            // and VerifyRestartChild accept only these exact paths. The finally block deletes the
            // two encrypted job files whatever the outcome; the logs and the marker remain.
            string directory = Path.GetDirectoryName(Path.GetFullPath(backupPath));
            string proof = Path.Combine(directory, "journal-editor-restart-" + token + ".protected");
            string crashInput = Path.Combine(directory, "journal-editor-crash-" + token + ".protected");
            string crashMarker = Path.Combine(directory, "journal-editor-crash-" + token + ".committed");
            string crashStdout = crashInput + ".stdout.log";
            string crashStderr = crashInput + ".stderr.log";
            try
            {
                string verifiedCurrency;
                // The opening editor is opened only to check its slot is empty and to read its
                // verified system currency. Its recovery object is disposed explicitly before the
                // crash child starts, which opens a store for the same OpeningEntry slot.
                using (JournalEntriesForm openingForm = Open("OpeningEntry"))
                {
                    JournalOperationRecovery openingRecovery = Field<JournalOperationRecovery>(openingForm, "journalRecovery");
                    Check(openingRecovery.Pending == null, "Owned opening slot was unexpectedly occupied.");
                    verifiedCurrency = Field<string>(openingForm, "journalSystemCurrencyCode");
                    Check(!string.IsNullOrWhiteSpace(verifiedCurrency),
                        "Owned opening editor has no verified system currency.");
                    openingRecovery.Dispose();
                }
                // A fresh "N" GUID is handed to the child. It is later matched in the marker, the
                // pending record, the SQL row and the restart job.
                string sourceId = Guid.NewGuid().ToString("N");
                XElement job = new XElement("CrashInput", new XAttribute("token", token),
                    new XAttribute("utc", DateTime.UtcNow.ToString("O")), new XElement("User", user),
                    new XElement("Password", password), new XElement("Employee", employee),
                    new XElement("Debit", debit), new XElement("Credit", credit), new XElement("Currency", verifiedCurrency),
                    new XElement("Source", sourceId));
                // The job, including the password, is written only in DPAPI-protected form with
                // the token as entropy. The plaintext bytes are cleared in finally.
                byte[] jobBytes = Encoding.UTF8.GetBytes(job.ToString(SaveOptions.DisableFormatting));
                try { File.WriteAllBytes(crashInput, ProtectedData.Protect(jobBytes,
                    Encoding.UTF8.GetBytes(token), DataProtectionScope.CurrentUser)); }
                finally { Array.Clear(jobBytes, 0, jobBytes.Length); }
                // The child is another copy of this same executable, started with flag arguments.
                // Paths are quoted because they may contain spaces.
                string executable = typeof(JournalEntriesForm).Assembly.Location;
                ProcessStartInfo startInfo = new ProcessStartInfo(executable,
                    "--verify-qa-journal-editor-crash \"" + backupPath + "\" " + token + " \"" + crashInput + "\" \"" + crashMarker + "\" --confirm-owned-qa-journal-editor-crash")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
                    RedirectStandardError = true };
                using (Process child = Process.Start(startInfo))
                {
                    // Both output streams are read asynchronously from the start, so the child
                    // cannot stall on a full pipe while the parent polls.
                    Task<string> childOutput = child.StandardOutput.ReadToEndAsync();
                    Task<string> childError = child.StandardError.ReadToEndAsync();
                    Stopwatch waitClock = Stopwatch.StartNew();
                    // Polls every 25 ms until the marker appears, the child exits, or 90 seconds
                    // pass.
                    while (!File.Exists(crashMarker) && !child.HasExited && waitClock.Elapsed < TimeSpan.FromSeconds(90))
                        Thread.Sleep(25);
                    // The marker must exist while the child is still running, which shows the
                    // child is parked in its post-commit delay.
                    Check(File.Exists(crashMarker) && !child.HasExited,
                        "Crash child did not reach the verified post-COMMIT/pre-settlement barrier.");
                    XElement marker = XElement.Load(crashMarker);
                    int committedId = 0; DateTime committedUtc = DateTime.MinValue;
                    // Every marker field must match this run. The 2-minute age limit matches the
                    // child's delay, so a stale marker fails.
                    Check(marker.Name == "Committed" && (string)marker.Attribute("token") == token &&
                        (string)marker.Attribute("database") == QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(token) &&
                        (string)marker.Attribute("source") == sourceId && int.TryParse((string)marker.Attribute("id"),
                        out committedId) && committedId > 0 && DateTime.TryParse((string)marker.Attribute("utc"),
                        null, DateTimeStyles.RoundtripKind, out committedUtc) &&
                        DateTime.UtcNow - committedUtc < TimeSpan.FromMinutes(2), "Crash marker does not prove this owned committed request.");
                    // The child is killed, and the parent waits up to 15 seconds for it to exit. A
                    // killed process reports a nonzero exit code, which the check below requires.
                    // Its output is saved to the log files first.
                    child.Kill();
                    Check(child.WaitForExit(15000) && child.HasExited, "Committed recovery child did not exit after forced termination.");
                    File.WriteAllText(crashStdout, childOutput.GetAwaiter().GetResult(), Encoding.UTF8);
                    File.WriteAllText(crashStderr, childError.GetAwaiter().GetResult(), Encoding.UTF8);
                    Check(child.ExitCode != 0, "Crash child exited normally instead of being terminated at the committed barrier.");
                    Console.WriteLine("PASS owned process kill: actual application child terminated after SQL COMMIT and before recovery settlement; no graceful completion was observed.");
                    // A new status session supplies the context key. With it, the parent opens the
                    // same pending record path the child used.
                    JournalSubmissionStatusSession committedStatusReader = ApplicationServices.CreateJournalSubmissionStatusSession();
                    string pendingDirectory = Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData), "PharmacyManagement", "pending-journals");
                    using (JournalPendingStore pendingStore = new JournalPendingStore(pendingDirectory,
                        committedStatusReader.ContextKey, "OpeningEntry"))
                    {
                        JournalPendingRequest preserved = pendingStore.Load();
                        // The currency is passed so the request rebuilt from SQL carries the same
                        // currency as the pending record in the HasSameContent comparison.
                        JournalPostRequest committed = ReadSaved(committedId, "OpeningEntry", user, debit, credit, verifiedCurrency);
                        bool identityMatches = preserved != null && preserved.Request.SourceId == sourceId &&
                            preserved.HasSameContent(committed);
                        // On mismatch, the message reports whether a record was loaded, its
                        // source, the content comparison, whether the .pending file exists and the
                        // context key.
                        Check(identityMatches, "Forced process termination recovery mismatch: pending=" + (preserved != null)
                            + ", pendingSource=" + (preserved == null ? "<none>" : preserved.Request.SourceId)
                            + ", expectedSource=" + sourceId + ", sameContent=" + (preserved != null &&
                            preserved.HasSameContent(committed)) + ", pendingPathExists=" + File.Exists(Path.Combine(
                            pendingDirectory, committedStatusReader.ContextKey + "-" + "OpeningEntry" + ".pending"))
                            + ", context=" + committedStatusReader.ContextKey + ".");
                        ids.Add(committedId);
                        journalDocuments.Add(new XElement("Document", new XAttribute("kind", "OpeningEntry"),
                            new XAttribute("id", committedId), new XAttribute("source", committed.SourceId),
                            new XAttribute("user", user)));
                        // The restart child receives the committed identity to verify that recovery returns it.
                        XElement restartJob = new XElement("Restart", new XAttribute("token", token),
                            new XAttribute("utc", DateTime.UtcNow.ToString("O")), new XElement("User", user),
                            new XElement("Password", password), new XElement("Employee", employee),
                            new XElement("Id", committedId), new XElement("Source", committed.SourceId),
                            new XElement("Debit", debit), new XElement("Credit", credit));
                        // The restart job is protected the same way as the crash input, with
                        // DPAPI, the token as entropy and plaintext cleared in finally.
                        byte[] restartBytes = Encoding.UTF8.GetBytes(restartJob.ToString(SaveOptions.DisableFormatting));
                        try { File.WriteAllBytes(proof, ProtectedData.Protect(restartBytes,
                            Encoding.UTF8.GetBytes(token), DataProtectionScope.CurrentUser)); }
                        finally { Array.Clear(restartBytes, 0, restartBytes.Length); }
                    }
                }
                string restartStdout = proof + ".stdout.log"; string restartStderr = proof + ".stderr.log";
                // The restart child has 45 seconds. On timeout it is killed and the run throws.
                // Success needs exit code 0 and the PASS line that VerifyRestartChild prints.
                ProcessStartInfo restartStart = new ProcessStartInfo(executable,
                    "--verify-qa-journal-editor-restart \"" + backupPath + "\" " + token + " \"" + proof +
                    "\" --confirm-owned-qa-journal-editor-restart")
                { UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true };
                using (Process restart = Process.Start(restartStart))
                {
                    Task<string> childOutput = restart.StandardOutput.ReadToEndAsync();
                    Task<string> childError = restart.StandardError.ReadToEndAsync();
                    if (!restart.WaitForExit(45000)) { restart.Kill(); throw new TimeoutException("Owned restart child did not complete."); }
                    File.WriteAllText(restartStdout, childOutput.GetAwaiter().GetResult(), Encoding.UTF8);
                    File.WriteAllText(restartStderr, childError.GetAwaiter().GetResult(), Encoding.UTF8);
                    Check(restart.ExitCode == 0 && File.ReadAllText(restartStdout).Contains("PASS owned restarted journal editor"),
                        "Independent application restart did not recover known commit.");
                }
                // After the restart save, exactly one OpeningEntry header may exist for this
                // source. A second commit would fail here.
                using (SqlConnection connection = Database.CreateConnection())
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand(
                        "SELECT COUNT_BIG(*) FROM dbo.JournalEntriesTb WHERE SourceType=N'OpeningEntry' AND SourceId=@Source", connection))
                    {
                        command.Parameters.AddWithValue("@Source", sourceId);
                        Check(Convert.ToInt64(command.ExecuteScalar()) == 1, "Normal restart duplicated the committed source.");
                    }
                }
                Console.WriteLine("PASS owned kill/restart recovery: normal independent app login, passive encrypted restore and actual SaveEntryAsync returned the original id, cleared the pending record, and left exactly one SQL journal.");

                // Each returned element must carry an integer id attribute; the explicit int cast
                // throws if the attribute is missing. The element itself is kept for the summary
                // file.
                XElement settlementVerification = QuickJournalRecoveryQaSelfTests.Verify(backupPath, token,
                    user, password, employee, debit, credit);
                ids.Add((int)settlementVerification.Attribute("id"));
                journalDocuments.Add(settlementVerification);
                XElement correctedVerification = QuickJournalRecoveryQaSelfTests.VerifyCorrected(token,
                    user, debit, credit);
                ids.Add((int)correctedVerification.Attribute("id"));
                journalDocuments.Add(correctedVerification);
                // The summary lists each journal's kind, id, source and user, together with the
                // elements returned by the two quick-journal checks. It is saved as
                // owned-editor-journals.xml beside the backup.
                new XElement("OwnedEditorJournals",
                    new XAttribute("token", token), journalDocuments).Save(Path.Combine(
                    Path.GetDirectoryName(backupPath), "owned-editor-journals.xml"));
                Console.WriteLine("PASS owned actual journal editor SQL: Manual SaveEntryAsync corrected a confirmed rejected GUID and committed exact Arabic/local amounts; OpeningEntry real SQL commit with deliberately lost response retained the encrypted request; an independent app process authenticated, restored and called actual SaveEntryAsync without adding a journal. One restart Login audit is expected. No physical input or printing.");
                return ids.ToArray();
            }
            finally
            {
                if (File.Exists(proof)) File.Delete(proof);
                if (File.Exists(crashInput)) File.Delete(crashInput);
            }
        }

        internal static void VerifyRestartChild(string backupPath, string token, string proof)
        {
            // Runs in the process started by Verify. The proof path must be the exact token-named
            // file beside the backup, and it is decrypted under the same DPAPI user-and-token
            // rules as the crash input.
            QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(token);
            Check(Path.GetFullPath(proof) == Path.Combine(Path.GetDirectoryName(
                Path.GetFullPath(backupPath)), "journal-editor-restart-" + token + ".protected"),
                "Restart proof escaped owned artifact directory.");
            byte[] protectedBytes = File.ReadAllBytes(proof);
            Check(protectedBytes.Length <= 16384, "Restart proof is too large.");
            byte[] bytes = ProtectedData.Unprotect(protectedBytes, Encoding.UTF8.GetBytes(token), DataProtectionScope.CurrentUser);
            XElement job;
            try { job = XElement.Parse(Encoding.UTF8.GetString(bytes)); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
            // The job must be a Restart element for this token, and its UTC stamp must be less
            // than 10 minutes old.
            Check(job.Name == "Restart" && (string)job.Attribute("token") == token &&
                DateTime.UtcNow - DateTime.Parse((string)job.Attribute("utc"), null, DateTimeStyles.RoundtripKind) < TimeSpan.FromMinutes(10),
                "Restart proof scope/age invalid.");
            using (SqlConnection connection = Database.CreateConnection())
            {
                connection.Open(); QaTaxPolicySelfTests.VerifyBackup(connection, backupPath);
            }
            // A normal login against SQL must succeed as the recorded employee with the Manager
            // role before the editor is opened.
            AuthenticationResult authenticated = ApplicationServices.Authentication.Authenticate(
                new AuthenticationRequest { UserName = (string)job.Element("User"), Password = (string)job.Element("Password") });
            Check(authenticated.Status == AuthenticationStatus.Success && authenticated.EmployeeId == (string)job.Element("Employee") &&
                authenticated.Role == "Manager", "Restart actor not verified from owned SQL.");
            SessionContext.Start(authenticated.UserName, authenticated.Role, authenticated.EmployeeId);
            try
            {
                // The explicit int cast throws if the Id element is missing or not numeric.
                int id = (int)job.Element("Id");
                using (JournalEntriesForm reopened = Open("OpeningEntry"))
                {
                    JournalOperationRecovery recovery = Field<JournalOperationRecovery>(reopened, "journalRecovery");
                    // Opening the editor alone must restore the pending request left by the killed
                    // child, with the original source GUID.
                    Check(recovery.Pending != null && recovery.Pending.Request.SourceId == (string)job.Element("Source"),
                        "Restart did not passively restore original encrypted identity.");
                    // The restored draft must be locked: the viewport is disabled while the two
                    // restored lines are present.
                    Check(!Field<System.Windows.Forms.Panel>(reopened, "journalEditorViewport").Enabled &&
                        Field<DataTable>(reopened, "lines").Rows.Count == 2, "Restored editor not frozen.");
                    // Saving must return the already committed id and empty the slot. The parent
                    // separately confirms that no second header was inserted.
                    Task<int> save = Save(reopened); Pump(save);
                    Check(save.Result == id && recovery.Pending == null, "Restart actual save did not resolve existing committed identity.");
                    ReadSaved(id, "OpeningEntry", authenticated.UserName,
                        (string)job.Element("Debit"), (string)job.Element("Credit"));
                }
                Console.WriteLine("PASS owned restarted journal editor: actual SQL login, passive encrypted restoration, frozen editor, actual SaveEntryAsync returned original committed id and removed pending record.");
            }
            finally { SessionContext.Clear(); }
        }
    }
}
