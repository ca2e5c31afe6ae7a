/*
 * Builds the party, employee and time fields printed at the top of sales and purchase invoices.
 * Values come from a saved invoice snapshot or from caller text, which may carry a caption such as
 * "Customer Id:" that ReadCaption strips.
 */
using System;
using System.Globalization;

namespace telvitia
{
    internal sealed class InvoicePrintHeader
    {
        internal string PartyId { get; private set; }
        internal string PartyName { get; private set; }
        internal string PartyPhone { get; private set; }
        internal string PartyAddress { get; private set; }
        internal string EmployeeId { get; private set; }
        internal string EmployeeName { get; private set; }
        internal string Timing { get; private set; }

        private InvoicePrintHeader(string id, string name, string phone, string address, string employeeId, string employeeName, string timing)
        {
            PartyId = id; PartyName = name; PartyPhone = phone; PartyAddress = address;
            EmployeeId = employeeId; EmployeeName = employeeName; Timing = timing;
        }

        internal static InvoicePrintHeader Sales(CommercialInvoicePrintSnapshot saved, string id, string name, string phone, string address, string employeeId, string employee, string timing)
        {
            // Computed before the saved check but used only when no snapshot is given, so a
            // reprint shows an empty employee id.
            string employeeIdValue = ReadCaption(employeeId, "رقم الكاشير", "Employee Id", "Cashier Id");
            // A saved snapshot overrides all passed text; its UTC issue time is converted to local
            // time and formatted as yyyy-MM-dd HH:mm with the invariant culture.
            if (saved != null)
                return new InvoicePrintHeader(saved.CustomerId, saved.CustomerName, saved.CustomerPhone, saved.CustomerAddress, string.Empty, saved.IssuedBy, saved.IssuedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            return new InvoicePrintHeader(ReadCaption(id, "رقم العميل", "Customer Id"), ReadCaption(name, "اسم العميل", "Customer Name"), ReadCaption(phone, "هاتف العميل", "Customer Phone"), ReadCaption(address, "عنوان العميل", "Customer Address"), employeeIdValue, ReadCaption(employee, "اسم الكاشير", "الكاشير", "الموظف", "Employee Name", "Employee", "Cashier"), ReadCaption(timing, "التاريخ", "التوقيت", "Time", "Timing", "Date"));
        }

        internal static InvoicePrintHeader Purchase(string supplier, string employee, string timing)
        {
            // A purchase has only the supplier as party; id, phone, address and employee id stay
            // empty.
            return new InvoicePrintHeader(string.Empty, ReadCaption(supplier, "المورد", "Supplier"), string.Empty, string.Empty, string.Empty, ReadCaption(employee, "الموظف", "اسم الكاشير", "الكاشير", "Employee Name", "Employee", "Cashier"), ReadCaption(timing, "التاريخ", "التوقيت", "Time", "Timing", "Date"));
        }

        private static string ReadCaption(string value, params string[] captions)
        {
            // Null becomes empty and the text is trimmed. Captions are tried in order, and the
            // first one found at the start, ignoring case and followed directly by a colon, is
            // removed: "  customer id:  42 " yields "42". Text without a known caption is returned
            // trimmed.
            string text = (value ?? string.Empty).Trim();
            foreach (string caption in captions)
            {
                string prefix = caption + ":";
                if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return text.Substring(prefix.Length).Trim();
            }
            return text;
        }
    }
}
