/*
 * Runs a self-test of CustomerMasterPendingStore inside a new directory that it creates and tags
 * with a random marker file. The test takes one store through saving, reloading, guarding against
 * overwrites, removing records and handling corrupt data, then opens more stores on the same
 * directory. Those stores check owner and source isolation, reopening with a different owner case,
 * and behavior after disposal. Any failed check throws, and the catch block turns that into exit
 * code 1; full success prints a PASS line and returns 0. The finally block deletes the directory
 * only if it still holds this run's marker.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PharmacyManagement.Application;

namespace telvitia
{
    internal static partial class CustomerMasterPendingStoreSelfTests
    {
        /// <summary>
        /// Counts checks that passed and is reported in the PASS line; it is static, so repeated
        /// runs in one process keep adding to it.
        /// </summary>
        static int checks;

        /// <summary>
        /// A false condition throws with message m, which ends Run through its catch block; the
        /// counter only grows after a condition holds.
        /// </summary>
        static void Check(bool v, string m) { if (!v) throw new Exception(m); checks++; }
        /// <summary>
        /// Fails unless the action throws T. Other exception types propagate unchanged.
        /// </summary>
        static void Throws<T>(Action run) where T : Exception
        { try { run(); Check(false, typeof(T).Name + " expected"); } catch (T) { } }

        /// <summary>
        /// Each call gets a fresh Guid request id, so two attempts are never the same request. The
        /// name mixes Arabic and Latin, the phone number has leading zeros and the address mixes \n
        /// and \r\n, so reloads can prove the raw text is kept. A non-empty target makes the
        /// request an Update, as checked later.
        /// </summary>
        static CustomerMasterWriteAttempt Attempt(
            string source, string user = "owner", string role = "Manager",
            string name = "عربي & Latin 001", string target = "")
        {
            return new CustomerMasterWriteAttempt(
                new CustomerMasterWriteRequest(Guid.NewGuid(),
                    new SalesCustomer { CustomerId = target, CustomerName = name,
                        PhoneNumber = "001234", Address = "عنوان\nثان\r\nثالث" },
                    new OperationActor { UserName = user, UserRole = role }), source);
        }

        /// <summary>
        /// Returns a process exit code: 0 when every check passes, 1 when the directory already
        /// exists or any step throws.
        /// </summary>
        internal static int Run(string path)
        {
            string directory = Path.GetFullPath(path);
            // The marker written into the "owner" file lets the finally block confirm it is
            // deleting a directory this run created.
            string marker = Guid.NewGuid().ToString("N");

            // Refusing an existing directory keeps the cleanup from deleting files it did not
            // create.
            if (Directory.Exists(directory))
            {
                Console.Error.WriteLine("Owned store test directory must be new.");
                return 1;
            }

            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "owner"), marker);
            try
            {
                // A source of 64 'A' characters; the 64 'B' string used later acts as a different
                // source.
                string source = new string('A', 64);
                CustomerMasterWriteAttempt first = Attempt(source);
                using (CustomerMasterPendingStore store =
                    new CustomerMasterPendingStore(directory, source, "owner"))
                {
                    Check(store.Load() == null, "empty");
                    store.Save(first);
                    // Saving the same attempt twice is accepted, so a repeated save of the pending
                    // attempt does not throw.
                    store.Save(first);
                    CustomerMasterWriteAttempt loaded = store.Load();
                    Check(loaded.Request.RequestId == first.Request.RequestId, "id");
                    // A reloaded attempt comes back in the Unknown phase with unknown history and
                    // cannot be discarded, because its earlier outcome is not known.
                    Check(loaded.Phase == CustomerMasterWritePhase.Unknown
                        && loaded.HasUnknownHistory && !loaded.CanDiscard,
                        "restored unknown");
                    Check(loaded.Request.CustomerName == first.Request.CustomerName
                        && loaded.Request.PhoneNumber == "001234"
                        && loaded.Request.Address == first.Request.Address,
                        "raw fields");

                    // While this store is open, a second store for the same directory, source and
                    // owner throws IOException, so the store holds an exclusive lease.
                    Throws<IOException>(() =>
                    {
                        using (new CustomerMasterPendingStore(directory, source, "owner")) { }
                    });
                    // While one attempt is pending, the store rejects a different attempt, one
                    // from another source, and one from another user.
                    Throws<InvalidOperationException>(() =>
                        store.Save(Attempt(source)));
                    Throws<InvalidOperationException>(() => store.Save(Attempt(
                        new string('B', 64), "owner")));
                    Throws<InvalidOperationException>(() => store.Save(Attempt(
                        source, "other")));
                    Throws<InvalidOperationException>(() => store.RemoveResolved(loaded));

                    loaded.BeginResolve(source,
                        new OperationActor { UserName = "owner", UserRole = "Administrator" });
                    loaded.ObserveStatus(new CustomerMasterWriteStatus(null));
                    // After a status with a null receipt, the outcome is still unknown, so removal
                    // is still refused.
                    Throws<InvalidOperationException>(() => store.RemoveResolved(loaded));

                    string file = Directory.GetFiles(directory, "*.pending").Single();
                    byte[] ciphertext = File.ReadAllBytes(file);
                    // The customer name must not appear in the file bytes read as UTF-8, so the
                    // saved record is not plain text.
                    Check(!Encoding.UTF8.GetString(ciphertext).Contains("Latin 001"),
                        "encrypted");
                }

                // These stores open only after the first one is disposed and its lease is
                // released; another owner or source sees no record.
                using (CustomerMasterPendingStore other =
                    new CustomerMasterPendingStore(directory, source, "other"))
                    Check(other.Load() == null, "other owner isolated");
                using (CustomerMasterPendingStore otherSource =
                    new CustomerMasterPendingStore(directory,
                        new string('B', 64), "owner"))
                    Check(otherSource.Load() == null, "other source isolated");

                // "OWNER" finds the record saved under "owner", so owner matching ignores case
                // across a reopen.
                using (CustomerMasterPendingStore reopened =
                    new CustomerMasterPendingStore(directory, source, "OWNER"))
                {
                    CustomerMasterWriteAttempt restored = reopened.Load();
                    Check(restored.Request.RequestId == first.Request.RequestId,
                        "restart owner case");
                    // The stored role stays "Manager" even though later actions use an
                    // Administrator actor.
                    Check(restored.Request.OwnerRole == "Manager", "old role preserved");
                    restored.BeginCancel(source,
                        new OperationActor { UserName = "owner",
                            UserRole = "Administrator" });
                    // A Canceled receipt for the same request id gives a known outcome, which lets
                    // RemoveResolved delete the record.
                    restored.ObserveReceipt(new CustomerMasterWriteReceipt(
                        first.Request.RequestId, "", 1,
                        DateTime.UtcNow, true, false,
                        CustomerMasterWriteOutcome.Canceled));
                    reopened.RemoveResolved(restored);
                    Check(reopened.Load() == null, "sealed close clear");

                    CustomerMasterWriteAttempt update = Attempt(
                        source, "owner", "Manager", "عربي & Latin 001", "001");
                    reopened.Save(update);
                    CustomerMasterWriteAttempt loadedUpdate = reopened.Load();
                    Check(loadedUpdate.Request.TargetCustomerId == "001"
                        && loadedUpdate.Request.Kind == CustomerMasterWriteKind.Update,
                        "update");

                    string file = Directory.GetFiles(directory, "*.pending").Single();
                    byte[] original = File.ReadAllBytes(file);
                    byte[] corrupt = (byte[])original.Clone();
                    // Flips the high bit of the middle byte. After that, Load and Save must both
                    // throw CryptographicException and leave the corrupt file as it is. The
                    // original bytes are then written back for the later steps.
                    corrupt[corrupt.Length / 2] ^= 0x80;
                    File.WriteAllBytes(file, corrupt);
                    Throws<CryptographicException>(() => reopened.Load());
                    Throws<CryptographicException>(() =>
                        reopened.Save(Attempt(source)));
                    Check(File.ReadAllBytes(file).SequenceEqual(corrupt),
                        "corrupt not overwritten");
                    File.WriteAllBytes(file, original);

                    loadedUpdate.BeginResolve(source,
                        new OperationActor { UserName = "owner", UserRole = "Manager" });
                    // A Committed receipt is a known outcome, so the update record can be removed.
                    loadedUpdate.ObserveStatus(new CustomerMasterWriteStatus(
                        new CustomerMasterWriteReceipt(loadedUpdate.Request.RequestId, "001", 2,
                            DateTime.UtcNow, true, false,
                            CustomerMasterWriteOutcome.Committed)));
                    reopened.RemoveResolved(loadedUpdate);
                    Check(reopened.Load() == null, "known historical commit clear");

                    CustomerMasterWriteAttempt fresh = Attempt(source);
                    reopened.Save(fresh);
                    // A fresh attempt that is saved, submitted and then rejected also counts as
                    // resolved and can be removed.
                    fresh.BeginSubmit(source,
                        new OperationActor { UserName = "owner", UserRole = "Manager" },
                        fresh.Request.CopyCustomer());
                    fresh.ObserveRejected();
                    reopened.RemoveResolved(fresh);
                    Check(reopened.Load() == null, "fresh rejected clear");
                }

                CustomerMasterPendingStore disposed = new CustomerMasterPendingStore(
                    directory, source, "owner");
                disposed.Dispose();
                // A second Dispose does not throw, but Load and Save afterward throw
                // ObjectDisposedException; no .tmp file may remain in the directory.
                disposed.Dispose();
                Throws<ObjectDisposedException>(() => disposed.Load());
                Throws<ObjectDisposedException>(() => disposed.Save(first));
                Check(Directory.GetFiles(directory, "*.tmp").Length == 0,
                    "atomic temp cleanup");

                Console.WriteLine("PASS customer pending durable store: checks=" + checks
                    + "; DPAPI, restart, owner/source separation, exclusive lease, "
                    + "unknown/conflict discard guards, corrupt fail closed, "
                    + "rejected/committed/sealed cleanup; owned directory only.");
                return 0;
            }
            catch (Exception ex)
            {
                // Failed checks and unexpected errors are written to standard error; the finally
                // block still runs.
                Console.Error.WriteLine(ex);
                return 1;
            }
            finally
            {
                // Deletes only top-level files, then the directory without recursion, and only
                // when the marker file still holds this run's value.
                if (File.ReadAllText(Path.Combine(directory, "owner")) == marker)
                {
                    foreach (string file in Directory.GetFiles(directory)) File.Delete(file);
                    Directory.Delete(directory, false);
                }
            }
        }
    }
}
