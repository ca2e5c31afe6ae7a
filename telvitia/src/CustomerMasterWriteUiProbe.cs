/*
 * Guards saving customer master records. A session object checks, before and after each call to
 * the write service, that the signed-in actor and the caller's currency callback still hold. A
 * per-source, per-owner store keeps one unresolved write attempt on disk, encrypted for the
 * current Windows user, so the attempt survives closing the form. A probe drives the real customer
 * form through reflection against scripted read and write services, in Arabic and English under
 * Light and Dark themes. It checks that an unconfirmed save locks the editor, persists, reloads
 * after reopening, and is resolved, retried, canceled or hidden as the session changes. The probe
 * needs a fresh directory and deletes it at the end only if its owner marker still matches.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PharmacyManagement.Application;
using telvitia.Properties;

namespace telvitia
{
    /// <summary>
    /// Binds one actor and one source identity to the write service, and authorizes every
    /// operation's attempt against both and against the live currency callback. The actor's name
    /// and role are copied into string fields at construction, so later changes to the passed
    /// OperationActor do not reach this session.
    /// </summary>
    internal sealed class CustomerMasterWriteSession
    {
        private readonly ICustomerMasterWriteService service;
        private readonly Func<bool> current;
        private readonly string user;
        private readonly string role;
        /// <summary>
        /// Set to 1 once the session is seen as stale and never set back to 0, so revocation is
        /// one-way. It is read with VolatileRead and set with Interlocked because service calls
        /// resume with ConfigureAwait(false) and may check it from a pool thread.
        /// </summary>
        private int revoked;

        internal string SourceIdentity { get; }
        /// <summary>
        /// Builds a new OperationActor on every get, so a caller that changes the returned object
        /// cannot alter the session's own name or role.
        /// </summary>
        internal OperationActor Actor { get { return new OperationActor { UserName = user, UserRole = role }; } }

        internal CustomerMasterWriteSession(ICustomerMasterWriteService service, OperationActor actor,
            string sourceIdentity, Func<bool> current)
        {
            this.service = service ?? throw new ArgumentNullException(nameof(service));
            // Only a null actor is rejected here. A blank name or role passes construction and
            // instead makes IsCurrent revoke the session on its first check.
            if (actor == null)
            {
                throw new ArgumentException("هوية جلسة حفظ العميل مطلوبة.");
            }

            if (string.IsNullOrWhiteSpace(sourceIdentity))
            {
                throw new ArgumentException("مصدر حفظ العميل مطلوب.");
            }

            user = actor.UserName;
            role = actor.UserRole;
            SourceIdentity = sourceIdentity;
            this.current = current ?? throw new ArgumentNullException(nameof(current));
        }

        /// <summary>
        /// Once revoked, this is always false. Otherwise a blank user or role, or the callback
        /// returning false, revokes the session. The second read after calling current() catches a
        /// revocation made by another thread while the callback was running.
        /// </summary>
        internal bool IsCurrent
        {
            get
            {
                if (Thread.VolatileRead(ref revoked) != 0)
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(role) || !current())
                {
                    Interlocked.Exchange(ref revoked, 1);
                    return false;
                }

                if (Thread.VolatileRead(ref revoked) != 0)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Throws UnauthorizedAccessException if the session is no longer current, if the attempt
        /// is null, if the attempt's source identity differs by ordinal comparison, or if
        /// MatchesOwner rejects this actor. SubmitAsync passes true for originalRole, while
        /// CancelAsync and ResolveAsync pass false.
        /// </summary>
        private void Authorize(CustomerMasterWriteAttempt attempt, bool originalRole)
        {
            if (!IsCurrent || attempt == null
                || !string.Equals(attempt.SourceIdentity, SourceIdentity, StringComparison.Ordinal)
                || !attempt.Request.MatchesOwner(Actor, originalRole))
            {
                throw new UnauthorizedAccessException(
                    "تغير سياق حفظ العميل. افتح جلسة مفوضة للمستخدم وقاعدة المحاولة.");
            }
        }

        /// <summary>
        /// Authorizes before the service call and again after it returns. A receipt already came
        /// back at the second check, so a failure there is rethrown as
        /// CustomerMasterWriteOutcomeUnknownException carrying the request id rather than as a
        /// plain denial. The caller must then resolve the outcome later instead of treating the
        /// save as not done.
        /// </summary>
        internal async Task<CustomerMasterWriteReceipt> SubmitAsync(
            CustomerMasterWriteAttempt attempt, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            Authorize(attempt, true);
            // The continuation may run off the UI thread because of ConfigureAwait(false). This is
            // why the second Authorize relies on the volatile revocation flag.
            var receipt = await service.SubmitAsync(attempt.Request, Actor, token).ConfigureAwait(false);
            try
            {
                Authorize(attempt, true);
            }
            catch (Exception exception)
            {
                throw new CustomerMasterWriteOutcomeUnknownException(attempt.Request.RequestId, exception);
            }

            return receipt;
        }

        /// <summary>
        /// Follows the same before-and-after pattern as SubmitAsync, with originalRole false. A
        /// failed re-check after the service returned a receipt is reported as an unknown outcome
        /// for the request id.
        /// </summary>
        internal async Task<CustomerMasterWriteReceipt> CancelAsync(
            CustomerMasterWriteAttempt attempt, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            Authorize(attempt, false);
            var receipt = await service.CancelAsync(attempt.Request, Actor, token).ConfigureAwait(false);
            try
            {
                Authorize(attempt, false);
            }
            catch (Exception exception)
            {
                throw new CustomerMasterWriteOutcomeUnknownException(attempt.Request.RequestId, exception);
            }

            return receipt;
        }

        /// <summary>
        /// Resolving only reads status, so a failed re-check after the call is thrown as is instead
        /// of being wrapped as unknown. A cancellation that arrives during the call also throws and
        /// drops the status it fetched.
        /// </summary>
        internal async Task<CustomerMasterWriteStatus> ResolveAsync(
            CustomerMasterWriteAttempt attempt, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            Authorize(attempt, false);
            var status = await service.ResolveAsync(attempt.Request, Actor, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            Authorize(attempt, false);
            return status;
        }
    }

    /// <summary>
    /// Keeps at most one pending write attempt per source identity and owner user, stored as
    /// DPAPI-protected XML. The constructor opens a lock file with FileShare.None and holds it
    /// until Dispose, so a second store for the same pair cannot open meanwhile. Load, Save and
    /// RemoveResolved all require that lease.
    /// </summary>
    internal sealed class CustomerMasterPendingStore : IDisposable
    {
        /// <summary>
        /// Caps the plaintext XML. The encrypted file on disk may be up to twice this size, which
        /// is 131072 bytes.
        /// </summary>
        private const int MaximumBytes = 64 * 1024;
        private readonly string source;
        private readonly string owner;
        private readonly string recordPath;
        /// <summary>
        /// Derived from the per-pair digest and passed to Protect and Unprotect. A record file
        /// copied from another source/owner pair therefore fails to decrypt here.
        /// </summary>
        private readonly byte[] entropy;
        private FileStream lease;

        internal CustomerMasterPendingStore(string directory, string sourceIdentity, string ownerUser)
        {
            // The source identity must be exactly 64 hex characters. The owner must be non-blank,
            // with a trimmed length of at most 200.
            if (string.IsNullOrWhiteSpace(directory) || sourceIdentity == null
                || !System.Text.RegularExpressions.Regex.IsMatch(sourceIdentity, "^[A-Fa-f0-9]{64}$")
                || string.IsNullOrWhiteSpace(ownerUser) || ownerUser.Trim().Length > 200)
            {
                throw new ArgumentException("سياق استعادة العميل غير صالح.");
            }

            source = sourceIdentity;
            owner = ownerUser.Trim();
            string digest;
            using (var sha = SHA256.Create())
            {
                // Hashes source, a newline and the upper-cased owner into 64 lowercase hex
                // characters. Upper-casing means the owners "owner" and "OWNER" map to the same
                // file, which fits the case-insensitive owner check in Verify.
                digest = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                    source + "\n" + owner.ToUpperInvariant()))).Replace("-", string.Empty).ToLowerInvariant();
            }

            Directory.CreateDirectory(directory);
            // The record lives at "<digest>-CustomerMaster.pending" under the full directory path.
            // Because the file name depends only on the pair, each pair has at most one record.
            recordPath = Path.Combine(Path.GetFullPath(directory), digest + "-CustomerMaster.pending");
            entropy = Encoding.UTF8.GetBytes("PharmacyCustomerMasterPending/v1/" + digest);
            // The ".lock" file next to the record is opened exclusively and kept open for the
            // store's lifetime. This class never deletes it.
            lease = new FileStream(recordPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None);
        }

        private void EnsureLease()
        {
            if (lease == null)
            {
                throw new ObjectDisposedException(nameof(CustomerMasterPendingStore));
            }
        }

        /// <summary>
        /// Matches the source exactly and the owner case-insensitively. Save and RemoveResolved
        /// call it on the caller's attempt, and Load calls it on the rebuilt attempt.
        /// </summary>
        private void Verify(CustomerMasterWriteAttempt attempt)
        {
            if (attempt == null || attempt.SourceIdentity != source
                || !string.Equals(attempt.Request.OwnerUser, owner, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("المحاولة لا تطابق سياق استعادة العميل.");
            }
        }

        /// <summary>
        /// Accepts only a text-only element with no child elements and no attributes. It returns ""
        /// for an empty element and throws InvalidDataException when the element is missing or has
        /// any structure.
        /// </summary>
        private static string Field(System.Xml.Linq.XElement root, string name)
        {
            var element = root.Element(name);
            if (element == null || element.HasElements || element.HasAttributes)
            {
                throw new InvalidDataException("حقل استعادة العميل غير صالح.");
            }

            return element.Value;
        }

        /// <summary>
        /// Returns null when no record file exists. Otherwise it reads, decrypts and strictly
        /// validates the file, rebuilds the attempt, replays a submit on it and marks the outcome
        /// unknown. A reloaded attempt therefore comes back in the state of a submit whose result
        /// was never seen.
        /// </summary>
        internal CustomerMasterWriteAttempt Load()
        {
            EnsureLease();
            byte[] cipher;
            try
            {
                using (var stream = new FileStream(recordPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Requires 1 to 131072 bytes, so an empty record file is treated as invalid
                    // data and not as absent.
                    if (stream.Length <= 0 || stream.Length > MaximumBytes * 2L)
                    {
                        throw new InvalidDataException("حجم استعادة العميل غير صالح.");
                    }

                    cipher = new byte[(int)stream.Length];
                    int total = 0;
                    int read;
                    // Loops because a single Read may return fewer bytes than asked for. If the
                    // file ends before the expected length, EndOfStreamException is thrown.
                    while (total < cipher.Length
                        && (read = stream.Read(cipher, total, cipher.Length - total)) > 0)
                    {
                        total += read;
                    }

                    if (total != cipher.Length)
                    {
                        throw new EndOfStreamException();
                    }
                }
            }
            catch (FileNotFoundException)
            {
                // Only a missing record file means there is no pending attempt. Other IO errors,
                // decryption failures and invalid-data exceptions all propagate to the caller.
                return null;
            }

            // Uses CurrentUser scope plus the per-pair entropy. A file protected by another
            // Windows user or for another pair throws CryptographicException here, and that
            // exception is not caught.
            byte[] plain = ProtectedData.Unprotect(cipher, entropy, DataProtectionScope.CurrentUser);
            try
            {
                // The plaintext cap is checked inside the try, so the decrypted buffer is cleared
                // even when the size check throws.
                if (plain.Length > MaximumBytes)
                {
                    throw new InvalidDataException("حجم بيانات استعادة العميل غير صالح.");
                }

                // The reader prohibits DTDs, resolves nothing and stops at MaximumBytes
                // characters, so the document cannot pull in external content or grow past the
                // cap.
                using (var stream = new MemoryStream(plain, false))
                using (var reader = System.Xml.XmlReader.Create(stream, new System.Xml.XmlReaderSettings
                {
                    DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = MaximumBytes
                }))
                {
                    var root = System.Xml.Linq.XDocument.Load(reader).Root;
                    string[] names = { "RequestId", "TargetId", "Name", "Phone", "Address", "OwnerUser", "OwnerRole" };
                    // Requires the root CustomerMasterPending with exactly two attributes, version
                    // "1" and source equal to this store's source. It must have exactly seven
                    // child elements, each named once. An extra, missing or repeated field rejects
                    // the whole file.
                    if (root == null || root.Name != "CustomerMasterPending" || root.Attributes().Count() != 2
                        || (string)root.Attribute("version") != "1" || (string)root.Attribute("source") != source
                        || root.Elements().Count() != names.Length
                        || names.Any(name => root.Elements(name).Count() != 1))
                    {
                        throw new InvalidDataException("ملف استعادة العميل غير مطابق.");
                    }

                    Guid requestId;
                    // Requires the "N" format, which is 32 hex digits without dashes, the same
                    // format Save writes.
                    if (!Guid.TryParseExact(Field(root, "RequestId"), "N", out requestId))
                    {
                        throw new InvalidDataException("معرف الاستعادة غير صالح.");
                    }

                    var request = new CustomerMasterWriteRequest(requestId, new SalesCustomer
                    {
                        CustomerId = Field(root, "TargetId"),
                        CustomerName = Field(root, "Name"),
                        PhoneNumber = Field(root, "Phone"),
                        Address = Field(root, "Address")
                    }, new OperationActor { UserName = Field(root, "OwnerUser"), UserRole = Field(root, "OwnerRole") });

                    var attempt = new CustomerMasterWriteAttempt(request, source);
                    // Checks the rebuilt attempt, so a file whose OwnerUser differs
                    // case-insensitively from this store's owner is refused even if it decrypted.
                    Verify(attempt);
                    // Replays the submit with the stored owner as actor and a copy of the stored
                    // customer. ObserveUnknown then records that the result was never seen.
                    attempt.BeginSubmit(source, new OperationActor
                    {
                        UserName = request.OwnerUser,
                        UserRole = request.OwnerRole
                    }, request.CopyCustomer());
                    attempt.ObserveUnknown();
                    return attempt;
                }
            }
            finally
            {
                // Zeros the decrypted bytes whether parsing succeeds or throws.
                Array.Clear(plain, 0, plain.Length);
            }
        }

        /// <summary>
        /// Saving is idempotent for the same attempt. If a record already holds the same request
        /// id, owner role and editor contents, it returns without rewriting. If the record holds a
        /// different attempt, it throws, so an unconfirmed save cannot be replaced. The record is
        /// written only when none exists.
        /// </summary>
        internal void Save(CustomerMasterWriteAttempt attempt)
        {
            EnsureLease();
            Verify(attempt);
            var existing = Load();
            if (existing != null)
            {
                if (existing.Request.RequestId != attempt.Request.RequestId
                    || existing.Request.OwnerRole != attempt.Request.OwnerRole
                    || !existing.Request.MatchesEditor(attempt.Request.CopyCustomer()))
                {
                    throw new InvalidOperationException(
                        "يوجد حفظ عميل غير مؤكد؛ لا يمكن استبداله بمحاولة مختلفة.");
                }

                return;
            }

            var request = attempt.Request;
            // Writes exactly the root attributes and seven fields that Load demands, with the
            // request id in "N" format.
            var xml = new System.Xml.Linq.XElement("CustomerMasterPending",
                new System.Xml.Linq.XAttribute("version", "1"),
                new System.Xml.Linq.XAttribute("source", source),
                new System.Xml.Linq.XElement("RequestId", request.RequestId.ToString("N")),
                new System.Xml.Linq.XElement("TargetId", request.TargetCustomerId),
                new System.Xml.Linq.XElement("Name", request.CustomerName),
                new System.Xml.Linq.XElement("Phone", request.PhoneNumber),
                new System.Xml.Linq.XElement("Address", request.Address),
                new System.Xml.Linq.XElement("OwnerUser", request.OwnerUser),
                new System.Xml.Linq.XElement("OwnerRole", request.OwnerRole));
            byte[] plain;
            using (var stream = new MemoryStream())
            {
                // Writes without a BOM and entitizes newlines, so carriage returns inside field
                // values survive being read back.
                var settings = new System.Xml.XmlWriterSettings
                {
                    Encoding = new UTF8Encoding(false),
                    CloseOutput = false,
                    NewLineHandling = System.Xml.NewLineHandling.Entitize
                };
                using (var writer = System.Xml.XmlWriter.Create(stream, settings))
                {
                    new System.Xml.Linq.XDocument(xml).Save(writer);
                }

                // Checks the serialized size before encrypting. This is the same cap Load applies
                // after decrypting.
                if (stream.Length > MaximumBytes)
                {
                    throw new InvalidOperationException("بيانات استعادة العميل أكبر من المسموح.");
                }

                // The serialized copy is zeroed once Protect has run. The protected bytes held in
                // plain are what reach disk.
                var clear = stream.ToArray();
                try
                {
                    plain = ProtectedData.Protect(clear, entropy, DataProtectionScope.CurrentUser);
                }
                finally
                {
                    Array.Clear(clear, 0, clear.Length);
                }
            }

            // Writes to a randomly named temp file in the same directory, with write-through and
            // Flush(true), and then moves it into place. The record path therefore only ever holds
            // a complete file. File.Move throws if a record appeared in the meantime.
            string temporary = Path.Combine(Path.GetDirectoryName(recordPath), Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(plain, 0, plain.Length);
                    stream.Flush(true);
                }

                File.Move(temporary, recordPath);
            }
            finally
            {
                // Runs when the write or move failed, so a failed save leaves no temp file behind.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }

        /// <summary>
        /// Deletes the record only for an attempt whose CanDiscard is true and whose request id,
        /// editor contents and owner role match the stored ones. A missing record is treated as
        /// already removed, and a mismatching record throws instead of being deleted.
        /// </summary>
        internal void RemoveResolved(CustomerMasterWriteAttempt attempt)
        {
            EnsureLease();
            Verify(attempt);
            if (!attempt.CanDiscard)
            {
                throw new InvalidOperationException("لا يمكن إزالة استعادة عميل ذي نتيجة غير محسومة.");
            }

            var existing = Load();
            if (existing == null)
            {
                return;
            }

            if (existing.Request.RequestId != attempt.Request.RequestId
                || !existing.Request.MatchesEditor(attempt.Request.CopyCustomer())
                || existing.Request.OwnerRole != attempt.Request.OwnerRole)
            {
                throw new InvalidOperationException("نتيجة العميل لا تطابق المحاولة المحفوظة.");
            }

            File.Delete(recordPath);
        }

        /// <summary>
        /// Releases the lock file. Afterwards Load, Save and RemoveResolved throw
        /// ObjectDisposedException, and calling Dispose again does nothing.
        /// </summary>
        public void Dispose()
        {
            if (lease != null)
            {
                lease.Dispose();
                lease = null;
            }
        }
    }

    /// <summary>
    /// Counts passing checks and opened forms in static fields that Run does not reset. The counts
    /// appear in the result string.
    /// </summary>
    internal static class CustomerMasterWriteUiProbe
    {
        private static int checks;
        private static int dialogs;
        private const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Reads an instance field of any visibility by name. GetField returns null for an unknown
        /// name, so a misspelled name surfaces as NullReferenceException.
        /// </summary>
        private static object Field(object form, string name)
        {
            return form.GetType().GetField(name, flags).GetValue(form);
        }

        /// <summary>
        /// Invokes an instance method by name and returns its result, which is the Task for the
        /// form's async methods. It rethrows the inner exception so the form method's own exception
        /// type reaches the caller.
        /// </summary>
        private static object Call(object form, string name, params object[] args)
        {
            try
            {
                return form.GetType().GetMethod(name, flags).Invoke(form, args);
            }
            catch (TargetInvocationException exception)
            {
                throw exception.InnerException ?? exception;
            }
        }

        /// <summary>
        /// Only passing checks increment the counter. A failing check throws with its message and
        /// ends the run.
        /// </summary>
        private static void Check(bool value, string message)
        {
            if (!value)
            {
                throw new Exception(message);
            }

            checks++;
        }

        /// <summary>
        /// Runs six rounds of DoEvents with 2 ms sleeps, giving messages queued on this thread a
        /// chance to be processed.
        /// </summary>
        private static void Tick()
        {
            for (int i = 0; i < 6; i++)
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(2);
            }
        }

        /// <summary>
        /// Pumps the message loop until the task completes or 10 seconds pass. Work queued to this
        /// UI thread can run while the probe waits. GetResult then rethrows any fault from the
        /// task.
        /// </summary>
        private static void Pump(Task task)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!task.IsCompleted && DateTime.UtcNow < deadline)
            {
                Tick();
            }

            Check(task.IsCompleted, "UI task timeout");
            task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Runs four passes, Light and Dark each in Arabic and English. Each pass uses its own
        /// subdirectory and one Write fake shared by both fixtures in that pass.
        /// </summary>
        internal static string Run(string directory)
        {
            if (Directory.Exists(directory))
            {
                throw new Exception("Owned UI recovery directory must be new.");
            }

            Directory.CreateDirectory(directory);
            string owner = Guid.NewGuid().ToString("N");
            // A random owner marker is written here. The finally block deletes the tree only if
            // this marker still holds the same value.
            File.WriteAllText(Path.Combine(directory, "owner"), owner);
            string originalTheme = Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    foreach (bool english in new[] { false, true })
                    {
                        Setings.Default.ThemeMode = theme;
                        // Starts a fresh authenticated session for each pass, so the factory's
                        // sessions pick up this user and role.
                        SessionContext.Start("owner", "Manager", "E");
                        string local = Path.Combine(directory, theme + (english ? "-en" : "-ar"));
                        Write writer = new Write();
                        Guid locked;
                        // The Write defaults are Unknown and Commit, so the submit stores a
                        // committed receipt but throws an unknown outcome. The form must then lock
                        // the editor and keep one pending file.
                        using (var fixture = new Fixture(local, writer, english))
                        {
                            fixture.Draft();
                            fixture.Save();
                            locked = fixture.Attempt.Request.RequestId;
                            Check(writer.Submits == 1 && fixture.Attempt.Phase == CustomerMasterWritePhase.Unknown, "unknown locked");
                            Check(((Control)Field(fixture.Form, "verifyCustomerWriteButton")).Text
                                == (english ? "Check saved result" : "تحقق من الحفظ"), "translated recovery button");
                            Check(((TextBox)Field(fixture.Form, "name")).ReadOnly && !((Control)Field(fixture.Form, "addButton")).Enabled,
                                "editor locked");
                            Check(((TextBox)Field(fixture.Form, "name")).Text == "عربي & Latin 001"
                                && ((AntdUI.Input)Field(fixture.Form, "phone")).Text == "001234", "raw inputs");
                            // A second save while the outcome is unknown must not reach the
                            // service, and clearing the editor must keep the locked attempt.
                            fixture.Save();
                            Check(writer.Submits == 1, "blind save blocked");
                            Call(fixture.Form, "ClearEditor");
                            Check(fixture.Attempt.Request.RequestId == locked, "new blocked");
                            Check(Directory.GetFiles(local, "*.pending").Length == 1, "durable before close");
                        }

                        // Reopening a form on the same directory must reload the same attempt.
                        // Resolve finds the stored receipt, so the probe expects no new submit,
                        // the file removed and the editor unlocked.
                        using (var fixture = new Fixture(local, writer, english))
                        {
                            Check(fixture.Attempt.Request.RequestId == locked
                                && fixture.Attempt.Phase == CustomerMasterWritePhase.Unknown, "restart same attempt");
                            fixture.Resolve();
                            Check(fixture.Attempt == null && writer.Submits == 1 && writer.Resolves == 1,
                                "receipt resolves without submit");
                            Check(Directory.GetFiles(local, "*.pending").Length == 0, "known receipt removes durable");
                            Check(!((TextBox)Field(fixture.Form, "name")).ReadOnly, "known receipt unlock");

                            // With Commit off, no receipt exists, so resolving leaves the attempt
                            // Ready and not discardable. A retry with a normal response must reuse
                            // the same request id.
                            writer.Commit = false;
                            fixture.Draft();
                            fixture.Save();
                            Guid second = fixture.Attempt.Request.RequestId;
                            fixture.Resolve();
                            Check(fixture.Attempt.Phase == CustomerMasterWritePhase.Ready
                                && !fixture.Attempt.CanDiscard, "negative not discard");
                            Check(((Control)Field(fixture.Form, "saveButton")).Enabled
                                && ((TextBox)Field(fixture.Form, "name")).ReadOnly, "same retry frozen");
                            writer.Unknown = false;
                            writer.Commit = true;
                            fixture.Save();
                            Check(writer.Last.RequestId == second && fixture.Attempt == null, "same request retry");

                            // owner cancellation is committed only from an immutable durable receipt.
                            writer.Unknown = true;
                            // Resolve(true) calls CancelAsync. With no receipt stored, the fake
                            // records a Canceled receipt, and the form is expected to clear the
                            // editor and the file.
                            writer.Commit = false;
                            fixture.Draft();
                            fixture.Save();
                            Guid committed = fixture.Attempt.Request.RequestId;
                            fixture.Resolve(true);
                            Check(fixture.Attempt == null
                                && writer.Receipts[committed].Outcome == CustomerMasterWriteOutcome.Canceled, "sealed close");
                            Check(((TextBox)Field(fixture.Form, "name")).Text == ""
                                && Directory.GetFiles(local, "*.pending").Length == 0, "canceled clears");
                            // A rejection is a known outcome, so no pending file may remain and
                            // the editor stays editable.
                            writer.Reject = true;
                            fixture.Draft();
                            fixture.Save();
                            Check(fixture.Attempt == null
                                && Directory.GetFiles(local, "*.pending").Length == 0, "known rejection editable");
                            writer.Reject = false;

                            // Pending makes the submit return an incomplete task. The session is
                            // restarted while the save is still in flight.
                            writer.Pending = true;
                            writer.Commit = true;
                            fixture.Draft();
                            var pending = (Task)Call(fixture.Form, "SaveCustomer");
                            Check(!pending.IsCompleted && writer.Completion != null, "pending async UI");
                            Guid lost = writer.Last.RequestId;
                            // A new session during the in-flight save must clear the editor and
                            // the visible attempt.
                            SessionContext.Start("owner", "Manager", "E");
                            Tick();
                            Check(((TextBox)Field(fixture.Form, "name")).Text == ""
                                && fixture.Attempt == null, "session hides private data");
                            // Completes the stalled submit from a pool thread, so the form's save
                            // finishes after the session has changed.
                            ThreadPool.QueueUserWorkItem(_ =>
                                writer.Completion.SetResult(writer.Receipts[lost]));
                            Pump(pending);
                            // The record written before the response must survive, because the
                            // outcome was never seen under a current session.
                            Check(Directory.GetFiles(local, "*.pending").Length == 1, "session loss preserves durable");
                            writer.Pending = false;
                            // Pending is turned off first so the resolve step does not stall.
                            // InitializeCustomerRecovery must report that it opened recovery.
                            Check((bool)Call(fixture.Form, "InitializeCustomerRecovery"), "new authorized session opens recovery");
                            Check(fixture.Attempt.Request.RequestId == lost, "reauth restored same");
                            // Commit was on during the lost submit, so resolving finds the
                            // committed receipt and seals the attempt.
                            fixture.Resolve(false);
                            Check(fixture.Attempt == null, "reauth resolves");

                            // committed success is sealed even when the best-effort refresh fails.
                            writer.Unknown = false;
                            // A failing refresh after a committed save must still remove the file.
                            // The editing id must stay "001", which is the id in the fake's
                            // receipt.
                            fixture.Reader.Fail = true;
                            fixture.Draft();
                            fixture.Save();
                            Check(fixture.Attempt == null
                                && Directory.GetFiles(local, "*.pending").Length == 0, "saved despite refresh failure");
                            Check((string)Field(fixture.Form, "editingCustomerId") == "001",
                                "saved id preserved after refresh failure");
                            fixture.Reader.Fail = false;

                            // context loss hides the protected result from the UI, never deletes it.
                            writer.Unknown = true;
                            writer.Commit = false;
                            fixture.Draft();
                            fixture.Save();
                            // Setting Current to false makes every session's callback fail. The
                            // form must hide its inputs and attempt but keep the file on disk.
                            fixture.Current = false;
                            Call(fixture.Form, "ApplyWritePermissionState");
                            Check(((TextBox)Field(fixture.Form, "name")).Text == "" && fixture.Attempt == null,
                                "context loss hides inputs");
                            Check(Directory.GetFiles(local, "*.pending").Length == 1,
                                "context loss retains pending file");
                            fixture.Current = true;
                            Check((bool)Call(fixture.Form, "InitializeCustomerRecovery"),
                                "context recovery reload");
                            // Commit was off, so cancelling records a Canceled receipt and the
                            // recovered attempt is sealed.
                            fixture.Resolve(true);
                            Check(fixture.Attempt == null, "context recovery sealed");
                        }
                    }
                }

                return "PASS customer write owned UI recovery: checks=" + checks + "; dialogs=" + dialogs
                    + "; Arabic/English and Light/Dark; actual form with controlled read/write sources, durable close/reopen, lost response/replay/seal/rejection and worker completion after reauthentication; no native SQL, keyboard, DPI or printing.";
            }
            finally
            {
                // Restores the theme, clears the session and removes the directory only when the
                // owner marker matches. Run creates only one level of subdirectories, so deleting
                // all files first leaves those subdirectories empty for the non-recursive deletes.
                Setings.Default.ThemeMode = originalTheme;
                SessionContext.Clear();
                if (File.ReadAllText(Path.Combine(directory, "owner")) == owner)
                {
                    foreach (string file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
                    {
                        File.Delete(file);
                    }

                    foreach (string child in Directory.GetDirectories(directory))
                    {
                        Directory.Delete(child, false);
                    }

                    Directory.Delete(directory, false);
                }
            }
        }

        /// <summary>
        /// Always returns the same single customer, unless Fail is set. Create and Update throw, so
        /// any use of those write methods by the form fails the probe.
        /// </summary>
        private sealed class Read : ISalesCustomerService
        {
            public bool Fail;
            public Task<IReadOnlyList<SalesCustomer>> GetAllAsync(OperationActor actor, CancellationToken token)
            {
                if (Fail)
                {
                    throw new Exception("owned read failure");
                }

                return Task.FromResult<IReadOnlyList<SalesCustomer>>(new List<SalesCustomer> {
                    new SalesCustomer { CustomerId = "001", CustomerName = "عربي & Latin 001", PhoneNumber = "001234", Address = "عنوان" }
                });
            }
            public string Create(SalesCustomer customer, OperationActor actor) { throw new Exception("Legacy write called"); }
            public bool Update(SalesCustomer customer, OperationActor actor) { throw new Exception("Legacy write called"); }
        }

        /// <summary>
        /// Scripted write service. SubmitAsync counts the call and records the request. Reject
        /// throws before any receipt is made. With Commit the receipt is stored even when the
        /// response is then lost. Pending returns an incomplete task, and Unknown throws an
        /// unknown-outcome exception. Commit with Unknown therefore means the save was committed
        /// but its response was lost.
        /// </summary>
        private sealed class Write : ICustomerMasterWriteService
        {
            public bool Unknown = true;
            public bool Commit = true;
            public bool Reject;
            public bool Pending;
            public int Submits;
            public int Cancels;
            public int Resolves;
            public TaskCompletionSource<CustomerMasterWriteReceipt> Completion;
            public CustomerMasterWriteRequest Last;
            public Dictionary<Guid, CustomerMasterWriteReceipt> Receipts = new Dictionary<Guid, CustomerMasterWriteReceipt>();

            public Task<CustomerMasterWriteReceipt> SubmitAsync(CustomerMasterWriteRequest request, OperationActor actor, CancellationToken token)
            {
                Submits++;
                Last = request;
                if (Reject)
                {
                    throw new CustomerMasterWriteRejectedException("known fixture rejection", null);
                }

                var receipt = new CustomerMasterWriteReceipt(request.RequestId, "001", 1, DateTime.UtcNow,
                    true, true, CustomerMasterWriteOutcome.Committed);
                if (Commit)
                {
                    Receipts[request.RequestId] = receipt;
                }

                if (Pending)
                {
                    Completion = new TaskCompletionSource<CustomerMasterWriteReceipt>();
                    return Completion.Task;
                }

                if (Unknown)
                {
                    throw new CustomerMasterWriteOutcomeUnknownException(request.RequestId,
                        new Exception("lost fixture response"));
                }

                return Task.FromResult(receipt);
            }

            /// <summary>
            /// Builds the status from the stored receipt, or from null when no receipt was stored
            /// for the request id.
            /// </summary>
            public Task<CustomerMasterWriteStatus> ResolveAsync(CustomerMasterWriteRequest request, OperationActor actor, CancellationToken token)
            {
                Resolves++;
                CustomerMasterWriteReceipt receipt;
                Receipts.TryGetValue(request.RequestId, out receipt);
                return Task.FromResult(new CustomerMasterWriteStatus(receipt));
            }

            /// <summary>
            /// Returns an existing receipt unchanged, so a committed save stays committed.
            /// Otherwise it stores a Canceled receipt with an empty customer id, which later
            /// resolves also return.
            /// </summary>
            public Task<CustomerMasterWriteReceipt> CancelAsync(CustomerMasterWriteRequest request, OperationActor actor, CancellationToken token)
            {
                Cancels++;
                CustomerMasterWriteReceipt receipt;
                if (!Receipts.TryGetValue(request.RequestId, out receipt))
                {
                    receipt = new CustomerMasterWriteReceipt(request.RequestId, "", 2, DateTime.UtcNow,
                        true, false, CustomerMasterWriteOutcome.Canceled);
                    Receipts.Add(request.RequestId, receipt);
                }

                return Task.FromResult(receipt);
            }
        }

        /// <summary>
        /// Opens the real form with the fake reader, a pending directory per pass and a session
        /// factory tied to the shared Write fake. The source identity of 64 'A' characters passes
        /// the store's hex check.
        /// </summary>
        private sealed class Fixture : IDisposable
        {
            public CustomerSupplierManagementForm Form;
            public Write Writer;
            public Read Reader;
            public bool Current = true;

            public Fixture(string directory, Write writer, bool english, Read reader = null)
            {
                Writer = writer;
                Reader = reader ?? new Read();
                Form = new CustomerSupplierManagementForm(false, false, english, Reader);
                Form.CustomerPendingDirectoryOverride = directory;
                // Each new session takes the user and role that SessionContext holds at that
                // moment. Its callback reads Current and IsAuthenticated live, so setting Current
                // to false makes existing sessions revoke themselves on their next check.
                Form.CustomerMasterWriteSessionFactory = () => new CustomerMasterWriteSession(
                    Writer, new OperationActor { UserName = SessionContext.CurrentUser,
                        UserRole = SessionContext.CurrentRole },
                    new string('A', 64), () => Current && SessionContext.IsAuthenticated);
                Form.StartPosition = FormStartPosition.Manual;
                // The form is placed far off-screen, fully transparent and kept out of the
                // taskbar, so it can be shown and pumped without a visible window.
                Form.Location = new Point(-28000, -28000);
                Form.Opacity = 0;
                Form.ShowInTaskbar = false;
                Form.Show();
                Tick();
                dialogs++;
            }

            /// <summary>
            /// Reads the form's customerWriteAttempt field on each access, so checks see the
            /// attempt the form currently holds, or null.
            /// </summary>
            public CustomerMasterWriteAttempt Attempt
            {
                get { return (CustomerMasterWriteAttempt)Field(Form, "customerWriteAttempt"); }
            }

            /// <summary>
            /// Clears the editor through the form and then types the same name, phone and address
            /// as the reader's single customer.
            /// </summary>
            public void Draft()
            {
                Call(Form, "ClearEditor");
                ((TextBox)Field(Form, "name")).Text = "عربي & Latin 001";
                ((AntdUI.Input)Field(Form, "phone")).Text = "001234";
                ((TextBox)Field(Form, "address")).Text = "عنوان";
            }

            public void Save()
            {
                Pump((Task)Call(Form, "SaveCustomer"));
            }

            public void Resolve(bool cancel = false)
            {
                Pump((Task)Call(Form, "ResolveCustomerWrite", cancel));
            }

            /// <summary>
            /// Disposes the form and then ticks once, so queued messages are processed before the
            /// next fixture opens on the same directory.
            /// </summary>
            public void Dispose()
            {
                Form.Dispose();
                Tick();
            }
        }
    }
}
