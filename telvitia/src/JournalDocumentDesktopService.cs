/*
 * Turns a saved journal document into print-ready parts and checks that they stay stable.
 * ReadAsync loads a snapshot through a read session and rejects it if the session is no longer
 * current. PrintLines, PrintTitle and PrintSubtitle then build the line table and the heading
 * text; english switches only captions and labels, while column keys and business values stay as
 * loaded. PrintDate fixes dates to a Gregorian year/month/day form whatever the thread culture is.
 * The three Verify methods run these builders under several cultures, and for PDF through the
 * Windows PDF printer, restoring the thread culture wherever they change it.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace telvitia;

internal static class JournalDocumentDesktopService
{
    /// <summary>
    /// Convenience overload that reads without cancellation.
    /// </summary>
    internal static Task<PharmacyManagement.Application.JournalDocumentSnapshot> ReadAsync(
        int id) =>
        ReadAsync(id, CancellationToken.None);

    internal static async Task<PharmacyManagement.Application.JournalDocumentSnapshot>
        ReadAsync(
            int id,
            CancellationToken cancellationToken)
    {
        // A new session is created for each read. Its Service, Actor and IsCurrent belong
        // together, so the actor passed to LoadAsync is the one whose session is checked
        // afterward.
        JournalDocumentReadSession session =
            ApplicationServices.CreateJournalDocumentReadSession();
        PharmacyManagement.Application.JournalDocumentSnapshot snapshot =
            await session.Service.LoadAsync(
                new PharmacyManagement.Application.JournalDocumentReadRequest(id),
                session.Actor,
                cancellationToken);
        // Checked again after the await, so a cancellation that arrives during loading discards
        // the loaded result instead of returning it.
        cancellationToken.ThrowIfCancellationRequested();
        // If the session stopped being current while loading, the snapshot is withheld and an
        // UnauthorizedAccessException is thrown instead.
        return session.IsCurrent
            ? snapshot
            : throw new UnauthorizedAccessException(
                "تغيرت جلسة قراءة القيد المحفوظ.");
    }

    /// <summary>
    /// Defaults to Arabic captions, meaning english is false.
    /// </summary>
    internal static DataTable PrintLines(
        PharmacyManagement.Application.JournalDocumentSnapshot document) =>
        PrintLines(document, false);

    internal static DataTable PrintLines(
        PharmacyManagement.Application.JournalDocumentSnapshot document,
        bool english)
    {
        if (document == null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        // Column names are fixed keys that VerifyPrintPresentation checks by position. Only
        // Caption changes with the language.
        DataTable table = new();
        table.Columns.Add("رقم الحساب", typeof(string));
        table.Columns.Add("اسم الحساب", typeof(string));
        table.Columns.Add("مدين محلي", typeof(decimal));
        table.Columns.Add("دائن محلي", typeof(decimal));
        table.Columns.Add("مركز التكلفة", typeof(string));
        table.Columns.Add("البيان", typeof(string));
        // Adds one row per document line, in the order Lines yields them. An empty Lines gives a
        // table with all six columns and no rows.
        foreach (PharmacyManagement.Application.JournalDocumentLine line in
            document.Lines)
        {
            // Null text goes through Db and becomes DBNull, so the cell holds a real null. Debit
            // and Credit are stored as unchanged decimals, for example 1250.25 and 0.
            table.Rows.Add(
                Db(line.AccountCode),
                Db(line.AccountName),
                line.Debit,
                line.Credit,
                Db(line.CostCenterName),
                Db(line.Description));
        }

        // Only Caption is translated. ColumnName stays the Arabic key, so lookups by name work the
        // same in both languages.
        if (english)
        {
            foreach (DataColumn column in table.Columns)
            {
                column.Caption = UiLanguageCatalog.Translate(
                    column.ColumnName);
            }
        }

        return table;
    }
    internal static string CurrencyCaption(
        PharmacyManagement.Application.JournalDocumentSnapshot document,
        bool english)
    {
        if (document == null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        // A null SystemCurrencyCode is shown as an unverified-record note in the chosen language
        // rather than left blank.
        string? code = document.SystemCurrencyCode;
        string value = english
            ? code ?? "Unverified (historical record)"
            : code ?? "غير موثقة (سجل قديم)";
        return (english ? "Journal currency: " : "عملة القيد: ") + value;
    }

    /// <summary>
    /// The invariant culture and the quoted slashes keep the Gregorian calendar and the '/'
    /// separator even when the thread culture uses another calendar. Month and day are zero-padded,
    /// so 2 and 9 print as 02 and 09.
    /// </summary>
    internal static string PrintDate(DateTime date) =>
        date.ToString(
            "yyyy'/'MM'/'dd",
            System.Globalization.CultureInfo.InvariantCulture);

    internal static string PrintTitle(
        PharmacyManagement.Application.JournalDocumentSnapshot document,
        bool english)
    {
        if (document == null)
        {
            throw new ArgumentNullException(nameof(document));
        }
        // Only the exact ordinal value "OpeningEntry" selects the opening-entry heading. Every
        // other SourceType, including null, gets the journal-entry heading.
        var opening = document.SourceType == "OpeningEntry";
        var source = opening
            ? english ? UiLanguageCatalog.Translate("قيد افتتاحي رقم {0}") : "قيد افتتاحي رقم {0}"
            : english ? UiLanguageCatalog.Translate("قيد يومية رقم {0}") : "قيد يومية رقم {0}";
        // The Id is formatted with the invariant culture, so the thread culture cannot affect how
        // the number prints.
        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            source,
            document.Id);
    }

    internal static string PrintSubtitle(
        PharmacyManagement.Application.JournalDocumentSnapshot document,
        bool english)
    {
        if (document == null)
        {
            throw new ArgumentNullException(nameof(document));
        }
        // Parts are joined with " | " in the order date, description, currency. Description is
        // inserted verbatim, so a null description leaves an empty segment between the separators.
        return (english ? UiLanguageCatalog.Translate("التاريخ") : "التاريخ")
            + ": "
            + PrintDate(document.Date)
            + " | "
            + document.Description
            + " | "
            + CurrencyCaption(document, english);
    }

    /// <summary>
    /// Covers 4 cultures × 2 source types × 2 languages × 2 currency states, so a full pass counts
    /// 32 cases. Any mismatch throws at the first failing case.
    /// </summary>
    internal static void VerifyPrintPresentation()
    {
        // Saved so the finally block can restore the thread culture even when a check throws.
        var current = System.Threading.Thread.CurrentThread.CurrentCulture;
        var cases = 0;
        try
        {
            foreach (var culture in new[] { "ar-SA", "ar-EG", "en-US", "th-TH" })
                foreach (var source in new[] { "Manual", "OpeningEntry" })
                    foreach (var english in new[] { false, true })
                        foreach (string? currency in new[] { "YER", null })
                        {
                            System.Threading.Thread.CurrentThread.CurrentCulture =
                                System.Globalization.CultureInfo.GetCultureInfo(culture);
                            // The fixture text mixes Arabic, Latin letters and digits, and the
                            // line description looks like a spreadsheet formula. This shows such
                            // values pass through unchanged.
                            var line = new PharmacyManagement.Application.JournalDocumentLine(
                                1,
                                "1000",
                                "الصندوق 500 mg",
                                1250.25m,
                                0m,
                                "=SUM(A1:A2)");
                            var snapshot =
                                new PharmacyManagement.Application.JournalDocumentSnapshot(
                                    92,
                                    new DateTime(2026, 10, 18),
                                    source,
                                    null,
                                    "بيع صنف 500 mg =X",
                                    "qa",
                                    new[] { line },
                                    currency);
                            // The expected strings are literals, so this check relies on
                            // UiLanguageCatalog turning the Arabic templates into exactly these
                            // English texts.
                            string expectedTitle =
                                (english
                                    ? source == "OpeningEntry" ? "Opening entry no. " : "Journal entry no. "
                                    : source == "OpeningEntry" ? "قيد افتتاحي رقم " : "قيد يومية رقم ")
                                + "92";
                            // When currency is null, the expected text uses the unverified note in
                            // the matching language, mirroring CurrencyCaption.
                            string expectedSubtitle =
                                (english ? "Date: " : "التاريخ: ")
                                + "2026/10/18 | بيع صنف 500 mg =X | "
                                + (english ? "Journal currency: " : "عملة القيد: ")
                                + (currency ?? (english ? "Unverified (historical record)" : "غير موثقة (سجل قديم)"));
                            if (PrintTitle(snapshot, english) != expectedTitle ||
                                PrintSubtitle(snapshot, english) != expectedSubtitle)
                            {
                                throw new InvalidOperationException(
                                    "Journal print heading language/date mismatch: "
                                    + culture
                                    + "; "
                                    + source
                                    + "; english="
                                    + english);
                            }
                            // The table is disposed at the end of each iteration.
                            using var table = PrintLines(snapshot, english);
                            string[] keys = { "رقم الحساب", "اسم الحساب", "مدين محلي", "دائن محلي", "مركز التكلفة", "البيان" };
                            string[] captions = english
                                ? new[] { "Account number", "Account name", "Local debit", "Local credit", "Cost center", "Description" }
                                : keys;
                            for (int i = 0; i < keys.Length; i++)
                            {
                                // Each column must keep its Arabic key as ColumnName, while
                                // Caption must match the expected language.
                                if (table.Columns[i].ColumnName != keys[i] ||
                                    table.Columns[i].Caption != captions[i])
                                {
                                    throw new InvalidOperationException(
                                        "Journal print caption/key mismatch: " + keys[i]);
                                }
                            }
                            // The single row must keep the fixture values exactly, with the null
                            // cost center stored as DBNull at index 4. The snapshot's own
                            // descriptions must also be left unaltered.
                            if (table.Rows.Count != 1 ||
                                (string)table.Rows[0][0]! != "1000" ||
                                (string)table.Rows[0][1]! != "الصندوق 500 mg" ||
                                (decimal)table.Rows[0][2]! != 1250.25m ||
                                (decimal)table.Rows[0][3]! != 0m ||
                                !table.Rows[0].IsNull(4) ||
                                (string)table.Rows[0][5]! != "=SUM(A1:A2)" ||
                                snapshot.Lines[0].Description != "=SUM(A1:A2)" ||
                                snapshot.Description != "بيع صنف 500 mg =X")
                            {
                                throw new InvalidOperationException(
                                    "Journal print localization changed business values.");
                            }
                            cases++;
                        }
        }
        finally
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = current;
        }
        Console.WriteLine(
            "PASS journal print presentation: "
            + cases
            + " culture/source/language/currency cases; localized headings/captions, Gregorian dates and unchanged business values; no UI/SQL/printer job.");
    }

    internal static async Task VerifyPrintPdfAsync(string token)
    {
        // The token must be a 32-digit hexadecimal GUID without hyphens (format "N"). It also
        // names the output folder, so any other value is refused before the disk is touched.
        if (!Guid.TryParseExact(token, "N", out Guid parsed))
        {
            throw new UnauthorizedAccessException("Owned PDF fixture token required.");
        }

        string directory = System.IO.Path.Combine(
            @"C:\PharmacyQA\work",
            "journal-print-pdf-" + token);
        // An existing folder is refused, so a run never writes into output left by an earlier run
        // with the same token.
        if (System.IO.Directory.Exists(directory))
        {
            throw new System.IO.IOException(
                "PDF fixture directory must be new.");
        }
        var installed = false;
        // Scans every installed printer by case-insensitive name. The folder is created only after
        // the PDF printer is known to exist.
        foreach (string? printer in
            System.Drawing.Printing.PrinterSettings.InstalledPrinters)
        {
            if (string.Equals(
                printer,
                "Microsoft Print to PDF",
                StringComparison.OrdinalIgnoreCase))
            {
                installed = true;
            }
        }
        if (!installed)
        {
            throw new InvalidOperationException(
                "Microsoft Print to PDF is unavailable.");
        }
        System.IO.Directory.CreateDirectory(directory);
        // Two balanced lines: one debit and one credit of the same amount.
        var lines = new[]
        {
            new PharmacyManagement.Application.JournalDocumentLine(
                1,
                "1000",
                "الصندوق Cash",
                1250.25m,
                0m,
                "اختبار Test 500 mg"),
            new PharmacyManagement.Application.JournalDocumentLine(
                2,
                "2000",
                "المورد Supplier",
                0m,
                1250.25m,
                "اختبار Test 500 mg")
        };
        var snapshot = new PharmacyManagement.Application.JournalDocumentSnapshot(
            92,
            new DateTime(2026, 10, 18),
            "Manual",
            null,
            "اختبار طباعة Test 500 mg",
            "qa",
            lines,
            "YER");
        // Produces one PDF per language, Arabic first and then English, each with its own table,
        // layout and print document.
        foreach (bool english in new[] { false, true })
        {
            using var table = PrintLines(snapshot, english);
            // Receives the same title, subtitle and table built by the shared helpers. The fourth
            // argument is the negation of english, opposite to the leftToRight value passed below.
            using var layout = new DataTablePrintPreview.TablePrintLayout(
                PrintTitle(snapshot, english),
                PrintSubtitle(snapshot, english),
                table,
                !english);
            using var document = new System.Drawing.Printing.PrintDocument();
            // Orientation is chosen from the column count alone, with null passed for the other
            // argument.
            document.DefaultPageSettings.Landscape =
                DataTablePrintPreview.ShouldUseLandscape(null, table.Columns.Count);
            // The layout's PrintPage handler draws the pages when the PDF helper prints the
            // document.
            document.PrintPage += layout.PrintPage;
            string target = System.IO.Path.Combine(
                directory,
                english ? "journal-EN.pdf" : "journal-AR.pdf");
            // The callback prints to the path the helper supplies, and the helper waits up to
            // 30000 ms (30 seconds) for completion. A false result is treated as an uncommitted
            // file and stops the run.
            if (!await PdfExportHelper.WritePdfCompleteFileAsync(
                target,
                path => PdfExportHelper.PrintReportPdf(
                    document,
                    path,
                    "Journal QA 92"),
                isCurrent: null,
                completionTimeoutMilliseconds: 30000,
                leftToRight: english))
            {
                throw new System.IO.IOException(
                    "Journal PDF fixture was not committed.");
            }
            Console.WriteLine(
                "Journal PDF fixture: " + target);
        }
        Console.WriteLine(
            "PASS journal PDF producer: two languages, shared title/subtitle/columns and real Windows PDF printer; fixture data only, no UI/SQL.");
    }

    /// <summary>
    /// Checks PrintDate under 4 cultures with 2 dates each, 8 cases in all, one of them a leap day.
    /// The thread culture is restored afterward.
    /// </summary>
    internal static void VerifyPrintDate()
    {
        var current = System.Threading.Thread.CurrentThread.CurrentCulture;
        var cases = 0;
        try
        {
            foreach (var culture in new[] { "ar-SA", "ar-EG", "en-US", "th-TH" })
            {
                System.Threading.Thread.CurrentThread.CurrentCulture =
                    System.Globalization.CultureInfo.GetCultureInfo(culture);
                foreach (var sample in new[]
                {
                    (new DateTime(2026, 10, 18), "2026/10/18"),
                    (new DateTime(2024, 2, 29), "2024/02/29")
                })
                {
                    string actual = PrintDate(sample.Item1);
                    if (actual != sample.Item2)
                    {
                        throw new InvalidOperationException(
                            "Journal print date changed calendar or separator under "
                            + culture + ": " + actual);
                    }
                    cases++;
                }
            }
        }
        finally
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = current;
        }
        Console.WriteLine(
            "PASS journal print Gregorian date: " + cases +
            " culture/date cases; thread culture restored; no UI/SQL/printer job.");
    }

    /// <summary>
    /// Maps a null string to DBNull.Value so the DataTable stores a database null. Non-null strings
    /// are returned unchanged as objects.
    /// </summary>
    private static object Db(string? text) => text ?? (object)DBNull.Value;
}
