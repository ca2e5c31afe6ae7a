/*
 * Reads and writes dates in AntdUI DatePicker controls as fixed yyyy/MM/dd text parsed with the
 * invariant culture, and switches ar-SA thread cultures to the Gregorian calendar. TryRead and
 * SetDate do not depend on the thread culture, because they always parse and format with the
 * invariant one.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using AntdUI;

namespace telvitia
{
    // Accepts the editor's normalized 2026/07/09 form or the short 2026/7/9 form.
    // Normalize a culture clone only; its value is the Gregorian date.
    internal static class AntdDateInput
    {
        /// <summary>
        /// The first pattern needs a two-digit month and day; the second takes one or two digits,
        /// so 2026/7/9 parses only through it.
        /// </summary>
        private static readonly string[] AcceptedFormats = { "yyyy/MM/dd", "yyyy/M/d" };

        internal enum DateReadFailure
        {
            None,
            Format,
            OutOfRange
        }

        internal static void UseGregorianCalendarForProcess()
        {
            CultureInfo current = CultureInfo.CurrentCulture;
            CultureInfo inherited = CultureInfo.DefaultThreadCurrentCulture;
            // Only the calling thread changes here; DefaultThreadCurrentCulture is replaced only
            // when one was already set or when the current culture is ar-SA.
            Thread.CurrentThread.CurrentCulture = GregorianSaudiCulture(current);
            if (inherited != null)
                CultureInfo.DefaultThreadCurrentCulture = GregorianSaudiCulture(inherited);
            else if (string.Equals(current.Name, "ar-SA", StringComparison.OrdinalIgnoreCase))
                CultureInfo.DefaultThreadCurrentCulture = GregorianSaudiCulture(current);
        }

        private static CultureInfo GregorianSaudiCulture(CultureInfo culture)
        {
            if (!string.Equals(culture.Name, "ar-SA", StringComparison.OrdinalIgnoreCase)
                || culture.DateTimeFormat.Calendar is GregorianCalendar)
                return culture;

            // The clone is a writable copy of a culture that may be read-only, and it is made
            // read-only again before it is shared.
            CultureInfo clone = (CultureInfo)culture.Clone();
            clone.DateTimeFormat.Calendar = new GregorianCalendar();
            return CultureInfo.ReadOnly(clone);
        }

        internal static bool TryRead(DatePicker picker, out DateTime date)
        {
            DateReadFailure failure;
            return TryRead(picker, out date, out failure);
        }

        internal static bool TryRead(DatePicker picker, out DateTime date, out DateReadFailure failure)
        {
            date = default(DateTime);
            failure = DateReadFailure.None;
            if (picker == null) return false;

            DateTime value;
            // Dashes become slashes, so 2026-7-9 is read as 2026/7/9.
            string text = (picker.Text ?? string.Empty).Trim().Replace('-', '/');
            if (!DateTime.TryParseExact(
                    text,
                    AcceptedFormats,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out value))
            {
                failure = DateReadFailure.Format;
                return false;
            }

            value = value.Date;
            // Bounds are compared by date only, so a MaxDate with a time of day still admits that
            // whole day.
            if ((picker.MinDate.HasValue && value < picker.MinDate.Value.Date)
                || (picker.MaxDate.HasValue && value > picker.MaxDate.Value.Date))
            {
                failure = DateReadFailure.OutOfRange;
                return false;
            }

            date = value;
            return true;
        }

        internal static void SetDate(DatePicker picker, DateTime date)
        {
            if (picker == null) throw new ArgumentNullException("picker");

            // Text is zero-padded, e.g. July 9 2026 becomes 2026/07/09, which matches the first
            // accepted format.
            picker.Value = date.Date;
            picker.Text = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
        }
    }
}
