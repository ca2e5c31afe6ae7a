using System;
using System.Collections.Generic;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    /// <summary>A sales invoice header as SolrorioSalesInvoiceWriter writes it to the catalog database.</summary>
    public sealed class SolrorioSalesInvoiceDraft
    {
        public int Branch { get; set; }
        public string Uuid { get; set; }
        public string ReplicationCode { get; set; }
        public DateTime Date { get; set; }
        public int? SafeId { get; set; }
        public double CostTotal { get; set; }
        public double Total { get; set; }
        public string CustomerName { get; set; }
        public int? CustomerId { get; set; }
        public IEnumerable<SolrorioSalesInvoiceLineDraft> Lines { get; set; }
    }

    /// <summary>One invoice line; the quantity is taken from stock when the writer applies stock.</summary>
    public sealed class SolrorioSalesInvoiceLineDraft
    {
        public long ItemId { get; set; }
        public double Quantity { get; set; }
        public double SalePrice { get; set; }
        public double? PurchasePrice { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public string BatchNumber { get; set; }
    }

    /// <summary>What SolrorioSalesInvoiceWriter.Save did: the invoice id, whether it was new, whether stock moved.</summary>
    public sealed class SolrorioInvoiceWriteResult
    {
        public SolrorioInvoiceWriteResult(long procId, bool created, bool stockApplied)
        {
            ProcId = procId;
            Created = created;
            StockApplied = stockApplied;
        }

        public long ProcId { get; }
        public bool Created { get; }
        public bool StockApplied { get; }
    }
}
