/*
 * Holds and persists per-user sales keyboard shortcuts. SalesShortcutProfile is a validated map
 * that gives every SalesShortcutAction its own unmodified function key, and it resolves key
 * presses back to actions. SalesShortcutProfileStore keeps one XML file per user, named by a hash
 * of the user name, and falls back to the defaults when no file exists. Loading rebuilds the
 * profile through the same constructor, so files obey the same rules as in-memory profiles. Save
 * raises the shared Changed event once the file is written.
 */
namespace telvitia {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;

    internal sealed class SalesShortcutProfile {
        /// <summary>
        /// F1 and F10 are absent, so only these ten keys can be bound.
        /// </summary>
        private static readonly Keys[] availableKeys = { Keys.F2, Keys.F3, Keys.F4, Keys.F5, Keys.F6, Keys.F7, Keys.F8, Keys.F9, Keys.F11, Keys.F12 };
        private readonly Dictionary<SalesShortcutAction, Keys> bindings;
        internal static IReadOnlyList<Keys> AvailableKeys { get { return Array.AsReadOnly(availableKeys); } }
        internal SalesShortcutProfile(IDictionary<SalesShortcutAction, Keys> values) {
            if (values == null) throw new ArgumentNullException("values");
            var actions = (SalesShortcutAction[])Enum.GetValues(typeof(SalesShortcutAction));
            if (values.Count != actions.Length || actions.Any(action => !values.ContainsKey(action))) throw new ArgumentException("Each sales action needs one shortcut.", "values");
            if (values.Values.Any(key => !AvailableKeys.Contains(key))) throw new ArgumentException("Use an available function key without modifiers.", "values");
            // Every key is already known to be allowed, so fewer distinct keys than actions means
            // two actions share one.
            if (values.Values.Distinct().Count() != actions.Length) throw new ArgumentException("Two sales actions cannot use the same shortcut.", "values");
            bindings = new Dictionary<SalesShortcutAction, Keys>(values);
        }
        internal Keys this[SalesShortcutAction action] { get { return bindings[action]; } }
        /// <summary>
        /// Builds a new instance on each call. It succeeds only while the enum has exactly these
        /// four actions, because the constructor demands one entry per action.
        /// </summary>
        internal static SalesShortcutProfile Defaults {
            get { return new SalesShortcutProfile(new Dictionary<SalesShortcutAction, Keys> {
                { SalesShortcutAction.Search, Keys.F3 }, { SalesShortcutAction.Barcode, Keys.F2 }, { SalesShortcutAction.Quantity, Keys.F4 }, { SalesShortcutAction.Preview, Keys.F9 } }); }
        }
        /// <summary>
        /// Ctrl+K always yields Search, even when Search is bound elsewhere. Otherwise keyData must
        /// equal a binding exactly, so Shift+F3 returns null, and distinct keys mean at most one
        /// binding matches.
        /// </summary>
        internal SalesShortcutAction? Resolve(Keys keyData) {
            if (keyData == (Keys.Control | Keys.K)) return SalesShortcutAction.Search;
            foreach (var binding in bindings) if (binding.Value == keyData) return binding.Key;
            return null;
        }
        internal IDictionary<SalesShortcutAction, Keys> CopyBindings() { return new Dictionary<SalesShortcutAction, Keys>(bindings); }
    }

