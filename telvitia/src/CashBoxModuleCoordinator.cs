/*
 * Saves cash boxes and reloads them, and converts between saved cash-box records and a spreadsheet
 * table. CashBoxSaveWorkflow runs a save delegate and then a reload delegate. It packs either the
 * reloaded list or the reload failure into a CashBoxSaveCompletion, so a failed reload is reported
 * separately from a finished save. CashBoxWorkbook.CreateExport writes records into a DataTable
 * whose values round-trip through Parse. Parse turns such a table back into CashBoxInput rows and
 * reuses saved ids, matched by code, when the sheet gives none.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// Result of a save that finished: either the reloaded list with a null ReloadError, or a null
    /// list with the exception raised while reloading.
    /// </summary>
    internal sealed class CashBoxSaveCompletion
    {
        internal CashBoxSaveCompletion(IReadOnlyList<CashBoxRecord> boxes, Exception reloadError)
        {
            Boxes = boxes;
            ReloadError = reloadError;
        }

        internal IReadOnlyList<CashBoxRecord> Boxes { get; private set; }
        internal Exception ReloadError { get; private set; }
    }

    internal static class CashBoxSaveWorkflow
    {
        internal static async Task<CashBoxSaveCompletion> ExecuteAsync(
            Func<Task> save,
            Func<Task<IReadOnlyList<CashBoxRecord>>> reload)
        {
            if (save == null) throw new ArgumentNullException("save");
            if (reload == null) throw new ArgumentNullException("reload");

            // An exception from save is not caught and reaches the caller, so any returned
            // completion means save ran to the end; only reload problems are captured below.
            await save();
            try
            {
                var boxes = await reload();
                // A null list is turned into an exception so it lands in ReloadError instead of
                // producing a completion with neither boxes nor an error.
                if (boxes == null) throw new InvalidOperationException("قائمة الصناديق بعد الحفظ غير متاحة.");
                return new CashBoxSaveCompletion(boxes, null);
            }
            catch (Exception ex)
            {
                return new CashBoxSaveCompletion(null, ex);
            }
        }
    }

    internal static class CashBoxWorkbook
    {
        internal static DataTable CreateExport(IReadOnlyList<CashBoxRecord> boxes)
        {
            if (boxes == null) throw new ArgumentNullException("boxes");
            var sheet = new DataTable();
            foreach (string column in new[] { "CashBoxId", "Code", "Name", "IsActive", "EmployeeId" })
            {
                sheet.Columns.Add(column);
            }
            // Lists all five column indexes under the ExcelTextColumns extended property, for
            // whichever writer reads this table's properties.
            sheet.ExtendedProperties["ExcelTextColumns"] = new[] { 0, 1, 2, 3, 4 };
            foreach (CashBoxRecord box in boxes)
            {
                // The id uses the "D" format (hyphenated hex digits). The flag is written as TRUE
                // or FALSE, which Parse accepts back. A null EmployeeId becomes an empty string,
                // which Parse reads as no cashier.
                sheet.Rows.Add(box.CashBoxId.ToString("D"), box.Code, box.Name,
                    box.IsActive ? "TRUE" : "FALSE", box.EmployeeId ?? string.Empty);
            }
            return sheet;
        }

        /// <summary>
        /// Validation is all-or-nothing: the first bad row throws and no partial list is returned.
        /// The CashBoxId column is optional, but the other four are required.
        /// </summary>
        internal static IReadOnlyList<CashBoxInput> Parse(DataTable sheet, IReadOnlyList<CashBoxRecord> saved)
        {
            if (sheet == null) throw new ArgumentNullException("sheet");
            foreach (string column in new[] { "Code", "Name", "IsActive", "EmployeeId" })
            {
                if (!sheet.Columns.Contains(column))
                    throw new InvalidOperationException("قالب الصناديق يحتاج الأعمدة: Code, Name, IsActive, EmployeeId.");
            }
            if (sheet.Rows.Count == 0 || sheet.Rows.Count > 500)
                throw new InvalidOperationException("يقبل استيراد الصناديق من 1 إلى 500 صف.");

            // ToDictionary throws if two saved records share a code that differs only in letter
            // case, because keys are compared case-insensitively.
            var savedByCode = (saved ?? new CashBoxRecord[0]).ToDictionary(item => item.Code,
                StringComparer.OrdinalIgnoreCase);
            var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var cashiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var rows = new List<CashBoxInput>();
            foreach (DataRow row in sheet.Rows)
            {
                // The code is upper-cased before the character check, so " ab-1 " becomes "AB-1"
                // and passes, while a space inside the code still fails.
                string code = Convert.ToString(row["Code"]).Trim().ToUpperInvariant();
                string name = Convert.ToString(row["Name"]).Trim();
                string cashier = Convert.ToString(row["EmployeeId"]).Trim();
                if (code.Length == 0 || code.Length > 30 || code.Any(c =>
                    !((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_')))
                    throw new InvalidOperationException("رمز صندوق Excel غير صالح.");
                if (name.Length == 0 || name.Length > 100 || name.Any(char.IsControl))
                    throw new InvalidOperationException("اسم صندوق Excel غير صالح.");
                if (cashier.Length > 50) throw new InvalidOperationException("رقم الكاشير في Excel طويل جدًا.");
                // Code uniqueness is checked for every row, but cashier uniqueness only for
                // non-empty values. Two rows with blank EmployeeId pass, while "E7" and "e7" clash
                // because the comparison ignores case.
                if (!codes.Add(code) || cashier.Length > 0 && !cashiers.Add(cashier))
                    throw new InvalidOperationException("يتكرر رمز صندوق أو رقم كاشير في ملف Excel.");

                string active = Convert.ToString(row["IsActive"]).Trim();
                bool isActive;
                // Accepts 1, TRUE or نعم as active and 0, FALSE or لا as inactive; TRUE and FALSE
                // match in any letter case, and anything else, including blank, throws.
                if (active == "1" || active.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || active == "نعم")
                    isActive = true;
                else if (active == "0" || active.Equals("FALSE", StringComparison.OrdinalIgnoreCase) || active == "لا")
                    isActive = false;
                else throw new InvalidOperationException("حالة الصندوق يجب أن تكون TRUE أو FALSE.");
                if (!isActive && cashier.Length > 0)
                    throw new InvalidOperationException("لا يمكن إسناد كاشير إلى صندوق غير نشط.");

                // An id taken from the sheet wins. A blank cell or a missing column falls back to
                // the saved record with the same code. Otherwise the id stays Guid.Empty.
                Guid id = Guid.Empty;
                if (sheet.Columns.Contains("CashBoxId"))
                {
                    string rawId = Convert.ToString(row["CashBoxId"]).Trim();
                    if (rawId.Length > 0 && !Guid.TryParse(rawId, out id))
                        throw new InvalidOperationException("معرف الصندوق في Excel غير صالح.");
                }
                CashBoxRecord existing;
                if (id == Guid.Empty && savedByCode.TryGetValue(code, out existing)) id = existing.CashBoxId;
                rows.Add(new CashBoxInput { CashBoxId = id, Code = code, Name = name,
                    IsActive = isActive, EmployeeId = cashier });
            }
            return rows;
        }
    }
}
