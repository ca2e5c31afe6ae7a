/*
 * Exercises the encrypted pending-return store and the sales-return form's recovery flow in
 * separate process runs chosen by a phase argument. Run first confirms the directory is an owned
 * test directory. The "write" phase creates it, writes an ownership marker and saves one encrypted
 * attempt. The "read" phase must run in a different process and reloads, tampers with and isolates
 * that record, while "ui" drives the form through reflection with stubbed issuers. A static
 * counter tallies every assertion from Check and Throws, and Fixture and Receipt supply the same
 * request and result to every phase.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace telvitia
{
    /// <summary>
    /// Explicit-test-only encrypted request, cleanup and return-UI recovery proof.
    /// </summary>
    internal static partial class CommercialReturnPendingSelfTests
    {
        /// <summary>
        /// Fixed identifiers shared by every phase, so a fresh process rebuilds a request equal to
        /// the saved one; Line and Allocation also key the single grid row built by Lots.
        /// </summary>
        private static readonly Guid Invoice = new Guid("43daa5a7-7345-46c2-8244-35dacda36961");
        private static readonly Guid Line = new Guid("53daa5a7-7345-46c2-8244-35dacda36961");
        private static readonly Guid Allocation = new Guid("63daa5a7-7345-46c2-8244-35dacda36961");
        /// <summary>
        /// The added ticks give the value sub-second precision and UTC kind, so the read phase's
        /// exact equality fails if persistence truncates ticks or drops the kind.
        /// </summary>
        private static readonly DateTime Date = new DateTime(2026, 10, 18, 12, 34, 56, DateTimeKind.Utc)
            .AddTicks(7890);
        private const string Owner = "Return Recovery Verifier";
        private const string Role = "Manager";
        /// <summary>
        /// Incremented by every Check and Throws call and printed in the PASS lines; it is never
        /// reset, so it accumulates across one process run.
        /// </summary>
        private static int checks;
        /// <summary>
        /// Written by the notification timer in WithNotifications; the UI phase reads it after an
        /// Issue call to check which message the form showed.
        /// </summary>
        private static string lastNotificationMessage;

        private static void Check(bool value, string message)
        {
            checks++;
            if (!value) throw new Exception(message);
        }

        /// <summary>
        /// Passes only when the action throws TException or a subtype; any other exception escapes
        /// and fails the run.
        /// </summary>
        private static void Throws<TException>(Action action) where TException : Exception
        {
            // Counted before the action runs, so an expected throw still counts as one check.
            checks++;
            try { action(); }
            catch (TException) { return; }
            // Reached only when the action returned normally; any other exception type has already
            // escaped the catch.
            throw new Exception("Expected " + typeof(TException).Name + " was not thrown.");
        }

        /// <summary>
        /// Builds an attempt with one line and one restock lot of quantity 2. The default notes
        /// start with '=' and hold a newline and Arabic text, so a round trip must keep them
        /// verbatim. Passing different notes yields different content under the same RequestId,
        /// which the read phase expects Save to reject.
        /// </summary>
        private static CommercialReturnPendingAttempt Fixture(string source, Guid invoice, string notes = "=literal\nعربي")
        {
            CommercialSalesReturnRequest request = new CommercialSalesReturnRequest
            {
                OriginalInvoiceId = invoice,
                RequestId = "9d4de33447bf43c18e3bbfeaf36cfb58",
                IssuedBy = Owner,
                RefundMethod = "Cash",
                ReturnReason = "دليل الاستعادة — Recovery proof",
                Notes = notes,
                Lines = new[]
                {
                    new CommercialSalesReturnRequestLine
                    {
                        OriginalLineId = Line,
                        Quantity = 2,
                        Lots = new[]
                        {
                            new CommercialReturnLotRequest
                            {
                                OriginalSaleAllocationId = Allocation,
                                Quantity = 2,
                                Disposition = CommercialReturnDisposition.Restock
                            }
                        }
                    }
                }
            };

            return new CommercialReturnPendingAttempt(source, Owner, Role, Date, request);
        }

        private static CommercialSalesReturnResult Receipt()
        {
            // A committed result with IsDuplicate set, returned by stubbed issuers to stand for a
            // return the server accepted.
            return new CommercialSalesReturnResult
            {
                ReturnId = new Guid("73daa5a7-7345-46c2-8244-35dacda36961"),
                ReturnInvoiceId = new Guid("83daa5a7-7345-46c2-8244-35dacda36961"),
                ReturnInvoiceNumber = 123,
                IsDuplicate = true
            };
        }

        /// <summary>
        /// phase selects one step: "write" must run first, then "read" and "ui" each reuse the same
        /// directory in later runs; any other value throws ArgumentException after the ownership
        /// check.
        /// </summary>
        internal static void Run(string phase, string directory)
        {
            string root = Path.GetFullPath(directory);
            string parent = Path.GetDirectoryName(root);
            string name = Path.GetFileName(root);
            // Accepts only a directory directly under the fixed work parent, compared
            // case-insensitively, whose name is the prefix followed by exactly 32 lowercase hex
            // characters. \A and \z anchor the whole name, so extra text or a trailing newline
            // fails.
            if (!string.Equals(parent, @"C:\PharmacyQA\work", StringComparison.OrdinalIgnoreCase)
                || !System.Text.RegularExpressions.Regex.IsMatch(name,
                    @"\Areturn-pending-test-[a-f0-9]{32}\z"))
                throw new InvalidOperationException("Pending return tests require an exact owned C: test directory.");

            // The 32-character hex suffix becomes the marker content that later phases compare
            // against the file named owner.
            string nonce = name.Substring("return-pending-test-".Length);
            string owner = Path.Combine(root, "owner");
            if (phase == "write")
            {
                // Refusing an existing directory means the write phase always starts with no
                // earlier pending or lock files.
                if (Directory.Exists(root))
                    throw new InvalidOperationException("Refusing an existing test directory.");

                Directory.CreateDirectory(root);
                File.WriteAllText(owner, nonce);
                // The second argument is the source fingerprint; 'A' repeated 64 times is the
                // context used for the same record in both store phases.
                using (CommercialReturnPendingStore store =
                    new CommercialReturnPendingStore(root, new string('A', 64), Owner, Role, Invoice))
                {
                    CommercialReturnPendingAttempt attempt =
                        Fixture(new string('A', 64), Invoice);

                    Check(store.Load() == null, "Fresh store was populated.");
                    store.Save(attempt);
                    byte[] ciphertext = File.ReadAllBytes(store.FilePath);
                    // Decoding the raw file as UTF-8 and searching for part of the reason text
                    // shows the record is not kept as readable text.
                    Check(!System.Text.Encoding.UTF8.GetString(ciphertext)
                        .Contains("Recovery proof"),
                        "Recovery request was stored in plaintext.");
                    // Changing a returned snapshot must not affect the next one, showing Snapshot
                    // hands out an independent copy.
                    CommercialSalesReturnRequest snapshot = attempt.Snapshot();
                    snapshot.RequestId = "changed";
                    Check(attempt.Snapshot().RequestId != "changed",
                        "Snapshot was mutable.");
                    // Opening a second store for the same directory and context while the first is
                    // still inside its using block must fail with IOException, demonstrating the
                    // exclusive lease.
                    Throws<IOException>(delegate
                    {
                        using (new CommercialReturnPendingStore(root, new string('A', 64), Owner,
                            Role, Invoice)) { }
                    });
                }

                // Records this process id so the read phase can prove it runs in a different
                // process.
                File.WriteAllText(Path.Combine(root, "write-process"),
                    Process.GetCurrentProcess().Id.ToString());
                Console.WriteLine("PASS return pending write: encrypted exact intent, immutable snapshot and exclusive lease; checks=" + checks + ".");
                return;
            }

            // Both later phases refuse to run unless the marker file exists and holds exactly the
            // directory's suffix.
            if (!File.Exists(owner) || File.ReadAllText(owner) != nonce)
                throw new InvalidOperationException("Test ownership marker missing.");
            if (phase == "read")
            {
                VerifyStore(root);
                return;
            }
            if (phase == "ui")
                VerifyUi(root);
            else
                throw new ArgumentException("Unknown pending-return test phase.");
        }

        /// <summary>
        /// Runs in the second process against the record left by the write phase. It checks exact
        /// reload, an unchanged file on an identical save, and refused overwrites and removals. It
        /// then checks corruption handling, context isolation and the role guard, and removal after
        /// a verified result. Finally it checks a base-quantity round trip and disposal, restoring
        /// the original bytes after tampering so later steps read a valid record.
        /// </summary>
        private static void VerifyStore(string root)
        {
            string writerProcess = File.ReadAllText(Path.Combine(root, "write-process"));
            int currentProcess = Process.GetCurrentProcess().Id;
            // Comparing with the recorded id proves the record survived a process restart rather
            // than only in-memory state.
            Check(writerProcess != currentProcess.ToString(),
                "Store verification did not use a fresh process.");
            CommercialReturnPendingAttempt attempt =
                Fixture(new string('A', 64), Invoice);
            using (CommercialReturnPendingStore store = new CommercialReturnPendingStore(
                root, new string('A', 64), Owner, Role, Invoice))
            {
                CommercialReturnPendingAttempt loaded = store.Load();
                // Exact DateTime equality includes the ticks added to Date, and Kind must still be
                // Utc after loading.
                Check(loaded.BusinessDateUtc == Date
                    && loaded.BusinessDateUtc.Kind == DateTimeKind.Utc
                    && loaded.Snapshot().RequestId == attempt.Snapshot().RequestId,
                    "Restart lost date or identity.");
                Check(loaded.Snapshot().Notes == "=literal\nعربي"
                    && loaded.Snapshot().Lines[0].Lots[0].Quantity == 2,
                    "Restart changed content.");
                // Saving the same attempt again must leave the file byte-for-byte unchanged.
                byte[] original = File.ReadAllBytes(store.FilePath);
                store.Save(attempt);
                Check(File.ReadAllBytes(store.FilePath).SequenceEqual(original),
                    "Idempotent file save rewrote the record.");
                // Same RequestId with different notes must throw instead of replacing the stored
                // request.
                Throws<InvalidOperationException>(delegate
                {
                    store.Save(Fixture(new string('A', 64), Invoice, "changed"));
                });
                // Removal needs proof of outcome: RemoveVerified rejects a null result, and
                // RemoveConfirmedNotCommitted rejects both null and an exception whose source ('B'
                // repeated 64 times) differs from the store's.
                Throws<InvalidOperationException>(delegate
                {
                    store.RemoveVerified(loaded, null);
                });
                Throws<InvalidOperationException>(delegate
                {
                    store.RemoveConfirmedNotCommitted(loaded, null);
                });
                Throws<InvalidOperationException>(delegate
                {
                    store.RemoveConfirmedNotCommitted(loaded,
                        new CommercialReturnNotCommittedException(
                            new string('B', 64), Invoice, loaded.Snapshot().RequestId,
                            new InvalidOperationException("wrong source")));
                });
                // Flips the top bit of the middle byte. Both Load and Save must then throw
                // CryptographicException, and the tampered bytes must stay on disk.
                byte[] corrupt = (byte[])original.Clone();
                corrupt[corrupt.Length / 2] = (byte)(corrupt[corrupt.Length / 2] ^ 0x80);
                File.WriteAllBytes(store.FilePath, corrupt);
                Throws<System.Security.Cryptography.CryptographicException>(
                    delegate { store.Load(); });
                Throws<System.Security.Cryptography.CryptographicException>(
                    delegate { store.Save(attempt); });
                Check(File.ReadAllBytes(store.FilePath).SequenceEqual(corrupt),
                    "Corrupt record was overwritten.");
                // Restores the valid record so the isolation and removal steps below still find
                // it.
                File.WriteAllBytes(store.FilePath, original);
            }

            // Each entry changes exactly one of source, user or invoice, and in each case Load
            // must return null, so a record is visible only to the context that wrote it.
            var foreignContexts = new[]
            {
                new { Source = new string('B', 64), User = Owner, Invoice = Invoice },
                new { Source = new string('A', 64), User = "Other", Invoice = Invoice },
                new { Source = new string('A', 64), User = Owner, Invoice = Guid.NewGuid() }
            };
            foreach (var context in foreignContexts)
            {
                using (CommercialReturnPendingStore store = new CommercialReturnPendingStore(
                    root, context.Source, context.User, Role, context.Invoice))
                    Check(store.Load() == null, "Foreign context exposed a pending request.");
            }
            // Only the role differs here, and the test expects InvalidDataException rather than
            // null, so a role mismatch surfaces as an error instead of an empty store.
            using (CommercialReturnPendingStore roleStore = new CommercialReturnPendingStore(
                root, new string('A', 64), Owner, "Cashier", Invoice))
                Throws<InvalidDataException>(delegate { roleStore.Load(); });

            using (CommercialReturnPendingStore store = new CommercialReturnPendingStore(
                root, new string('A', 64), Owner, Role, Invoice))
            {
                // A verified result deletes the record; afterwards Load must return null.
                store.RemoveVerified(store.Load(), Receipt());
                Check(store.Load() == null, "Verified result did not resolve the file.");

                // Quantity 0 with BaseQuantity 7 and a lot quantity of 7 models a return counted
                // in base units; the reload must keep both 7 and 0.
                CommercialSalesReturnRequest fractionRequest = attempt.Snapshot();
                fractionRequest.Lines[0].Quantity = 0;
                fractionRequest.Lines[0].BaseQuantity = 7;
                fractionRequest.Lines[0].Lots[0].Quantity = 7;
                CommercialReturnPendingAttempt fractionAttempt =
                    new CommercialReturnPendingAttempt(
                        new string('A', 64), Owner, Role, Date, fractionRequest);
                store.Save(fractionAttempt);
                Check(store.Load().Snapshot().Lines[0].BaseQuantity == 7
                    && store.Load().Snapshot().Lines[0].Quantity == 0,
                    "Base-quantity fallback lost precision.");
                // Removes the record again so no pending file is left.
                store.RemoveVerified(fractionAttempt, Receipt());
            }

            // A disposed store must throw ObjectDisposedException on Load.
            CommercialReturnPendingStore disposed = new CommercialReturnPendingStore(
                root, new string('A', 64), Owner, Role, Invoice);
            disposed.Dispose();
            Throws<ObjectDisposedException>(delegate { disposed.Load(); });
            // After all saves, no *.tmp file may remain in the root directory.
            Check(!Directory.GetFiles(root, "*.tmp").Any(), "Temporary recovery output remained.");
            Console.WriteLine("PASS return pending restart: exact date/content, source/user/invoice isolation, role guard, corrupt fail closed, overwrite guards, verified cleanup and base quantity; checks=" + checks + ".");
        }

        /// <summary>
        /// Builds the one-row lots table the form receives through ReturnLotsLoader; the UI checks
        /// read the return-quantity column by its name here. available sets the returnable
        /// quantity: 3 for new entries and 0 when a saved request is reopened.
        /// </summary>
        private static DataTable Lots(decimal available)
        {
            DataTable table = new DataTable();
            table.Columns.Add("LineId", typeof(Guid));
            table.Columns.Add("AllocationId", typeof(Guid));
            table.Columns.Add("الصنف"); table.Columns.Add("الدفعة");
            table.Columns.Add("المتاح للإرجاع", typeof(decimal));
            table.Columns.Add("كمية المرتجع", typeof(decimal));
            table.Columns.Add("الحالة"); table.Columns.Add("الوحدة الأصلية");
            table.Columns.Add("BaseUnitsPerUnit", typeof(int));
            // The return quantity starts at 0m and BaseUnitsPerUnit is 1.
            table.Rows.Add(Line, Allocation, "QA medicine", "QA lot", available, 0m,
                "Restock", "unit", 1);
            return table;
        }

        private static T Find<T>(Control parent, string name) where T : Control
        {
            // Searches all descendants; Single throws unless exactly one control has the name, and
            // Cast throws if that control is not a T.
            return parent.Controls.Find(name, true).Cast<T>().Single();
        }

        /// <summary>
        /// Calls a non-public, parameterless instance method by name and unwraps
        /// TargetInvocationException, so callers see the method's own exception type.
        /// </summary>
        private static void Invoke(CommercialSalesReturnForm form, string method)
        {
            try
            {
                typeof(CommercialSalesReturnForm).GetMethod(method,
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(form, null);
            }
            catch (System.Reflection.TargetInvocationException problem)
            {
                if (problem.InnerException != null) throw problem.InnerException;
                throw;
            }
        }

        /// <summary>
        /// Runs the action while a 10 ms WinForms timer watches for an open AppNotificationForm.
        /// Ticks fire only while the UI thread pumps messages, such as during a notification's own
        /// message loop. Each tick reads the private originalMessage field into
        /// lastNotificationMessage, passes it to inspect, then clicks notificationYes or else the
        /// form's CancelButton.
        /// </summary>
        private static void WithNotifications(Action action, Action<string> inspect = null)
        {
            Exception failure = null;
            using (Timer timer = new Timer { Interval = 10 })
            {
                timer.Tick += (sender, eventArgs) =>
                {
                    AppNotificationForm notification = Application.OpenForms
                        .OfType<AppNotificationForm>().FirstOrDefault();
                    if (notification == null) return;
                    lastNotificationMessage = (string)typeof(AppNotificationForm)
                        .GetField("originalMessage",
                            System.Reflection.BindingFlags.Instance
                            | System.Reflection.BindingFlags.NonPublic)
                        .GetValue(notification);
                    try
                    {
                        if (inspect != null) inspect(lastNotificationMessage);
                    }
                    catch (Exception problem) { failure = problem; }
                    var yes = notification.Controls.Find("notificationYes", true)
                        .OfType<AntdUI.Button>().FirstOrDefault();
                    if (yes != null) yes.PerformClick();
                    else if (notification.CancelButton != null) notification.CancelButton.PerformClick();
                };
                timer.Start();
                try { action(); }
                finally { timer.Stop(); }
            }
            // Rethrown only after the action returns normally and the timer has stopped.
            if (failure != null) throw failure;
        }

        /// <summary>
        /// Creates a form bound to the given pending directory with the stub loader.
        /// InitializeReturnRecovery must return true, and LoadLots runs under WithNotifications so
        /// any message it shows is dismissed.
        /// </summary>
        private static CommercialSalesReturnForm Open(string directory, Guid invoice,
            bool english, decimal available)
        {
            CommercialSalesReturnForm form = new CommercialSalesReturnForm(invoice, false, english)
            {
                ReturnPendingDirectoryOverride = directory,
                ReturnLotsLoader = delegate(Guid ignored) { return Lots(available); }
            };
            Check(form.InitializeReturnRecovery(), "UI recovery initialization failed.");
            WithNotifications(delegate { Invoke(form, "LoadLots"); }, null);
            return form;
        }

        private static void VerifyUi(string root)
        {
            // The theme setting is global, so it is saved here and restored in the finally block
            // along with clearing the session.
            string originalTheme = global::telvitia.Properties.Setings.Default.ThemeMode;
            try
            {
                // Four passes cover each theme in Arabic and English; each pass uses its own
                // subdirectories and new invoice GUIDs, so passes never share a pending record.
                foreach (string mode in new[] { "Light", "Dark" })
                foreach (bool english in new[] { false, true })
                {
                    global::telvitia.Properties.Setings.Default.ThemeMode = mode;
                    SessionContext.Start(Owner, Role, "fixture");
                    string directory = Path.Combine(root, "ui-" + mode + "-" + english);
                    Guid invoice = Guid.NewGuid();
                    // Computed from the connection string, so the record and the not-committed
                    // exceptions created below carry the fingerprint the form is expected to use.
                    string source = SalesWriteSourceFingerprint.Compute(Database.ConnectionString);
                    string pendingPath = null;
                    string requestId = null;
                    int calls = 0;
                    using (CommercialSalesReturnForm form = Open(directory, invoice, english, 3m))
                    {
                        Find<TextBox>(form, "commercialReturnReason").Text =
                            "دليل الاستعادة — Recovery proof";
                        Find<AntdUI.Select>(form, "commercialReturnRefund").SelectedIndex = 1;
                        Find<DataGridView>(form, "commercialReturnLotsGrid").Rows[0]
                            .Cells["كمية المرتجع"].Value = 2m;
                        // The first issuer requires a *.pending file to exist before it runs,
                        // captures the RequestId and checks the date is UTC. It then throws
                        // TimeoutException to simulate an unknown outcome, after which the file
                        // must remain and the grid must be enabled but read-only.
                        form.ReturnIssuerOverride = delegate(CommercialSalesReturnRequest request,
                            DateTime date)
                        {
                            calls++;
                            pendingPath = Directory.GetFiles(directory, "*.pending").Single();
                            Check(File.Exists(pendingPath), "SQL port ran before durable save.");
                            requestId = request.RequestId;
                            Check(date.Kind == DateTimeKind.Utc, "Submission date was not UTC.");
                            throw new TimeoutException("Simulated lost response");
                        };
                        WithNotifications(delegate { Invoke(form, "Issue"); }, null);
                        Check(calls == 1 && File.Exists(pendingPath),
                            "Uncertain return request was discarded.");
                        Check(Find<DataGridView>(form, "commercialReturnLotsGrid").Enabled
                            && Find<DataGridView>(form, "commercialReturnLotsGrid").ReadOnly,
                            "Uncertain request must allow review/scroll/copy without editing.");
                    }
                    // Keeps the ciphertext so a later failed cleanup can be shown to leave the
                    // record unchanged.
                    byte[] ciphertext = File.ReadAllBytes(pendingPath);

                    // Reopening with 0 available must not submit anything (calls stays 1). The
                    // reason must be read-only, the issue button must carry the localized retry
                    // label, and the grid must show the saved quantity of 2.
                    using (CommercialSalesReturnForm form = Open(directory, invoice, english, 0m))
                    {
                        Check(calls == 1, "Loading recovery submitted automatically.");
                        Check(Find<TextBox>(form, "commercialReturnReason").Enabled
                            && Find<TextBox>(form, "commercialReturnReason").ReadOnly
                            && Find<AntdUI.Button>(form, "issueCommercialReturn").Text
                               == (english ? "Retry same request" : "إعادة نفس الطلب"),
                            "Reopened request editor was not read-only/localized.");
                        Check((decimal)Find<DataGridView>(form, "commercialReturnLotsGrid").Rows[0]
                            .Cells["كمية المرتجع"].Value == 2m, "Saved quantity was not restored.");

                        // A second form on the same directory and invoice, while the first still
                        // holds the record, must fail initialization and keep its issue button
                        // disabled.
                        CommercialSalesReturnForm second = new CommercialSalesReturnForm(
                            invoice, false, english)
                        { ReturnPendingDirectoryOverride = directory };
                        using (CommercialSalesReturnForm ignored = second)
                            Check(!second.InitializeReturnRecovery()
                                && !Find<AntdUI.Button>(second, "issueCommercialReturn").Enabled,
                                "A second editor acquired the pending request.");

                        form.ReturnIssuerOverride = delegate(CommercialSalesReturnRequest request,
                            DateTime date)
                        {
                            calls++;
                            Check(request.RequestId == requestId,
                                "Retry changed the original request.");
                            return Receipt();
                        };
                        // Holding the pending file open with no sharing makes cleanup fail after
                        // the issuer returns a committed result. The record must stay
                        // byte-identical, and the message must report a failed recovery-file
                        // update rather than an unknown outcome.
                        FileStream cleanupBlock = new FileStream(pendingPath, FileMode.Open,
                            FileAccess.ReadWrite, FileShare.None);
                        try
                        {
                            WithNotifications(delegate { Invoke(form, "Issue"); }, null);
                        }
                        finally { if (cleanupBlock != null) cleanupBlock.Dispose(); }
                        Check(calls == 2 && File.Exists(pendingPath)
                            && File.ReadAllBytes(pendingPath).SequenceEqual(ciphertext),
                            "Cleanup failure lost the known committed attempt.");
                        Check(lastNotificationMessage.Contains(
                            english ? "recovery file could not be updated" : "تعذر تحديث ملف الاستعادة"),
                            "Known commit with failed file cleanup was reported as unknown.");
                    }

                    // With the file released, a reopened form retries with the original RequestId.
                    // inspect runs while the success notification is open and requires the file
                    // still to exist; only after dismissal must it be gone (calls reaches 3).
                    using (CommercialSalesReturnForm form = Open(directory, invoice, english, 0m))
                    {
                        form.ReturnIssuerOverride = delegate(CommercialSalesReturnRequest request,
                            DateTime date)
                        {
                            calls++;
                            Check(request.RequestId == requestId,
                                "Cleanup retry replaced the request identity.");
                            return Receipt();
                        };
                        WithNotifications(delegate { Invoke(form, "Issue"); }, delegate(string message)
                        {
                            Check(File.Exists(pendingPath),
                                "Pending request was removed before success acknowledgment.");
                        });
                        Check(calls == 3 && !File.Exists(pendingPath),
                            "Verified retry did not resolve the saved request.");
                    }

                    // Writes a record directly, then reopens and switches the session to another
                    // user. The form must blank the reason, disable issuing, and not reach the
                    // issuer, so calls stays 3.
                    using (CommercialReturnPendingStore store = new CommercialReturnPendingStore(
                        directory, source, Owner, Role, invoice))
                        store.Save(Fixture(source, invoice));
                    using (CommercialSalesReturnForm form = Open(directory, invoice, english, 0m))
                    {
                        form.ReturnIssuerOverride = delegate(CommercialSalesReturnRequest request,
                            DateTime date)
                        {
                            calls++;
                            return Receipt();
                        };
                        SessionContext.Start("Other recovery user", Role, "other");
                        Check(Find<TextBox>(form, "commercialReturnReason").Text == ""
                            && !Find<AntdUI.Button>(form, "issueCommercialReturn").Enabled,
                            "Session change retained private details or enabled submission.");
                        WithNotifications(delegate { Invoke(form, "Issue"); }, null);
                        Check(calls == 3, "Old request was sent by the new session.");
                    }

                    // Restores the owner session before the remaining cases in this pass.
                    SessionContext.Start(Owner, Role, "fixture");
                    string failureDirectory = Path.Combine(root, "write-failure-" + mode + "-" + english);
                    using (CommercialSalesReturnForm form = Open(failureDirectory, Guid.NewGuid(),
                        english, 3m))
                    {
                        Find<TextBox>(form, "commercialReturnReason").Text =
                            "Write failure proof";
                        Find<DataGridView>(form, "commercialReturnLotsGrid").Rows[0]
                            .Cells["كمية المرتجع"].Value = 1m;
                        int sqlCalls = 0;
                        form.ReturnIssuerOverride = delegate(CommercialSalesReturnRequest request,
                            DateTime date)
                        {
                            sqlCalls++;
                            return Receipt();
                        };
                        // The form is expected to hold a lock file named after the record plus
                        // ".lock"; removing those 5 characters gives the record path, e.g.
                        // "x.pending.lock" becomes "x.pending". Creating that path with CreateNew
                        // and no sharing makes the durable save fail, so the issuer must not run
                        // and the editor must stay enabled.
                        string lockPath = Directory.GetFiles(failureDirectory, "*.pending.lock").Single();
                        string protectedPath = lockPath.Substring(0, lockPath.Length - 5);
                        FileStream blocker = new FileStream(protectedPath, FileMode.CreateNew,
                            FileAccess.ReadWrite, FileShare.None);
                        try
                        { WithNotifications(delegate { Invoke(form, "Issue"); }, null); }
                        finally { if (blocker != null) blocker.Dispose(); }
                        Check(sqlCalls == 0 && Find<DataGridView>(form, "commercialReturnLotsGrid").Enabled
                            && Find<AntdUI.Button>(form, "issueCommercialReturn").Enabled,
                            "Failed durable save sent SQL or locked an unsent editor.");
                        // Deletes the blocking file so no stray record stays in the failure
                        // directory.
                        File.Delete(protectedPath);
                    }

                    // A not-committed exception with matching source, invoice and RequestId on a
                    // fresh attempt must remove its record. It must also reopen only the quantity
                    // column for editing while source columns stay read-only.
                    string rollbackDirectory = Path.Combine(root,
                        "confirmed-rejection-" + mode + "-" + english);
                    Guid rollbackInvoice = Guid.NewGuid();
                    using (CommercialSalesReturnForm form = Open(rollbackDirectory, rollbackInvoice,
                        english, 3m))
                    {
                        Find<TextBox>(form, "commercialReturnReason").Text =
                            "Confirmed rollback proof";
                        Find<DataGridView>(form, "commercialReturnLotsGrid").Rows[0]
                            .Cells["كمية المرتجع"].Value = 1m;
                        form.ReturnIssuerOverride = delegate(CommercialSalesReturnRequest request,
                            DateTime date)
                        {
                            throw new CommercialReturnNotCommittedException(
                                source, request.OriginalInvoiceId, request.RequestId,
                                new InvalidOperationException("Confirmed rollback"));
                        };
                        WithNotifications(delegate { Invoke(form, "Issue"); }, null);
                        Check(!Directory.GetFiles(rollbackDirectory, "*.pending").Any()
                            && Find<DataGridView>(form, "commercialReturnLotsGrid").Enabled
                            && !Find<DataGridView>(form, "commercialReturnLotsGrid").ReadOnly,
                            "A fresh confirmed rollback left an unresolved locked request.");
                        Check(Find<DataGridView>(form, "commercialReturnLotsGrid").Columns["الصنف"].ReadOnly
                            && !Find<DataGridView>(form, "commercialReturnLotsGrid")
                                .Columns["كمية المرتجع"].ReadOnly,
                            "Fresh rollback unlocked source columns or left the editable quantity locked.");
                        // A following timeout must leave exactly one pending record, since that
                        // send's outcome is unknown.
                        form.ReturnIssuerOverride = delegate(CommercialSalesReturnRequest request,
                            DateTime date) { throw new TimeoutException("Prior outcome unknown"); };
                        WithNotifications(delegate { Invoke(form, "Issue"); }, null);
                        Check(Directory.GetFiles(rollbackDirectory, "*.pending").Length == 1,
                            "An uncertain request was discarded.");
                    }
                    // Reopening and retrying that unknown record: a not-committed result for this
                    // retry must keep the record and the read-only grid, because the earlier
                    // send's outcome is still unknown.
                    using (CommercialSalesReturnForm form = Open(rollbackDirectory, rollbackInvoice,
                        english, 3m))
                    {
                        form.ReturnIssuerOverride = delegate(CommercialSalesReturnRequest request,
                            DateTime date)
                        {
                            throw new CommercialReturnNotCommittedException(
                                source, request.OriginalInvoiceId, request.RequestId,
                                new InvalidOperationException("Current retry rolled back"));
                        };
                        WithNotifications(delegate { Invoke(form, "Issue"); }, null);
                        Check(Directory.GetFiles(rollbackDirectory, "*.pending").Length == 1
                            && Find<DataGridView>(form, "commercialReturnLotsGrid").ReadOnly,
                            "Rollback of a later retry incorrectly discarded an earlier unknown outcome.");
                    }
                }
                Console.WriteLine("PASS return recovery UI: 4 theme/direction cases; durable save before send, lost response, passive reopen, exact retry, exclusive editor, success acknowledgment, cleanup failure/retry, unsent write failure, fresh rollback versus prior unknown and session isolation; no SQL.");
            }
            finally
            {
                // Runs even when a check fails, so the session and theme never leak into later
                // code in the process.
                SessionContext.Clear();
                global::telvitia.Properties.Setings.Default.ThemeMode = originalTheme;
            }
        }

    }
}
