// Offline checks of the Arabic-to-English UI catalog (UiLanguageCatalog): the dictionary itself,
// Translate/Format lookups, and Apply's direction and business-value rules on real controls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace telvitia
{
    /// <summary>
    /// Every check throws InvalidOperationException with its message at the first failure, and each
    /// section that passes writes one PASS line to the console.
    /// </summary>
    internal static class UiLanguageCatalogSelfTests
    {
        static void Check(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }

        /// <summary>
        /// The dictionary is checked first, so a broken catalog is reported before the lookup and
        /// Apply tests use it.
        /// </summary>
        internal static void RunAll()
        {
            VerifyDictionary();
            VerifyTranslate();
            VerifyApply();
        }

        /// <summary>
        /// A duplicate key would already fail the type initializer. Every key must hold Arabic,
        /// every value must be non-blank English, and both sides must use the same {n}
        /// placeholders, or Format would throw or drop a value.
        /// </summary>
        static void VerifyDictionary()
        {
            Dictionary<string, string> catalog;
            try
            {
                // Reads the private static dictionary by reflection. A TargetInvocationException
                // is unwrapped so that its inner error is kept.
                catalog = (Dictionary<string, string>)typeof(UiLanguageCatalog)
                    .GetField("ArabicToEnglish", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            }
            catch (TargetInvocationException ex) { throw new InvalidOperationException("UI catalog failed to initialise (duplicate key?).", ex.InnerException); }
            // Matches the Arabic Unicode block U+0600 to U+06FF. A key needs at least one such
            // character, and a value must have none.
            var arabic = new Regex("[\u0600-\u06FF]");
            var placeholder = new Regex(@"\{(\d+)(?:[:,][^}]*)?\}");
            // Gives the distinct placeholder indexes in sorted order, ignoring format parts:
            // "{1:N2} of {0}" gives "0,1". So order and format specifiers may differ between key
            // and value, but a missing or extra index may not.
            Func<string, string> slots = text => string.Join(",", placeholder.Matches(text).Cast<Match>().Select(m => m.Groups[1].Value).Distinct().OrderBy(s => s));
            Check(catalog.Count > 0, "UI catalog is empty.");
            foreach (var entry in catalog)
            {
                Check(arabic.IsMatch(entry.Key), "UI catalog key holds no Arabic: " + entry.Key);
                Check(!string.IsNullOrWhiteSpace(entry.Value) && !arabic.IsMatch(entry.Value), "UI catalog value is blank or not English: " + entry.Key);
                Check(slots(entry.Key) == slots(entry.Value), "UI catalog placeholders differ: " + entry.Key);
            }
            Console.WriteLine("PASS UI language catalog: " + catalog.Count + " unique Arabic keys, English values, matching placeholders.");
        }

        static void VerifyTranslate()
        {
            // null must come back as null, and whitespace-only text must come back unchanged.
            Check(UiLanguageCatalog.Translate(null) == null && UiLanguageCatalog.Translate("  ") == "  ", "Blank text was translated.");
            Check(UiLanguageCatalog.Translate("مدين") == "Debit" && UiLanguageCatalog.Translate("  مدين ") == "Debit", "Known text (trimmed) was not translated.");
            Check(UiLanguageCatalog.Translate(" نص غير مترجم ") == " نص غير مترجم ", "Unknown text lost its original spacing.");
            // A status line with a value after the colon must get its prefix translated while the
            // value is kept as written.
            Check(UiLanguageCatalog.Translate("قاعدة التشغيل: Pharmacy_qa") == "Active database: Pharmacy_qa", "Prefixed status line was not translated.");
            // With true, Format translates the template before filling it; with false, it fills
            // the Arabic template as it is.
            Check(UiLanguageCatalog.Format(true, "الفترة: {0} - {1}", "2026-01-01", "2026-03-31") == "Period: 2026-01-01 - 2026-03-31"
                && UiLanguageCatalog.Format(false, "الفترة: {0} - {1}", "2026-01-01", "2026-03-31") == "الفترة: 2026-01-01 - 2026-03-31",
                "Format did not translate the template before formatting.");
            Console.WriteLine("PASS UI language translate: blank and unknown text unchanged, trimmed lookup, prefixed status, formatted templates.");
        }

        /// <summary>
        /// Apply turns the form left-to-right, translates captions, headers and accessible names,
        /// and leaves typed values (text boxes, combo boxes) untouched.
        /// </summary>
        static void VerifyApply()
        {
            // The form starts right-to-left with mirrored layout, so the checks can see Apply turn
            // both off.
            using (var form = new Form { RightToLeft = RightToLeft.Yes, RightToLeftLayout = true, Text = "حركة حساب خلال فترة" })
            {
                var caption = new Label { Text = "مدين" };
                // The text box holds the same Arabic word as the label, to show that typed values
                // stay unchanged while the accessible name is translated.
                var value = new TextBox { Text = "مدين", AccessibleName = "البيان" };
                var flow = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft };
                var grid = new DataGridView();
                // The column is added with a name and an Arabic header; the check finds it by the
                // name "credit".
                grid.Columns.Add("credit", "دائن");
                flow.Controls.Add(caption);
                form.Controls.AddRange(new Control[] { flow, value, grid });
                // Apply is called once on the form and reaches the label inside the flow panel as
                // well as the form's direct children.
                UiLanguageCatalog.Apply(form);
                Check(form.RightToLeft == RightToLeft.No && !form.RightToLeftLayout && form.Text == "Account activity", "Form direction or title was not applied.");
                Check(caption.Text == "Debit" && caption.TextAlign == System.Drawing.ContentAlignment.MiddleLeft, "Caption was not translated or aligned.");
                Check(value.Text == "مدين" && value.AccessibleName == "Description" && value.TextAlign == HorizontalAlignment.Left, "Typed value was translated or its name was not.");
                Check(flow.FlowDirection == FlowDirection.LeftToRight && grid.Columns["credit"].HeaderText == "Credit" && grid.RightToLeft == RightToLeft.No,
                    "Flow direction or grid header was not applied.");
            }
            Console.WriteLine("PASS UI language apply: left-to-right form, translated captions/headers/accessible names, typed values kept.");
        }
    }
}
