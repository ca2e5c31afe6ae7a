/*
 * Totals a fixed set of accounting amount columns over the rows of an operational report result.
 * Calculate walks each column whose name is in its list, sums the values that parse as decimals,
 * and stores the sums by column name with the row count. Total and MovementNet then read from that
 * dictionary.
 */
using System;
using System.Collections.Generic;

namespace PharmacyManagement.Application
{
    public sealed class AccountingReportSummary
    {
        private readonly Dictionary<string, decimal> totals;
        public int RowCount { get; private set; }
        /// <summary>
        /// This is the total of the first named column minus the total of the second. A column that
        /// is absent counts as 0, so totals of 500 and 200 give 300.
        /// </summary>
        public decimal MovementNet => Total("حركة الحساب دائن") - Total("حركة الحساب مدين");
        private AccountingReportSummary(int rowCount, Dictionary<string, decimal> totals) { RowCount = rowCount; this.totals = totals; }
        /// <summary>
        /// A column that is not in the list, or is not in the report, returns 0. That result looks
        /// the same as a column whose values summed to zero.
        /// </summary>
        public decimal Total(string columnName) { if (columnName == null) throw new ArgumentNullException("columnName"); return totals.TryGetValue(columnName, out var value) ? value : 0m; }
        public static AccountingReportSummary Calculate(OperationalReportResult result)
        {
            if (result == null) throw new ArgumentNullException("result");
            var totals = new Dictionary<string, decimal>(StringComparer.Ordinal); var names = new HashSet<string>(new[] { "مدين", "دائن", "الصافي", "صافي الضريبة", "الرصيد", "الرصيد الافتتاحي مدين", "الرصيد الافتتاحي دائن", "الرصيد السابق مدين", "الرصيد السابق دائن", "حركة الحساب مدين", "حركة الحساب دائن", "رصيد الحساب مدين", "رصيد الحساب دائن" }, StringComparer.Ordinal);
            // Null and DBNull cells are skipped, and so is any text that decimal.TryParse rejects
            // under the current culture. For example, "12.5", null and "abc" sum to 12.5. Two
            // columns with the same listed name make Add throw.
            for (int c = 0; c < result.Columns.Count; c++) { if (!names.Contains(result.Columns[c].Name)) continue; decimal total = 0m; foreach (var row in result.Rows) { if (row[c] == null || Convert.IsDBNull(row[c])) continue; if (decimal.TryParse(Convert.ToString(row[c]), out var value)) total += value; } totals.Add(result.Columns[c].Name, total); }
            return new AccountingReportSummary(result.Rows.Count, totals);
        }
    }
}
