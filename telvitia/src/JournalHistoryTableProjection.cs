/*
 * Projects journal history rows into a DataTable with eight typed columns and Arabic headers for
 * display in a grid, keeping the input order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Media;
using System.Windows.Forms;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    internal static class JournalHistoryTableProjection
    {
        /// <summary>
        /// A null sequence throws rather than yielding an empty table.
        /// </summary>
        internal static DataTable Create(IEnumerable<JournalHistoryRow> rows)
        {
            if (rows == null) throw new ArgumentNullException(nameof(rows));
            var table = new DataTable();
            table.Columns.Add("رقم القيد", typeof(int));
            table.Columns.Add("التاريخ", typeof(DateTime));
            table.Columns.Add("المصدر", typeof(string));
            table.Columns.Add("رقم المصدر", typeof(string));
            table.Columns.Add("البيان", typeof(string));
            table.Columns.Add("مدين", typeof(decimal));
            table.Columns.Add("دائن", typeof(decimal));
            table.Columns.Add("المستخدم", typeof(string));
            foreach (var row in rows)
            {
                // Id and Date are added as they are. Every other field that is null is stored as
                // DBNull, so the typed columns accept missing values.
                table.Rows.Add(row.Id, row.Date, (object)row.SourceType ?? DBNull.Value, (object)row.SourceId ?? DBNull.Value, (object)row.Description ?? DBNull.Value, (object)row.Debit ?? DBNull.Value, (object)row.Credit ?? DBNull.Value, (object)row.CreatedBy ?? DBNull.Value);
            }
            return table;
        }
    }
}
