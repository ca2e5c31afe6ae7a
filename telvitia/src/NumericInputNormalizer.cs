/*
 * Normalizes typed numeric text and then parses it as a decimal. Normalize first maps Arabic-Indic
 * digits (U+0660–U+0669), Extended Arabic-Indic digits (U+06F0–U+06F9) and U+066B to ASCII. It
 * then passes the result to StripGroupSeparators, which drops comma-style separators only when the
 * trimmed text matches MatchesGrouping's strict thousands pattern. TryDecimal runs the whole
 * pipeline before decimal.TryParse. The limit helpers compare parsed values against the two static
 * maxima at the end of the class.
 */
using System;
using System.Globalization;
using System.Text;

namespace telvitia
{
    // Converts Arabic-Indic/Eastern digits and the Arabic decimal separator to ASCII
    // and removes correctly placed thousands separators before parsing.
    internal static class NumericInputNormalizer
    {
        internal static string Normalize(string text)
        {
            // Null and empty input come back unchanged, so TryDecimal hands them straight to
            // decimal.TryParse, which reports failure.
            if (string.IsNullOrEmpty(text)) return text;
            var builder = new StringBuilder(text.Length);
            foreach (char ch in text)
            {
                // Subtracting the block's first code point gives the digit's value. For example,
                // U+0663 minus U+0660 is 3, which becomes '3'.
                if (ch >= '\u0660' && ch <= '\u0669') builder.Append((char)('0' + (ch - '\u0660')));
                else if (ch >= '\u06F0' && ch <= '\u06F9') builder.Append((char)('0' + (ch - '\u06F0')));
                else if (ch == '\u066B') builder.Append('.');
                else builder.Append(ch);
            }
            // Separators are stripped only after digit mapping, so Eastern digits already count as
            // ASCII digits in the grouping check.
            return StripGroupSeparators(builder.ToString());
        }

        /// <summary>
        /// The text is parsed under the current culture, so the '.' produced for U+066B acts as the
        /// decimal point only where that culture uses '.'.
        /// </summary>
        internal static bool TryDecimal(string text, out decimal value)
        { return decimal.TryParse(Normalize(text), NumberStyles.Number, CultureInfo.CurrentCulture, out value); }

        /// <summary>
        /// The comparisons are strict, so a value exactly equal to a maximum is not reported as
        /// exceeding it.
        /// </summary>
        internal static bool ExceedsBaseQuantity(decimal quantity) { return quantity > MaxBaseQuantity; }
        internal static bool ExceedsLineValue(decimal value) { return value > MaxLineValue; }
        /// <summary>
        /// The "0" format with the invariant culture prints int.MaxValue as 2147483647, with no
        /// grouping and no decimals.
        /// </summary>
        internal static string MaxBaseQuantityText { get { return MaxBaseQuantity.ToString("0", CultureInfo.InvariantCulture); } }

        private static bool IsDigit(char ch) { return ch >= '0' && ch <= '9'; }

        private static bool IsGroupSeparator(char ch)
        {
            switch (ch)
            {
                case ',':        // ASCII comma
                case '\u060C':   // Arabic comma
                case '\u066C':   // Arabic thousands separator
                    return true;
                default:        return false;
            }
        }

        // Removes only complete, correctly grouped thousands separators. Each later
        // group has exactly three digits, and only one fractional dot is honored.
        private static string StripGroupSeparators(string value)
        {
            // Surrounding whitespace is trimmed only for the pattern check and is copied back
            // unchanged around the stripped core.
            int start = 0, end = value.Length;
            while (start < end && char.IsWhiteSpace(value[start])) start++;
            while (end > start && char.IsWhiteSpace(value[end - 1])) end--;
            string core = value.Substring(start, end - start);
            // Text that fails the pattern keeps all of its separators, for example "12,34" or
            // "1234,567", and decimal.TryParse alone decides it.
            if (!MatchesGrouping(core)) return value;
            var builder = new StringBuilder(value.Length);
            builder.Append(value, 0, start);
            foreach (char ch in core)
                if (!IsGroupSeparator(ch)) builder.Append(ch);
            builder.Append(value, end, value.Length - end);
            return builder.ToString();
        }

        /// <summary>
        /// A worked case: "-1,234,567.89" takes the sign, then 1 leading digit, then two
        /// separator-plus-three-digit groups, then ".89", and it matches. "1234,567" fails on its
        /// four leading digits.
        /// </summary>
        private static bool MatchesGrouping(string core)
        {
            int length = core.Length, i = 0;
            if (i < length && (core[i] == '+' || core[i] == '-')) i++;
            int first = 0;
            while (i < length && IsDigit(core[i])) { first++; i++; }
            if (first == 0 || first > 3) return false;    // 1–3 leading digits required
            int groups = 0;
            while (i < length && IsGroupSeparator(core[i]))
            {
                // At least three characters must follow the separator, which makes i + 3 the last
                // valid index. "1,23" fails here.
                if (i + 3 >= length) return false;         // separator needs 3 following digits
                for (int offset = 1; offset <= 3; offset++)
                    if (!IsDigit(core[i + offset])) return false;
                // This skips the separator and its three digits. A fourth digit, as in "1,2345",
                // ends the loop and later fails the '.' check.
                i += 4;
                groups++;
            }
            // Text with no separator at all, such as "1234.5", is reported as unmatched, which
            // simply leaves it unchanged.
            if (groups == 0) return false;
            if (i < length)
            {
                // Only an ASCII '.' may follow the groups, and it must be followed by at least one
                // digit.
                if (core[i] != '.') return false;
                i++;
                int fraction = 0;
                while (i < length && IsDigit(core[i])) { fraction++; i++; }
                if (fraction == 0) return false;
            }
            return i == length;
        }

        /// <summary>
        /// The maximum quantity is int.MaxValue (2147483647) widened to decimal.
        /// </summary>
        internal static readonly decimal MaxBaseQuantity = int.MaxValue;
        // Largest value with 16 integer digits and 2 decimals.
        internal static readonly decimal MaxLineValue = 9999999999999999.99m;
    }
}
