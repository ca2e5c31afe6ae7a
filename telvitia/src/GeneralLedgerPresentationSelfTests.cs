// Offline checks of the account-statement form's output presentation (period text, output
// snapshot captions and document-type names) and of its CSV delivery through ReportCsvWriter.
// The form gets a session factory that throws, so no check can reach SQL.
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace telvitia
{
    internal static class GeneralLedgerPresentationSelfTests
    {
        static readonly string[] Names = { "التاريخ", "رقم المستند", "نوع المستند", "رقم المرجع", "مركز التكلفة", "البيان", "مدين", "دائن", "الرصيد" };

        static void Check(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }

        static GeneralLedgerForm Create(bool english)
        {
            var form = new GeneralLedgerForm(() => { throw new InvalidOperationException("Ledger presentation check must not read the ledger."); });
            form.ApplyPresentation(english);
            return form;
        }

        /// <summary>
        /// Same column order as the repository's table: a manual row with a three-place debit, a
        /// voucher row with a NULL debit, and a description that looks like a spreadsheet formula.
        /// </summary>
        static DataTable Fixture()
        {
            var table = new DataTable();
            var types = new[] { typeof(DateTime), typeof(int), typeof(string), typeof(string), typeof(string), typeof(string), typeof(decimal), typeof(decimal), typeof(decimal) };
            for (var index = 0; index < Names.Length; index++) table.Columns.Add(Names[index], types[index]);
            table.Rows.Add(new DateTime(2026, 3, 5), 2, "Manual", "A", "", "قيد مُشكّل Cash 500 mg, \"A&B\"", new decimal(10125, 0, 0, false, 3), DBNull.Value, new decimal(110125, 0, 0, false, 3));
            table.Rows.Add(new DateTime(2026, 3, 6), 1, "Voucher", "B", "", "=SUM(A1:A2)", DBNull.Value, 10.5m, -0.875m);
            return table;
        }

        /// <summary>
        /// Both languages: the form direction and title, the period line (Arabic wraps each date in
        /// left-to-right marks), and an output snapshot whose captions and document-type names are
        /// localized while the bound table keeps raw column names, codes, precision and NULLs.
        /// </summary>
        internal static void Run()
        {
            foreach (var english in new[] { false, true })
            using (var form = Create(english))
            using (var source = Fixture())
            {
                Check(form.Text == (english ? "Account activity" : "حركة حساب خلال فترة")
                    && form.RightToLeft == (english ? RightToLeft.No : RightToLeft.Yes), "Ledger title or direction does not follow the language.");
                var start = new DateTime(2026, 1, 1); var end = new DateTime(2026, 3, 31);
                var period = form.LedgerPeriodText(start, end);
                var startText = ReportCsvWriter.DateText(start); var endText = ReportCsvWriter.DateText(end);
                Check(english
                    ? period == "Period: " + startText + " - " + endText
                    : period == "الفترة: \u200E" + startText + "\u200E - \u200E" + endText + "\u200E", "Ledger period text is wrong: " + period);
                using (var snapshot = form.CreateLedgerOutputSnapshot(source))
                {
                    Check(!ReferenceEquals(snapshot, source) && snapshot.Columns.Cast<DataColumn>().Select(c => c.ColumnName).SequenceEqual(Names),
                        "Ledger output snapshot changed raw column names.");
                    Check(snapshot.Columns["مدين"].Caption == (english ? "Debit" : "مدين")
                        && snapshot.Columns["البيان"].Caption == (english ? "Description" : "البيان"), "Ledger output captions are not localized.");
                    Check(new[] { "التاريخ", "رقم المستند", "نوع المستند" }.All(name => Equals(snapshot.Columns[name].ExtendedProperties["RepeatOnPrint"], true))
                        && !snapshot.Columns["البيان"].ExtendedProperties.ContainsKey("RepeatOnPrint"), "Ledger repeated print columns are wrong.");
                    Check((string)snapshot.Rows[0]["نوع المستند"] == (english ? "Manual entry" : "قيد يدوي")
                        && (string)snapshot.Rows[1]["نوع المستند"] == (english ? "Voucher" : "سند"), "Ledger output document types are not display names.");
                }
                Check((string)source.Rows[0]["نوع المستند"] == "Manual" && (decimal)source.Rows[0]["مدين"] == new decimal(10125, 0, 0, false, 3)
                    && source.Rows[1]["مدين"] == DBNull.Value && source.Columns["مدين"].Caption == "مدين",
                    "Ledger output changed the bound table's codes, precision, NULL or captions.");
                Console.WriteLine("PASS ledger presentation " + (english ? "English" : "Arabic") + ": title/direction, period marks, localized snapshot captions and document types; bound table unchanged.");
            }
        }

        /// <summary>
        /// The CSV built by the form is written through ReportCsvWriter and read back byte-exact:
        /// localized header, one line per row, quoted Arabic text with commas and quotes, protected
        /// formula text. A rejecting publication lease must leave an existing file untouched.
        /// </summary>
        internal static void VerifyCsvDelivery()
        {
            var directory = Path.Combine(Path.GetTempPath(), "ledger-csv-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            try
            {
                foreach (var english in new[] { false, true })
                using (var form = Create(english))
                using (var source = Fixture())
                {
                    var content = form.BuildLedgerCsvContent(source);
                    var lines = content.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                    Check(lines.Length == source.Rows.Count + 2 && lines[lines.Length - 1].Length == 0, "Ledger CSV does not have one line per row.");
                    Check(lines[0] == string.Join(",", Names.Select(name => ReportCsvWriter.Cell(english ? UiLanguageCatalog.Translate(name) : name))),
                        "Ledger CSV header is not the localized caption row.");
                    Check(lines[1].Contains(ReportCsvWriter.Cell("قيد مُشكّل Cash 500 mg, \"A&B\"")) && lines[1].Contains(ReportCsvWriter.Cell(english ? "Manual entry" : "قيد يدوي"))
                        && lines[2].Contains(ReportCsvWriter.Cell("=SUM(A1:A2)")) && !lines[2].Contains(",\"=SUM"), "Ledger CSV row text or formula protection is wrong.");
                    var path = Path.Combine(directory, (english ? "en" : "ar") + ".csv");
                    Exception error;
                    Check(ReportCsvWriter.TryWriteText(path, content, out error, null) && error == null
                        && File.ReadAllText(path, Encoding.UTF8) == content, "Ledger CSV was not delivered intact: " + error);
                    File.WriteAllText(path, "SENTINEL", Encoding.UTF8);
                    Check(!ReportCsvWriter.TryWriteText(path, content, out error, () => { throw new UnauthorizedAccessException("publication rejected by test"); })
                        && error is UnauthorizedAccessException && File.ReadAllText(path, Encoding.UTF8) == "SENTINEL",
                        "Rejected ledger CSV publication replaced the existing file.");
                    Check((string)source.Rows[0]["نوع المستند"] == "Manual", "Ledger CSV changed the bound table.");
                    Console.WriteLine("PASS ledger CSV delivery " + (english ? "English" : "Arabic") + ": localized header, quoted Arabic text, formula protection, exact UTF-8 read-back, rejected lease kept the existing file.");
                }
            }
            finally
            {
                try { Directory.Delete(directory, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
