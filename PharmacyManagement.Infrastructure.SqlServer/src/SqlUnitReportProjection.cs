/*
 * Rewrites purchase and sales report SQL so that quantities and units come from stored unit
 * snapshots. It also prepends guards that throw error 51000 when a line flagged as needing a
 * snapshot has none or has one that disagrees with it. Apply chooses the kinds, builds the guards
 * through Guard and edits the query by plain text Replace calls. A Replace whose substring is
 * absent leaves the text unchanged. Each resulting variant is wrapped by Dynamic and runs only in
 * the branch where its tables exist, because text passed to EXEC or sp_executesql is compiled only
 * when it is executed.
 */
using System.Text.RegularExpressions;
using PharmacyManagement.Application;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    internal static class SqlUnitReportProjection
    {
        internal static string Dynamic(string query,bool utc=false)
        {
            bool dates=query.Contains("@FromDate")||query.Contains("@ToDate");
            string p="@Take int,@Search nvarchar(200)"+(dates?",@FromDate datetime,@ToDate datetime":"")+(utc?",@FromUtc datetime2,@ToUtc datetime2":"");
            return "EXEC sys.sp_executesql N'"+query.Replace("'", "''")+"',N'"+p+"',@Take=@Take,@Search=@Search"+(dates?",@FromDate=@FromDate,@ToDate=@ToDate":"")+(utc?",@FromUtc=@FromUtc,@ToUtc=@ToUtc":"")+";";
        }
        /// <summary>
        /// Runs only when the table has an UnitSnapshotRequired column. If the snapshot table is
        /// missing, any flagged row throws. Otherwise a flagged row throws when it has no snapshot,
        /// or when the name, price, currency (CASE only) or quantity differs. The quantity compared
        /// is the entered quantity when entered is true and the base quantity otherwise. A row also
        /// throws when EnteredQuantity*BaseUnitsPerUnit≠BaseQuantity; entered 2 with factor 10 and
        /// base 20 passes, while base 18 throws.
        /// </summary>
        internal static string Guard(string table,string key,string kind,string quantity,string price,bool entered=false)
        {
            string empty="IF EXISTS(SELECT 1 FROM dbo."+table+" WHERE UnitSnapshotRequired=1) THROW 51000,N'لقطة وحدة مطلوبة مفقودة؛ أوقف التقرير.',1;";
            // The value "CASE" marks sales invoice lines. They need their header so that the
            // document kind can be derived: InvoiceType 'Sale' maps to CommercialSale and every
            // other type to CommercialReturn.
            string relation=kind=="CASE"?" INNER JOIN dbo.SalesInvoicesTb h ON h.InvoiceId=b.InvoiceId ":" ";
            string kindPredicate=kind=="CASE"?"CASE WHEN h.InvoiceType=N'Sale' THEN N'CommercialSale' ELSE N'CommercialReturn' END":"N'"+kind+"'";
            string mismatch="IF EXISTS(SELECT 1 FROM dbo."+table+" b"+relation+"LEFT JOIN dbo.InvoiceUnitSnapshotsTb u ON u.DocumentKind="+kindPredicate+" AND u.LineKey=CONVERT(nvarchar(100),b."+key+") WHERE b.UnitSnapshotRequired=1 AND (u.LineKey IS NULL OR u.MedName<>b.MedName OR u.UnitPrice<>b."+price+" OR "+(kind=="CASE"?"u.CurrencyCode<>h.CurrencyCode OR ":"")+(entered?"u.EnteredQuantity":"u.BaseQuantity")+"<>b."+quantity+" OR u.EnteredQuantity*u.BaseUnitsPerUnit<>u.BaseQuantity)) THROW 51000,N'لقطة الوحدة لا تطابق المستند؛ أوقف التقرير.',1;";
            // For CASE, the linked-return test is spliced in as NOT EXISTS by replacing the WHERE
            // prefix of mismatch. This changes nothing if that prefix text ever changes.
            string filtered=mismatch;
            // Linked return snapshots are validated to their original base-unit
            // snapshot and are display adjuncts; ordinary/incomplete lines remain
            // fail-closed through the baseline guard.
            if(kind=="CASE") { string linked="EXISTS(SELECT 1 FROM dbo.CommercialReturnUnitSnapshotsTb r JOIN dbo.CommercialReturnLinesTb cr ON cr.ReturnInvoiceLineId=r.ReturnInvoiceLineId JOIN dbo.SalesInvoiceLinesTb original ON original.LineId=r.OriginalLineId AND original.InvoiceId=h.OriginalInvoiceId JOIN dbo.InvoiceUnitSnapshotsTb originalUnit ON originalUnit.DocumentKind=N'CommercialSale' AND originalUnit.LineKey=CONVERT(nvarchar(100),original.LineId) AND originalUnit.UnitId=r.OriginalUnitId AND originalUnit.CatalogRevision=r.OriginalCatalogRevision AND originalUnit.UnitName=r.OriginalUnitName AND originalUnit.BaseUnitsPerUnit=r.OriginalFactor AND originalUnit.EnteredQuantity=r.OriginalEnteredQuantity AND originalUnit.BaseQuantity=r.OriginalBaseQuantity AND originalUnit.UnitPrice=r.OriginalUnitPrice AND originalUnit.CatalogPrice=r.OriginalCatalogPrice AND originalUnit.CurrencyCode=r.CurrencyCode WHERE r.ReturnInvoiceLineId=b.LineId AND h.InvoiceType=N'CreditNote' AND cr.ReturnQuantityBasis=N'Base' AND cr.ReturnBaseQuantity=r.ReturnBaseQuantity AND cr.OriginalLineId=r.OriginalLineId AND r.ReturnBaseQuantity=b.Quantity AND r.MedName=b.MedName AND r.CurrencyCode=h.CurrencyCode AND r.OriginalUnitPrice=b.UnitPrice AND r.OriginalEnteredQuantity*r.OriginalFactor=r.OriginalBaseQuantity AND r.ReturnBaseQuantity>0 AND r.ReturnBaseQuantity<=r.OriginalBaseQuantity)"; filtered=mismatch.Replace("WHERE b.UnitSnapshotRequired=1 AND (","WHERE b.UnitSnapshotRequired=1 AND NOT "+linked+" AND ("); }
            // The filtered check refers to CommercialReturnUnitSnapshotsTb, so it executes only
            // when that table exists; otherwise the unfiltered check runs.
            string nested=kind=="CASE"?"IF OBJECT_ID(N'dbo.CommercialReturnUnitSnapshotsTb',N'U') IS NOT NULL EXEC(N'"+filtered.Replace("'", "''")+"'); ELSE EXEC(N'"+mismatch.Replace("'", "''")+"');":"EXEC(N'"+mismatch.Replace("'", "''")+"');";
            return "IF COL_LENGTH(N'dbo."+table+"',N'UnitSnapshotRequired') IS NOT NULL BEGIN IF OBJECT_ID(N'dbo.InvoiceUnitSnapshotsTb',N'U') IS NULL EXEC(N'"+empty.Replace("'", "''")+"'); ELSE BEGIN "+nested+" END END;\n";
        }
        /// <summary>
        /// Returns original untouched for kinds other than the four purchase and sales kinds, and
        /// for Purchases outside summary mode. Purchases in summary mode still get the guard, while
        /// the query text stays as it is.
        /// </summary>
        internal static string Apply(OperationalReportKind kind,string original,bool summary)
        {
            if(!(kind==OperationalReportKind.PurchaseLines||kind==OperationalReportKind.Purchases||kind==OperationalReportKind.SalesLines||kind==OperationalReportKind.LegacySalesLines)||(kind==OperationalReportKind.Purchases&&!summary)) return original;
            string q=original,guard="";
            if(kind==OperationalReportKind.PurchaseLines||kind==OperationalReportKind.Purchases)
            {
                guard=Guard("PurchaseDetailsTb","DetailId","Purchase","Quantity","BuyingPrice");
                // List mode shows the entered quantity and unit name from the snapshot. It falls
                // back to the stored quantity and a dash, and keeps the stored quantity as a
                // separate base column.
                if(!summary) q=q.Replace("d.Quantity AS [الكمية]","COALESCE(u.EnteredQuantity,d.Quantity) AS [الكمية], COALESCE(u.UnitName,N'—') AS [الوحدة], d.Quantity AS [الكمية الأساسية]").Replace("INNER JOIN dbo.PurchaseDetailsTb d ON d.PurchaseId = h.PurchaseId","INNER JOIN dbo.PurchaseDetailsTb d ON d.PurchaseId = h.PurchaseId LEFT JOIN dbo.InvoiceUnitSnapshotsTb u ON u.DocumentKind=N'Purchase' AND u.LineKey=CONVERT(nvarchar(100),d.DetailId)");
            }
            else
            {
                // The legacy bills guard is added for SalesLines as well, because that query can
                // fall back to the bills table. The invoice-line guard compares the entered
                // quantity.
                guard=Guard("BillsTb1","BillId","Sale","Quantity","Sprice");
                if(kind==OperationalReportKind.SalesLines) guard+=Guard("SalesInvoiceLinesTb","LineId","CASE","Quantity","UnitPrice",true);
                if(!summary) { q=q.Replace("Sprice AS [سعر البيع], Quantity AS [الكمية]","Sprice AS [سعر البيع], COALESCE(u.EnteredQuantity,b.Quantity) AS [الكمية], COALESCE(u.UnitName,N'—') AS [الوحدة], b.Quantity AS [الكمية الأساسية]");
                    // The legacy select is rewritten only when "FROM dbo.BillsTb1" occurs exactly
                    // once.
                    string[] parts=q.Split(new string[]{"FROM dbo.BillsTb1"},System.StringSplitOptions.None);
                    if(parts.Length==2)
                    {
                        // head keeps everything before the last SELECT TOP, which is the IF…BEGIN
                        // wrapper for SalesLines. The regex qualifies only bare bills columns:
                        // MedName becomes b.MedName, while l.MedName and longer identifiers are
                        // left as they are.
                        int from=parts[0].LastIndexOf("SELECT TOP (@Take)",System.StringComparison.Ordinal); string head=parts[0].Substring(0,from); string body=parts[0].Substring(from)+"FROM dbo.BillsTb1"+parts[1];
                        body=Regex.Replace(body,@"(?<![.\w])(?:BillId|MedName|Sprice|TotalAmount|CustomerId)\b",m=>"b."+m.Value);
                        q=head+body.Replace("FROM dbo.BillsTb1","FROM dbo.BillsTb1 b LEFT JOIN dbo.InvoiceUnitSnapshotsTb u ON u.DocumentKind=N'Sale' AND u.LineKey=CONVERT(nvarchar(100),b.BillId)");
                    }
                    // Affects only the invoice-line select. Here l.Quantity is already the entered
                    // quantity, so the base column comes from the snapshot.
                    q=q.Replace("l.Quantity AS [الكمية]","l.Quantity AS [الكمية], COALESCE(u.UnitName,N'—') AS [الوحدة], COALESCE(u.BaseQuantity,l.Quantity) AS [الكمية الأساسية]");
                }
                else q=q.Replace("SUM(CAST(l.Quantity AS decimal(38,3)))","SUM(CAST(COALESCE(u.BaseQuantity,l.Quantity) AS decimal(38,3)))");
                if(kind==OperationalReportKind.SalesLines) q=q.Replace("INNER JOIN dbo.SalesInvoiceLinesTb l ON l.InvoiceId = h.InvoiceId","INNER JOIN dbo.SalesInvoiceLinesTb l ON l.InvoiceId = h.InvoiceId LEFT JOIN dbo.InvoiceUnitSnapshotsTb u ON u.DocumentKind=CASE WHEN h.InvoiceType=N'Sale' THEN N'CommercialSale' ELSE N'CommercialReturn' END AND u.LineKey=CONVERT(nvarchar(100),l.LineId)");
            }
            // For the SalesLines list, a return-snapshot join is added. It labels base-unit return
            // lines by their original unit and shows the price factor, which defaults to 1. The
            // first Replace also hits the legacy branch, so the second Replace restores that
            // branch, which has no r join.
            string returnQ=q; if(kind==OperationalReportKind.SalesLines&&!summary) { returnQ=q.Replace("COALESCE(u.UnitName,N'—') AS [الوحدة]","COALESCE(u.UnitName,N'وحدة أساسية من '+r.OriginalUnitName,N'—') AS [الوحدة], COALESCE(r.OriginalFactor,1) AS [أساس السعر (وحدات أساسية)]").Replace("AND u.LineKey=CONVERT(nvarchar(100),l.LineId)","AND u.LineKey=CONVERT(nvarchar(100),l.LineId) LEFT JOIN dbo.CommercialReturnUnitSnapshotsTb r ON r.ReturnInvoiceLineId=l.LineId"); returnQ=returnQ.Replace("COALESCE(u.UnitName,N'وحدة أساسية من '+r.OriginalUnitName,N'—') AS [الوحدة], COALESCE(r.OriginalFactor,1) AS [أساس السعر (وحدات أساسية)], b.Quantity","COALESCE(u.UnitName,N'—') AS [الوحدة], b.Quantity"); }
            // With both snapshot tables present, returnQ runs. With only invoice snapshots, q
            // runs. With neither, the original query runs. The guards always run first.
            return guard+"IF OBJECT_ID(N'dbo.InvoiceUnitSnapshotsTb',N'U') IS NOT NULL BEGIN IF OBJECT_ID(N'dbo.CommercialReturnUnitSnapshotsTb',N'U') IS NOT NULL BEGIN "+Dynamic(returnQ)+" END ELSE BEGIN "+Dynamic(q)+" END END ELSE BEGIN "+Dynamic(original)+" END;";
        }
    }
}
