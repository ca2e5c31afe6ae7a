/*
 * Exercises the medicine catalog import end to end and throws InvalidOperationException at the
 * first expectation that fails. An empty template is written to XLSX and read back, both in memory
 * and through a temporary file. A filled-in table is then passed to MedicineCatalogWorkbook.Parse
 * and each validation code is provoked. Each failure case works on its own copy of a one-row base
 * table, so the cases do not affect each other. Run must be called by the host, and it returns
 * normally only when every check passes.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;

namespace telvitia
{
    internal static class MedicineCatalogWorkbookSelfTests
    {
        internal static void Run()
        {
            // The template is expected to have seven columns and no rows, and the first check
            // confirms that both survive a write and read round trip.
            var template = MedicineCatalogWorkbook.CreateTemplate();
            using (var stream = new MemoryStream())
            {
                ExcelWorkbookWriter.Write(template, "الأصناف", stream);
                // The writer leaves the position at the end of the stream, so it has to be rewound
                // or the reader would start reading at the end.
                stream.Position = 0;
                var readTemplate = ExcelWorkbookReader.Read(stream);
                if (readTemplate.Columns.Count != 7 || readTemplate.Rows.Count != 0)
                {
                    throw new InvalidOperationException("ملف قالب الأصناف الفارغ لم يُفتح بأعمدته المطلوبة.");
                }
            }

            // The seven values follow the template's column order and there is no quantity column,
            // so the preview is expected to give this medicine a quantity of zero.
            template.Rows.Add("باراسيتامول 500 mg", "6281234567890", "10", "15", "2026-01-01", "2027-01-01", "شركة الدواء");
            var preview = MedicineCatalogWorkbook.Parse(template);
            if (!preview.IsValid || preview.Medicines.Count != 1 || preview.Medicines[0].Quantity != 0)
            {
                throw new InvalidOperationException("معاينة قالب الأصناف لم تنتج تعريفًا صحيحًا برصيد صفر.");
            }

            // The "N" format gives 32 hex digits with no hyphens, which keeps the name unique.
            // FileMode.CreateNew throws instead of overwriting if the file already exists.
            var filePath = Path.Combine(Path.GetTempPath(), "pharmacy-catalog-import-" + Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                // The using block closes the writer before Read opens the same path, which
                // releases the FileShare.None lock. The Arabic name is then compared to confirm
                // that text encoding survives the file path.
                using (var stream = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    ExcelWorkbookWriter.Write(template, "الأصناف", stream);
                }
                var fileBackedPreview = MedicineCatalogWorkbook.Read(filePath);
                if (!fileBackedPreview.IsValid || fileBackedPreview.Medicines.Count != 1 ||
                    fileBackedPreview.Medicines[0].MedName != "باراسيتامول 500 mg")
                {
                    throw new InvalidOperationException("مسار ملف XLSX لم يحافظ على بيانات الصنف العربية.");
                }
            }
            finally
            {
                // Cleanup runs whether the check passed or threw, so no temporary workbook is left
                // behind.
                if (File.Exists(filePath)) File.Delete(filePath);
            }

            // Adding a quantity column with a nonzero value must make the table invalid, because
            // stock is never imported through the catalog.
            template.Columns.Add("الكمية");
            template.Rows[0]["الكمية"] = "3";
            if (MedicineCatalogWorkbook.Parse(template).IsValid)
            {
                throw new InvalidOperationException("قالب الأصناف قبل استيراد رصيدًا مباشرًا.");
            }
            // The quantity is reset to zero so the only remaining fault is the second row's
            // barcode, which repeats the first row's barcode. The new row has eight values because
            // the quantity column is now present.
            template.Rows[0]["الكمية"] = "0";
            template.Rows.Add("دواء آخر", "6281234567890", "10", "15", "2026-01-01", "2027-01-01", "شركة الدواء", "0");
            if (MedicineCatalogWorkbook.Parse(template).IsValid)
            {
                throw new InvalidOperationException("قالب الأصناف قبل باركودًا مكررًا.");
            }

            var requiredFieldsOnly = MedicineCatalogWorkbook.CreateTemplate();
            requiredFieldsOnly.Rows.Add("باراسيتامول 500 mg", "6281234567890", "10", "15", "2026-01-01", "2027-01-01", "شركة الدواء");
            // A template with no rows at all is expected to fail with RowCount. A single blank row
            // fails differently, as checked at the end of Run.
            CheckIssue(MedicineCatalogWorkbook.CreateTemplate(),
                MedicineCatalogValidationCode.RowCount,
                "يجب أن يحتوي الملف من 1 إلى 2,000 صف صنف.",
                "The file must contain 1 to 2,000 medicine rows.");
            // Copy gives an independent table, so removing a column here leaves requiredFieldsOnly
            // untouched for the later cases.
            var missingColumn = requiredFieldsOnly.Copy();
            missingColumn.Columns.Remove("الباركود");
            CheckIssue(missingColumn,
                MedicineCatalogValidationCode.MissingColumn,
                "العمود المطلوب مفقود: الباركود",
                "Missing required column: Barcode");
            var duplicateColumn = requiredFieldsOnly.Copy();
            // Adding a column named MedName is expected to count as a second column for the
            // medicine name already present, which produces DuplicateColumn.
            duplicateColumn.Columns.Add("MedName");
            CheckIssue(duplicateColumn,
                MedicineCatalogValidationCode.DuplicateColumn,
                "يوجد عمود مكرر: MedName",
                "Duplicate column: MedName");
            var requiredFieldFailure = requiredFieldsOnly.Copy();
            // The expected messages number the first data row as row 2.
            requiredFieldFailure.Rows[0]["اسم الدواء"] = string.Empty;
            CheckIssue(requiredFieldFailure,
                MedicineCatalogValidationCode.RequiredFields,
                "السطر 2: اسم الصنف والباركود والشركة مطلوبة ضمن حدود الطول المسموحة.",
                "Row 2: Medicine name, barcode and company are required within the allowed lengths.");
            var priceFailure = requiredFieldsOnly.Copy();
            priceFailure.Rows[0]["سعر الشراء"] = "0";
            CheckIssue(priceFailure,
                MedicineCatalogValidationCode.PositivePrices,
                "السطر 2: سعر الشراء والبيع يجب أن يكونا رقمين صحيحين موجبين.",
                "Row 2: Purchase and sale prices must be positive whole numbers.");
            var dateFailure = requiredFieldsOnly.Copy();
            // Setting the expiry earlier than the production date is expected to fail with
            // InvalidDates.
            dateFailure.Rows[0]["تاريخ الانتهاء"] = "2025-01-01";
            CheckIssue(dateFailure,
                MedicineCatalogValidationCode.InvalidDates,
                "السطر 2: استخدم تاريخ إنتاج وانتهاء صحيحًا بصيغة yyyy-MM-dd.",
                "Row 2: Enter valid production and expiry dates in yyyy-MM-dd format.");
            var productionDateFailure = requiredFieldsOnly.Copy();
            // This production date falls one day before 1900 begins. It must be reported with its
            // own code, ProductionDateBefore1900, rather than as InvalidDates.
            productionDateFailure.Rows[0]["تاريخ الإنتاج"] = "1899-12-31";
            CheckIssue(productionDateFailure,
                MedicineCatalogValidationCode.ProductionDateBefore1900,
                "السطر 2: تاريخ الإنتاج يجب أن يكون من سنة 1900 أو بعدها.",
                "Row 2: Production date must be in 1900 or later.");
            var stockFailure = requiredFieldsOnly.Copy();
            stockFailure.Columns.Add("الكمية");
            stockFailure.Rows[0]["الكمية"] = "3";
            CheckIssue(stockFailure,
                MedicineCatalogValidationCode.NonzeroQuantity,
                "السطر 2: لا يُستورد رصيد؛ أدخل الكمية عبر شراء أو رصيد افتتاحي موثق.",
                "Row 2: Stock is not imported; enter quantity through a documented purchase or opening balance.");
            // The added row repeats the barcode under a different name. The first issue must carry
            // row number 3 and the English text.
            var duplicate = requiredFieldsOnly.Copy();
            duplicate.Rows.Add("دواء آخر", "6281234567890", "10", "15", "2026-01-01", "2027-01-01", "شركة الدواء");
            var duplicatePreview = MedicineCatalogWorkbook.Parse(duplicate);
            if (duplicatePreview.IsValid ||
                duplicatePreview.Issues.Count == 0 ||
                duplicatePreview.Issues[0].Code != MedicineCatalogValidationCode.DuplicateMedicine ||
                duplicatePreview.Issues[0].RowNumber != 3 ||
                duplicatePreview.Issues[0].Format(true) != "Row 3: Medicine name or barcode is duplicated in the file.")
            {
                throw new InvalidOperationException("تكرار الصنف لم يحتفظ برقم السطر أو رسالة اللغة الثانية.");
            }

            var boundary = MedicineCatalogWorkbook.CreateTemplate();
            // The names and barcodes both carry the index, so the 2,000 rows are all unique and
            // only the row count is being tested at this exact limit.
            for (var index = 0; index < 2000; index += 1)
            {
                boundary.Rows.Add("دواء " + index.ToString(CultureInfo.InvariantCulture),
                                  "QA-BC-" + index.ToString(CultureInfo.InvariantCulture),
                                  "10",
                                  "15",
                                  "2026-01-01",
                                  "2027-01-01",
                                  "شركة الدواء");
            }
            var boundaryPreview = MedicineCatalogWorkbook.Parse(boundary);
            if (!boundaryPreview.IsValid || boundaryPreview.Medicines.Count != 2000)
            {
                throw new InvalidOperationException("حد استيراد الأصناف 2,000 صف رفض ملفًا صالحًا.");
            }
            // One extra row, making 2,001, must turn the result invalid with RowCount as the first
            // issue.
            boundary.Rows.Add("دواء زائد", "QA-BC-EXTRA", "10", "15", "2026-01-01", "2027-01-01", "شركة الدواء");
            var overLimitPreview = MedicineCatalogWorkbook.Parse(boundary);
            if (overLimitPreview.IsValid || overLimitPreview.Issues[0].Code != MedicineCatalogValidationCode.RowCount)
            {
                throw new InvalidOperationException("حد استيراد الأصناف تجاوز 2,000 صف دون رفض.");
            }

            var empty = MedicineCatalogWorkbook.CreateTemplate();
            // NewRow leaves every field empty, so the table has one row but nothing importable,
            // and the expected code is NoRows rather than RowCount.
            empty.Rows.Add(empty.NewRow());
            CheckIssue(empty,
                MedicineCatalogValidationCode.NoRows,
                "لا توجد صفوف أصناف قابلة للاستيراد.",
                "No medicine rows can be imported.");
        }

        /// <summary>
        /// Parses the table and requires four things: the first issue has the expected code,
        /// Errors[0] equals the Arabic text, Format(false) gives the same Arabic text, and
        /// Format(true) gives the English text. The Format flag therefore selects the second
        /// language.
        /// </summary>
        private static void CheckIssue(DataTable table,
                                       MedicineCatalogValidationCode expectedCode,
                                       string arabic,
                                       string english)
        {
            var preview = MedicineCatalogWorkbook.Parse(table);
            if (preview.IsValid ||
                preview.Issues.Count == 0 ||
                preview.Issues[0].Code != expectedCode ||
                preview.Errors[0] != arabic ||
                preview.Issues[0].Format(false) != arabic ||
                preview.Issues[0].Format(true) != english)
            {
                throw new InvalidOperationException("تعذر مطابقة رمز التحقق ورسائله للغتين: " + expectedCode);
            }
        }
    }
}
