/*
 * Exercises both template stores against fixture files in a freshly created, uniquely named QA
 * folder on drive C. Run hands Verify a set of delegates for each store family, so the same seven
 * cases cover each family's save, delete, read and read-safety probe. The cases cover foreign
 * temporary files, writer leases held in this process and in a separate PowerShell process, locked
 * destinations, backup recovery, an unavailable primary and unreadable files. RunCase counts each
 * case and records a failure instead of stopping. The counters are static and reset at the start
 * of Run, and one exception at the end reports how many of the fourteen cases failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using telvitia.Properties;

namespace telvitia
{
    internal static class ReportTemplateStorageSelfTests
    {
        /// <summary>
        /// These static counters are updated by RunCase and read at the end of Run; Run zeroes them
        /// first.
        /// </summary>
        private static int failures;
        private static int cases;

        internal static void Run()
        {
            failures = cases = 0;
            // A new GUID per run means fixtures left from earlier runs are never reused, and an
            // existing folder is treated as an error.
            string directory = Path.Combine(@"C:\PharmacyQA\work",
                "template-storage-" + Guid.NewGuid().ToString("N"));
            if (Directory.Exists(directory))
                throw new IOException("Fresh template fixture already exists.");
            Directory.CreateDirectory(directory);
            Console.WriteLine("Template fixtures: " + directory);

            // Each save builds a template with the given id and name plus fixed other fields. Each
            // read maps the file's templates to id and name, which also fails the case if an id
            // appears twice.
            Verify(directory, "accounting",
                (path, id, name) => ReportTemplateStore.SaveAtPath(path, new ReportTemplate
                {
                    TemplateId = id,
                    Name = name,
                    ReportKey = "Tax",
                    FromDate = new DateTime(2026, 1, 1),
                    ToDate = new DateTime(2026, 1, 31)
                }),
                ReportTemplateStore.DeleteAtPath,
                path => ReportTemplateStore.ReadForTest(path)
                    .ToDictionary(item => item.TemplateId, item => item.Name),
                (path, requireSafeForMutation) =>
                    ReportTemplateStore.CanReadForTest(path, requireSafeForMutation));
            Verify(directory, "operational",
                (path, id, name) => OperationalReportTemplateStore.SaveAtPath(path,
                    new OperationalReportTemplate
                    {
                        TemplateId = id,
                        Name = name,
                        SourceKey = "Medicines",
                        FromDate = new DateTime(2026, 1, 1),
                        ToDate = new DateTime(2026, 1, 31)
                    }),
                OperationalReportTemplateStore.DeleteAtPath,
                path => OperationalReportTemplateStore.ReadForTest(path)
                    .ToDictionary(item => item.TemplateId, item => item.Name),
                (path, requireSafeForMutation) =>
                    OperationalReportTemplateStore.CanReadForTest(path, requireSafeForMutation));

            // The failure count is thrown only after both families have run, so the console shows
            // every case.
            if (failures > 0)
                throw new InvalidOperationException("Template file safety failed in "
                    + failures + " of " + cases + " cases.");
            Console.WriteLine("PASS template file safety: " + cases
                + " cases across accounting/operational stores; foreign temp ownership,"
                + " writer lease, locked target cleanup, read-only backup fallback,"
                + " recovery and unreadable-file refusal; owned C fixtures only,"
                + " no UI/SQL/user settings.");
        }

        private static void Verify(string directory, string family,
            Func<string, string, string, bool> save,
            Func<string, string, bool> delete,
            Func<string, Dictionary<string, string>> read,
            Func<string, bool, bool> canRead)
        {
            // Three fresh ids are made per family; each case uses its own file, so the same ids
            // can repeat across cases without interfering.
            string firstId = Guid.NewGuid().ToString("N");
            string secondId = Guid.NewGuid().ToString("N");
            string thirdId = Guid.NewGuid().ToString("N");

            RunCase(family + " foreign temp", () =>
            {
                string path = Path.Combine(directory, family + "-foreign.xml");
                byte[] unrelated = Encoding.UTF8.GetBytes(
                    "another producer owns this temporary file");
                // A fixed path.tmp from another producer must survive the save byte for byte,
                // which holds only when the store stages its writes under its own unique name.
                File.WriteAllBytes(path + ".tmp", unrelated);
                Check(save(path, firstId, "قالب أول"),
                    "Save failed beside unrelated temporary file.");
                Check(File.Exists(path + ".tmp")
                    && File.ReadAllBytes(path + ".tmp").SequenceEqual(unrelated),
                    "Save overwrote or removed another producer's fixed .tmp file.");
                Check(read(path).Count == 1 && read(path)[firstId] == "قالب أول",
                    "Saved template did not round-trip.");
                NoOwnedTemps(path);
            });

            RunCase(family + " busy lease", () =>
            {
                string path = Path.Combine(directory, family + "-lease.xml");
                Check(save(path, firstId, "A"), "Could not seed lease fixture.");
                byte[] before = File.ReadAllBytes(path);
                // Holding the lease from this process must make both mutations return false rather
                // than throw, with the primary unchanged.
                using (var lease = new FileStream(path + ".lock",
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    Check(!save(path, secondId, "B") && !delete(path, firstId),
                        "Busy writer lease did not reject a save/delete.");
                    Check(File.ReadAllBytes(path).SequenceEqual(before),
                        "Busy writer changed primary bytes.");
                }
                // After release, the save adds the second template for a count of 2, and the
                // delete then leaves only secondId.
                Check(save(path, secondId, "B")
                    && read(path).Count == 2 && read(path).ContainsKey(firstId),
                    "Save did not recover after lease release.");
                Check(delete(path, firstId)
                    && read(path).Count == 1 && read(path).ContainsKey(secondId),
                    "Delete did not recover after lease release.");
                NoOwnedTemps(path);
            });

            RunCase(family + " locked destination", () =>
            {
                string path = Path.Combine(directory, family + "-locked.xml");
                // Two saves leave a primary with two templates and a .bak holding the earlier
                // state; both are snapshotted.
                Check(save(path, firstId, "A") && save(path, secondId, "B"),
                    "Could not seed target fixture.");
                byte[] primaryBefore = File.ReadAllBytes(path);
                byte[] backupBefore = File.ReadAllBytes(path + ".bak");
                // A read handle that shares only reading blocks replacement of the primary, so the
                // third save must fail.
                using (var lock_ = new FileStream(path, FileMode.Open,
                    FileAccess.Read, FileShare.Read))
                {
                    Check(!save(path, thirdId, "C"),
                        "Locked destination allowed replacement.");
                    Check(File.ReadAllBytes(path).SequenceEqual(primaryBefore)
                        && File.ReadAllBytes(path + ".bak").SequenceEqual(backupBefore),
                        "Failed replacement changed primary or backup.");
                    // Neither a fixed path.tmp nor a dotted unique temporary file may remain after
                    // the failed replace.
                    Check(!File.Exists(path + ".tmp"),
                        "Failed replacement left a fixed staging file.");
                    NoOwnedTemps(path);
                }
                // The retry must end with all three templates present.
                Check(save(path, thirdId, "C") && read(path).Count == 3,
                    "Retry after target unlock lost templates.");
            });

            RunCase(family + " external writer lease", () =>
            {
                string path = Path.Combine(directory, family + "-external.xml");
                Check(save(path, firstId, "A"), "Could not seed external lease fixture.");
                byte[] primaryBefore = File.ReadAllBytes(path);
                // ready and release are the handshake files between this process and the worker.
                string ready = path + ".ready";
                string release = path + ".release";
                // The worker holds path.lock with no sharing and writes its PID to ready through a
                // temporary file and a Move, so the reader never sees a partial file. It then
                // polls every 20 ms for release and exits with code 2 after 20 seconds. Its
                // finally block releases the lease on any exit.
                string script = "$ErrorActionPreference='Stop'; " +
                    "$lease=[IO.File]::Open('__LOCK__',[IO.FileMode]::OpenOrCreate," +
                    "[IO.FileAccess]::ReadWrite,[IO.FileShare]::None); try { " +
                    "[IO.File]::WriteAllText('__READY__'+'.tmp',[string]$PID); " +
                    "[IO.File]::Move('__READY__'+'.tmp','__READY__'); " +
                    "$deadline=[DateTime]::UtcNow.AddSeconds(20); while(-not " +
                    "[IO.File]::Exists('__RELEASE__')) { if([DateTime]::UtcNow " +
                    "-gt $deadline){exit 2}; Start-Sleep -Milliseconds 20 } } " +
                    "finally { $lease.Dispose() }";
                // Doubling single quotes keeps each path inside its single-quoted PowerShell
                // literal.
                script = script
                    .Replace("__LOCK__", (path + ".lock").Replace("'", "''"))
                    .Replace("__READY__", ready.Replace("'", "''"))
                    .Replace("__RELEASE__", release.Replace("'", "''"));
                // EncodedCommand takes the Base64 of the script's UTF-16LE bytes, so the whole
                // script needs no quoting on the command line.
                var startInfo = new ProcessStartInfo(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.System),
                    @"WindowsPowerShell\v1.0\powershell.exe"),
                    "-NoProfile -NonInteractive -EncodedCommand " +
                    Convert.ToBase64String(Encoding.Unicode.GetBytes(script)))
                { UseShellExecute = false, CreateNoWindow = true,
                  WindowStyle = ProcessWindowStyle.Hidden };
                using (var worker = Process.Start(startInfo))
                {
                    Console.WriteLine("External template lease worker: "
                        + family + "; PID=" + worker.Id);
                    try
                    {
                        Stopwatch sw = Stopwatch.StartNew();
                        // Waits up to 10 seconds, in 10 ms steps, for ready to appear, unless the
                        // worker exits first.
                        while (!File.Exists(ready) && !worker.HasExited
                            && sw.ElapsedMilliseconds < 10000)
                            Thread.Sleep(10);
                        Check(File.Exists(ready) && !worker.HasExited,
                            "Owned external lease worker did not become live and ready.");
                        // The PID in ready must equal this worker's id, so a stale ready file from
                        // another process cannot pass.
                        Check(File.ReadAllText(ready) == worker.Id.ToString(),
                            "External lease readiness identity mismatch.");
                        // With the lock held elsewhere, both mutations must fail and the bytes
                        // must stay equal, while a plain read still finds the first template.
                        Check(!save(path, secondId, "B") && !delete(path, firstId)
                            && File.ReadAllBytes(path).SequenceEqual(primaryBefore),
                            "External lease allowed a store mutation.");
                        Check(read(path).ContainsKey(firstId),
                            "External writer lease blocked read-only template access.");
                    }
                    finally
                    {
                        // This is written in finally so the worker is released even when a Check
                        // above threw; the worker then has 25 seconds to exit with code 0.
                        File.WriteAllText(release, "release owned fixture");
                        Check(worker.WaitForExit(25000) && worker.ExitCode == 0,
                            "Owned external lease worker did not exit cleanly.");
                    }
                }
                // Once the worker has gone, the save must succeed and both templates must be
                // present.
                Check(save(path, secondId, "B") && read(path).Count == 2,
                    "Retry after external lease release lost templates.");
                NoOwnedTemps(path);
            });

            RunCase(family + " recovery", () =>
            {
                string path = Path.Combine(directory, family + "-recovery.xml");
                // After two saves, the .bak holds the state after the first save, which is one
                // template.
                Check(save(path, firstId, "A") && save(path, secondId, "B"),
                    "Could not seed recovery fixture.");
                byte[] backup = File.ReadAllBytes(path + ".bak");
                // Corrupting the primary forces reads onto the backup, which yields just firstId.
                File.WriteAllText(path, "<invalid");
                Check(read(path).Count == 1 && read(path).ContainsKey(firstId),
                    "Readable backup was not recovered.");
                // Saving on top of the recovered state gives firstId and thirdId, two templates in
                // all. The readable backup must stay byte-identical instead of receiving the
                // damaged primary.
                Check(save(path, thirdId, "C")
                    && read(path).Count == 2 && read(path).ContainsKey(firstId)
                    && read(path).ContainsKey(thirdId),
                    "Recovery save lost the backup template.");
                Check(File.ReadAllBytes(path + ".bak").SequenceEqual(backup),
                    "Recovery save replaced the readable backup with damaged primary.");
                NoOwnedTemps(path);
            });

            RunCase(family + " unavailable primary", () =>
            {
                string path = Path.Combine(directory, family + "-unavailable.xml");
                Check(save(path, firstId, "A") && save(path, secondId, "B"),
                    "Could not seed unavailable fixture.");
                byte[] primary = File.ReadAllBytes(path);
                byte[] backup = File.ReadAllBytes(path + ".bak");
                // FileShare.None makes the primary impossible to open, which is a different
                // condition from a corrupt file.
                using (var lockedPrimary = new FileStream(path,
                    FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // canRead(path, false) still allows the backup for display and returns its
                    // single template. canRead(path, true) must refuse the backup as a base for
                    // writing, so save and delete must both fail.
                    Check(canRead(path, false) && read(path).Count == 1,
                        "Read-only backup fallback was lost.");
                    Check(!canRead(path, true),
                        "Unavailable primary was treated as safe input for writing from older backup.");
                    Check(!save(path, thirdId, "C") && !delete(path, firstId),
                        "Unavailable primary allowed a backup-based mutation.");
                    NoOwnedTemps(path);
                }
                // The comparison happens after the handle is closed, since the primary cannot be
                // read while it is held.
                Check(File.ReadAllBytes(path).SequenceEqual(primary)
                    && File.ReadAllBytes(path + ".bak").SequenceEqual(backup),
                    "Unavailable primary or readable backup changed.");
            });

            RunCase(family + " unreadable files", () =>
            {
                string path = Path.Combine(directory, family + "-unreadable.xml");
                // Both files are malformed. Even deleting firstId, which neither file holds, must
                // report false rather than success.
                File.WriteAllText(path, "<bad-primary");
                File.WriteAllText(path + ".bak", "<bad-backup");
                byte[] primary = File.ReadAllBytes(path);
                byte[] backup = File.ReadAllBytes(path + ".bak");
                Check(!save(path, thirdId, "C") && !delete(path, firstId),
                    "Unreadable primary/backup allowed mutation.");
                Check(File.ReadAllBytes(path).SequenceEqual(primary)
                    && File.ReadAllBytes(path + ".bak").SequenceEqual(backup),
                    "Unreadable files were replaced.");
                NoOwnedTemps(path);
            });
        }

        /// <summary>
        /// Catches every exception so that one failing case does not stop the rest, and prints the
        /// message with the case name.
        /// </summary>
        private static void RunCase(string name, Action action)
        {
            cases++;
            try
            {
                action();
                Console.WriteLine("PASS " + name);
            }
            catch (Exception exception)
            {
                failures++;
                Console.WriteLine("FAIL " + name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Looks for the dotted unique temporary files that WriteAll creates, such as
        /// .x.xml.&lt;guid&gt;.tmp. The fixed x.xml.tmp of the foreign-temp case has no leading dot
        /// and does not match.
        /// </summary>
        private static void NoOwnedTemps(string path)
        {
            Check(!Directory.GetFiles(Path.GetDirectoryName(path),
                "." + Path.GetFileName(path) + ".*.tmp").Any(),
                "Owned unique temporary file remained.");
        }

        private static void Check(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }
    }
}
