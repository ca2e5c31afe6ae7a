// Owned-QA SQL checks of the quick journal editor (JournalEntriesQuickForm): a committed post whose
// reply is lost and is settled by an independent restarted process, and a confirmed rejection
// corrected under the same GUID. Called from JournalEntriesRecoveryQaSelfTests.Verify and, for the
// restart child, from --verify-qa-quick-journal-editor-restart.
using System;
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
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace telvitia
{
    /// <summary>
    /// Both scenarios drive the real quick editor, reaching its private fields and methods by
    /// reflection, pump its message loop, and then read the stored journal straight from SQL.
    /// </summary>
    internal static class QuickJournalRecoveryQaSelfTests
    {
        /// <summary>
        /// A renamed private member makes GetField or GetMethod return null, so the following
        /// GetValue or Invoke throws NullReferenceException.
        /// </summary>
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// The same decimal is typed into the editor and compared exactly against both stored
        /// lines.
        /// </summary>
        const decimal Amount = 1250.50M;

        static void Check(bool value, string message) { if (!value) throw new InvalidOperationException(message); }

        static T Field<T>(JournalEntriesQuickForm form, string name)
        {
            return (T)typeof(JournalEntriesQuickForm).GetField(name, Private).GetValue(form);
        }

        /// <summary>
        /// Searches nested controls too; Single throws when the name matches no control or several.
        /// </summary>
        static T Find<T>(Control form, string name) where T : Control { return (T)form.Controls.Find(name, true).Single(); }

        /// <summary>
        /// Pumps the message loop while waiting, because the form's continuations return to the UI
        /// thread; GetResult rethrows the task's own exception.
        /// </summary>
        static void Pump(Task task)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // Waits up to 35 seconds, calling DoEvents between 5 ms sleeps.
            while (!task.IsCompleted && clock.Elapsed < TimeSpan.FromSeconds(35))
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(5);
            }
            if (!task.IsCompleted) throw new TimeoutException("Owned SQL quick journal editor did not complete.");
            task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Opens the real editor off-screen and loads its accounts from SQL; loading also opens the
        /// editor's own pending-request store.
        /// </summary>
        static JournalEntriesQuickForm Open()
        {
            // The last argument is an empty callback, so any text the form passes to it is
            // discarded.
            JournalEntriesQuickForm form = new JournalEntriesQuickForm(false, null, text => { });
            try
            {
                // Kept off the taskbar and placed at -20000, -20000 so the editor stays
                // off-screen.
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.CreateControl();
                Task<bool> loaded = form.LoadQuickJournalAccountsAsync();
                Pump(loaded);
                // All three must hold: the load reported true, the private quickOptionsReady flag
                // is set and a recovery object exists.
                Check(loaded.Result && Field<bool>(form, "quickOptionsReady") && Field<JournalOperationRecovery>(form, "quickRecovery") != null,
                    "Actual SQL quick editor options or recovery not ready.");
                return form;
            }
            catch
            {
                // A failed open disposes the form before rethrowing, so the caller never receives
                // a half-loaded editor.
                form.Dispose();
                throw;
            }
        }

        static Task<int> Save(JournalEntriesQuickForm form)
        {
            // The checks below treat a result of 0 as no confirmed id and a positive result as the
            // stored journal id.
            return (Task<int>)typeof(JournalEntriesQuickForm).GetMethod("SaveQuickEntryAsync", Private).Invoke(form, null);
        }

        static void Invoke(JournalEntriesQuickForm form, string name)
        {
            typeof(JournalEntriesQuickForm).GetMethod(name, Private).Invoke(form, null);
        }

        static void SelectAccount(JournalEntriesQuickForm form, string name, string code)
        {
            ComboBox field = Find<ComboBox>(form, name);
            // Items are matched by the prefix code plus " - ", so code 1101 matches "1101 - Cash"
            // but not "11010 - Bank"; the first match is selected.
            int index = field.Items.Cast<object>().Select(Convert.ToString).ToList()
                .FindIndex(item => item.StartsWith(code + " - ", StringComparison.Ordinal));
            Check(index >= 0, "Owned quick journal account is missing: " + code);
            field.SelectedIndex = index;
        }

        static void Fill(JournalEntriesQuickForm form, string debit, string credit, string text)
        {
            SelectAccount(form, "quickJournalDebitAccount", debit);
            SelectAccount(form, "quickJournalCreditAccount", credit);
            // Formatted with the current culture, so 1250.50 is typed as "1250.50" or, under a
            // comma-decimal culture, "1250,50".
            Find<AntdUI.Input>(form, "quickJournalAmount").Text = Amount.ToString(CultureInfo.CurrentCulture);
            Find<TextBox>(form, "quickJournalDescription").Text = text;
        }

        /// <summary>Uncertain requests keep their values readable but not editable.</summary>
        static bool Frozen(JournalEntriesQuickForm form)
        {
            // Any one editable field makes the editor count as not frozen.
            return !Find<ComboBox>(form, "quickJournalDebitAccount").Enabled
                && !Find<ComboBox>(form, "quickJournalCreditAccount").Enabled
                && Find<AntdUI.Input>(form, "quickJournalAmount").ReadOnly
                && Find<TextBox>(form, "quickJournalDescription").ReadOnly;
        }

        /// <summary>
        /// Reads the stored header and lines of one quick journal and checks them against what the
        /// editor builds: Manual source, the actor, the description on header and both lines, and one
        /// balanced pair without a cost centre. Returns the stored source GUID.
        /// </summary>
        static string ReadSaved(int id, string user, string debit, string credit, string text)
        {
            string source;
            using (SqlConnection connection = Database.CreateConnection())
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand(
                    "SELECT SourceType,SourceId,Description,CreatedBy FROM dbo.JournalEntriesTb WHERE JournalEntryId=@Id", connection))
                {
                    command.Parameters.AddWithValue("@Id", id);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        // SourceType must be exactly Manual, and the description and actor must
                        // match character for character.
                        Check(reader.Read() && reader.GetString(0) == "Manual" && reader.GetString(2) == text
                            && reader.GetString(3) == user, "Actual quick editor stored wrong type/description/actor.");
                        source = reader.GetString(1);
                        // A second header row for the same id fails here.
                        Check(!reader.Read(), "Quick journal header is not unique.");
                    }
                }
                using (SqlCommand command = new SqlCommand(
                    "SELECT AccountCode,Debit,Credit,LineDescription,CostCenterId FROM dbo.JournalEntryLinesTb WHERE JournalEntryId=@Id ORDER BY JournalEntryLineId", connection))
                {
                    command.Parameters.AddWithValue("@Id", id);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        // Lines are read in line-id order, so the debit line must come first and
                        // the credit line second, each with a null cost centre.
                        Check(reader.Read() && reader.GetString(0) == debit && reader.GetDecimal(1) == Amount && reader.GetDecimal(2) == 0M
                            && reader.GetString(3) == text && reader.IsDBNull(4), "Actual quick editor stored a different debit line.");
                        // The final Read must return false, so a third line fails the check.
                        Check(reader.Read() && reader.GetString(0) == credit && reader.GetDecimal(1) == 0M && reader.GetDecimal(2) == Amount
                            && reader.GetString(3) == text && reader.IsDBNull(4) && !reader.Read(), "Actual quick editor stored a different credit line.");
                    }
                }
            }
            Guid parsed;
            // The N format is 32 hex digits without hyphens; a parsed empty GUID is also rejected.
            Check(Guid.TryParseExact(source, "N", out parsed) && parsed != Guid.Empty, "Quick journal source is not an N-format GUID.");
            return source;
        }

        /// <summary>
        /// Counts Manual headers carrying this source id, which is how the callers prove that no
        /// post was repeated.
        /// </summary>
        static long CountSource(string source)
        {
            using (SqlConnection connection = Database.CreateConnection())
            using (SqlCommand command = new SqlCommand(
                "SELECT COUNT_BIG(*) FROM dbo.JournalEntriesTb WHERE SourceType=N'Manual' AND SourceId=@Source", connection))
            {
                command.Parameters.AddWithValue("@Source", source);
                connection.Open();
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        static string ProofPath(string backupPath, string token)
        {
            // The proof sits beside the backup file and is named from the token; the restart child
            // recomputes this path and requires its argument to match.
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(backupPath)), "quick-journal-editor-restart-" + token + ".protected");
        }

        /// <summary>
        /// The real editor saves through a recovery on its own store whose post commits in SQL and
        /// then loses the reply. The request must stay pending and frozen; an independent restarted
        /// process must then settle it to the same id without posting again. One restart Login audit
        /// is expected.
        /// </summary>
        internal static XElement Verify(string backupPath, string token, string user, string password,
            string employee, string debit, string credit)
        {
            QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(token);
            string proof = ProofPath(backupPath, token);
            // Arabic with a combining mark, Latin text and an ampersand pass through the
            // exact-string checks in ReadSaved and through the XML job.
            const string text = "قيد سريع مُتوازن Cash 500 mg A&B";
            // These are written by the lossy post delegate once PostAsync has returned, and the
            // checks after the save read them.
            int committedId = 0; string committedSource = null;
            try
            {
                using (JournalEntriesQuickForm form = Open())
                {
                    JournalOperationRecovery own = Field<JournalOperationRecovery>(form, "quickRecovery");
                    // The slot must start empty, so the pending request seen after the save is the
                    // one this run created.
                    Check(own.Pending == null, "Owned quick slot was unexpectedly occupied.");
                    // The editor's recovery holds the store open; it is released so the lossy
                    // recovery can open the same slot the restarted process will read.
                    own.Dispose();
                    JournalSubmissionStatusSession reader = ApplicationServices.CreateJournalSubmissionStatusSession();
                    JournalPostSession writer = ApplicationServices.CreateJournalPostSessionForEditor(() => true);
                    IAsyncJournalPostService native = writer.Service as IAsyncJournalPostService;
                    // The writer's service must also implement IAsyncJournalPostService, or native
                    // is null and this check fails before anything is posted.
                    Check(native != null && reader.IsCurrent && writer.IsCurrent, "Owned quick writer/read sessions are not current or async.");
                    // The lossy recovery uses a store under the local application data folder
                    // keyed by the reader's context key and Manual, stays usable only while both
                    // sessions are current, and answers status queries through the reader's
                    // FindAsync.
                    JournalOperationRecovery lossy = new JournalOperationRecovery(
                        new JournalPendingStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "PharmacyManagement", "pending-journals", "quick"), reader.ContextKey, "Manual"),
                        () => reader.IsCurrent && writer.IsCurrent,
                        async (JournalPostRequest request, CancellationToken cancellation) =>
                        {
                            // The post really commits; its id and the request's source id are kept
                            // before the IOException so the committed journal can be located
                            // afterwards.
                            JournalPostResult committed = await native.PostAsync(request, writer.Actor, cancellation).ConfigureAwait(false);
                            committedId = committed.Id; committedSource = request.SourceId;
                            throw new IOException("Owned QA lost the quick journal reply after SQL COMMIT.");
                        },
                        (statusRequest, cancellation) => reader.Service.FindAsync(statusRequest, reader.Actor, cancellation));
                    // Replacing the private field makes the form's own SaveQuickEntryAsync post
                    // through the lossy recovery.
                    typeof(JournalEntriesQuickForm).GetField("quickRecovery", Private).SetValue(form, lossy);
                    Fill(form, debit, credit, text);
                    Task<int> save = Save(form); Pump(save);
                    // The save must report 0 while the committed request stays pending under the
                    // same source id and the editor stays frozen.
                    Check(save.Result == 0 && committedId > 0 && lossy.Pending != null && lossy.Pending.Request.SourceId == committedSource
                        && Frozen(form), "Lost quick reply cleared or unlocked the committed request.");
                    Check(ReadSaved(committedId, user, debit, credit, text) == committedSource && CountSource(committedSource) == 1,
                        "Lost quick reply did not leave exactly one committed SQL journal.");
                    Console.WriteLine("PASS owned quick lost reply: actual SaveQuickEntryAsync committed in SQL, lost the response, kept the encrypted request and froze the editor.");
                }
                // The utc attribute uses the round-trip format that the child parses with
                // RoundtripKind and requires to be under ten minutes old.
                XElement job = new XElement("Restart", new XAttribute("token", token),
                    new XAttribute("utc", DateTime.UtcNow.ToString("O")), new XElement("User", user),
                    new XElement("Password", password), new XElement("Employee", employee),
                    new XElement("Id", committedId), new XElement("Source", committedSource),
                    new XElement("Debit", debit), new XElement("Credit", credit), new XElement("Text", text));
                // The job carries the password, so the plaintext buffer is cleared even if the write fails.
                byte[] bytes = Encoding.UTF8.GetBytes(job.ToString(SaveOptions.DisableFormatting));
                // DPAPI with CurrentUser scope and the token bytes as entropy, so only the same
                // Windows user supplying the same token can unprotect the file.
                try { File.WriteAllBytes(proof, ProtectedData.Protect(bytes, Encoding.UTF8.GetBytes(token), DataProtectionScope.CurrentUser)); }
                finally { Array.Clear(bytes, 0, bytes.Length); }
                string stdout = proof + ".stdout.log", stderr = proof + ".stderr.log";
                // Starts this same assembly with the restart flag, the quoted backup path, the
                // token, the quoted proof path and a confirmation flag, with both output streams
                // redirected.
                ProcessStartInfo start = new ProcessStartInfo(typeof(JournalEntriesQuickForm).Assembly.Location,
                    "--verify-qa-quick-journal-editor-restart \"" + backupPath + "\" " + token + " \"" + proof +
                    "\" --confirm-owned-qa-quick-journal-editor-restart")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (Process restart = Process.Start(start))
                {
                    // Both streams are drained asynchronously before waiting, so a full output
                    // pipe cannot stall the child until the timeout.
                    Task<string> output = restart.StandardOutput.ReadToEndAsync();
                    Task<string> error = restart.StandardError.ReadToEndAsync();
                    // After 45 seconds the child is killed and the run fails.
                    if (!restart.WaitForExit(45000)) { restart.Kill(); throw new TimeoutException("Owned quick restart child did not complete."); }
                    File.WriteAllText(stdout, output.GetAwaiter().GetResult(), Encoding.UTF8);
                    File.WriteAllText(stderr, error.GetAwaiter().GetResult(), Encoding.UTF8);
                    // A zero exit code alone is not enough; the child's output must also contain
                    // its PASS line.
                    Check(restart.ExitCode == 0 && File.ReadAllText(stdout).Contains("PASS owned restarted quick journal editor"),
                        "Independent application restart did not settle the known quick commit.");
                }
                // After the child settled the request, the source must still have exactly one
                // journal.
                Check(CountSource(committedSource) == 1, "Quick restart duplicated the committed source.");
                Console.WriteLine("PASS owned quick restart recovery: independent app login, passive encrypted restore and actual SaveQuickEntryAsync returned the original id and left exactly one SQL journal.");
                return new XElement("Document", new XAttribute("kind", "Manual"), new XAttribute("editor", "quick"),
                    new XAttribute("id", committedId), new XAttribute("source", committedSource), new XAttribute("user", user));
            }
            finally
            {
                // The encrypted job is removed whether the run passed or failed; the two log files
                // written beside it are not deleted here.
                if (File.Exists(proof)) File.Delete(proof);
            }
        }

        /// <summary>
        /// A request whose credit account does not exist is rolled back by SQL. The editor must
        /// allow correction, and the corrected save must commit under the original GUID.
        /// </summary>
        internal static XElement VerifyCorrected(string token, string user, string debit, string credit)
        {
            QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(token);
            const string text = "قيد سريع مُصحح 500 mg A&B";
            using (SqlConnection probe = Database.CreateConnection())
            using (SqlCommand command = new SqlCommand("SELECT COUNT(*) FROM dbo.AccountsTb WHERE AccountCode=N'QA-MISSING'", probe))
            {
                probe.Open();
                // The credit account must be absent so that SQL rejects the credit line.
                Check(Convert.ToInt32(command.ExecuteScalar()) == 0, "Owned missing account is unexpectedly present.");
            }
            using (JournalEntriesQuickForm form = Open())
            {
                JournalOperationRecovery recovery = Field<JournalOperationRecovery>(form, "quickRecovery");
                Check(recovery.Pending == null, "Owned quick slot was unexpectedly occupied.");
                // The request is built directly with the form's private currency code, carrying a
                // debit on the given account and a credit on the absent one.
                JournalPendingRequest attempt = JournalPendingRequest.Create(DateTime.Now, "Manual", text, new[]
                {
                    new JournalLineValues(debit, Amount, 0M, text, null),
                    new JournalLineValues("QA-MISSING", 0M, Amount, text, null)
                }, Field<string>(form, "quickSystemCurrencyCode"));
                // Preparing, restoring and locking puts the editor in the same state it would
                // reach on reopening with a pending request.
                recovery.Prepare(attempt);
                Invoke(form, "RestoreQuickPending");
                Invoke(form, "ApplyQuickRecoveryLock");
                // Runs the prepared request through the form's own write wrapper rather than
                // through SaveQuickEntryAsync.
                Task<int> rejected = form.RunQuickJournalWriteAsync(() => recovery.ExecuteAsync(CancellationToken.None));
                Pump(rejected);
                // A confirmed rejection must return 0, leave the same request pending and
                // correctable, unlock the editor and store nothing under its source id.
                Check(rejected.Result == 0 && recovery.CanCorrectRejected && recovery.Pending.HasSameContent(attempt.Request)
                    && !Frozen(form) && CountSource(attempt.Request.SourceId) == 0,
                    "Actual quick precommit rollback did not allow same-ID correction.");
                // Only the credit account changes; debit, amount and description keep their
                // restored values.
                SelectAccount(form, "quickJournalCreditAccount", credit);
                Task<int> save = Save(form); Pump(save);
                Check(save.Result > 0 && recovery.Pending == null, "Actual corrected SaveQuickEntryAsync failed.");
                // The stored source id must equal the rejected attempt's GUID, not a newly
                // generated one.
                Check(ReadSaved(save.Result, user, debit, credit, text) == attempt.Request.SourceId,
                    "Actual quick correction generated a replacement GUID.");
                Console.WriteLine("PASS owned quick confirmed rejection: missing credit account rolled back before commit; actual SaveQuickEntryAsync corrected the editor values and committed under the same GUID.");
                return new XElement("Document", new XAttribute("kind", "Manual"), new XAttribute("editor", "quick"),
                    new XAttribute("id", save.Result), new XAttribute("source", attempt.Request.SourceId), new XAttribute("user", user));
            }
        }

        /// <summary>
        /// Runs in a new process after Verify closed its editor. The reopened editor must restore the
        /// pending request frozen, and saving must return the already committed id.
        /// </summary>
        internal static void VerifyRestartChild(string backupPath, string token, string proof)
        {
            QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(token);
            // Compares full paths, so a proof path outside the directory derived from the backup
            // is refused before the file is read.
            Check(Path.GetFullPath(proof) == ProofPath(backupPath, token), "Quick restart proof escaped owned artifact directory.");
            byte[] protectedBytes = File.ReadAllBytes(proof);
            // Sizes of 0 or above 16384 bytes are refused before decryption.
            Check(protectedBytes.Length != 0 && protectedBytes.Length <= 16384, "Quick restart proof size is invalid.");
            // Unprotect throws if the user or the token entropy differs from the one used to write
            // the file.
            byte[] bytes = ProtectedData.Unprotect(protectedBytes, Encoding.UTF8.GetBytes(token), DataProtectionScope.CurrentUser);
            XElement job;
            // The decrypted bytes are cleared even when parsing throws.
            try { job = XElement.Parse(Encoding.UTF8.GetString(bytes)); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
            Check(job.Name == "Restart" && (string)job.Attribute("token") == token &&
                DateTime.UtcNow - DateTime.Parse((string)job.Attribute("utc"), null, DateTimeStyles.RoundtripKind) < TimeSpan.FromMinutes(10),
                "Quick restart proof scope/age invalid.");
            using (SqlConnection connection = Database.CreateConnection())
            {
                // The backup is checked on a fresh connection in this process before anyone logs
                // in.
                connection.Open(); QaTaxPolicySelfTests.VerifyBackup(connection, backupPath);
            }
            AuthenticationResult authenticated = ApplicationServices.Authentication.Authenticate(
                new AuthenticationRequest { UserName = (string)job.Element("User"), Password = (string)job.Element("Password") });
            // Login must succeed and return the expected employee with the Manager role before the
            // session starts.
            Check(authenticated.Status == AuthenticationStatus.Success && authenticated.EmployeeId == (string)job.Element("Employee") &&
                authenticated.Role == "Manager", "Quick restart actor not verified from owned SQL.");
            SessionContext.Start(authenticated.UserName, authenticated.Role, authenticated.EmployeeId);
            try
            {
                // The explicit int conversion throws if the Id element is missing or not an
                // integer.
                int id = (int)job.Element("Id");
                using (JournalEntriesQuickForm reopened = Open())
                {
                    JournalOperationRecovery recovery = Field<JournalOperationRecovery>(reopened, "quickRecovery");
                    // The restored request must be pending on open, with the original source id,
                    // the editor frozen and the original description shown.
                    Check(recovery.Pending != null && recovery.Pending.Request.SourceId == (string)job.Element("Source") && Frozen(reopened)
                        && Find<TextBox>(reopened, "quickJournalDescription").Text == (string)job.Element("Text"),
                        "Quick restart did not passively restore the original encrypted request frozen.");
                    // Saving must return the id already committed; the parent's CountSource check
                    // afterwards confirms that no second post was made.
                    Task<int> save = Save(reopened); Pump(save);
                    Check(save.Result == id && recovery.Pending == null, "Quick restart save did not resolve the existing committed identity.");
                    // The return value is not used; ReadSaved throws if the stored header or lines
                    // differ from the job's values.
                    ReadSaved(id, authenticated.UserName, (string)job.Element("Debit"), (string)job.Element("Credit"), (string)job.Element("Text"));
                }
                Console.WriteLine("PASS owned restarted quick journal editor: actual SQL login, passive encrypted restoration, frozen editor, actual SaveQuickEntryAsync returned original committed id and removed pending record.");
            }
            finally { SessionContext.Clear(); }
        }
    }
}
