/*
 * Validates a batch of new medicine definitions and passes it to the import repository. ImportNew
 * first checks the caller: the trimmed user name must be 1 to 200 characters, the role must pass
 * IsManagerRole, and the optional canManage delegate must agree when it is supplied. It then
 * checks the row count and rebuilds each row with trimmed text and date-only values. Any bad row
 * throws before the repository is called. Otherwise the rebuilt list and a fresh actor go to the
 * repository, and its result is returned unchanged.
 */
using System;
using System.Collections.Generic;
namespace PharmacyManagement.Application
{
    /// <summary>
    /// Counts filled in by the repository; the service returns the object without touching it.
    /// </summary>
    public sealed class MedicineCatalogImportResult
    {
        public int Created { get; set; }
        public int SkippedExisting { get; set; }
    }

    public sealed class MedicineCatalogImportService : IMedicineCatalogImportService
    {
        private readonly IMedicineCatalogImportRepository repository;
        private readonly Func<OperationActor, bool> canManage;

        public MedicineCatalogImportService(IMedicineCatalogImportRepository repository,
            Func<OperationActor, bool> canManage = null)
        {
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
            // When this is null, only the fixed role-name check controls access.
            this.canManage = canManage;
        }

        public MedicineCatalogImportResult ImportNew(IReadOnlyList<MedicineRecord> medicines,
            OperationActor actor)
        {
            var userName = (actor == null ? string.Empty : actor.UserName ?? string.Empty).Trim();
            var userRole = (actor == null ? string.Empty : actor.UserRole ?? string.Empty).Trim();
            // A null actor or null fields become empty strings, so they fail the length test
            // instead of throwing. The delegate receives a trimmed copy, not the caller's object.
            if (userName.Length == 0 || userName.Length > 200 || !IsManagerRole(userRole)
                || (canManage != null && !canManage(new OperationActor
                {
                    UserName = userName,
                    UserRole = userRole
                })))
                throw new UnauthorizedAccessException(
                    "استيراد تعريفات الأصناف متاح للمدير فقط.");
            // Only 1 to 2,000 rows are accepted; an empty list is refused rather than treated as
            // nothing to do.
            if (medicines == null || medicines.Count == 0 || medicines.Count > 2000)
                throw new InvalidOperationException(
                    "ملف الأصناف يجب أن يحتوي من 1 إلى 2,000 صف.");

            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var barcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var normalized = new List<MedicineRecord>(medicines.Count);
            foreach (var source in medicines)
            {
                if (source == null) throw new InvalidOperationException("يوجد صف صنف فارغ.");
                // Text fields are trimmed and length-checked by Required. Dates keep only the day,
                // so 10:30 on some day becomes 00:00 of that day before the date rules below run.
                var row = new MedicineRecord
                {
                    MedName = Required(source.MedName, 200, "اسم الصنف"),
                    Barcode = Required(source.Barcode, 100, "الباركود"),
                    CompanyName = Required(source.CompanyName, 200, "الشركة المصنعة"),
                    BuyingPrice = source.BuyingPrice,
                    SellingPrice = source.SellingPrice,
                    Quantity = source.Quantity,
                    ProductionDate = source.ProductionDate.Date,
                    ExpiryDate = source.ExpiryDate.Date
                };
                // Definitions never carry stock, so any nonzero quantity, positive or negative,
                // rejects the whole file.
                if (row.Quantity != 0)
                    throw new InvalidOperationException(
                        "استيراد تعريف الصنف لا ينشئ رصيدًا؛ أدخل الكميات عبر شراء أو رصيد افتتاحي موثق.");
                if (row.BuyingPrice <= 0 || row.SellingPrice <= 0)
                    throw new InvalidOperationException("أسعار الصنف يجب أن تكون موجبة.");
                // Expiry must be strictly after production, so a production and expiry on the same
                // day fail here.
                if (row.ProductionDate.Year < 1900 || row.ExpiryDate <= row.ProductionDate)
                    throw new InvalidOperationException("تاريخا إنتاج وانتهاء الصنف غير صالحين.");
                // Both sets ignore case, so "ABC" and "abc" count as the same name. Duplicates are
                // checked only within this file, and the name test runs before the barcode test.
                if (!names.Add(row.MedName) || !barcodes.Add(row.Barcode))
                    throw new InvalidOperationException("يوجد اسم صنف أو باركود مكرر داخل ملف الاستيراد.");
                normalized.Add(row);
            }
            return repository.ImportNew(normalized, new OperationActor
            {
                UserName = userName,
                UserRole = userRole
            });
        }

        /// <summary>
        /// Null counts as empty; the trimmed value must be 1 to maximum characters long.
        /// </summary>
        private static string Required(string value, int maximum, string field)
        {
            var result = (value ?? string.Empty).Trim();
            if (result.Length == 0 || result.Length > maximum)
                throw new InvalidOperationException(field + " مطلوب وبحد أقصى " + maximum + " حرف.");
            return result;
        }

        private static bool IsManagerRole(string role)
        {
            // The English role names match ignoring case, while the three Arabic role names need
            // exact ordinal equality.
            return string.Equals(role, "Manager", StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, "Admin", StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, "Administrator", StringComparison.OrdinalIgnoreCase)
                || role == "مدير" || role == "مسؤول" || role == "ادمن";
        }
    }
}
