/*
 * Ties every read of the day's operations to the session, user, employee, role and connection
 * captured when the object is built. The constructor gives the service an actor and two callbacks.
 * One checks that the actor still matches and may read a document kind. The other reports whether
 * this session is still current. LoadAsync copies the service's results into DailyOperation rows.
 * ReadLinesAsync turns one document's columns and rows into a DataTable with translated headers
 * and text dates, rechecking read rights after the fetch and again after the table is filled.
 */
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace telvitia
{
    /// <summary>
    /// One row of the day list, copied field by field from the service result in LoadAsync.
    /// </summary>
    sealed class DailyOperation
    {
        internal string Kind, Reference, DisplayReference, Party, Employee, Status;
        internal DateTime Date;
        internal decimal Amount;
    }
    sealed partial class DailyOperationsReadSession
    {
        readonly DailyOperationsReadService service;
        readonly string connection = Database.ConnectionString;
        /// <summary>
        /// These snapshots are taken once at construction; IsCurrent compares them with the live
        /// session, so sign-out, re-login, a role change or a connection change makes this object
        /// stale for good.
        /// </summary>
        readonly long revision = SessionContext.CurrentSessionRevision;
        readonly string user = SessionContext.CurrentUser, employee = SessionContext.CurrentEmployeeId, role = SessionContext.CurrentRole;
        internal DailyOperationsReadSession()
        {
            service = ApplicationServices.CreateDailyOperationsReadService(
                connection,
                new OperationActor { UserName = user, UserRole = role },
                (actor, kind) => actor.UserName == user && actor.UserRole == role && CanRead(kind),
                () => IsCurrent);
        }
        internal bool IsCurrent { get { return SessionContext.IsAuthenticated && revision == SessionContext.CurrentSessionRevision && user == SessionContext.CurrentUser && employee == SessionContext.CurrentEmployeeId && role == SessionContext.CurrentRole && connection == Database.ConnectionString; } }
        /// <summary>
        /// A stale session denies every kind. Otherwise Purchase needs Purchases, and Voucher needs
        /// Accounting plus either cash-voucher posting or report viewing. Sale and CommercialSale
        /// need Sales, and any other kind is refused.
        /// </summary>
        internal bool CanRead(string kind)
        {
            if (!IsCurrent) return false;
            if (kind == "Purchase") return PermissionService.CanOpen(AppPermission.Purchases);
            if (kind == "Voucher") return PermissionService.CanOpen(AppPermission.Accounting) && (PermissionService.CanExecute(AppOperation.PostCashVoucher) || PermissionService.CanExecute(AppOperation.ViewAccountingReports));
            return (kind == "Sale" || kind == "CommercialSale") && PermissionService.CanOpen(AppPermission.Sales);
        }
        /// <summary>
        /// Any kind other than Purchase or Voucher, CommercialSale included, is labelled as a sale.
        /// </summary>
        internal static string KindText(string kind, bool english) { return kind == "Purchase" ? (english ? "Purchase" : "شراء") : kind == "Voucher" ? (english ? "Voucher" : "سند") : (english ? "Sale" : "بيع"); }
        // Line columns come back under their SQL names (SqlDailyOperationsReadRepository); unknown names show as they are.
        internal static string ColumnText(string name, bool english)
        {
            switch (name)
            {
                case "MedName": return english ? "Medicine" : "الصنف";
                case "BuyingPrice": return english ? "Purchase price" : "سعر الشراء";
                case "Sprice": case "UnitPrice": return english ? "Unit price" : "سعر الوحدة";
                case "Quantity": return english ? "Quantity" : "الكمية";
                case "TotalAmount": case "LineTotal": return english ? "Total" : "الإجمالي";
                case "ProdDate": return english ? "Production date" : "تاريخ الإنتاج";
                case "ExpDate": return english ? "Expiry date" : "تاريخ الانتهاء";
                case "VoucherType": return english ? "Voucher type" : "نوع السند";
                case "AccountCode": return english ? "Account code" : "رمز الحساب";
                case "Amount": return english ? "Amount" : "المبلغ";
                case "Notes": return english ? "Notes" : "ملاحظات";
                case "JournalEntryId": return english ? "Journal entry" : "رقم القيد";
                default: return name;
            }
        }
        void Require(string kind) { if (!CanRead(kind)) throw new UnauthorizedAccessException("تغيرت الجلسة أو صلاحية قراءة المستند."); }
        internal async Task<List<DailyOperation>> LoadAsync(DateTime day, CancellationToken token)
        {
            return (await service.LoadAsync(day, token))
                .Select(item => new DailyOperation { Kind = item.Kind, Reference = item.Reference, DisplayReference = item.DisplayReference, Date = item.Date, Party = item.Party, Amount = item.Amount, Employee = item.Employee, Status = item.Status }).ToList();
        }
        internal async Task<DataTable> ReadLinesAsync(DailyOperation item, bool english, CancellationToken token)
        {
            if (item == null) throw new ArgumentNullException("item");
            // Rights are checked after the await, so a session or permission change during the
            // fetch still blocks the result.
            var document = await service.ReadLinesAsync(item.Kind, item.Reference, token);
            token.ThrowIfCancellationRequested();
            Require(item.Kind);
            var table = new DataTable();
            try
            {
                // DateTime columns become string columns because each date value is written below
                // as invariant yyyy-MM-dd text; other column types pass through unchanged.
                foreach (var column in document.Columns) table.Columns.Add(ColumnText(column.Name, english), column.ValueType == typeof(DateTime) ? typeof(string) : column.ValueType);
                foreach (var row in document.Rows) table.Rows.Add(row.Select(value => value is DateTime date ? date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : value).ToArray());
                // The check is repeated once the table is built. On any exception the partly
                // filled table is disposed before rethrowing, so the caller owns a table only on
                // success.
                token.ThrowIfCancellationRequested(); Require(item.Kind); return table;
            }
            catch { table.Dispose(); throw; }
        }
    }
}
