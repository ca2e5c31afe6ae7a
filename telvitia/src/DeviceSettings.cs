/*
 * Reads and writes the printing preferences kept in Properties.Setings.Default: a preferred
 * printer name, a receipt paper format and an invoice print format. Each loader swallows
 * exceptions and falls back to a fixed default (empty printer, 80mm, A4). Format values are folded
 * to one of the four constants, so callers only compare against those. Printer checks go through
 * GetInstalledPrinters, and the save path uses them to reject an unknown printer before anything
 * is written. The paper-size helpers turn the stored formats into PaperSize objects measured in
 * hundredths of an inch.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;

namespace telvitia
{
    internal static class DeviceSettings
    {
        /// <summary>
        /// Receipt paper values; any stored value other than Paper58Mm is read back as Paper80Mm.
        /// </summary>
        internal const string Paper80Mm = "80mm";
        internal const string Paper58Mm = "58mm";
        /// <summary>
        /// Invoice values; anything other than InvoiceReceipt, ignoring case, is treated as
        /// InvoiceA4.
        /// </summary>
        internal const string InvoiceA4 = "A4";
        internal const string InvoiceReceipt = "Receipt";

        internal static string LoadPreferredPrinter()
        {
            try
            {
                // Null becomes empty and surrounding whitespace is trimmed, so callers can test
                // the result with string.IsNullOrEmpty.
                return (Properties.Setings.Default.PreferredPrinterName ?? string.Empty).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        internal static string LoadReceiptPaperFormat()
        {
            try
            {
                // A case-insensitive match returns the constant itself, so a stored "58MM" comes
                // back as "58mm".
                return string.Equals(Properties.Setings.Default.ReceiptPaperFormat, Paper58Mm, StringComparison.OrdinalIgnoreCase)
                    ? Paper58Mm
                    : Paper80Mm;
            }
            catch
            {
                return Paper80Mm;
            }
        }

        internal static string LoadInvoicePrintFormat()
        {
            try
            {
                return string.Equals(
                    Properties.Setings.Default.InvoicePrintFormat,
                    InvoiceReceipt,
                    StringComparison.OrdinalIgnoreCase)
                    ? InvoiceReceipt
                    : InvoiceA4;
            }
            catch
            {
                return InvoiceA4;
            }
        }

        internal static bool IsReceiptInvoiceFormat()
        {
            // Reads the setting again on each call; nothing is cached.
            return string.Equals(LoadInvoicePrintFormat(), InvoiceReceipt, StringComparison.OrdinalIgnoreCase);
        }

        internal static IReadOnlyList<string> GetInstalledPrinters()
        {
            try
            {
                // Blank names are dropped and the rest are sorted case-insensitively in the
                // current culture. A failure while enumerating yields an empty list, which makes
                // every IsInstalled check false.
                return PrinterSettings.InstalledPrinters
                    .Cast<string>()
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                    .ToArray();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        internal static bool IsInstalled(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName)) return false;
            // Enumerates the installed printers again on each call and compares against the
            // trimmed name, ignoring case.
            return GetInstalledPrinters().Any(name => string.Equals(
                name,
                printerName.Trim(),
                StringComparison.OrdinalIgnoreCase));
        }

        internal static bool IsReadyForPrinting(string printerName)
        {
            // A blank name is reported ready without any check, which matches
            // ApplyPreferredPrinter leaving the document's printer untouched in that case.
            if (string.IsNullOrWhiteSpace(printerName)) return true;
            if (!IsInstalled(printerName)) return false;
            try
            {
                // Only an installed name reaches this point; IsValid then asks the print system
                // whether that printer can be used.
                return new PrinterSettings { PrinterName = printerName.Trim() }.IsValid;
            }
            catch
            {
                return false;
            }
        }

        internal static bool Save(string printerName, string receiptPaperFormat)
        {
            // The short overload always writes InvoiceA4, replacing a stored Receipt invoice
            // format.
            return Save(printerName, receiptPaperFormat, InvoiceA4);
        }

        internal static bool Save(
            string printerName,
            string receiptPaperFormat,
            string invoicePrintFormat)
        {
            // A blank name is stored as empty. A non-blank name must match an installed printer,
            // otherwise nothing is written and false is returned.
            string preferred = string.IsNullOrWhiteSpace(printerName) ? string.Empty : printerName.Trim();
            if (!string.IsNullOrEmpty(preferred) && !IsInstalled(preferred)) return false;

            try
            {
                Properties.Setings values = Properties.Setings.Default;
                // The previous values are captured so that a failure while assigning or saving can
                // put them back in memory.
                string oldPrinter = values.PreferredPrinterName;
                string oldFormat = values.ReceiptPaperFormat;
                string oldInvoiceFormat = values.InvoicePrintFormat;
                try
                {
                    values.PreferredPrinterName = preferred;
                    // Formats are normalized, so an unknown or null value is stored as 80mm or A4.
                    values.ReceiptPaperFormat = NormalizeReceiptPaperFormat(receiptPaperFormat);
                    values.InvoicePrintFormat = NormalizeInvoicePrintFormat(invoicePrintFormat);
                    values.Save();
                    return true;
                }
                catch (Exception ex)
                {
                    // Each restore is guarded on its own, so one failing setter does not stop the
                    // others; the restored values are not saved again.
                    try { values.PreferredPrinterName = oldPrinter; } catch { }
                    try { values.ReceiptPaperFormat = oldFormat; } catch { }
                    try { values.InvoicePrintFormat = oldInvoiceFormat; } catch { }
                    AppDiagnostics.Log("DeviceSettingsSave", ex);
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        internal static void ApplyPreferredPrinter(PrintDocument document)
        {
            if (document == null) return;
            string preferred = LoadPreferredPrinter();
            if (!string.IsNullOrEmpty(preferred) && IsInstalled(preferred))
            {
                // The document is changed only while the stored printer is still installed;
                // otherwise its existing PrinterSettings are kept.
                document.PrinterSettings.PrinterName = preferred;
            }
        }

        internal static PaperSize CreateCashierPaperSize()
        {
            string format = LoadReceiptPaperFormat();
            // Width comes from GetReceiptPaperWidth. Height is fixed at 1200 hundredths of an inch
            // (12 inches) for either receipt width.
            return new PaperSize(
                format == Paper58Mm ? "Cashier Receipt 58mm" : "Cashier Receipt 80mm",
                GetReceiptPaperWidth(format),
                1200);
        }

        internal static PaperSize CreateA4PaperSize()
        {
            // 827 by 1169 hundredths of an inch is 8.27 by 11.69 inches, the A4 sheet.
            return new PaperSize(InvoiceA4, 827, 1169);
        }

        internal static PaperSize CreateInvoicePaperSize()
        {
            return IsReceiptInvoiceFormat() ? CreateCashierPaperSize() : CreateA4PaperSize();
        }

        internal static int GetReceiptPaperWidth(string receiptPaperFormat)
        {
            // Returns 228 (2.28 in) only for 58mm; any other value, including null, gets 300 (3.00
            // in).
            return string.Equals(receiptPaperFormat, Paper58Mm, StringComparison.OrdinalIgnoreCase) ? 228 : 300;
        }

        private static string NormalizeReceiptPaperFormat(string value)
        {
            return string.Equals(value, Paper58Mm, StringComparison.OrdinalIgnoreCase)
                ? Paper58Mm
                : Paper80Mm;
        }

        /// <summary>
        /// Internal rather than private, so the self-tests can check its fallback.
        /// </summary>
        internal static string NormalizeInvoicePrintFormat(string value)
        {
            return string.Equals(value, InvoiceReceipt, StringComparison.OrdinalIgnoreCase)
                ? InvoiceReceipt
                : InvoiceA4;
        }
    }
}
