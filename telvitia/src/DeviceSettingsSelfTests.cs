/*
 * Checks the fixed numbers and fallback rules of DeviceSettings: both receipt widths, the 80mm
 * fallback for an unknown format, the A4 size, and invoice-format normalization. RunAll stops at
 * the first failed check by throwing InvalidOperationException with that check's message. The
 * methods it calls read no stored settings and query no printers.
 */
using System;
using System.Windows.Forms;

namespace telvitia
{
    internal static class DeviceSettingsSelfTests
    {
        internal static void RunAll()
        {
            Require(DeviceSettings.GetReceiptPaperWidth(DeviceSettings.Paper80Mm) == 300,
                "مقاس الإيصال 80mm غير صحيح.");
            Require(DeviceSettings.GetReceiptPaperWidth(DeviceSettings.Paper58Mm) == 228,
                "مقاس الإيصال 58mm غير صحيح.");
            // An unrecognized format must fall back to the 300-wide 80mm paper.
            Require(DeviceSettings.GetReceiptPaperWidth("unknown") == 300,
                "القيمة غير المعروفة يجب أن تعود إلى 80mm الآمن.");
            Require(DeviceSettings.CreateA4PaperSize().Width == 827
                && DeviceSettings.CreateA4PaperSize().Height == 1169,
                "مقاس A4 غير صحيح.");
            Require(DeviceSettings.NormalizeInvoicePrintFormat(DeviceSettings.InvoiceReceipt)
                == DeviceSettings.InvoiceReceipt,
                "اختيار الإيصال لا يحفظ بصورة صحيحة.");
            Require(DeviceSettings.NormalizeInvoicePrintFormat("unknown") == DeviceSettings.InvoiceA4,
                "القيمة غير المعروفة لمقاس الفاتورة يجب أن تعود إلى A4 الآمن.");
        }

        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }

    }
}
