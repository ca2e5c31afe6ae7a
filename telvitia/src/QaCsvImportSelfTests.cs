/*
 * Self-tests for the import preview and medicine catalog import: each check throws at the first
 * failure, and a line is printed to the console only when a whole run passes. RunAll checks
 * validation messages in memory first, then writes temporary CSV and XLSX files and previews them
 * through QaCsvImportService. RunMedicineCatalogRollback runs only against the
 * PharmacyManagement_qa database, imports one workbook row through a wrapper repository, and
 * compares medicine and audit row counts before and after.
 * RunMedicineCatalogCommittedOnOwnedRestore needs a temporary restore whose name and extended
 * property carry the owner token. It then drives the real catalog form, reading its private fields
 * through reflection and confirming dialogs with a timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    /// <summary>
    /// Holds only static test entry points and helpers, so it keeps no state between runs apart
    /// from the temporary files and session each method creates and removes.
    /// </summary>
    internal static class QaCsvImportSelfTests
    {
        /// <summary>
        /// Used by the confirmation timer to find the window that holds focus after the approve
        /// button is clicked.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Copies at most maxCount characters of the window's class name into the builder and
        /// returns the number copied, or zero on failure; the tick handler only acts when this is
        /// above zero.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int GetClassName(
            IntPtr window,
            StringBuilder className,
            int maxCount);

        /// <summary>
        /// One temporary path is reused for every CSV case, each WriteAllText overwriting the last,
        /// so the cases must run in sequence. A failed Require throws and skips every later case,
        /// but the finally block still removes both files.
        /// </summary>
        internal static void RunAll()
        {
            VerifyValidationPresentation();
            // The "N" format gives 32 hex digits with no hyphens, so concurrent runs get distinct
            // file names.
            string temp = Path.Combine(
                Path.GetTempPath(),
                "pharmacy-qa-import-" + Guid.NewGuid().ToString("N") + ".csv");
            // Shares the CSV's GUID base, so ".../pharmacy-qa-import-abc.csv" becomes
            // ".../pharmacy-qa-import-abc.xlsx" and both files are found by the same cleanup.
            string workbook = Path.ChangeExtension(temp, ".xlsx");
            try
            {
                // Baseline company case: one header line and one data row, both ending in CRLF;
                // the preview must be valid and hold exactly one row, so the header is not counted
                // as data.
                File.WriteAllText(
                    temp,
                    "CompanyId,CompanyName,Phone,Address\r\n" +
                    "QA-C01,شركة الاختبار,700000000,عدن\r\n");
                QaCsvImportPreview companies =
                    QaCsvImportService.Preview(
                        QaCsvImportKind.Companies,
                        temp);
                Require(
                    companies.IsValid &&
                    companies.Rows.Rows.Count == 1,
                    "فشل تحليل CSV الشركات.");

                // Medicine header order here is the same as medicineHeaders below, and dates use
                // the dashed yyyy-MM-dd form.
                File.WriteAllText(
                    temp,
                    "MedicineName,Barcode,BuyPrice,SellPrice,Quantity,ProductionDate,ExpiryDate,Company\r\n" +
                    "دواء الاختبار,6281234567890,10,15,3,2026-01-01,2027-01-01,شركة الاختبار\r\n");
                QaCsvImportPreview medicines =
                    QaCsvImportService.Preview(
                        QaCsvImportKind.Medicines,
                        temp);
                Require(
                    medicines.IsValid &&
                    medicines.Rows.Rows.Count == 1,
                    "فشل تحليل CSV الأدوية.");

                // Quoted fields follow CSV quoting: doubled quotes inside quotes become one quote,
                // and the quoted address contains a CRLF. The row only parses as one record if the
                // line break is kept inside the field.
                File.WriteAllText(
                    temp,
                    "CompanyId,CompanyName,Phone,Address\r\n" +
                    "QA-C02,\"شركة \"\"الاختبار\"\"\",700000001,\"عدن\r\nالمنصورة\"\r\n");
                QaCsvImportPreview multiline =
                    QaCsvImportService.Preview(
                        QaCsvImportKind.Companies,
                        temp);
                // Only the address is compared; it must still contain the text that came after the
                // embedded line break, which shows the field was not split across two records.
                Require(
                    multiline.IsValid &&
                    Convert.ToString(multiline.Rows.Rows[0]["address"])
                        .Contains("المنصورة"),
                    "فشل تحليل حقل CSV متعدد الأسطر.");

                // Same row as the valid medicine case but with slash-separated dates, which the
                // preview must accept as the unambiguous yyyy/MM/dd form.
                File.WriteAllText(
                    temp,
                    "MedicineName,Barcode,BuyPrice,SellPrice,Quantity,ProductionDate,ExpiryDate,Company\r\n" +
                    "دواء الاختبار,6281234567890,10,15,3,2026/01/01,2027/01/01,شركة الاختبار\r\n");
                Require(
                    QaCsvImportService.Preview(
                        QaCsvImportKind.Medicines,
                        temp).IsValid,
                    "يجب قبول تاريخ CSV غير الملتبس بصيغة yyyy/MM/dd.");

                // Two company rows with the same identifier; the whole preview must become
                // invalid, not just the second row skipped.
                File.WriteAllText(
                    temp,
                    "CompanyId,CompanyName,Phone,Address\r\n" +
                    "QA-C01,شركة,700,عدن\r\n" +
                    "QA-C01,شركة,700,عدن\r\n");
                Require(
                    !QaCsvImportService.Preview(
                        QaCsvImportKind.Companies,
                        temp).IsValid,
                    "يجب رفض التكرار داخل ملف CSV.");

                // Names differ but the barcode repeats, so the rejection can only come from the
                // barcode rule; quantity 0 is used because zero is an allowed stock value.
                File.WriteAllText(
                    temp,
                    "MedicineName,Barcode,BuyPrice,SellPrice,Quantity,ProductionDate,ExpiryDate,Company\r\n" +
                    "دواء أول,6281234567890,10,15,0,2026-01-01,2027-01-01,شركة الاختبار\r\n" +
                    "دواء ثان,6281234567890,10,15,0,2026-01-01,2027-01-01,شركة الاختبار\r\n");
                Require(
                    !QaCsvImportService.Preview(
                        QaCsvImportKind.Medicines,
                        temp).IsValid,
                    "يجب رفض الباركود المكرر داخل ملف الأصناف قبل بدء المعاملة.");

                // Excel round trip: the same medicine row is written to a real workbook and read
                // back through PreviewExcel, so the reader is checked against the writer's output.
                string[] medicineHeaders = new string[]
                {
                    "MedicineName",
                    "Barcode",
                    "BuyPrice",
                    "SellPrice",
                    "Quantity",
                    "ProductionDate",
                    "ExpiryDate",
                    "Company"
                };
                // Columns are added by name only, so every cell is stored as text just as it would
                // arrive from a CSV.
                DataTable source = new DataTable();
                foreach (string header in medicineHeaders)
                {
                    source.Columns.Add(header);
                }
                source.Rows.Add(
                    "دواء الاختبار",
                    "6281234567890",
                    "10",
                    "15",
                    "3",
                    "2026-01-01",
                    "2027-01-01",
                    "شركة الاختبار");
                // CreateNew throws if the file already exists rather than overwriting it, and the
                // using block closes the stream before PreviewExcel opens the same file.
                using (FileStream output = new FileStream(
                    workbook,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None))
                {
                    ExcelWorkbookWriter.Write(
                        source,
                        "الأدوية",
                        output);
                }

                // The Arabic name must come back unchanged in the preview's "name" column, which
                // covers text encoding through the workbook.
                QaCsvImportPreview rich =
                    QaCsvImportService.PreviewExcel(
                        QaCsvImportKind.Medicines,
                        workbook);
                Require(
                    rich.IsValid &&
                    rich.Rows.Rows.Count == 1 &&
                    Convert.ToString(
                        rich.Rows.Rows[0]["name"]) == "دواء الاختبار",
                    "فشلت معاينة استيراد Excel العربية.");
            }
            finally
            {
                // Exists checks are needed because a failure before the workbook step leaves no
                // .xlsx file to delete.
                if (File.Exists(temp)) File.Delete(temp);
                if (File.Exists(workbook)) File.Delete(workbook);
            }
        }

        /// <summary>
        /// Every check runs under both ar-SA and en-US as the thread's current culture, using
        /// PreviewRecords with in-memory rows, so no file or SQL is touched. The same expected
        /// strings are used in both passes, so any culture-dependent formatting of messages or row
        /// numbers fails the test.
        /// </summary>
        private static void VerifyValidationPresentation()
        {
            // Saved so the finally block can restore the caller's culture even when a check
            // throws.
            CultureInfo original =
                Thread.CurrentThread.CurrentCulture;
            try
            {
                foreach (string cultureName in new string[]
                {
                    "ar-SA",
                    "en-US"
                })
                {
                    // Only CurrentCulture is switched; the UI culture is left as it was.
                    Thread.CurrentThread.CurrentCulture =
                        new CultureInfo(cultureName);
                    string[] companyHeader = new string[]
                    {
                        "CompanyId",
                        "CompanyName",
                        "Phone",
                        "Address"
                    };
                    string[] medicineHeader = new string[]
                    {
                        "MedicineName",
                        "Barcode",
                        "BuyPrice",
                        "SellPrice",
                        "Quantity",
                        "ProductionDate",
                        "ExpiryDate",
                        "Company"
                    };

                    // The identifier contains "{0}" braces; if a message were built by passing the
                    // data value as a format string, the braces would be replaced or would throw,
                    // so matching them verbatim proves the value is inserted as plain data.
                    QaCsvImportPreview duplicate =
                        QaCsvImportService.PreviewRecords(
                            QaCsvImportKind.Companies,
                            new List<string[]>
                            {
                                companyHeader,
                                new string[]
                                {
                                    "حفظ{0} / Save",
                                    "شركة",
                                    "700",
                                    "عدن"
                                },
                                new string[]
                                {
                                    "حفظ{0} / Save",
                                    "شركة",
                                    "700",
                                    "عدن"
                                }
                            });
                    // Row numbering counts the header as row 1, so the second data row is "Row 3".
                    // Errors holds the Arabic text, DisplayErrors(true) the English text, and
                    // DisplayErrors(false) must equal Errors exactly. The raw id in Rows[1] must
                    // keep its braces.
                    Require(
                        !duplicate.IsValid &&
                        duplicate.Errors.Single() ==
                            "السطر 3: يوجد تكرار داخل الملف: حفظ{0} / Save" &&
                        duplicate.DisplayErrors(true).Single() ==
                            "Row 3: Duplicate entry in the file: حفظ{0} / Save" &&
                        duplicate.DisplayErrors(false).SequenceEqual(duplicate.Errors) &&
                        Convert.ToString(duplicate.Rows.Rows[1]["id"]) == "حفظ{0} / Save",
                        "Structured duplicate presentation changed Arabic errors or raw identifier braces.");

                    // Each case changes one field of an otherwise valid row (name, barcode B,
                    // prices 10 and 15, quantity 0, dates 2026 to 2027, company), and case i pairs
                    // with expectedMessages[i]. For example, the last case sets production to
                    // 2028-01-01, after its 2027-01-01 expiry.
                    string[][] rowCases = new string[][]
                    {
                        new string[]
                        {
                            "", "B", "10", "15", "0",
                            "2026-01-01", "2027-01-01", "شركة"
                        },
                        new string[]
                        {
                            "دواء", "", "10", "15", "0",
                            "2026-01-01", "2027-01-01", "شركة"
                        },
                        new string[]
                        {
                            "دواء", "B", "0", "15", "0",
                            "2026-01-01", "2027-01-01", "شركة"
                        },
                        new string[]
                        {
                            "دواء", "B", "10", "0", "0",
                            "2026-01-01", "2027-01-01", "شركة"
                        },
                        new string[]
                        {
                            "دواء", "B", "10", "15", "-1",
                            "2026-01-01", "2027-01-01", "شركة"
                        },
                        new string[]
                        {
                            "دواء", "B", "10", "15", "0",
                            "2028-01-01", "2027-01-01", "شركة"
                        }
                    };
                    // Order must match rowCases. An empty medicine name reports a missing row
                    // identifier, and an empty barcode reports the combined barcode-and-company
                    // message.
                    string[] expectedMessages = new string[]
                    {
                        "A row identifier is required.",
                        "Barcode and company are required.",
                        "Purchase price must be positive.",
                        "Selling price must be positive.",
                        "Quantity must be zero or greater.",
                        "Production or expiry dates are invalid. Use yyyy-MM-dd or yyyy/MM/dd."
                    };
                    // Each case is previewed alone under the header, so its single error is always
                    // prefixed "Row 2".
                    for (int i = 0; i < rowCases.Length; i++)
                    {
                        QaCsvImportPreview preview =
                            QaCsvImportService.PreviewRecords(
                                QaCsvImportKind.Medicines,
                                new List<string[]>
                                {
                                    medicineHeader,
                                    rowCases[i]
                                });
                        // Single() also fails if a case triggers more than one error, and the
                        // index in the failure text shows which case broke.
                        Require(
                            !preview.IsValid &&
                            preview.DisplayErrors(true).Single() ==
                                "Row 2: " + expectedMessages[i],
                            "Validation rule or English row message changed: " +
                            i.ToString());
                    }

                    // Braces in a duplicate barcode must survive into the message in the same way
                    // as the company identifier above.
                    QaCsvImportPreview duplicateBarcode =
                        QaCsvImportService.PreviewRecords(
                            QaCsvImportKind.Medicines,
                            new List<string[]>
                            {
                                medicineHeader,
                                new string[]
                                {
                                    "أ", "حفظ{0} / Save", "10", "15", "0",
                                    "2026-01-01", "2027-01-01", "شركة"
                                },
                                new string[]
                                {
                                    "ب", "حفظ{0} / Save", "10", "15", "0",
                                    "2026-01-01", "2027-01-01", "شركة"
                                }
                            });
                    // Only the English message is compared; IsValid is not checked for this case.
                    Require(
                        duplicateBarcode.DisplayErrors(true).Single() ==
                            "Row 3: Duplicate barcode in the file: " +
                            "حفظ{0} / Save",
                        "Barcode values must remain verbatim.");

                    // Header only, with Phone left out and no data rows, so the error is about the
                    // column and carries no row prefix.
                    QaCsvImportPreview missingColumn =
                        QaCsvImportService.PreviewRecords(
                            QaCsvImportKind.Companies,
                            new List<string[]>
                            {
                                new string[]
                                {
                                    "CompanyId",
                                    "CompanyName",
                                    "Address"
                                }
                            });
                    // The column caption appears as the raw header name inside an English
                    // sentence.
                    Require(
                        missingColumn.DisplayErrors(true).Single() ==
                            "Required column is missing: Phone",
                        "Missing-column captions must be translated separately from data.");

                    // An empty record list (no header at all) must produce exactly one error, in
                    // Arabic in Errors and in English through DisplayErrors(true).
                    QaCsvImportPreview empty =
                        QaCsvImportService.PreviewRecords(
                            QaCsvImportKind.Companies,
                            new List<string[]>());
                    Require(
                        empty.Errors.Single() == "الملف فارغ." &&
                        empty.DisplayErrors(true).Single() ==
                            "The file is empty.",
                        "Empty-file error changed.");
                }
            }
            finally
            {
                // Restored in finally so a failed check does not leave the thread in the last test
                // culture.
                Thread.CurrentThread.CurrentCulture = original;
            }

            // Printed only after both culture passes complete without throwing.
            Console.WriteLine(
                "PASS structured import validation: ar-SA/en-US, Arabic " +
                "compatibility, required fields/prices/quantity/dates, " +
                "duplicates/missing columns/empty and raw braces; no SQL/files.");
        }

        /// <summary>
        /// Imports one catalog row through a repository wrapper, then checks that no medicine or
        /// audit row remains. The order is: guard the target database, verify the backup, take
        /// baseline counts, write and read the workbook, import, then recount.
        /// </summary>
        internal static void RunMedicineCatalogRollback(string backupPath)
        {
            DatabaseConnectionProfile profile =
                Database.GetConnectionProfile();
            // Both conditions must hold: the connection profile must be forced by the build and
            // must name exactly PharmacyManagement_qa.
            if (!RuntimeSettingsStore.IsBuildConnectionProfileForced ||
                profile.DatabaseName != "PharmacyManagement_qa")
            {
                throw new InvalidOperationException(
                    "استيراد كتالوج QA يتطلب حزمة متصلة حصرًا بقاعدة PharmacyManagement_qa.");
            }

            string company;
            long medicinesBefore;
            long auditBefore;
            using (SqlConnection connection = Database.CreateConnection())
            {
                connection.Open();
                // Called before any data is read or imported, so a failed backup check stops the
                // run before anything is written.
                QaTaxPolicySelfTests.VerifyBackup(connection, backupPath);
                // TOP (1) ordered by name picks a deterministic existing company for the template
                // row. An empty table gives a null scalar, which Convert.ToString turns into an
                // empty string, and the whitespace check below rejects it.
                using (SqlCommand command = new SqlCommand(
                    "SELECT TOP (1) CompName FROM dbo.CompanyTb1 ORDER BY CompName;",
                    connection))
                {
                    company = Convert.ToString(command.ExecuteScalar());
                }
                if (string.IsNullOrWhiteSpace(company))
                {
                    throw new InvalidOperationException(
                        "لا توجد شركة QA صالحة لقالب الصنف.");
                }

                // COUNT_BIG returns bigint, read as long; these counts are the baseline that the
                // after-import counts must match exactly.
                medicinesBefore = Scalar(
                    connection,
                    "SELECT COUNT_BIG(*) FROM dbo.MedicineTb1;");
                auditBefore = Scalar(
                    connection,
                    "SELECT COUNT_BIG(*) FROM dbo.AuditLogTb;");
            }

            // A GUID suffix keeps name and barcode unique per run. The barcode is "QA-XLSX-" (8
            // characters) plus 20 hex digits, 28 in total, so the lookup after import cannot match
            // older data.
            string name = "دواء تحقق XLSX " + Guid.NewGuid().ToString("N");
            string barcode = "QA-XLSX-" +
                Guid.NewGuid().ToString("N").Substring(0, 20);
            string path = Path.Combine(
                Path.GetTempPath(),
                "pharmacy-qa-catalog-import-" +
                Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                // The template row carries seven values and no quantity, and the read-back below
                // requires Quantity 0. Dates are formatted with the invariant culture, production
                // 10 days ago and expiry one year ahead, so the text does not depend on the thread
                // culture.
                using (DataTable template = MedicineCatalogWorkbook.CreateTemplate())
                {
                    template.Rows.Add(
                        name,
                        barcode,
                        "10",
                        "15",
                        DateTime.Today.AddDays(-10)
                            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        DateTime.Today.AddYears(1)
                            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        company);
                    using (FileStream output = new FileStream(
                        path,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None))
                    {
                        // The sheet takes the template's own table name, so
                        // MedicineCatalogWorkbook.Read sees the layout it created.
                        ExcelWorkbookWriter.Write(
                            template,
                            template.TableName,
                            output);
                    }
                }

                MedicineCatalogWorkbookPreview preview =
                    MedicineCatalogWorkbook.Read(path);
                // The preview must be valid with exactly one medicine whose name survived the file
                // and whose quantity is zero.
                if (!preview.IsValid ||
                    preview.Medicines.Count != 1 ||
                    preview.Medicines[0].MedName != name ||
                    preview.Medicines[0].Quantity != 0)
                {
                    throw new InvalidOperationException(
                        "لم يحافظ ملف XLSX الحقيقي على تعريف الصنف أو قاعدة الرصيد الصفري.");
                }

                // SqlMedicineRepository receives the Database.CreateConnection method itself
                // rather than an open connection, and the wrapper routes the service's ImportNew
                // to VerifyQaImportRollback.
                MedicineCatalogImportService service =
                    new MedicineCatalogImportService(
                        new QaRollbackMedicineCatalogRepository(
                            new SqlMedicineRepository(Database.CreateConnection, null)),
                        null);
                // The actor is given the Manager role.
                MedicineCatalogImportResult result = service.ImportNew(
                    preview.Medicines,
                    new OperationActor
                    {
                        UserName = "QA XLSX verifier",
                        UserRole = "Manager"
                    });
                // The import must report one created medicine and no skipped existing names;
                // anything else throws before the database recount.
                if (result.Created != 1 || result.SkippedExisting != 0)
                {
                    throw new InvalidOperationException(
                        "خدمة تعريف الأصناف لم تنفذ إضافة الصنف التجريبية داخل معاملة QA.");
                }
            }
            finally
            {
                // The temporary workbook is removed even when the import throws.
                if (File.Exists(path)) File.Delete(path);
            }

            // Fresh connection after the import; the run passes only when neither the name nor the
            // barcode exists and both table totals equal their baselines. Because whole-table
            // counts are compared, rows written by other sessions in the meantime also fail the
            // check.
            using (SqlConnection connection = Database.CreateConnection())
            {
                connection.Open();
                long medicinesAfter = Scalar(
                    connection,
                    "SELECT COUNT_BIG(*) FROM dbo.MedicineTb1;");
                long auditAfter = Scalar(
                    connection,
                    "SELECT COUNT_BIG(*) FROM dbo.AuditLogTb;");
                using (SqlCommand command = new SqlCommand(
                    "SELECT COUNT_BIG(*) FROM dbo.MedicineTb1 " +
                    "WHERE MedName=@Name OR Barcode=@Barcode;",
                    connection))
                {
                    // Typed parameters with fixed sizes of 200 and 100 characters carry the
                    // generated name and barcode.
                    command.Parameters.Add("@Name", SqlDbType.NVarChar, 200)
                        .Value = name;
                    command.Parameters.Add("@Barcode", SqlDbType.NVarChar, 100)
                        .Value = barcode;
                    if (Convert.ToInt64(command.ExecuteScalar()) != 0 ||
                        medicinesAfter != medicinesBefore ||
                        auditAfter != auditBefore)
                    {
                        throw new InvalidOperationException(
                            "اختبار استيراد كتالوج QA ترك صفًا أو سجل تدقيق دائمًا.");
                    }
                }
            }

            Console.WriteLine(
                "PASS: physical Arabic XLSX catalog file parsed, manager service and SQL insert executed, transaction rolled back; medicine/audit rows unchanged.");
        }

        /// <summary>
        /// Commits a real import through the actual form, so data does persist. The guards limit
        /// this to a temporary restore whose owner token matches both the database name and a
        /// database-level property.
        /// </summary>
        internal static void RunMedicineCatalogCommittedOnOwnedRestore(
            string backupPath,
            string ownerToken)
        {
            // The name must be "PharmacyRestore_", 14 digits, "_", 32 hex digits and "_qa",
            // matched ignoring case. A null name becomes an empty string and fails the match.
            Match owned = Regex.Match(
                Database.GetConnectionProfile().DatabaseName ?? string.Empty,
                @"^PharmacyRestore_(?<time>\d{14})_(?<token>[0-9a-f]{32})_qa$",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            // The token group is compared to ownerToken ignoring case. Since the pattern requires
            // 32 hex digits, a passing ownerToken is never empty.
            if (!RuntimeSettingsStore.IsBuildConnectionProfileForced ||
                !owned.Success ||
                !string.Equals(
                    owned.Groups["token"].Value,
                    ownerToken,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "استيراد الصنف المعتمد يتطلب نسخة QA مؤقتة يطابق رمز ملكيتها اسم القاعدة.");
            }
            // The backup file must exist before any connection is opened.
            if (string.IsNullOrWhiteSpace(backupPath) ||
                !File.Exists(backupPath))
            {
                throw new FileNotFoundException(
                    "نسخة QA الاحتياطية المطلوبة غير موجودة.",
                    backupPath);
            }

            string company;
            using (SqlConnection connection = Database.CreateConnection())
            {
                connection.Open();
                QaTaxPolicySelfTests.VerifyBackup(connection, backupPath);
                // Reads the database-level (class 0) extended property QaTest.Owner. When it is
                // missing the scalar is null, which becomes an empty string and never equals the
                // non-empty token, so the run stops with UnauthorizedAccessException.
                using (SqlCommand command = new SqlCommand(
                    "SELECT CONVERT(nvarchar(128), value) " +
                    "FROM sys.extended_properties " +
                    "WHERE class=0 AND name=N'QaTest.Owner';",
                    connection))
                {
                    if (!string.Equals(
                        Convert.ToString(command.ExecuteScalar()),
                        ownerToken,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        throw new UnauthorizedAccessException(
                            "رمز ملكية نسخة QA المؤقتة غير مطابق.");
                    }
                }
                using (SqlCommand command = new SqlCommand(
                    "SELECT TOP (1) CompName FROM dbo.CompanyTb1 ORDER BY CompName;",
                    connection))
                {
                    company = Convert.ToString(command.ExecuteScalar());
                }
                if (string.IsNullOrWhiteSpace(company))
                {
                    throw new InvalidOperationException(
                        "لا توجد شركة صالحة في نسخة QA المؤقتة.");
                }
            }

            // The barcode prefix is 15 characters plus 16 hex digits, 31 in total; the name is
            // also GUID-suffixed so the committed row stays distinct.
            string name = "دواء استيراد محفوظ " + Guid.NewGuid().ToString("N");
            string barcode = "QA-XLSX-COMMIT-" +
                Guid.NewGuid().ToString("N").Substring(0, 16);
            DateTime production = DateTime.Today.AddDays(-10);
            DateTime expiry = DateTime.Today.AddYears(1);
            string path = Path.Combine(
                Path.GetTempPath(),
                "pharmacy-qa-catalog-commit-" +
                Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                using (DataTable template = MedicineCatalogWorkbook.CreateTemplate())
                {
                    template.Rows.Add(
                        name,
                        barcode,
                        "10",
                        "15",
                        production.ToString(
                            "yyyy-MM-dd",
                            CultureInfo.InvariantCulture),
                        expiry.ToString(
                            "yyyy-MM-dd",
                            CultureInfo.InvariantCulture),
                        company);
                    using (FileStream output = new FileStream(
                        path,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None))
                    {
                        ExcelWorkbookWriter.Write(
                            template,
                            template.TableName,
                            output);
                    }
                }

                MedicineCatalogWorkbookPreview preview =
                    MedicineCatalogWorkbook.Read(path);
                // Unlike the rollback test, the barcode is also compared, because this row is the
                // one the form will commit.
                if (!preview.IsValid ||
                    preview.Medicines.Count != 1 ||
                    preview.Medicines[0].MedName != name ||
                    preview.Medicines[0].Barcode != barcode ||
                    preview.Medicines[0].Quantity != 0)
                {
                    throw new InvalidOperationException(
                        "ملف XLSX لم يحتفظ بالقيم المطلوبة لاستيراد تعريف الصنف.");
                }

                using (SqlConnection baseline = Database.CreateConnection())
                {
                    baseline.Open();
                    Scalar(
                        baseline,
                        "SELECT COUNT_BIG(*) FROM dbo.MedicineTb1;");
                    Scalar(
                        baseline,
                        "SELECT COUNT_BIG(*) FROM dbo.AuditLogTb;");
                }

                // WinForms setup is done before the form is created;
                // SetCompatibleTextRenderingDefault has to be called before any window is made in
                // the process.
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                AppFonts.Initialize();
                // The session starts as Admin for the form's operations and is cleared in the
                // inner finally, even when the form checks throw.
                SessionContext.Start(
                    "QA XLSX commit verifier",
                    "Admin",
                    null);
                try
                {
                    // The form is shown and activated so that a dialog it opens can become the
                    // foreground window the timer looks for.
                    using (MedicineCatalogImportForm form =
                        new MedicineCatalogImportForm(false))
                    {
                        form.Show();
                        form.Activate();
                        System.Windows.Forms.Application.DoEvents();
                        // Messages are pumped while the load runs, because the task's
                        // continuations may need the UI thread and a plain blocking wait could
                        // stall them.
                        WaitForUiTask(form.LoadFileAsync(path), "catalog XLSX preview");

                        // Private fields are read by name through reflection, so renaming approve,
                        // grid, operationInProgress, statusSource or statusSuccess makes GetField
                        // return null and this test throws.
                        AntdUI.Button approve = (AntdUI.Button)typeof(MedicineCatalogImportForm)
                            .GetField(
                                "approve",
                                BindingFlags.Instance | BindingFlags.NonPublic)
                            .GetValue(form);
                        DataGridView grid = (DataGridView)typeof(MedicineCatalogImportForm)
                            .GetField(
                                "grid",
                                BindingFlags.Instance | BindingFlags.NonPublic)
                            .GetValue(form);
                        // Loading must enable approval and show exactly one grid row before the
                        // import is triggered.
                        if (!approve.Enabled || grid.Rows.Count != 1)
                        {
                            throw new InvalidOperationException(
                                "The actual catalog form did not enable one valid workbook row.");
                        }

                        // Ticks every 250 ms on the UI thread; when the foreground window's class
                        // is "#32770", the standard Windows dialog class, it sends Enter to accept
                        // the dialog's default button. The timer starts before PerformClick
                        // because a modal dialog blocks that call, while its message loop still
                        // delivers timer ticks.
                        using (System.Windows.Forms.Timer dialogConfirmation = new System.Windows.Forms.Timer())
                        {
                            dialogConfirmation.Interval = 250;
                            dialogConfirmation.Tick += delegate(object sender, EventArgs args)
                            {
                                IntPtr foreground = GetForegroundWindow();
                                StringBuilder className = new StringBuilder(128);
                                if (foreground != IntPtr.Zero &&
                                    GetClassName(
                                        foreground,
                                        className,
                                        className.Capacity) > 0 &&
                                    string.Equals(
                                        className.ToString(),
                                        "#32770",
                                        StringComparison.Ordinal))
                                {
                                    SendKeys.SendWait("{ENTER}");
                                }
                            };
                            dialogConfirmation.Start();
                            // Raises Click synchronously, so a confirmation dialog opened by the
                            // handler is closed by the timer before this call returns.
                            approve.PerformClick();
                            FieldInfo operationField = typeof(MedicineCatalogImportForm)
                                .GetField(
                                    "operationInProgress",
                                    BindingFlags.Instance | BindingFlags.NonPublic);
                            // Polls operationInProgress for up to 20 seconds, pumping messages
                            // every 10 ms so the form's work can finish on the UI thread.
                            Stopwatch guard = Stopwatch.StartNew();
                            while (guard.ElapsedMilliseconds < 20000 &&
                                (bool)operationField.GetValue(form))
                            {
                                System.Windows.Forms.Application.DoEvents();
                                Thread.Sleep(10);
                            }
                            // Stopped before the result check so no later Enter keys reach other
                            // windows.
                            dialogConfirmation.Stop();
                            if ((bool)operationField.GetValue(form))
                            {
                                throw new TimeoutException(
                                    "Catalog form did not finish the committed import.");
                            }
                        }

                        // statusSource still holds the unformatted template with {0} and {1}, so
                        // the ordinal comparison checks which message was chosen, not the counts.
                        string message = Convert.ToString(
                            typeof(MedicineCatalogImportForm)
                                .GetField(
                                    "statusSource",
                                    BindingFlags.Instance | BindingFlags.NonPublic)
                                .GetValue(form));
                        // A null status counts as failure through GetValueOrDefault, and approve
                        // must end up disabled so the same file cannot be approved twice.
                        bool? success = (bool?)typeof(MedicineCatalogImportForm)
                            .GetField(
                                "statusSuccess",
                                BindingFlags.Instance | BindingFlags.NonPublic)
                            .GetValue(form);
                        if (!string.Equals(
                                message,
                                "اكتمل الاستيراد: {0} صنف جديد، {1} اسم موجود دون تعديل.",
                                StringComparison.Ordinal) ||
                            !success.GetValueOrDefault() ||
                            approve.Enabled)
                        {
                            throw new InvalidOperationException(
                                "The catalog form did not report one successful import and disable duplicate approval.");
                        }
                    }
                }
                finally
                {
                    SessionContext.Clear();
                }

                Console.WriteLine(
                    "PASS: actual catalog form loaded physical XLSX, confirmed and committed one medicine through its application service on owned temporary QA restore; success state verified.");
            }
            finally
            {
                if (File.Exists(path)) File.Delete(path);
            }
        }

        /// <summary>
        /// Waits up to 15 seconds, calling DoEvents and sleeping 10 ms per pass. GetResult then
        /// rethrows a faulted task's own exception rather than an AggregateException.
        /// </summary>
        private static void WaitForUiTask(Task task, string operation)
        {
            Stopwatch guard = Stopwatch.StartNew();
            while (!task.IsCompleted && guard.ElapsedMilliseconds < 15000)
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(10);
            }

            if (!task.IsCompleted)
            {
                throw new TimeoutException(
                    "Timed out waiting for " + operation + ".");
            }
            task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Used for COUNT_BIG queries; the bigint result converts directly to long.
        /// </summary>
        private static long Scalar(SqlConnection connection, string sql)
        {
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Every failed check becomes an InvalidOperationException carrying the given message.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// Adapts SqlMedicineRepository to IMedicineCatalogImportRepository so
        /// MedicineCatalogImportService can run unchanged while its import is routed to
        /// VerifyQaImportRollback.
        /// </summary>
        private sealed class QaRollbackMedicineCatalogRepository :
            IMedicineCatalogImportRepository
        {
            private readonly SqlMedicineRepository repository;

            internal QaRollbackMedicineCatalogRepository(SqlMedicineRepository repository)
            {
                this.repository = repository;
            }

            public MedicineCatalogImportResult ImportNew(
                System.Collections.Generic.IReadOnlyList<MedicineRecord> medicines,
                OperationActor actor)
            {
                // Passes the service's medicines and actor through unchanged and returns that
                // method's result, which the rollback test checks for one created row.
                return repository.VerifyQaImportRollback(medicines, actor);
            }
        }
    }
}
