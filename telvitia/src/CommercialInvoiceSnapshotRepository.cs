/*
 * Loads an issued commercial invoice and rebuilds it as a print snapshot, throwing whenever stored
 * figures disagree. LoadIssued reads the header row, then the lines (joined to return-line amounts
 * for credit notes), then adds a unit name and price base quantity to each line from a return base
 * snapshot or an invoice unit snapshot. Every line is recomputed and checked against its stored
 * tax and total, the header totals are validated, and the line sums must match the header before
 * the snapshot is built. All reads share the caller's connection and optional transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace telvitia
{
    internal static class CommercialInvoiceSnapshotRepository
    {
        public static CommercialInvoicePrintSnapshot LoadIssued(Guid invoiceId)
        {
            // Opens its own connection and runs without a transaction; the connection is disposed
            // whether the load returns or throws.
            using (SqlConnection connection = Database.CreateConnection()) { connection.Open(); return LoadIssued(connection, null, invoiceId); }
        }

        /// <summary>
        /// The connection must already be open, because the commands run on it directly; pass its
        /// active transaction, if any, so every command enlists in it.
        /// </summary>
        public static CommercialInvoicePrintSnapshot LoadIssued(SqlConnection connection, SqlTransaction transaction, Guid invoiceId)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            long invoiceNumber; DateTime issuedAt; string customerId, customerName, customerPhone, customerAddress, currency; decimal rate;
            string invoiceType;
            CommercialPriceTaxMode mode; InvoiceTotals totals; string issuedBy, notes;
            // Only rows in Issued status qualify, so an invoice in any other state ends in the
            // not-found exception below.
            using (SqlCommand command = new SqlCommand(@"
SELECT InvoiceNumber, IssuedAtUtc, CustomerId, CustomerNameSnapshot, CustomerPhoneSnapshot, CustomerAddressSnapshot,
        CurrencyCode, ExchangeRate, PriceTaxMode, GrossTotal, DiscountTotal, TaxTotal, NetTotal, IssuedBy, Notes, InvoiceType
FROM dbo.SalesInvoicesTb
WHERE InvoiceId = @InvoiceId AND Status = N'Issued';", connection, transaction))
            {
                command.Parameters.Add("@InvoiceId", SqlDbType.UniqueIdentifier).Value = invoiceId;
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException("لم يتم العثور على فاتورة تجارية معتمدة لإعادة الطباعة.");
                    // Number, date, rate and the four totals use typed getters, which throw on
                    // NULL; text columns go through ReadString and become empty strings.
                    invoiceNumber = reader.GetInt64(0); issuedAt = reader.GetDateTime(1);
                    customerId = ReadString(reader, 2); customerName = ReadString(reader, 3); customerPhone = ReadString(reader, 4); customerAddress = ReadString(reader, 5);
                    currency = ReadString(reader, 6); rate = reader.GetDecimal(7);
                    CommercialPriceTaxMode parsedMode;
                    // Parsing ignores case; text Enum.TryParse cannot parse, such as the empty
                    // string a NULL becomes, is rejected.
                    if (!Enum.TryParse(ReadString(reader, 8), true, out parsedMode))
                        throw new InvalidOperationException("سياسة ضريبة الفاتورة التجارية غير صالحة.");
                    mode = parsedMode;
                    totals = new InvoiceTotals { PriceTaxMode = mode, GrossTotal = reader.GetDecimal(9), DiscountTotal = reader.GetDecimal(10), TaxTotal = reader.GetDecimal(11), NetTotal = reader.GetDecimal(12) };
                    // Taxable total is not stored, so it is derived from the header: a net of
                    // 115.00 with tax of 15.00 gives 100.00.
                    totals.TaxableTotal = InvoiceTotalsCalculator.Round(totals.NetTotal - totals.TaxTotal);
                    issuedBy = ReadString(reader, 13); notes = ReadString(reader, 14);
                    invoiceType = ReadString(reader, 15);
                }
            }
            List<CommercialInvoicePrintLine> lines = new List<CommercialInvoicePrintLine>();
            List<Guid> lineIds = new List<Guid>();
            string sql = @"
SELECT MedName, Quantity, UnitPrice, DiscountAmount, InvoiceDiscountAllocation, TaxRate, TaxAmount, LineTotal, LineId
FROM dbo.SalesInvoiceLinesTb
WHERE InvoiceId = @InvoiceId ORDER BY LineNumber;";
            // Credit notes also need the matching return-line amounts, so they use a LEFT JOIN on
            // the line id; the extra columns start at ordinal 9.
            bool creditNote = string.Equals(invoiceType, "CreditNote", StringComparison.Ordinal);
            if (creditNote) sql = @"SELECT l.MedName,l.Quantity,l.UnitPrice,l.DiscountAmount,l.InvoiceDiscountAllocation,l.TaxRate,l.TaxAmount,l.LineTotal,l.LineId,
r.GrossTotal,r.DiscountTotal,r.TaxTotal,r.NetTotal,r.ReturnQuantity
FROM dbo.SalesInvoiceLinesTb l LEFT JOIN dbo.CommercialReturnLinesTb r ON r.ReturnInvoiceLineId=l.LineId
WHERE l.InvoiceId=@InvoiceId ORDER BY l.LineNumber;";
            using (SqlCommand lineCommand = new SqlCommand(sql, connection, transaction))
            {
                lineCommand.Parameters.Add("@InvoiceId", SqlDbType.UniqueIdentifier).Value = invoiceId;
                using (SqlDataReader reader = lineCommand.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // For a credit note the joined return row must exist, its discount total
                        // must equal line discount plus allocation, and its tax, net and return
                        // quantity must equal the line's tax, line total and quantity.
                        if (creditNote && (reader.IsDBNull(9) || reader.GetDecimal(10) != reader.GetDecimal(3) + reader.GetDecimal(4) || reader.GetDecimal(11) != reader.GetDecimal(6) || reader.GetDecimal(12) != reader.GetDecimal(7) || reader.GetDecimal(13) != reader.GetDecimal(1)))
                            throw new InvalidOperationException("لقطة مبالغ المرتجع لا تطابق سطر الإشعار الدائن المعتمد.");
                        // Ids are kept in a parallel list with the same index, so the loop below
                        // can fetch each line's snapshots.
                        lineIds.Add(reader.GetGuid(8));
                        // Gross comes from the return row for credit notes and is null otherwise;
                        // the unit name starts null and the price base quantity at 1.
                        lines.Add(new CommercialInvoicePrintLine(ReadString(reader, 0), reader.GetDecimal(1), reader.GetDecimal(2), reader.GetDecimal(3), reader.GetDecimal(4), reader.GetDecimal(5), reader.GetDecimal(6), reader.GetDecimal(7),null,creditNote?(decimal?)reader.GetDecimal(9):null,1));
                    }
                }
            }
            for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
            {
                // Any type other than Sale first tries a return base snapshot, which may only
                // replace unit name and price base quantity after quantity, unit price and
                // medicine name match.
                CommercialReturnBaseSnapshot returnBase = invoiceType == "Sale" ? null : CommercialSalesReturnRepository.ReadBaseSnapshot(connection, transaction, lineIds[lineIndex]);
                if (returnBase != null)
                {
                    CommercialInvoicePrintLine line = lines[lineIndex];
                    if (line.Quantity != returnBase.BaseQuantity
                        || line.UnitPrice != returnBase.OriginalUnit.UnitPrice
                        || line.MedicineName != returnBase.MedicineName)
                        throw new InvalidOperationException("لقطة المرتجع الأساسي لا تطابق الإشعار المعتمد.");
                    lines[lineIndex] = new CommercialInvoicePrintLine(line.MedicineName, line.Quantity, line.UnitPrice,
                        line.LineDiscount, line.AllocatedInvoiceDiscount, line.TaxRatePercent, line.TaxAmount, line.LineTotal,
                        returnBase.UnitName, line.GrossTotal, returnBase.PriceBaseQuantity);
                    continue;
                }
                // Otherwise the unit snapshot is looked up by source kind and the hyphenated line
                // id; a line with neither snapshot keeps its defaults.
                PharmacyManagement.Domain.MedicineUnitSelection invoiceUnit = MedicineUnitInvoiceBridge.ReadSnapshot(connection, transaction, invoiceType == "Sale" ? "CommercialSale" : "CommercialReturn", lineIds[lineIndex].ToString("D"));
                if (invoiceUnit != null)
                {
                    CommercialInvoicePrintLine line = lines[lineIndex];
                    if (invoiceUnit.EnteredQuantity != line.Quantity || invoiceUnit.UnitPrice != line.UnitPrice)
                        throw new InvalidOperationException("لقطة وحدة الفاتورة لا تطابق السطر المعتمد.");
                    // A unit snapshot replaces only the unit name; price base quantity stays 1.
                    lines[lineIndex] = new CommercialInvoicePrintLine(line.MedicineName,line.Quantity,line.UnitPrice,line.LineDiscount,line.AllocatedInvoiceDiscount,line.TaxRatePercent,line.TaxAmount,line.LineTotal,invoiceUnit.Name,line.GrossTotal,1);
                }
            }
            decimal grossSum = 0m, discountSum = 0m, taxSum = 0m, netSum = 0m;
            foreach (CommercialInvoicePrintLine line in lines)
            {
                decimal gross = line.GrossTotal;
                decimal net = InvoiceTotalsCalculator.Round(gross - line.LineDiscount - line.AllocatedInvoiceDiscount);
                // Inclusive prices take tax out of the net: 115.00 at 15% gives 115 × 15 / 115 =
                // 15.00 and the total stays 115.00. Exclusive prices add it: 100.00 at 15% gives
                // 15.00 tax and a total of 115.00.
                decimal tax = mode == CommercialPriceTaxMode.Inclusive
                    ? InvoiceTotalsCalculator.Round(net * line.TaxRatePercent / (100m + line.TaxRatePercent))
                    : InvoiceTotalsCalculator.Round(net * line.TaxRatePercent / 100m);
                decimal total = mode == CommercialPriceTaxMode.Inclusive ? net : InvoiceTotalsCalculator.Round(net + tax);
                // Credit notes are only checked for net against the stored total: inclusive net
                // must equal the line total, and exclusive net must equal line total minus stored
                // tax.
                bool totalIsExact = mode == CommercialPriceTaxMode.Inclusive
                    ? net == line.LineTotal
                    : net == InvoiceTotalsCalculator.Round(line.LineTotal - line.TaxAmount);
                // Rejects a zero or negative quantity, any negative amount and tax rates outside 0
                // to 100; lines that are not credit notes must also reproduce the stored tax and
                // total exactly.
                if (line.Quantity <= 0m || line.UnitPrice < 0m || gross < 0m || line.TaxRatePercent < 0m || line.TaxRatePercent > 100m || line.TaxAmount < 0m || line.LineTotal < 0m || line.LineDiscount < 0m || line.AllocatedInvoiceDiscount < 0m || net < 0m || (creditNote ? !totalIsExact : tax != line.TaxAmount || total != line.LineTotal))
                    throw new InvalidOperationException("تفاصيل بند الفاتورة التجارية لا تتطابق مع قاعدته المحاسبية.");
                grossSum += gross;
                discountSum += line.LineDiscount + line.AllocatedInvoiceDiscount;
                taxSum += line.TaxAmount;
                netSum += line.LineTotal;
            }
            // Header rules are checked by InvoiceTotalsContract; a failure is rethrown with a
            // context prefix and the original kept as the inner exception.
            try { InvoiceTotalsContract.Validate(totals); }
            catch (InvalidOperationException ex) { throw new InvalidOperationException("رأس الفاتورة التجارية غير متسق: " + ex.Message, ex); }
            // An invoice with no lines is invalid; each sum is rounded once here before the exact
            // comparison with the header.
            if (lines.Count == 0 || InvoiceTotalsCalculator.Round(grossSum) != totals.GrossTotal || InvoiceTotalsCalculator.Round(discountSum) != totals.DiscountTotal || InvoiceTotalsCalculator.Round(taxSum) != totals.TaxTotal || InvoiceTotalsCalculator.Round(netSum) != totals.NetTotal)
                throw new InvalidOperationException("بيانات طباعة الفاتورة التجارية غير متسقة مع رأسها المعتمد.");
            return new CommercialInvoicePrintSnapshot(invoiceId, invoiceNumber, issuedAt, currency, rate, customerId, customerName, customerPhone, customerAddress, issuedBy, notes, totals, lines);
        }

        /// <summary>
        /// Maps SQL NULL to an empty string; other values must come from string columns, because
        /// GetString does not convert.
        /// </summary>
        private static string ReadString(SqlDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);
        }
    }
}
