/*
 * Self-tests for the Excel workbook writer and reader, and for the import and export layers built
 * on them. Each check builds a table, writes it as an .xlsx package, then inspects the package XML
 * or reads it back. Run drives the sequence in a fixed order: a fixture roundtrip first, then
 * invoice, ambiguous-cell, catalog, cashbox, file-boundary, export-guard and session checks. Every
 * failure surfaces as a thrown exception, so the first failing check stops the rest. The
 * session-based checks change the shared SessionContext and restore the prior state in their
 * finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using PharmacyManagement.Application;

namespace telvitia;

internal static partial class ExcelWorkbookSelfTests
{
    /// <summary>
    /// Writes the fixture table to a file on disk so the produced package can be opened outside the
    /// tests; FileMode.Create truncates any existing file at that path.
    /// </summary>
    internal static void WriteFixture(string path)
    {
        using DataTable table = Fixture();
        using FileStream stream = new(path, FileMode.Create, FileAccess.Write, FileShare.None);
        ExcelWorkbookWriter.Write(table, "الأدوية", stream);
    }

    /// <summary>
    /// Checks the fixture at two levels, first the raw sheet XML inside the zip package and then
    /// the values ExcelWorkbookReader recovers, before chaining the remaining checks.
    /// </summary>
    internal static void Run()
    {
        using DataTable source = Fixture();
        using MemoryStream stream = new();
        ExcelWorkbookWriter.Write(source, "الأدوية", stream);
        // Rewinding is required because writing advanced the position past the package bytes, and
        // both the zip reader and later the workbook reader start from the current position.
        stream.Position = 0;

        // leaveOpen is true so disposing the archive keeps the memory stream usable for the reader
        // pass below.
        using (ZipArchive zip = new(stream, ZipArchiveMode.Read, true))
        {
            // The package must carry the content-type map, the workbook part and the first
            // worksheet, or nothing else is worth checking.
            if (zip.GetEntry("[Content_Types].xml") == null
                || zip.GetEntry("xl/workbook.xml") == null
                || zip.GetEntry("xl/worksheets/sheet1.xml") == null)
            {
                throw new InvalidOperationException("حزمة Excel لا تحتوي أجزاء المصنف الأساسية.");
            }
            XmlDocument sheet = new();
            using (Stream part = zip.GetEntry("xl/worksheets/sheet1.xml")!.Open())
            {
                sheet.Load(part);
            }
            XmlNamespaceManager ns = new(sheet.NameTable);
            // The prefix "s" is bound to the SpreadsheetML main namespace because XPath needs a
            // prefix to match namespaced elements; unprefixed names would find nothing.
            ns.AddNamespace("s", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
            // The text starting with "=" must come back as an inline string (c/is/t), not as a
            // formula. The price must sit in a numeric v element with its decimal form unchanged,
            // and the date is expected as inline text with a midnight time part.
            XmlNode? name = sheet.SelectSingleNode("//s:c[@r='A2']/s:is/s:t", ns);
            XmlNode? price = sheet.SelectSingleNode("//s:c[@r='B2']/s:v", ns);
            XmlNode? date = sheet.SelectSingleNode("//s:c[@r='C2']/s:is/s:t", ns);
            // The sheetView must carry rightToLeft="1", and no f element may appear anywhere in
            // the sheet, which is how the check proves nothing was turned into a formula.
            XmlNode? view = sheet.SelectSingleNode("//s:sheetView", ns);
            if (name == null || name.InnerText != "=باراسيتامول 500 mg"
                || price == null || price.InnerText != "123.45"
                || date == null || date.InnerText != "2026-09-24 00:00:00"
                || view == null || view.Attributes!["rightToLeft"]!.Value != "1"
                || sheet.SelectNodes("//s:f", ns)!.Count != 0)
            {
                throw new InvalidOperationException("تصدير Excel غيّر نوعًا أو نصًا أو أنشأ صيغة قابلة للتنفيذ.");
            }
        }

        // Second pass over the same bytes through the reader, which must hand every cell back as
        // text matching what was written.
        stream.Position = 0;
        using (DataTable imported = ExcelWorkbookReader.Read(stream))
        {
            // The reader is expected to key columns by header text and return exactly one data
            // row; the decimal must come back as "123.45" rather than a culture-formatted number.
            if (imported.Columns.Count != 3 || imported.Rows.Count != 1
                || Convert.ToString(imported.Rows[0]["الصنف"]) != "=باراسيتامول 500 mg"
                || Convert.ToString(imported.Rows[0]["السعر"]) != "123.45"
                || Convert.ToString(imported.Rows[0]["التاريخ"]) != "2026-09-24 00:00:00")
            {
                throw new InvalidOperationException("قراءة Excel لم تُعد القيم النصية والرقمية كما كُتبت.");
            }
        }
        // These run in sequence and share only SessionContext, which the session checks restore
        // themselves; the success line prints only if none of them threw.
        VerifyInvoiceImportWorkbook();
        VerifyPostableInvoiceWorkbook();
        VerifyRejectsAmbiguousCells();
        MedicineCatalogWorkbookSelfTests.Run();
        VerifyMedicineCatalogTemplateTextStyles();
        VerifyCashBoxWorkbook();
        VerifyCompleteFileBoundary();
        VerifyExportServiceGuards();
        VerifyExportSessionBoundary();
        Console.WriteLine("Excel workbook package, Arabic roundtrip, formula isolation, medicine and cashbox templates passed.");
    }

    /// <summary>
    /// Runs the catalog template twice, once with only the header row and once with one data row,
    /// because the column styles must be present even when there is no data to style.
    /// </summary>
    private static void VerifyMedicineCatalogTemplateTextStyles()
    {
        foreach (bool populated in new[] { false, true })
        {
            using DataTable table = MedicineCatalogWorkbook.CreateTemplate();
            using MemoryStream stream = new();
            if (populated)
            {
                // The barcode with leading zeros and the dates would lose their form if stored as
                // numbers, and the leading "=" again exercises formula isolation.
                table.Rows.Add("=صنف تجريبي 500 mg", "000123456789", "50", "100",
                    "2026-01-01", "2028-01-01", "شركة تجريبية");
            }
            ExcelWorkbookWriter.Write(table, "الأصناف", stream);
            stream.Position = 0;
            using (ZipArchive zip = new(stream, ZipArchiveMode.Read, true))
            {
                if (zip.GetEntry("xl/styles.xml") == null)
                {
                    throw new InvalidOperationException(
                        "Catalog template lacks future-entry text protection.");
                }
                XmlDocument styles = new();
                using (Stream part = zip.GetEntry("xl/styles.xml")!.Open()) { styles.Load(part); }
                XmlNamespaceManager styleNs = new(styles.NameTable);
                styleNs.AddNamespace("s",
                    "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
                // xf[2] is the second cellXfs entry, which is style index 1 because cell and
                // column style indexes count from zero; numFmtId 49 is Excel's built-in text
                // format.
                XmlNode? textStyle = styles.SelectSingleNode(
                    "/s:styleSheet/s:cellXfs/s:xf[2]", styleNs);
                if (textStyle?.Attributes?["numFmtId"]?.Value != "49")
                {
                    throw new InvalidOperationException(
                        "Catalog template text style is not Excel text format49.");
                }
                XmlDocument sheet = new();
                using (Stream part = zip.GetEntry("xl/worksheets/sheet1.xml")!.Open())
                {
                    sheet.Load(part);
                }
                XmlNamespaceManager ns = new(sheet.NameTable);
                ns.AddNamespace("s",
                    "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
                // Columns 3 and 4 hold the prices and must stay unstyled so they remain numeric,
                // while columns 1, 2, 5, 6 and 7 must point at style 1. A missing col element for
                // any of the seven columns also fails.
                for (int column = 1; column <= 7; column++)
                {
                    bool text = column is 1 or 2 or 5 or 6 or 7;
                    XmlNode? definition = sheet.SelectSingleNode(
                        "/s:worksheet/s:cols/s:col[@min='" + column.ToString() + "']",
                        ns);
                    if (definition == null
                        || (text && definition.Attributes?["style"]?.Value != "1")
                        || (!text && definition.Attributes?["style"] != null))
                    {
                        throw new InvalidOperationException(
                            "Catalog template changed identifier/date or numeric-price formatting.");
                    }
                }
                if (sheet.SelectNodes("//s:f", ns)!.Count != 0)
                {
                    throw new InvalidOperationException(
                        "Catalog template converted literal text into a formula.");
                }
            }
            stream.Position = 0;
            // Reading back checks the shape, seven columns with zero or one rows. In the populated
            // case it also checks that the barcode keeps its leading zeros and that the dates and
            // prices come back as the exact strings written.
            using (DataTable imported = ExcelWorkbookReader.Read(stream))
            {
                if (imported.Columns.Count != 7
                    || imported.Rows.Count != (populated ? 1 : 0))
                {
                    throw new InvalidOperationException(
                        "Catalog template shape changed.");
                }
                if (populated && (Convert.ToString(imported.Rows[0][1]) != "000123456789"
                    || Convert.ToString(imported.Rows[0][4]) != "2026-01-01"
                    || Convert.ToString(imported.Rows[0][5]) != "2028-01-01"
                    || Convert.ToString(imported.Rows[0][2]) != "50"
                    || Convert.ToString(imported.Rows[0][3]) != "100"))
                {
                    throw new InvalidOperationException(
                        "Catalog template leading-zero/date/price roundtrip changed.");
                }
            }
        }
        Console.WriteLine(
            "PASS catalog empty/populated template text formats; barcode/date roundtrip; numeric-price columns preserved.");
    }

    /// <summary>
    /// Exports one cashbox, reads it back and parses it against the export as the known set. It
    /// then mutates the imported table to check ID resolution by code, duplicate rejection and the
    /// inactive-with-cashier rule.
    /// </summary>
    private static void VerifyCashBoxWorkbook()
    {
        Guid id = Guid.NewGuid();
        CashBoxRecord[] export =
        {
            new()
            {
                // EmployeeId "0007" has leading zeros, so losing text format would turn it into 7
                // and the equality check below would fail.
                CashBoxId = id, Code = "MAIN-01", Name = "صندوق الكاشير A",
                IsActive = true, EmployeeId = "0007"
            }
        };
        using DataTable template = CashBoxWorkbook.CreateExport(export);
        using (MemoryStream memory = new())
        {
            ExcelWorkbookWriter.Write(template, "CashBoxes", memory);
            VerifyCashBoxTextStyles(memory);
            memory.Position = 0;
            using DataTable imported = ExcelWorkbookReader.Read(memory);
            // Parse receives the exported records so incoming rows can be matched against existing
            // cashboxes.
            IReadOnlyList<CashBoxInput> inputs = CashBoxWorkbook.Parse(imported, export);
            if (inputs.Count != 1 || inputs[0].CashBoxId != id
                || inputs[0].Code != "MAIN-01" || inputs[0].Name != "صندوق الكاشير A"
                || inputs[0].EmployeeId != "0007" || !inputs[0].IsActive)
            {
                throw new InvalidOperationException("Cashbox Excel roundtrip changed identity or literal text.");
            }

            // With the ID column gone, Parse has to find the existing cashbox from the code
            // "MAIN-01" matched against the export list.
            imported.Columns.Remove("CashBoxId");
            CashBoxInput codeOnly = CashBoxWorkbook.Parse(imported, export)[0];
            if (codeOnly.CashBoxId != id)
            {
                throw new InvalidOperationException("Cashbox Excel code did not resolve the existing ID.");
            }
            // Cloning the item array gives the new row its own values; adding it leaves two rows
            // with the same code, which Parse must reject.
            DataRow duplicate = imported.NewRow();
            duplicate.ItemArray = (object[])imported.Rows[0].ItemArray.Clone()!;
            imported.Rows.Add(duplicate);
            bool duplicateRejected = false;
            try { CashBoxWorkbook.Parse(imported, export); }
            catch (InvalidOperationException) { duplicateRejected = true; }
            if (!duplicateRejected)
            {
                throw new InvalidOperationException("Duplicate cashbox import was accepted.");
            }
            // Removing the duplicate restores a single row; marking it inactive while EmployeeId
            // still holds "0007" must make Parse throw.
            imported.Rows.RemoveAt(1);
            imported.Rows[0]["IsActive"] = "FALSE";
            bool inactiveRejected = false;
            try { CashBoxWorkbook.Parse(imported, export); }
            catch (InvalidOperationException) { inactiveRejected = true; }
            if (!inactiveRejected)
            {
                throw new InvalidOperationException("Inactive cashbox kept a cashier assignment.");
            }
        }
    }

    /// <summary>
    /// All five cashbox columns must point at style 1, and the first data row's employee cell E2
    /// must carry s="1" itself. That way both the column default and the written cell are
    /// text-formatted.
    /// </summary>
    private static void VerifyCashBoxTextStyles(MemoryStream stream)
    {
        stream.Position = 0;
        using ZipArchive zip = new(stream, ZipArchiveMode.Read, true);
        if (zip.GetEntry("xl/styles.xml") == null)
        {
            throw new InvalidOperationException("قالب الصناديق لا يحمي معرّفات الكاشير النصية.");
        }
        XmlDocument sheet = new();
        using (Stream part = zip.GetEntry("xl/worksheets/sheet1.xml")!.Open())
        {
            sheet.Load(part);
        }
        XmlNamespaceManager ns = new(sheet.NameTable);
        ns.AddNamespace("s", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
        foreach (string column in new[] { "1", "2", "3", "4", "5" })
        {
            XmlNode? definition = sheet.SelectSingleNode(
                $"/s:worksheet/s:cols/s:col[@min='{column}']", ns);
            if (definition?.Attributes?["style"]?.Value != "1")
            {
                throw new InvalidOperationException(
                    "قالب الصناديق لم ينسق عمودًا نصيًا: " + column);
            }
        }
        XmlNode? employeeCell = sheet.SelectSingleNode("//s:c[@r='E2']", ns);
        if (employeeCell?.Attributes?["s"]?.Value != "1")
        {
            throw new InvalidOperationException(
                "رقم الكاشير في صف Excel غير محمي بتنسيق النص.");
        }
    }

    /// <summary>
    /// Runs once with Arabic and once with English template values. Each pass checks two shorter
    /// legacy layouts, a full roundtrip under both import modes, and a malformed line number.
    /// </summary>
    private static void VerifyInvoiceImportWorkbook()
    {
        foreach (bool english in new[] { false, true })
        {
            DataTable template = InvoiceImportWorkbook.CreateTemplate(english);
            // The row has 22 values matching the full template. Quantity 1.25, unit price 12.345
            // and the zero-padded barcode and references are chosen so any numeric coercion or
            // rounding shows up.
            template.Rows.Add(english
                ? new object[] { "Sale", "INV-001", "1", "2026-09-29",
                    "عميل Pharma", "YER", "باراسيتامول 500 mg", "000123",
                    "1.25", "12.345", "C-001", "000000000", "2.5", "0",
                    "Inclusive", "مراجعة QA", "2025-01-01", "2027-01-01",
                    "B-01", "01234567890128", "SER-01", "Cash" }
                : new object[] { "بيع", "INV-001", "1", "2026-09-29",
                    "عميل Pharma", "YER", "باراسيتامول 500 mg", "000123",
                    "1.25", "12.345", "C-001", "000000000", "2.5", "0",
                    "شامل", "مراجعة QA", "2025-01-01", "2027-01-01",
                    "B-01", "01234567890128", "SER-01", "نقدي" });
            // The legacy layout keeps only the first ten template columns; Parse must still accept
            // it and leave later optional fields, such as party reference and batch number, as
            // empty strings.
            DataTable legacy = new();
            for (int column = 0; column < 10; column++)
            {
                legacy.Columns.Add(template.Columns[column].ColumnName);
            }
            legacy.Rows.Add(english
                ? new object[] { "Sale", "OLD-001", "1", "2026-09-29",
                    "عميل Pharma", "YER", "باراسيتامول 500 mg", "000123",
                    "1.25", "12.345" }
                : new object[] { "بيع", "OLD-001", "1", "2026-09-29",
                    "عميل Pharma", "YER", "باراسيتامول 500 mg", "000123",
                    "1.25", "12.345" });
            InvoiceImportCandidate compatibilityDocument = InvoiceImportWorkbook.Parse(
                legacy, InvoiceImportMode.Draft, "Legacy")[0];
            if (compatibilityDocument.PartyReference != ""
                || compatibilityDocument.Lines[0].BatchNumber != "")
            {
                throw new InvalidOperationException(
                    "القالب القديم لم يُقرأ كتوافقية بمعلومات اختيارية فارغة.");
            }

            // Dropping index 21, the last of the 22 columns, reproduces a layout with every field
            // except payment method, which must then parse as empty.
            DataTable paymentCompatibility = template.Copy();
            paymentCompatibility.Columns.RemoveAt(21);
            if (InvoiceImportWorkbook.Parse(
                    paymentCompatibility, InvoiceImportMode.Draft, "Legacy")[0].PaymentMethod != "")
            {
                throw new InvalidOperationException(
                    "القالب الموسع السابق لم يُقرأ مع طريقة سداد فارغة.");
            }

            using MemoryStream stream = new();
            ExcelWorkbookWriter.Write(template, template.TableName, stream);
            VerifyInvoiceTemplateTextStyles(stream);
            stream.Position = 0;
            using DataTable imported = ExcelWorkbookReader.Read(stream);
            // Each mode must yield the same data and echo the mode back on the candidate. In the
            // Arabic pass, the localized tax-mode and payment values must come out as the same
            // "Inclusive" and "Cash" as the English ones.
            foreach (InvoiceImportMode mode in new[]
                     { InvoiceImportMode.Draft, InvoiceImportMode.ImportAndApprove })
            {
                IReadOnlyList<InvoiceImportCandidate> candidates =
                    InvoiceImportWorkbook.Parse(imported, mode, "Legacy");
                if (candidates.Count != 1 || candidates[0].Lines.Count != 1
                    || candidates[0].Lines[0].Quantity != 1.25m
                    || candidates[0].Lines[0].UnitPrice != 12.345m
                    || candidates[0].Lines[0].Barcode != "000123"
                    || candidates[0].Mode != mode
                    || candidates[0].PartyReference != "C-001"
                    || candidates[0].InvoiceDiscountPercent != 2.5m
                    || candidates[0].TaxRatePercent != 0m
                    || candidates[0].PriceTaxMode != "Inclusive"
                    || candidates[0].PaymentMethod != "Cash"
                    || candidates[0].Lines[0].BatchNumber != "B-01"
                    || candidates[0].Lines[0].ExpiryDate != new DateTime(2027, 1, 1))
                {
                    throw new InvalidOperationException("قالب الفواتير غيّر بيانات الفاتورة أو نمط استيرادها.");
                }
            }

            // Index 2 is the line-number column; the parse must fail with a message naming Excel
            // row 2, the first data row below the header. The throw inside the try lacks that
            // text, so the when filter lets it escape and fail the run instead of being swallowed.
            imported.Rows[0][2] = "not-an-integer";
            try
            {
                InvoiceImportWorkbook.Parse(imported, InvoiceImportMode.Draft, "Legacy");
                throw new InvalidOperationException("رقم سطر فاتورة تالف اجتاز معاينة Excel.");
            }
            catch (InvalidOperationException exception)
            when (exception.Message.Contains("صف Excel 2"))
            {
                // Expected fail-closed behavior.
            }
        }
    }

    /// <summary>
    /// Checks that the identifier, date, barcode and reference columns point at the text style and
    /// that the numeric columns carry no style. It also checks that the workbook relationships link
    /// styles.xml, since the styles part is located through that relationship.
    /// </summary>
    private static void VerifyInvoiceTemplateTextStyles(MemoryStream stream)
    {
        stream.Position = 0;
        using ZipArchive zip = new(stream, ZipArchiveMode.Read, true);
        ZipArchiveEntry? stylesPart = zip.GetEntry("xl/styles.xml");
        if (stylesPart == null)
        {
            throw new InvalidOperationException("قالب الفواتير بلا تنسيق نصي للأعمدة الحساسة.");
        }
        XmlDocument styles = new();
        using (Stream part = stylesPart.Open())
        {
            styles.Load(part);
        }
        XmlNamespaceManager styleNs = new(styles.NameTable);
        styleNs.AddNamespace("s",
            "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
        XmlNode? textStyle = styles.SelectSingleNode(
            "/s:styleSheet/s:cellXfs/s:xf[2]", styleNs);
        if (textStyle?.Attributes?["numFmtId"]?.Value != "49")
        {
            throw new InvalidOperationException("نمط أعمدة الفواتير ليس تنسيق Excel النصي.");
        }

        XmlDocument sheet = new();
        using (Stream part = zip.GetEntry("xl/worksheets/sheet1.xml")!.Open())
        {
            sheet.Load(part);
        }
        XmlNamespaceManager ns = new(sheet.NameTable);
        ns.AddNamespace("s", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
        // One-based columns: 2 invoice number, 4 invoice date, 8 barcode, 11 and 12 the code-like
        // references, 17 and 18 dates, 19 batch, 20 the long barcode, 21 the serial.
        foreach (string textualColumn in new[] { "2", "4", "8", "11", "12", "17", "18", "19", "20", "21" })
        {
            XmlNode? definition = sheet.SelectSingleNode(
                $"/s:worksheet/s:cols/s:col[@min='{textualColumn}']", ns);
            if (definition?.Attributes?["style"]?.Value != "1")
            {
                throw new InvalidOperationException("قالب الفواتير لا يحمي عمود الهوية أو التاريخ: " + textualColumn);
            }
        }
        // Line number, quantity, unit price, discount percent and tax percent must stay numeric so
        // they remain usable in arithmetic.
        foreach (string numericColumn in new[] { "3", "9", "10", "13", "14" })
        {
            XmlNode? definition = sheet.SelectSingleNode(
                $"/s:worksheet/s:cols/s:col[@min='{numericColumn}']", ns);
            if (definition?.Attributes?["style"] != null)
            {
                throw new InvalidOperationException("قالب الفواتير جعل عمود الحساب نصًا: " + numericColumn);
            }
        }

        XmlDocument workbookRelationships = new();
        using (Stream part = zip.GetEntry("xl/_rels/workbook.xml.rels")!.Open())
        {
            workbookRelationships.Load(part);
        }
        // local-name() is used so the match works without binding the relationships namespace.
        if (workbookRelationships.SelectSingleNode(
                "//*[local-name()='Relationship' and @Target='styles.xml']") == null)
        {
            throw new InvalidOperationException("علاقة تنسيق القالب مفقودة.");
        }
    }

    /// <summary>
    /// Writes a real file with three rows, reads it through InvoiceImportWorkbook.Read, then maps
    /// the results to approval requests to confirm that grouping and totals survive end to end.
    /// </summary>
    private static void VerifyPostableInvoiceWorkbook()
    {
        string path = Path.Combine(Path.GetTempPath(),
            "pharmacy-postable-import-" + Guid.NewGuid().ToString("N") + ".xlsx");
        DataTable table = InvoiceImportWorkbook.CreateTemplate(false);
        table.Rows.Add("بيع", "INV-001", "1", "2026-09-29", "عميل QA", "YER",
            "باراسيتامول 500 mg", "000123", "2", "100", "C-001", "000000000",
            "0", "0", "شامل", "مراجعة", "2025-01-01", "2027-01-01",
            "B-01", "01234567890128", "SER-01", "نقدي");
        // This sale row uses "inv-001" in lower case and must still join the first row's invoice.
        // The next row reuses "INV-001" as a purchase and must form its own candidate, giving two
        // candidates with two lines and one line.
        table.Rows.Add("بيع", "inv-001", "2", "2026-09-29", "عميل QA", "YER",
            "دواء آخر", "000124", "1", "50", "C-001", "000000000",
            "0", "0", "شامل", "مراجعة", "2025-01-01", "2027-01-01",
            "B-02", "01234567890129", "SER-02", "نقدي");
        table.Rows.Add("شراء", "INV-001", "1", "2026-09-29", "مورد QA", "YER",
            "باراسيتامول 500 mg", "000123", "3", "40", "S-001", "000000000",
            "0", "0", "شامل", "مراجعة", "2025-01-01", "2027-01-01",
            "B-03", "01234567890128", "SER-03", "آجل");
        try
        {
            ExcelWorkbookWriter.WriteCompleteFile(table, table.TableName, path);
            // The mode passed is ImportAndApprove, yet the sale group is still expected as
            // candidates[0], ahead of the purchase.
            IReadOnlyList<InvoiceImportCandidate> candidates = InvoiceImportWorkbook.Read(
                path, InvoiceImportMode.ImportAndApprove, "Legacy");
            if (candidates.Count != 2 || candidates[0].Lines.Count != 2
                || candidates[1].Lines.Count != 1
                || candidates[0].Lines[0].Barcode != "000123"
                || candidates[0].Lines[1].Barcode != "000124")
            {
                throw new InvalidOperationException("ملف الفواتير الحقيقي غيّر التجميع أو الباركود عند القراءة.");
            }
            OperationActor actor = new()
            {
                UserName = "QA Manager",
                UserRole = "Manager"
            };
            SalesInvoiceIssueRequest sale = InvoiceImportApprovalMapping.Sale(
                candidates[0], actor);
            PurchaseInvoiceRequest purchase = InvoiceImportApprovalMapping.Purchase(
                candidates[1], actor, true);
            // Gross total is 2 × 100 + 1 × 50 = 250, and with zero discount and zero tax the net
            // stays 250; the source ID is expected in the first row's casing.
            if (sale.Lines.Count != 2
                || sale.DisplayedGrossTotal != 250m
                || sale.DisplayedNetTotal != 250m
                || sale.ImportSourceInvoiceId != "INV-001"
                || purchase.Lines[0].BatchNumber != "B-03"
                || purchase.Lines[0].Quantity != 3m
                || !purchase.CommercialInventoryExpected)
            {
                throw new InvalidOperationException(
                    "ملف الفواتير لم ينتج طلبات اعتماد بيع وشراء متطابقة.");
            }
        }
        finally
        {
            // The finally block removes the temporary file whether the checks pass or throw.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }

    /// <summary>
    /// Each case writes a valid fixture, corrupts one cell in the sheet XML, and requires the
    /// reader to refuse the package rather than settle on a value.
    /// </summary>
    private static void VerifyRejectsAmbiguousCells()
    {
        // Error-typed ("e") and boolean ("b") cells must be rejected; the cell is cleared and
        // rebuilt so only the new type and value remain.
        foreach (string type in new[] { "e", "b" })
        {
            ExpectInvalidWorksheet("invalid typed cell " + type, (sheet, ns) =>
            {
                XmlNode cell = sheet.SelectSingleNode("//s:c[@r='A2']", ns)!;
                cell.RemoveAll();
                // RemoveAll also drops the r attribute, so it is recreated to keep the cell at A2
                // and leave the type as the only fault.
                XmlAttribute reference = sheet.CreateAttribute("r");
                reference.Value = "A2";
                cell.Attributes!.Append(reference);
                XmlAttribute typeAttribute = sheet.CreateAttribute("t");
                typeAttribute.Value = type;
                cell.Attributes.Append(typeAttribute);
                XmlElement value = sheet.CreateElement("v", ns.LookupNamespace("s")!);
                value.InnerText = type == "e" ? "#N/A" : "not-a-boolean";
                cell.AppendChild(value);
            });
        }
        // Two cells with the same reference A2 and different text leave it unclear which value is
        // meant.
        ExpectInvalidWorksheet("duplicate cell", (sheet, ns) =>
        {
            XmlNode original = sheet.SelectSingleNode("//s:c[@r='A2']", ns)!;
            XmlNode duplicate = original.CloneNode(true)!;
            duplicate.SelectSingleNode("s:is/s:t", ns)!.InnerText = "صنف آخر";
            original.ParentNode!.AppendChild(duplicate);
        });
        // Malformed references: no row number, row zero, trailing characters, row 1048577 which is
        // one past Excel's last row, and a column name longer than any valid column.
        foreach (string reference in new[] { "A", "A0", "A2junk", "A1048577", "ZZZZZZZZZZZZZZZZZZ2" })
        {
            ExpectInvalidWorksheet(reference, (sheet, ns) =>
            {
                XmlNode cell = sheet.SelectSingleNode("//s:c[@r='A2']", ns)!;
                cell.Attributes!["r"]!.Value = reference;
            });
        }
    }

    /// <summary>
    /// Applies a mutation to the fixture's sheet XML, then expects ExcelWorkbookReader.Read to
    /// throw InvalidOperationException. Any other exception type escapes, and a successful read
    /// fails with the description in the message.
    /// </summary>
    private static void ExpectInvalidWorksheet(
        string description, Action<XmlDocument, XmlNamespaceManager> mutate)
    {
        using MemoryStream source = new();
        ExcelWorkbookWriter.Write(Fixture(), "الأدوية", source);
        source.Position = 0;
        // Update mode lets the part be rewritten, and leaveOpen keeps the stream usable. Disposing
        // the archive at the end of this block is what writes the changes back into the stream.
        using (ZipArchive archive = new(source, ZipArchiveMode.Update, true))
        {
            ZipArchiveEntry entry = archive.GetEntry("xl/worksheets/sheet1.xml")!;
            XmlDocument sheet = new();
            using (Stream part = entry.Open()) { sheet.Load(part); }
            XmlNamespaceManager ns = new(sheet.NameTable);
            ns.AddNamespace("s", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
            mutate(sheet, ns);
            // Deleting and recreating the entry replaces the part outright; writing through the
            // opened entry stream would overwrite from the start and could leave old trailing
            // bytes if the new XML is shorter.
            entry.Delete();
            using Stream part2 = archive.CreateEntry("xl/worksheets/sheet1.xml").Open();
            sheet.Save(part2);
        }
        source.Position = 0;
        try
        {
            using DataTable ignored = ExcelWorkbookReader.Read(source);
        }
        catch (InvalidOperationException)
        {
            return;
        }
        throw new InvalidOperationException("EXCEL_AMBIGUOUS_CELL_ACCEPTED: " + description);
    }

    /// <summary>
    /// The export path must refuse with TException or a subtype; any other exception escapes and
    /// fails the run, and completing normally is a failure.
    /// </summary>
    private static void ExpectExportRejection<TException>(Action action) where TException : Exception
    {
        try { action(); }
        catch (TException) { return; }
        throw new InvalidOperationException("EXCEL_EXPORT_NOT_REJECTED: " + typeof(TException).Name);
    }

    /// <summary>
    /// A 1999-row export must write and read back fully. Adding the 2000th row must leave the
    /// existing file byte-for-byte unchanged, even though the call is still expected to return
    /// 2000.
    /// </summary>
    private static void VerifyCompleteFileBoundary()
    {
        string target = Path.Combine(
            Path.GetTempPath(), "pharmacy-excel-boundary-" + Guid.NewGuid().ToString("N") + ".xlsx");
        using DataTable table = new();
        table.Columns.Add("الصنف", typeof(string));
        for (int index = 0; index < 1999; index++) table.Rows.Add("صنف " + index.ToString());
        try
        {
            if (ExcelWorkbookWriter.WriteCompleteFile(table, "الأدوية", target) != 1999
                || ExcelWorkbookReader.Read(target).Rows.Count != 1999)
            {
                throw new InvalidOperationException(
                    "تصدير Excel رفض نتيجة كاملة دون حد الصفوف.");
            }
            // The bytes of the accepted file are kept so the refused write can be compared against
            // them.
            byte[] original = File.ReadAllBytes(target);
            table.Rows.Add("الصف 2000");
            if (ExcelWorkbookWriter.WriteCompleteFile(table, "الأدوية", target) != 2000
                || !original.SequenceEqual(File.ReadAllBytes(target)))
            {
                throw new InvalidOperationException(
                    "رفض Excel عند 2000 صف غيّر الملف الموجود.");
            }
        }
        finally
        {
            if (File.Exists(target)) File.Delete(target);
        }
    }

    /// <summary>
    /// Checks that an export bound to a session context is refused once the session has been
    /// restarted or cleared. It also checks that a refused publication never touches the
    /// destination file.
    /// </summary>
    private static void VerifyExportSessionBoundary()
    {
        string target = Path.Combine(
            Path.GetTempPath(), "pharmacy-export-session-" + Guid.NewGuid().ToString("N") + ".xlsx");
        // The destination starts with four known bytes so any overwrite by a refused export can be
        // detected.
        byte[] previousBytes = { 1, 2, 3, 4 };
        // The current session is captured so the finally block can restore it after this test
        // starts and clears sessions.
        bool hadSession = SessionContext.IsAuthenticated;
        string previousUser = SessionContext.CurrentUser;
        string previousRole = SessionContext.CurrentRole;
        string previousEmployee = SessionContext.CurrentEmployeeId;
        try
        {
            File.WriteAllBytes(target, previousBytes);
            // The context is created under one session and then the session is started again, so
            // the context is expected to count as stale. The export must refuse before calling the
            // loader, which the loaded flag records.
            SessionContext.Start("excel-session-check", "Manager", null);
            ExcelDataExportService.ExportContext staleContext = new();
            SessionContext.Start("excel-session-check", "Manager", null);
            bool loaded = false;
            ExpectExportRejection<UnauthorizedAccessException>(() =>
                ExcelDataExportService.WriteGuardedSource(
                    staleContext, "Medicines", target, () =>
                    {
                        loaded = true;
                        return Fixture();
                    }));
            if (loaded || !previousBytes.SequenceEqual(File.ReadAllBytes(target)))
            {
                throw new InvalidOperationException(
                    "Stale export started a read or changed the destination.");
            }
            // Here the loader itself clears the session midway, so publication must be refused
            // after loading; the session is started again before the next source.
            foreach (string source in new[] { "Medicines", "CashBoxes" })
            {
                ExcelDataExportService.ExportContext context = new();
                ExpectExportRejection<UnauthorizedAccessException>(() =>
                    ExcelDataExportService.WriteGuardedSource(
                        context, source, target, () =>
                        {
                            SessionContext.Clear();
                            return Fixture();
                        }));
                if (!previousBytes.SequenceEqual(File.ReadAllBytes(target)))
                {
                    throw new InvalidOperationException(
                        "An invalidated export changed the destination.");
                }
                SessionContext.Start("excel-session-check", "Manager", null);
            }
            // The last argument is a callback run before publication; making it throw checks that
            // a failure at that step leaves the file untouched.
            using (DataTable table = Fixture())
            {
                ExpectExportRejection<UnauthorizedAccessException>(() =>
                    ExcelWorkbookWriter.WriteCompleteFile(table, "test", target,
                        () => throw new UnauthorizedAccessException()));
            }
            if (!previousBytes.SequenceEqual(File.ReadAllBytes(target)))
            {
                throw new InvalidOperationException(
                    "Rejected publication changed the destination.");
            }
            // With a fresh context under an active session the export succeeds and returns its row
            // count, 1 for the fixture.
            int saved = ExcelDataExportService.WriteGuardedSource(
                new ExcelDataExportService.ExportContext(), "Medicines", target,
                Fixture);
            if (saved != 1)
            {
                throw new InvalidOperationException(
                    "Valid export did not publish its workbook.");
            }
            using DataTable result = ExcelWorkbookReader.Read(target);
            if (result.Rows.Count != 1)
            {
                throw new InvalidOperationException(
                    "Valid export did not preserve its data.");
            }
        }
        finally
        {
            if (File.Exists(target)) File.Delete(target);
            // Restores the captured session, or clears it when none existed, so later code sees
            // the same authentication state as before.
            if (hadSession)
            {
                SessionContext.Start(previousUser, previousRole, previousEmployee);
            }
            else
            {
                SessionContext.Clear();
            }
        }
    }

    /// <summary>
    /// Validation must refuse with no session and with the Cashier role. Under Manager, the test
    /// pins the source list, sheet names and per-request rules without creating any file.
    /// </summary>
    private static void VerifyExportServiceGuards()
    {
        string previousUser = SessionContext.CurrentUser;
        string previousRole = SessionContext.CurrentRole;
        bool hadSession = SessionContext.IsAuthenticated;
        string target = Path.Combine(
            Path.GetTempPath(), "pharmacy-export-guard-" + Guid.NewGuid().ToString("N") + ".xlsx");
        try
        {
            SessionContext.Clear();
            ExpectExportRejection<UnauthorizedAccessException>(() =>
                ExcelDataExportService.ValidateRequest("Medicines", DateTime.Today, DateTime.Today, target));
            SessionContext.Start("excel-check", "Cashier", null);
            ExpectExportRejection<UnauthorizedAccessException>(() =>
                ExcelDataExportService.ValidateRequest("Medicines", DateTime.Today, DateTime.Today, target));
            SessionContext.Start("excel-check", "Manager", null);
            // Exactly eight sources are expected; LegacySalesLines must not use a date range, and
            // its rows import as invoices.
            if (ExcelDataExportService.GetSources().Count != 8
                || ExcelDataExportService.GetSheetName("LegacySalesLines") != "سطور البيع القديمة (دون تاريخ محفوظ)"
                || ExcelDataExportService.GetSources().Single(item => item.Key == "LegacySalesLines").UsesDateRange
                || ExcelDataTransferForm.ImportDestinationForSource("LegacySalesLines") != ExcelDataTransferForm.ImportDestination.Invoices
                || ExcelDataExportService.GetSheetName("CashLedger") != "حركات النقد المشترك"
                || ExcelDataExportService.GetSheetName("CashBoxes") != "تعريفات صناديق النقد")
            {
                throw new InvalidOperationException("مصادر تصدير المدير تجاوزت الفئات المعتمدة.");
            }
            ExcelDataExportService.ValidateRequest("Medicines", DateTime.Today, DateTime.Today, target);
            ExcelDataExportService.ValidateRequest("CashLedger", DateTime.Today, DateTime.Today, target);
            ExcelDataExportService.ValidateRequest("CashBoxes", DateTime.Today, DateTime.Today, target);
            // For every source, the fifth argument is accepted at 120 characters and refused at
            // 121.
            foreach (string source in ExcelDataExportService.GetSources().Select(item => item.Key))
            {
                ExcelDataExportService.ValidateRequest(source, DateTime.Today, DateTime.Today, target, new string('س', 120));
                ExpectExportRejection<InvalidOperationException>(() =>
                    ExcelDataExportService.ValidateRequest(source, DateTime.Today, DateTime.Today, target, new string('س', 121)));
            }
            // Further refusals: the DailyPerformance key, an end date one day before the start,
            // and a target ending in .txt.
            ExpectExportRejection<InvalidOperationException>(() =>
                ExcelDataExportService.ValidateRequest("DailyPerformance", DateTime.Today, DateTime.Today, target));
            ExpectExportRejection<InvalidOperationException>(() =>
                ExcelDataExportService.ValidateRequest("Medicines", DateTime.Today, DateTime.Today.AddDays(-1), target));
            ExpectExportRejection<InvalidOperationException>(() =>
                ExcelDataExportService.ValidateRequest("Medicines", DateTime.Today, DateTime.Today, target + ".txt"));
            // ValidateRequest only checks; the target must still not exist afterwards.
            if (File.Exists(target)) throw new InvalidOperationException("فحص صلاحية التصدير أنشأ ملفًا دون طلب.");
        }
        finally
        {
            // Restores the captured user and role, or clears the session if none was active.
            if (hadSession) SessionContext.Start(previousUser, previousRole, null);
            else SessionContext.Clear();
        }
    }

    /// <summary>
    /// Shared fixture: one row with text, decimal and DateTime columns, whose text begins with "="
    /// to test that a formula-like value stays literal.
    /// </summary>
    private static DataTable Fixture()
    {
        DataTable table = new();
        table.Columns.Add("الصنف", typeof(string));
        table.Columns.Add("السعر", typeof(decimal));
        table.Columns.Add("التاريخ", typeof(DateTime));
        table.Rows.Add("=باراسيتامول 500 mg", 123.45m, new DateTime(2026, 9, 24));
        return table;
    }
}
