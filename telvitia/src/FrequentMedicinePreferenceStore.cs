/*
 * Keeps one XML file per user and preference directory listing the medicines that user added to
 * carts, with how often and when each was last chosen. Read parses and strictly checks the file,
 * Rank orders and trims the entries, Load returns them, and RecordCartAddition updates one entry
 * and rewrites the file. Load and RecordCartAddition both hold a named mutex for the same user and
 * directory, so reads and writes of one file within a logon session do not interleave. Both also
 * abort through the isCurrent callback between steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace telvitia
{
    sealed class FrequentMedicineChoice
    {
        internal FrequentMedicineChoice(string name, int count, DateTime lastChosenUtc)
        {
            Name = name;
            Count = count;
            LastChosenUtc = lastChosenUtc;
        }
        internal string Name { get; }
        internal int Count { get; }
        internal DateTime LastChosenUtc { get; }
    }
    sealed class FrequentMedicinePreferenceStore
    {
        /// <summary>
        /// At most 50 ranked entries are kept per user, and a file holding more is rejected on
        /// read.
        /// </summary>
        const int MaxEntries = 50;
        const int MaxBytes = 64 * 1024;
        const int MaxCount = 1000000;
        readonly string directory;
        readonly Func<DateTime> utcNow;

        internal FrequentMedicinePreferenceStore(string directory, Func<DateTime> utcNow = null)
        {
            if (string.IsNullOrWhiteSpace(directory)) { throw new ArgumentException("A preference directory is required."); }
            // Stored as a full path so that the mutex key built from it is the same for relative
            // and absolute spellings of one directory.
            this.directory = Path.GetFullPath(directory);
            this.utcNow = utcNow ?? (() => DateTime.UtcNow);
        }
        static string Hash(string value)
        {
            // Returns the SHA-256 digest of the UTF-8 bytes as upper-case hex without separators.
            using (var algorithm = SHA256.Create()) { return BitConverter.ToString(algorithm.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", ""); }
        }
        static string UserKey(string user)
        {
            if (string.IsNullOrWhiteSpace(user)) { throw new ArgumentException("A signed-in user is required."); }
            // The name is trimmed and upper-cased first, so user names that differ only in case or
            // surrounding spaces share one file.
            return Hash(user.Trim().ToUpperInvariant());
        }
        string PathFor(string user) { return Path.Combine(directory, UserKey(user) + ".xml"); }
        static void RequireCurrent(Func<bool> current)
        {
            // A null callback counts as not current.
            if (current == null || !current()) { throw new OperationCanceledException("Preference session changed."); }
        }
        static void ValidateName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Length > 200) { throw new ArgumentException("Invalid canonical medicine name."); }
            // Throws when the name holds characters XML cannot store, so a name that passes can be
            // written and read back.
            XmlConvert.VerifyXmlChars(name);
        }
        static IReadOnlyList<FrequentMedicineChoice> Rank(IEnumerable<FrequentMedicineChoice> entries)
        {
            // Orders by highest count, then most recent choice, then ordinal name, so ties come
            // out the same on every run; only the top 50 are kept.
            return entries.OrderByDescending(x => x.Count).ThenByDescending(x => x.LastChosenUtc).ThenBy(x => x.Name, StringComparer.Ordinal).Take(MaxEntries).ToList().AsReadOnly();
        }
        IReadOnlyList<FrequentMedicineChoice> Read(string user)
        {
            var path = PathFor(user);
            // A missing file means no preferences yet and yields an empty list.
            if (!File.Exists(path)) { return new List<FrequentMedicineChoice>().AsReadOnly(); }
            // DTDs are refused and no resolver is used. The character cap matches the byte cap
            // checked before parsing.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaxBytes
            };
            XDocument document;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            {
                if (stream.Length > MaxBytes) { throw new InvalidDataException("Preference file is too large."); }
                using (var reader = XmlReader.Create(stream, settings)) { document = XDocument.Load(reader); }
            }
            var root = document.Root;
            // The root must carry exactly the Version and User attributes, and User must equal the
            // requesting user's key, so a file copied from another user is rejected.
            if (root == null || root.Name != "FrequentChoices" || root.Attributes().Count() != 2 ||
                (string)root.Attribute("Version") != "1" || (string)root.Attribute("User") != UserKey(user))
            { throw new InvalidDataException("Invalid preference owner/schema."); }
            var result = new List<FrequentMedicineChoice>();
            var identities = new HashSet<string>(StringComparer.Ordinal);
            foreach (var element in root.Elements())
            {
                // Each entry must be a Choice element with exactly three attributes and no child
                // elements or text.
                if (element.Name != "Choice" || element.Attributes().Count() != 3 || element.HasElements || !string.IsNullOrWhiteSpace(element.Value))
                { throw new InvalidDataException("Invalid preference entry."); }
                var name = (string)element.Attribute("Name");
                ValidateName(name);
                int count;
                long ticks;
                // NumberStyles.None accepts digits only, so signs and spaces fail. Count must lie
                // between 1 and 1,000,000, ticks must fall within the DateTime range, and names
                // must be unique by ordinal comparison. Any failure throws rather than skipping
                // the entry.
                if (!int.TryParse((string)element.Attribute("Count"), NumberStyles.None, CultureInfo.InvariantCulture, out count) || count < 1
                    || count > MaxCount || !long.TryParse((string)element.Attribute("UtcTicks"), NumberStyles.None, CultureInfo.InvariantCulture, out ticks)
                    || ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks || !identities.Add(name))
                { throw new InvalidDataException("Invalid preference count/time/identity."); }
                result.Add(new FrequentMedicineChoice(name, count, new DateTime(ticks, DateTimeKind.Utc)));
                if (result.Count > MaxEntries) { throw new InvalidDataException("Too many preference entries."); }
            }
            return Rank(result);
        }
        internal IReadOnlyList<FrequentMedicineChoice> Load(string user, Func<bool> isCurrent)
        {
            RequireCurrent(isCurrent);
            // The mutex name comes from the upper-cased directory and the user key, so only
            // operations on the same file wait on each other.
            var key = Hash(directory.ToUpperInvariant() + "|" + UserKey(user));
            using (var mutex = new Mutex(false, "Local\\PharmacyManagement.FrequentChoice." + key))
            {
                var owned = false;
                try
                {
                    // Waits up to three seconds; an abandoned mutex is still treated as acquired.
                    try { owned = mutex.WaitOne(3000); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) { throw new IOException("Preference store is busy."); }
                    // Checked again after the wait, since the session may have changed while
                    // blocked.
                    RequireCurrent(isCurrent);
                    var loaded = Read(user);
                    RequireCurrent(isCurrent);
                    return loaded;
                }
                finally { if (owned) { mutex.ReleaseMutex(); } }
            }
        }
        internal void RecordCartAddition(string user, string canonicalMedicineName, Func<bool> isCurrent)
        {
            RequireCurrent(isCurrent);
            ValidateName(canonicalMedicineName);
            var normalizedUser = UserKey(user);
            var key = Hash(directory.ToUpperInvariant() + "|" + normalizedUser);
            using (var mutex = new Mutex(false, "Local\\PharmacyManagement.FrequentChoice." + key))
            {
                var owned = false;
                try
                {
                    try { owned = mutex.WaitOne(3000); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) { throw new IOException("Preference store is busy."); }
                    RequireCurrent(isCurrent);
                    var mutable = Read(user).ToList();
                    // Names are unique after Read, so at most one entry matches.
                    var existing = mutable.SingleOrDefault(x => x.Name == canonicalMedicineName);
                    var now = utcNow();
                    // A non-UTC clock is refused so that stored ticks are always UTC.
                    if (now.Kind != DateTimeKind.Utc) { throw new InvalidOperationException("Preference clock must be UTC."); }
                    if (existing != null) { mutable.Remove(existing); }
                    // Example: an entry chosen 4 times becomes 5, a new name starts at 1, and
                    // counts stop at 1,000,000. The time keeps the later of the stored and current
                    // values, so a clock set back never moves an entry's time backwards.
                    mutable.Add(new FrequentMedicineChoice(canonicalMedicineName,
                        existing == null ? 1 : Math.Min(MaxCount, existing.Count + 1),
                        existing != null && existing.LastChosenUtc > now ? existing.LastChosenUtc : now));
                    // Ranking trims the list to 50, so when 50 entries already exist the
                    // lowest-ranked one is dropped; a new count-1 name is itself dropped if every
                    // other entry outranks it.
                    var ranked = Rank(mutable);
                    var document = new XElement("FrequentChoices", new XAttribute("Version", "1"),
                        new XAttribute("User", normalizedUser),
                        ranked.Select(x => new XElement("Choice", new XAttribute("Name", x.Name), new XAttribute("Count", x.Count), new XAttribute("UtcTicks", x.LastChosenUtc.Ticks))));
                    var bytes = Encoding.UTF8.GetBytes(new XDocument(document).ToString(SaveOptions.DisableFormatting));
                    // Applies the same 64 KB limit that Read enforces, so an oversized file is
                    // never written.
                    if (bytes.Length > MaxBytes) { throw new InvalidDataException("Preference serialization is too large."); }
                    RequireCurrent(isCurrent);
                    Directory.CreateDirectory(directory);
                    var destination = PathFor(user);
                    // The temporary file sits in the target directory, so the replace or move
                    // stays within one folder.
                    var temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
                    // The finished file is swapped in with a replace or move instead of being
                    // overwritten in place. The finally block removes the temporary file if the
                    // write, the currency check or the swap fails first.
                    try
                    {
                        File.WriteAllBytes(temporary, bytes);
                        RequireCurrent(isCurrent);
                        if (File.Exists(destination)) { File.Replace(temporary, destination, null); }
                        else { File.Move(temporary, destination); }
                    }
                    finally { if (File.Exists(temporary)) { File.Delete(temporary); } }
                }
                finally { if (owned) { mutex.ReleaseMutex(); } }
            }
        }
    }
}
