/*
 * Chooses one font family for the whole UI and hands out fonts in that family. LoadFamilies picks
 * it from font files bundled under Resources/Fonts, then from installed fonts, then from the
 * generic sans-serif family. Initialize(string) selects the configured family and reloads. Every
 * font request first calls EnsureLoaded, which loads lazily under SyncRoot if nothing is loaded
 * yet. Create returns a new font each time. CreateShared returns one cached instance per family,
 * size, style and unit. ApplyTo and ApplyToGrid walk control trees and raise each font to a
 * minimum size through the cache.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace telvitia
{
    internal static class AppFonts
    {
        /// <summary>
        /// Files looked for by exact name in each font root. Any other .ttf and .otf files in the
        /// same roots are also loaded.
        /// </summary>
        private static readonly string[] LegacyIbmFontFiles = new[]
        {
            "IBMPlexSansArabic-Regular.ttf",
            "IBMPlexSansArabic-Medium.ttf",
            "IBMPlexSansArabic-SemiBold.ttf",
            "IBMPlexSansArabic-Bold.ttf",
            "IBMPlexSansArabic-Light.ttf",
            "IBMPlexSansArabic-ExtraLight.ttf",
            "IBMPlexSansArabic-Thin.ttf"
        };
        private static readonly object SyncRoot = new object();
        private static readonly StringComparer FamilyNameComparer = StringComparer.OrdinalIgnoreCase;
        /// <summary>
        /// Keyed by "family|size|style|unit". Entries are never removed, so each Font stored here
        /// lives for the rest of the process and is shared by every caller that asks for the same
        /// key.
        /// </summary>
        private static readonly Dictionary<string, Font> SharedFonts = new Dictionary<string, Font>(StringComparer.Ordinal);
        private static readonly object SharedFontsGate = new object();

        /// <summary>
        /// Built once on the first load and never rebuilt, even when Initialize later switches to
        /// another family.
        /// </summary>
        private static PrivateFontCollection privateFonts;
        private static InstalledFontCollection installedFonts;
        /// <summary>
        /// The family every new font uses. LoadFamilies always sets it to a non-null value before
        /// marking the class initialized.
        /// </summary>
        private static FontFamily activeFontFamily;
        private static bool initialized;
        /// <summary>
        /// The trimmed family name requested through Initialize; it is compared case-insensitively
        /// and also becomes part of the shared-font cache keys.
        /// </summary>
        private static string configuredFontName;

        public const string OfficialFamilyName = "IBM Plex Sans Arabic";
        public const string DefaultConfiguredFamily = OfficialFamilyName;

        public static void Initialize()
        {
            Initialize(UiTheme.LoadFontFamily());
        }

        /// <summary>
        /// A blank or null name means the official family. Asking again for the family already
        /// loaded, in any letter case, returns at once; any other name reruns LoadFamilies under
        /// the lock.
        /// </summary>
        public static void Initialize(string fontFamily)
        {
            string requestedFamily = string.IsNullOrWhiteSpace(fontFamily)
                ? OfficialFamilyName
                : fontFamily.Trim();

            lock (SyncRoot)
            {
                if (initialized && FamilyNameComparer.Equals(configuredFontName, requestedFamily))
                {
                    return;
                }

                configuredFontName = requestedFamily;
                initialized = false;
                configuredFontName = configuredFontName ?? UiTheme.LoadFontFamily();
                LoadFamilies();
            }
        }

        public static Font Create(float size)
        {
            return Create(size, FontStyle.Regular, GraphicsUnit.Point);
        }

        public static Font Create(float size, FontStyle style)
        {
            return Create(size, style, GraphicsUnit.Point);
        }

        /// <summary>
        /// Every call builds a new Font that is not cached, unlike CreateShared.
        /// </summary>
        public static Font Create(float size, FontStyle style, GraphicsUnit unit)
        {
            EnsureLoaded();
            return CreateCore(size, style, unit);
        }

        internal static Font CreateShared(float size)
        {
            return CreateShared(size, FontStyle.Regular, GraphicsUnit.Point);
        }

        internal static Font CreateShared(float size, FontStyle style)
        {
            return CreateShared(size, style, GraphicsUnit.Point);
        }

        /// <summary>
        /// Looks up the cache, creates a font outside the lock if the key is missing, then checks
        /// again under the lock. If another thread stored the key first, the new font is disposed
        /// and the stored one is returned, so each key keeps one instance.
        /// </summary>
        internal static Font CreateShared(float size, FontStyle style, GraphicsUnit unit)
        {
            EnsureLoaded();

            // Example: the default family, size 9.5F, Bold and Point give "IBM Plex Sans
            // Arabic|9.5|1|3". "0.###" keeps up to three decimals, so 9.12345F and 9.123F share a
            // key.
            string key = configuredFontName + "|" +
                size.ToString("0.###", CultureInfo.InvariantCulture) + "|" +
                ((int)style).ToString(CultureInfo.InvariantCulture) + "|" +
                ((int)unit).ToString(CultureInfo.InvariantCulture);

            lock (SharedFontsGate)
            {
                Font cached;
                if (SharedFonts.TryGetValue(key, out cached))
                {
                    return cached;
                }
            }

            Font created = CreateCore(size, style, unit);
            lock (SharedFontsGate)
            {
                Font existing;
                if (SharedFonts.TryGetValue(key, out existing))
                {
                    created.Dispose();
                    return existing;
                }

                SharedFonts[key] = created;
                return created;
            }
        }

        /// <summary>
        /// Tries the active family first, then the official family by name, then the generic
        /// sans-serif family. The style is worked out once from the active family and reused for
        /// both fallbacks.
        /// </summary>
        private static Font CreateCore(float size, FontStyle style, GraphicsUnit unit)
        {
            FontFamily resolvedFamily = activeFontFamily ?? FontFamily.GenericSansSerif;
            FontStyle resolvedStyle = ResolveAvailableStyle(resolvedFamily, style);

            try
            {
                return new Font(resolvedFamily, size, resolvedStyle, unit);
            }
            catch
            {
                try
                {
                    return new Font(OfficialFamilyName, size, resolvedStyle, unit);
                }
                catch
                {
                    return new Font(FontFamily.GenericSansSerif, size, resolvedStyle, unit);
                }
            }
        }

        /// <summary>
        /// Returns a new, uncached font. With no source the result is Regular at least 9 points.
        /// Otherwise the source's style and unit are kept and its size is raised to minimumSize
        /// when smaller.
        /// </summary>
        public static Font CreateLike(Font source, float minimumSize)
        {
            if (source == null)
            {
                return Create(Math.Max(9F, minimumSize), FontStyle.Regular);
            }

            return Create(Math.Max(minimumSize, source.Size), source.Style, source.Unit);
        }

        /// <summary>
        /// Symbol fonts are matched by family name, so that the resizing methods leave icon glyphs
        /// in their own font.
        /// </summary>
        public static bool IsIconFont(Font font)
        {
            if (font == null || font.FontFamily == null)
            {
                return false;
            }

            string family = font.FontFamily.Name ?? string.Empty;
            return family.IndexOf("Segoe MDL2 Assets", StringComparison.OrdinalIgnoreCase) >= 0
                || family.IndexOf("Marlett", StringComparison.OrdinalIgnoreCase) >= 0
                || family.IndexOf("Webdings", StringComparison.OrdinalIgnoreCase) >= 0
                || family.IndexOf("Wingdings", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Recursive. Example with minimumSize 9: an 8-point Bold font becomes the shared 9-point
        /// Bold font, while a 12-point font keeps its size but is moved to the active family. A
        /// DataGridView also gets its cell styles handled, and every child control is visited.
        /// </summary>
        public static void ApplyTo(Control control, float minimumSize)
        {
            if (control == null)
            {
                return;
            }

            if (!IsIconFont(control.Font))
            {
                Font current = control.Font;
                control.Font = current == null
                    ? CreateShared(minimumSize)
                    : CreateShared(Math.Max(minimumSize, current.Size), current.Style, current.Unit);
            }

            DataGridView grid = control as DataGridView;
            if (grid != null)
            {
                ApplyToGrid(grid);
            }

            foreach (Control child in control.Controls)
            {
                ApplyTo(child, minimumSize);
            }
        }

        public static void ApplyToGrid(DataGridView grid)
        {
            if (grid == null)
            {
                return;
            }

            if (!IsIconFont(grid.Font))
            {
                Font current = grid.Font;
                grid.Font = current == null
                    ? CreateShared(9F)
                    : CreateShared(Math.Max(9F, current.Size), current.Style, current.Unit);
            }

            // Column headers get a minimum of 9.5 points and the other cell styles get 9 points; a
            // style with no font of its own gets a shared Regular font of exactly that minimum.
            ApplyToCellStyle(grid.ColumnHeadersDefaultCellStyle, 9.5F);
            ApplyToCellStyle(grid.RowHeadersDefaultCellStyle, 9F);
            ApplyToCellStyle(grid.DefaultCellStyle, 9F);
            ApplyToCellStyle(grid.AlternatingRowsDefaultCellStyle, 9F);
            ApplyToCellStyle(grid.RowsDefaultCellStyle, 9F);
        }

        private static void ApplyToCellStyle(DataGridViewCellStyle style, float minimumSize)
        {
            if (style == null || IsIconFont(style.Font))
            {
                return;
            }

            Font current = style.Font;
            style.Font = current == null
                ? CreateShared(minimumSize)
                : CreateShared(Math.Max(minimumSize, current.Size), current.Style, current.Unit);
        }

        /// <summary>
        /// Checked before taking the lock so that font requests after the first load skip locking;
        /// the second check under the lock stops two threads from both running LoadFamilies.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (initialized)
            {
                return;
            }

            lock (SyncRoot)
            {
                if (initialized)
                {
                    return;
                }

                configuredFontName = configuredFontName ?? UiTheme.LoadFontFamily();
                LoadFamilies();
            }
        }

        /// <summary>
        /// Resolution order: the requested family among the bundled fonts; then among installed
        /// fonts, unless it is the official family; then the official family among bundled and then
        /// installed fonts; finally the generic sans-serif family. The chosen family then has to
        /// pass CanMeasure.
        /// </summary>
        private static void LoadFamilies()
        {
            // Every font file that fails to load is skipped. If none load, the collection stays
            // empty and the lookups below fall through to installed or generic fonts.
            if (privateFonts == null)
            {
                privateFonts = new PrivateFontCollection();
                foreach (string fontFile in ResolveFontFiles())
                {
                    try
                    {
                        privateFonts.AddFontFile(fontFile);
                    }
                    catch
                    {
                        // Fall back to system fonts when a font file is unavailable.
                    }
                }
            }

            string requestedFamily = configuredFontName ?? OfficialFamilyName;
            bool isBundledIbmFamily = string.Equals(
                requestedFamily,
                OfficialFamilyName,
                StringComparison.OrdinalIgnoreCase);

            activeFontFamily = FindFamily(privateFonts.Families, requestedFamily);
            // The official family is looked up only among the bundled fonts here; the installed
            // copy is reached only by the fallback two steps below.
            if (activeFontFamily == null && !isBundledIbmFamily)
            {
                activeFontFamily = FindFamily(EnsureInstalledFonts(), requestedFamily);
            }

            if (activeFontFamily == null)
            {
                activeFontFamily = FindFamily(privateFonts.Families, OfficialFamilyName);
            }

            if (activeFontFamily == null)
            {
                activeFontFamily = FindFamily(EnsureInstalledFonts(), OfficialFamilyName);
            }

            if (activeFontFamily == null)
            {
                activeFontFamily = FontFamily.GenericSansSerif;
            }

            // libgdiplus (Mono on Linux) lists the private families but its text backend never sees
            // the private fonts, so measuring one throws (FontFamilyNotFound) in Font.Height. There
            // the same family installed through fontconfig is used, else the generic family.
            if (!CanMeasure(activeFontFamily))
            {
                activeFontFamily = FindFamily(EnsureInstalledFonts(), activeFontFamily.Name) ?? FontFamily.GenericSansSerif;
            }

            initialized = true;
        }

        /// <summary>
        /// Creates a 10-point probe font and reads its height. Only ArgumentException counts as
        /// failure; any other exception passes to the caller.
        /// </summary>
        private static bool CanMeasure(FontFamily family)
        {
            try
            {
                using (Font probe = new Font(family, 10F, ResolveAvailableStyle(family, FontStyle.Regular)))
                {
                    return probe.Height > 0;
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// The installed collection is built once and then reused. Null means enumeration failed,
        /// and FindFamily returns null for it.
        /// </summary>
        private static FontFamily[] EnsureInstalledFonts()
        {
            if (installedFonts == null)
            {
                try
                {
                    installedFonts = new InstalledFontCollection();
                }
                catch
                {
                    // If installed fonts cannot be enumerated, continue with private fonts only.
                }
            }

            if (installedFonts == null)
            {
                return null;
            }

            return installedFonts.Families;
        }

        /// <summary>
        /// Case-insensitive match on the trimmed name; a blank name or a null array gives null.
        /// </summary>
        private static FontFamily FindFamily(FontFamily[] families, string familyName)
        {
            if (families == null || string.IsNullOrWhiteSpace(familyName))
            {
                return null;
            }

            return families.FirstOrDefault(family => FamilyNameComparer.Equals(family.Name, familyName.Trim()));
        }

        /// <summary>
        /// The application base, startup and current directories can be the same path, so the roots
        /// are deduplicated first. The case-insensitive set then keeps each file path once across
        /// the known-name pass and the wildcard passes.
        /// </summary>
        private static IEnumerable<string> ResolveFontFiles()
        {
            string appBase = AppDomain.CurrentDomain.BaseDirectory;
            string startup = Application.StartupPath;
            string current = Environment.CurrentDirectory;

            string[] candidateRoots = new[]
            {
                Path.Combine(appBase, "Resources", "Fonts"),
                Path.Combine(startup, "Resources", "Fonts"),
                Path.Combine(current, "Resources", "Fonts")
            };

            HashSet<string> files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string root in candidateRoots.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!Directory.Exists(root))
                {
                    continue;
                }

                foreach (string legacyFileName in LegacyIbmFontFiles)
                {
                    string legacyFile = Path.Combine(root, legacyFileName);
                    if (File.Exists(legacyFile))
                    {
                        files.Add(legacyFile);
                    }
                }

                foreach (string fontFile in GetOptionalFontFiles(root, "*.ttf"))
                {
                    files.Add(fontFile);
                }

                foreach (string fontFile in GetOptionalFontFiles(root, "*.otf"))
                {
                    files.Add(fontFile);
                }
            }

            return files;
        }

        /// <summary>
        /// A root that cannot be listed yields no files instead of stopping the font search; other
        /// exception types still propagate.
        /// </summary>
        private static string[] GetOptionalFontFiles(string root, string pattern)
        {
            try
            {
                return Directory.GetFiles(root, pattern);
            }
            catch (IOException)
            {
                return new string[0];
            }
            catch (UnauthorizedAccessException)
            {
                return new string[0];
            }
        }

        /// <summary>
        /// Falls back through weaker styles until the family has one: Bold|Italic, then Bold, then
        /// Italic, then Regular. Underline and Strikeout are always carried over. Example:
        /// Bold|Italic|Underline on a family with only Regular and Bold gives Bold|Underline.
        /// </summary>
        private static FontStyle ResolveAvailableStyle(FontFamily family, FontStyle requestedStyle)
        {
            if (family == null)
            {
                return requestedStyle;
            }

            FontStyle decorationStyle = requestedStyle & (FontStyle.Underline | FontStyle.Strikeout);
            bool wantsBold = (requestedStyle & FontStyle.Bold) == FontStyle.Bold;
            bool wantsItalic = (requestedStyle & FontStyle.Italic) == FontStyle.Italic;

            List<FontStyle> candidates = new List<FontStyle>();
            if (wantsBold && wantsItalic)
            {
                candidates.Add(FontStyle.Bold | FontStyle.Italic);
            }

            if (wantsBold)
            {
                candidates.Add(FontStyle.Bold);
            }

            if (wantsItalic)
            {
                candidates.Add(FontStyle.Italic);
            }

            candidates.Add(FontStyle.Regular);

            // Distinct has no effect on the current list, which never holds a style twice. If
            // IsStyleAvailable throws, Regular plus the decorations is returned at once, without
            // trying the remaining candidates.
            foreach (FontStyle candidate in candidates.Distinct())
            {
                try
                {
                    if (family.IsStyleAvailable(candidate))
                    {
                        return candidate | decorationStyle;
                    }
                }
                catch
                {
                    return FontStyle.Regular | decorationStyle;
                }
            }

            return FontStyle.Regular | decorationStyle;
        }
    }
}
