// CSV output shared by the report screens: culture-free cells with formula protection, ISO dates,
// and a file write that swaps the finished file in under the caller's publication lease.
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace telvitia
{
    internal static class ReportCsvWriter
    {
        /// <summary>
        /// Report dates are ISO and culture-free: the date alone at midnight, otherwise with the time
        /// to the second.
        /// </summary>
        internal static string DateText(DateTime value)
        {
            return value.ToString(value.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One always-quoted cell. Numbers and dates are written in invariant form and are never
        /// guarded; text starting with =, +, - or @ after any leading whitespace gets a leading
        /// apostrophe, so a spreadsheet reads it as text. Quotes are doubled; line breaks stay inside.
        /// </summary>
        internal static string Cell(object value)
        {
            string text;
            if (value == null || value == DBNull.Value) text = string.Empty;
            else if (value is DateTime) text = DateText((DateTime)value);
            else if (value is decimal || value is double || value is float || value is int || value is long
                || value is short || value is byte || value is uint || value is ulong || value is ushort || value is sbyte)
                text = Convert.ToString(value, CultureInfo.InvariantCulture);
            else
            {
                text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                string inspected = text.TrimStart();
                if (inspected.Length > 0 && "=+-@".IndexOf(inspected[0]) >= 0) text = "'" + text;
            }
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>A header row of column captions, then one line per row, in the table's order.</summary>
        internal static string Serialize(DataTable table)
        {
            if (table == null) throw new ArgumentNullException("table");
            var content = new StringBuilder();
            content.Append(string.Join(",", table.Columns.Cast<DataColumn>().Select(c => Cell(c.Caption)).ToArray())).Append("\r\n");
            foreach (DataRow row in table.Rows)
                content.Append(string.Join(",", table.Columns.Cast<DataColumn>().Select(c => Cell(row[c])).ToArray())).Append("\r\n");
            return content.ToString();
        }

        /// <summary>
        /// Writes UTF-8 (with the mark Excel needs for Arabic) to a temporary file beside the target,
        /// then swaps it in while holding the lease, as ExcelWorkbookWriter does. A lease that throws
        /// leaves an existing target untouched. Failures come back in error instead of being thrown.
        /// </summary>
        internal static bool TryWriteText(string target, string content, out Exception error, Func<IDisposable> publicationLease)
        {
            error = null;
            string temporary = null;
            try
            {
                if (string.IsNullOrWhiteSpace(target)) throw new ArgumentException("مسار ملف CSV غير صالح.", "target");
                temporary = target + ".tmp-" + Guid.NewGuid().ToString("N");
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(true)))
                    writer.Write(content ?? string.Empty);
                using (publicationLease == null ? null : publicationLease())
                {
                    if (File.Exists(target)) File.Replace(temporary, target, null);
                    else File.Move(temporary, target);
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
            finally
            {
                if (temporary != null && File.Exists(temporary)) { try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            }
        }
    }
}
