/*
 * Reads commercial sales-return data from SQL Server for the desktop screens: the returnable lot
 * quantities of a sale invoice, the issued return history of an original invoice, and a print
 * document for one issued return. Each static read opens its own connection. LoadPrintDocument
 * reads the header and lines in one batch, then checks every line against a stored base snapshot
 * or unit snapshot on the same connection and throws on any mismatch. CommercialReturnReadSession
 * wraps an application read service and checks the session delegate before and after each awaited
 * call. CommercialReturnDesktopPresentation maps that service's snapshot into the same print
 * document shape.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace telvitia
{
    /// <summary>
    /// Printable return: one header plus lines in credit-note line order; Lines is assigned by
    /// whichever loader builds it.
    /// </summary>
    internal sealed class CommercialReturnPrintDocument
    {
        internal CommercialReturnPrintHeader Header { get; set; }
        internal List<CommercialReturnPrintLine> Lines { get; set; }
    }

    internal static class CommercialSalesReturnReadService
    {
        /// <summary>
        /// Returns one row per sale lot allocation of the invoice; available quantity is the
        /// allocated quantity minus every return allocation already pointing at it, with ISNULL
        /// giving 0 when there is none (sold 10, returns of 3 and 2 leave 5). The return quantity
        /// column starts at 0 and the status at Restock as editable defaults. Rows are ordered by
        /// invoice line, then earliest lot expiry first.
        /// </summary>
        internal static DataTable LoadReturnableLots(Guid invoiceId)
        {
            using (var connection = Database.CreateConnection()) using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT l.LineId AS [LineId], a.AllocationId AS [AllocationId], l.MedName AS [الصنف], lot.BatchNumber AS [الدفعة], a.Quantity-ISNULL((SELECT SUM(x.Quantity) FROM dbo.CommercialReturnLotAllocationsTb x WHERE x.OriginalSaleAllocationId=a.AllocationId),0) AS [المتاح للإرجاع], CAST(0 AS decimal(18,3)) AS [كمية المرتجع], N'Restock' AS [الحالة]\r\nFROM dbo.SalesInvoiceLinesTb l JOIN dbo.LotAllocationsTb a ON a.InvoiceLineId=l.LineId AND a.MovementType=N'Sale' JOIN dbo.InventoryLotsTb lot ON lot.LotId=a.LotId\r\nWHERE l.InvoiceId=@InvoiceId ORDER BY l.LineNumber, lot.ExpiryDate;";
                command.Parameters.Add("@InvoiceId", SqlDbType.UniqueIdentifier).Value = invoiceId;
                connection.Open();
                var table = new DataTable();
                using (var adapter = new SqlDataAdapter(command)) adapter.Fill(table);
                // Added after Fill because their values come from the per-line unit snapshot, not
                // from SQL.
                table.Columns.Add("الوحدة الأصلية", typeof(string));
                table.Columns.Add("BaseUnitsPerUnit", typeof(int));
                foreach(DataRow row in table.Rows)
                {
                    // One snapshot lookup per row on the already open connection with no
                    // transaction, keyed by the line id in hyphenated "D" form, so a line split
                    // across several lots is looked up once per lot.
                    var unit=MedicineUnitInvoiceBridge.ReadSnapshot(connection,null,"CommercialSale",((Guid)row["LineId"]).ToString("D"));
                    // Without a snapshot the unit shows a dash and one base unit per unit, so the
                    // quantity is read as base units.
                    row["الوحدة الأصلية"]=unit==null?"—":unit.Name;
                    row["BaseUnitsPerUnit"]=unit==null?1:unit.BaseUnitsPerUnit;
                }
                return table;
            }
        }
        /// <summary>
        /// Lists only returns whose credit note is issued and whose original is a Sale invoice,
        /// newest issue time first, with the higher credit-note number first on ties.
        /// </summary>
        internal static DataTable LoadHistory(Guid originalInvoiceId)
        {
            using (var connection = Database.CreateConnection()) using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT h.ReturnId AS [معرف المرتجع], credit.InvoiceNumber AS [رقم الإشعار], original.InvoiceNumber AS [رقم الفاتورة الأصلية],\r\nh.IssuedAtUtc AS [تاريخ الاعتماد UTC], h.RefundMethod AS [طريقة الاسترداد], h.ReturnReason AS [السبب],\r\ncredit.GrossTotal AS [الإجمالي], credit.DiscountTotal AS [الخصم], credit.TaxTotal AS [الضريبة], credit.NetTotal AS [الصافي],\r\ncredit.CurrencyCode AS [العملة], h.IssuedBy AS [المنفذ]\r\nFROM dbo.CommercialReturnHeadersTb h\r\nJOIN dbo.SalesInvoicesTb credit ON credit.InvoiceId = h.ReturnInvoiceId AND credit.InvoiceType = N'CreditNote' AND credit.Status = N'Issued'\r\nJOIN dbo.SalesInvoicesTb original ON original.InvoiceId = h.OriginalInvoiceId AND original.InvoiceType = N'Sale'\r\nWHERE h.OriginalInvoiceId = @OriginalInvoiceId\r\nORDER BY h.IssuedAtUtc DESC, credit.InvoiceNumber DESC;";
                command.Parameters.Add("@OriginalInvoiceId", SqlDbType.UniqueIdentifier).Value = originalInvoiceId;
                connection.Open();
                var table = new DataTable();
                using (var adapter = new SqlDataAdapter(command)) adapter.Fill(table);
                return table;
            }
        }

        internal static CommercialReturnPrintDocument LoadPrintDocument(Guid returnId)
        {
            // Kept parallel to document.Lines: rowIds[i] is the credit-note line id of Lines[i],
            // needed later for the snapshot checks but not stored on the print line.
            var rowIds = new List<Guid>();
            var document = new CommercialReturnPrintDocument { Lines = new List<CommercialReturnPrintLine>() };
            using (var connection = Database.CreateConnection()) using (var command = connection.CreateCommand())
            {
                // Two result sets in one batch: the header, then the lines ordered by credit-note
                // line number; both require the credit note to be issued.
                command.CommandText = "SELECT credit.InvoiceNumber, original.InvoiceNumber, h.IssuedAtUtc, h.RefundMethod, h.ReturnReason, h.IssuedBy, credit.CurrencyCode\r\nFROM dbo.CommercialReturnHeadersTb h\r\nJOIN dbo.SalesInvoicesTb credit ON credit.InvoiceId = h.ReturnInvoiceId AND credit.InvoiceType = N'CreditNote' AND credit.Status = N'Issued'\r\nJOIN dbo.SalesInvoicesTb original ON original.InvoiceId = h.OriginalInvoiceId AND original.InvoiceType = N'Sale'\r\nWHERE h.ReturnId = @ReturnId;\r\nSELECT creditLine.MedName, line.ReturnQuantity, line.GrossTotal, line.DiscountTotal, line.TaxRate, line.TaxTotal, line.NetTotal, creditLine.LineId, creditLine.UnitPrice\r\nFROM dbo.CommercialReturnLinesTb line\r\nJOIN dbo.CommercialReturnHeadersTb h ON h.ReturnId = line.ReturnId\r\nJOIN dbo.SalesInvoiceLinesTb creditLine ON creditLine.LineId = line.ReturnInvoiceLineId\r\nJOIN dbo.SalesInvoicesTb credit ON credit.InvoiceId = h.ReturnInvoiceId AND credit.Status = N'Issued'\r\nWHERE line.ReturnId = @ReturnId\r\nORDER BY creditLine.LineNumber;";
                command.Parameters.Add("@ReturnId", SqlDbType.UniqueIdentifier).Value = returnId;
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    // An empty first result means the return id is unknown, or its credit note is
                    // not issued or not a credit note, so nothing is printed.
                    if (!reader.Read()) throw new InvalidOperationException("إشعار المرتجع غير موجود أو غير معتمد.");
                    document.Header = new CommercialReturnPrintHeader { ReturnInvoiceNumber=reader.GetInt64(0), OriginalInvoiceNumber=reader.GetInt64(1), IssuedAtUtc=reader.GetDateTime(2), RefundMethod=reader.GetString(3), ReturnReason=reader.GetString(4), IssuedBy=reader.GetString(5), CurrencyCode=reader.GetString(6) };
                    if (!reader.NextResult()) throw new InvalidOperationException("تعذر تحميل سطور إشعار المرتجع.");
                    while (reader.Read())
                    {
                        // Column 7 is the credit line id; column 8, unit price, is read out of
                        // select order.
                        rowIds.Add(reader.GetGuid(7));
                        document.Lines.Add(new CommercialReturnPrintLine { MedicineName=reader.GetString(0), Quantity=reader.GetDecimal(1), GrossTotal=reader.GetDecimal(2), DiscountTotal=reader.GetDecimal(3), TaxRate=reader.GetDecimal(4), TaxTotal=reader.GetDecimal(5), NetTotal=reader.GetDecimal(6), UnitPrice=reader.GetDecimal(8) });
                    }
                }
                // Runs after the reader is disposed so the same connection can execute the
                // snapshot queries.
                for (int i = 0; i < document.Lines.Count; i++)
                {
                    // A base snapshot takes precedence; the unit snapshot is only consulted when
                    // no base snapshot exists for the line.
                    var baseSnapshot = CommercialSalesReturnRepository.ReadBaseSnapshot(connection, null, rowIds[i]);
                    if (baseSnapshot != null)
                    {
                        var print = document.Lines[i];
                        // The saved line must equal the snapshot exactly in quantity (base
                        // quantity converted to decimal), unit price and medicine name; any
                        // difference throws instead of printing altered values.
                        if (print.Quantity != (decimal)baseSnapshot.BaseQuantity || print.UnitPrice != baseSnapshot.OriginalUnit.UnitPrice || print.MedicineName != baseSnapshot.MedicineName) throw new InvalidOperationException("لقطة المرتجع الأساسي لا تطابق الإشعار المعتمد.");
                        print.Unit = baseSnapshot.UnitName;
                        print.PriceBaseQuantity = baseSnapshot.PriceBaseQuantity;
                        continue;
                    }
                    // Fallback lookup under the CommercialReturn source, keyed by the credit line
                    // id.
                    var unit = MedicineUnitInvoiceBridge.ReadSnapshot(connection, null, "CommercialReturn", rowIds[i].ToString("D"));
                    // Without a unit snapshot the unit prints empty and no consistency check is
                    // made.
                    document.Lines[i].Unit=unit==null?string.Empty:unit.Name;
                    if(unit!=null && (unit.EnteredQuantity!=document.Lines[i].Quantity || unit.UnitPrice!=document.Lines[i].UnitPrice)) throw new InvalidOperationException("وحدة إشعار المرتجع لا تطابق السطر المحفوظ.");
                }
            }
            return document;
        }
    }

    /// <summary>
    /// Binds an application read service to one actor and a delegate that reports whether the user
    /// session is still the one that created it.
    /// </summary>
    internal sealed class CommercialReturnReadSession
    {
        private readonly PharmacyManagement.Application.ICommercialReturnReadService service; private readonly OperationActor actor; private readonly Func<bool> current;
        /// <summary>
        /// The actor is copied into a new object, so later changes to the caller's actor do not
        /// reach this session; a null actor leaves name and role null.
        /// </summary>
        internal CommercialReturnReadSession(PharmacyManagement.Application.ICommercialReturnReadService service,OperationActor actor,Func<bool> current){this.service=service??throw new ArgumentNullException(nameof(service));this.actor=new OperationActor{UserName=actor?.UserName,UserRole=actor?.UserRole};this.current=current??throw new ArgumentNullException(nameof(current));}
        /// <summary>
        /// Calls the delegate on every access, so it reflects the session at that moment.
        /// </summary>
        internal bool IsCurrent => current();
        internal void EnsureContext(){if(!IsCurrent) throw new UnauthorizedAccessException("تغيرت جلسة المستخدم؛ أعد تحميل التقرير.");}
        /// <summary>
        /// Cancellation and context are checked both before the call and after the await, so a
        /// result that arrives after the session changed is discarded with an exception; each call
        /// passes a fresh actor copy.
        /// </summary>
        internal async Task<OperationalReportResult> LoadHistoryAsync(CommercialReturnHistoryReadRequest request,CancellationToken token)
        {token.ThrowIfCancellationRequested();EnsureContext();var result=await service.LoadHistoryAsync(request,new OperationActor{UserName=actor.UserName,UserRole=actor.UserRole},token).ConfigureAwait(false);token.ThrowIfCancellationRequested();EnsureContext();return result;}
        /// <summary>
        /// Same guard order as LoadHistoryAsync, around the document read.
        /// </summary>
        internal async Task<CommercialReturnDocumentSnapshot> LoadDocumentAsync(CommercialReturnDocumentReadRequest request,CancellationToken token)
        {token.ThrowIfCancellationRequested();EnsureContext();var result=await service.LoadDocumentAsync(request,new OperationActor{UserName=actor.UserName,UserRole=actor.UserRole},token).ConfigureAwait(false);token.ThrowIfCancellationRequested();EnsureContext();return result;}
    }
    internal static class CommercialReturnDesktopPresentation {
        /// <summary>
        /// Copies header and line fields one to one, including unit name and price base quantity;
        /// snapshot.Lines must be non-null for Select.
        /// </summary>
        internal static CommercialReturnPrintDocument ToPrintDocument(CommercialReturnDocumentSnapshot snapshot){
            if(snapshot==null)throw new ArgumentNullException(nameof(snapshot));
            return new CommercialReturnPrintDocument{Header=new CommercialReturnPrintHeader{ReturnInvoiceNumber=snapshot.ReturnInvoiceNumber,OriginalInvoiceNumber=snapshot.OriginalInvoiceNumber,IssuedAtUtc=snapshot.IssuedAtUtc,RefundMethod=snapshot.RefundMethod,ReturnReason=snapshot.ReturnReason,IssuedBy=snapshot.IssuedBy,CurrencyCode=snapshot.CurrencyCode},
                Lines=snapshot.Lines.Select(line=>new CommercialReturnPrintLine{MedicineName=line.MedicineName,Quantity=line.Quantity,GrossTotal=line.GrossTotal,DiscountTotal=line.DiscountTotal,TaxRate=line.TaxRate,TaxTotal=line.TaxTotal,NetTotal=line.NetTotal,Unit=line.UnitName,UnitPrice=line.UnitPrice,PriceBaseQuantity=line.PriceBaseQuantity}).ToList()};
        }
    }
}
