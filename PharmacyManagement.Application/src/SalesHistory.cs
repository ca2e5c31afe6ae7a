/*
 * Loads sales history pages and invoice lines through a repository, validating identifiers before
 * each call. Load rejects an incomplete page. The text-keyed line loaders trim and bound their
 * keys through Required, and the commercial loader rejects the empty Guid.
 */
using System;
using System.Collections.Generic;

namespace PharmacyManagement.Application
{
    public sealed class SalesHistoryRecord
    {
        public Guid? InvoiceId { get; set; }
        public long? InvoiceNumber { get; set; }
        public string InvoiceReference { get; set; }
        public string CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string PhoneNumber { get; set; }
        public decimal TotalAmount { get; set; }
        public DateTime IssuedAt { get; set; }
        public string CashierName { get; set; }
        public string Status { get; set; }
        public string Address { get; set; }
        public string Notes { get; set; }
    }

    public sealed class SalesHistoryLine
    {
        public string MedicineName { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Quantity { get; set; }
        public int BaseQuantity { get; set; }
        public string Unit { get; set; }
        public decimal TotalAmount { get; set; }
    }

    public sealed class SalesHistoryPage
    {
        public SalesHistoryMode Mode { get; set; }
        public bool HasLegacyArchive { get; set; }
        public IReadOnlyList<SalesHistoryRecord> Records { get; set; }
    }

    public sealed class SalesHistoryService : ISalesHistoryService
    {
        private readonly ISalesHistoryRepository repository;
        public SalesHistoryService(ISalesHistoryRepository repository) { this.repository = repository ?? throw new ArgumentNullException("repository"); }
        /// <summary>
        /// A null page, or a page with null Records, throws instead of reaching the caller. An
        /// empty Records list passes.
        /// </summary>
        public SalesHistoryPage Load(bool showLegacyInvoices) { SalesHistoryPage page = repository.Load(showLegacyInvoices); if (page == null || page.Records == null) throw new InvalidOperationException("تعذر تحميل سجل المبيعات بصورة مكتملة."); return page; }
        /// <summary>
        /// The customer id is trimmed and must be 1 to 50 characters long, so " C1 " is sent as
        /// "C1".
        /// </summary>
        public IReadOnlyList<SalesHistoryLine> LoadCustomerLines(string customerId) { return repository.LoadCustomerLines(Required(customerId, 50, "رقم العميل")); }
        /// <summary>
        /// Invoice references follow the same trim rule and 1-to-50 length rule as customer ids.
        /// </summary>
        public IReadOnlyList<SalesHistoryLine> LoadLegacyInvoiceLines(string invoiceReference) { return repository.LoadLegacyInvoiceLines(Required(invoiceReference, 50, "مرجع الفاتورة")); }
        /// <summary>
        /// Guid.Empty is refused before the repository is called.
        /// </summary>
        public IReadOnlyList<SalesHistoryLine> LoadCommercialInvoiceLines(Guid invoiceId) { if (invoiceId == Guid.Empty) throw new InvalidOperationException("معرف الفاتورة التجارية غير صالح."); return repository.LoadCommercialInvoiceLines(invoiceId); }
        /// <summary>
        /// A value that is empty after trimming throws the required message, and only then is the
        /// length checked. So "   " fails as missing, not as too long.
        /// </summary>
        private static string Required(string value, int maximumLength, string fieldName) { string trimmed = (value ?? string.Empty).Trim(); if (trimmed.Length == 0) throw new InvalidOperationException(fieldName + " مطلوب."); if (trimmed.Length > maximumLength) throw new InvalidOperationException(fieldName + " يتجاوز الحد المسموح (" + maximumLength + ")."); return trimmed; }
    }
}