    internal sealed class SalesShortcutProfileStore {
        private readonly string directory;
        internal SalesShortcutProfileStore(string directory) {
            if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("A settings directory is required.");
            this.directory = Path.GetFullPath(directory);
        }
        internal static string DefaultDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PharmacyManagement", "sales-shortcuts"); } }
        private static string UserKey(string userName) {
            if (string.IsNullOrWhiteSpace(userName)) throw new ArgumentException("A signed-in user is required.");
            // Trims and upper-cases the name before hashing, so " ab " and "AB" share one file.
            // The SHA-256 digest becomes 64 uppercase hex characters, used both as the file name
            // and as the user attribute.
            using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(userName.Trim().ToUpperInvariant()))).Replace("-", string.Empty);
        }
        private string PathFor(string userName) { return Path.Combine(directory, UserKey(userName) + ".xml"); }
        internal SalesShortcutProfile Load(string userName) {
            var path = PathFor(userName);
            if (!File.Exists(path)) return SalesShortcutProfile.Defaults;
            // The byte-length check and the reader's character limit both cap input at 16 KiB, and
            // DTDs and external resolution are disabled.
            if (new FileInfo(path).Length > 16 * 1024) throw new InvalidDataException("Shortcut settings are too large.");
            var readerSettings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16 * 1024 };
            System.Xml.Linq.XDocument document;
            using (var reader = System.Xml.XmlReader.Create(path, readerSettings)) document = System.Xml.Linq.XDocument.Load(reader);
            var root = document.Root;
            // The user attribute must equal the requested name's hash, so a file copied under
            // another user's name is rejected.
            if (root == null || root.Name != "SalesShortcuts" || (string)root.Attribute("version") != "1" || (string)root.Attribute("user") != UserKey(userName)) throw new InvalidDataException("Unsupported shortcut settings.");
            var entries = root.Elements().ToArray();
            if (entries.Length != 4 || entries.Any(entry => entry.Name != "Binding")) throw new InvalidDataException("Invalid shortcut bindings.");
            var loaded = new Dictionary<SalesShortcutAction, Keys>();
            foreach (var entry in entries) {
                SalesShortcutAction action; Keys key;
                // Parsing is case-sensitive, and IsDefined rejects numeric strings for undefined
                // actions, which TryParse accepts. A missing attribute casts to null and fails
                // TryParse, and keys are validated by the constructor.
                if (!Enum.TryParse((string)entry.Attribute("action"), false, out action) || !Enum.IsDefined(typeof(SalesShortcutAction), action) || !Enum.TryParse((string)entry.Attribute("key"), false, out key) || loaded.ContainsKey(action)) throw new InvalidDataException("Invalid shortcut entry.");
                loaded.Add(action, key);
            }
            // Constructor rule failures become InvalidDataException, so callers see one exception
            // type for any bad file.
            try { return new SalesShortcutProfile(loaded); } catch (ArgumentException error) { throw new InvalidDataException("Invalid shortcut bindings.", error); }
        }
        internal static event Action<string> Changed;
        internal void Save(string userName, SalesShortcutProfile profile, Func<bool> isCurrent = null) {
            if (profile == null) throw new ArgumentNullException("profile");
            // isCurrent is checked before writing and again before the swap, so a context change
            // mid-save leaves the existing file unchanged.
            if (isCurrent != null && !isCurrent()) throw new OperationCanceledException("Shortcut settings context changed.");
            var path = PathFor(userName);
            Directory.CreateDirectory(directory);
            var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var document = new System.Xml.Linq.XDocument(new System.Xml.Linq.XElement("SalesShortcuts",
                new System.Xml.Linq.XAttribute("version", "1"), new System.Xml.Linq.XAttribute("user", UserKey(userName)),
                profile.CopyBindings().OrderBy(binding => binding.Key).Select(binding => new System.Xml.Linq.XElement("Binding", new System.Xml.Linq.XAttribute("action", binding.Key.ToString()), new System.Xml.Linq.XAttribute("key", binding.Value.ToString())))));
            try {
                document.Save(temporaryPath);
                if (isCurrent != null && !isCurrent()) throw new OperationCanceledException("Shortcut settings context changed.");
                // Replace overwrites the existing file without a backup, while a first save moves
                // the temporary file into place.
                if (File.Exists(path)) File.Replace(temporaryPath, path, null); else File.Move(temporaryPath, path);
            }
            finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            // The handler is copied first, so an unsubscribe between the check and the call cannot
            // null it.
            var changed = Changed; if (changed != null) changed(userName);
        }
    }
}
