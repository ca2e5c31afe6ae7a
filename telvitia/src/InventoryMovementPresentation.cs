/*
 * Turns an inventory movement snapshot into a DataTable that a grid can show. The table has
 * thirteen fixed columns: column 0 is DateTime, columns 4 to 10 are decimal and the rest are
 * string. Each movement becomes one row. Known source types are replaced by display labels, and
 * its signed delta is split into incoming, outgoing and net amounts. Null values are stored as
 * DBNull.
 */
using System;
using System.Data;
using PharmacyManagement.Application;

namespace telvitia
{
    internal static class InventoryMovementPresentation
    {
        internal static DataTable ToTable(InventoryOperationReadSnapshot snapshot)
        {
            DataTable table = new DataTable();
            string[] columns = new[]
            {
                "التاريخ",
                "الصنف",
                "نوع الحركة",
                "رقم المستند",
                "الوارد",
                "الصادر",
                "صافي الحركة",
                "الرصيد قبل",
                "الرصيد بعد",
                "تكلفة الوحدة",
                "سعر الوحدة",
                "المستخدم",
                "ملاحظات"
            };

            // The column types depend on position, so inserting or reordering a column name means
            // changing these index ranges too. For example, index 4 is the first decimal column
            // and index 10 is the last one.
            for (int columnIndex = 0; columnIndex < columns.Length; columnIndex++)
            {
                Type columnType = columnIndex == 0
                    ? typeof(DateTime)
                    : columnIndex >= 4 && columnIndex <= 10
                        ? typeof(decimal)
                        : typeof(string);
                table.Columns.Add(columns[columnIndex], columnType);
            }

            foreach (InventoryMovementReadRow movement in snapshot.Movements)
            {
                // The signed delta is split into In/Out columns for display only.
                string type = movement.SourceType;
                // Any source type not listed here, including null, is left as it is, so an unknown
                // code appears in the grid as the raw value.
                switch (type)
                {
                    case "SalesInvoice": type = "فاتورة بيع"; break;
                    case "PurchaseInvoice": type = "فاتورة شراء"; break;
                    case "OpeningStock": type = "مخزون أول المدة"; break;
                    case "StockAdjustment": type = "تسوية مخزون"; break;
                    case "StockReceipt": type = "توريد مخزني"; break;
                    case "StockIssue": type = "صرف مخزني"; break;
                }

                // The values must follow the order of the columns array. A delta of 5 gives
                // incoming 5, outgoing 0 and net 5. A delta of -3 gives incoming 0, outgoing 3 and
                // net -3. A delta of zero gives 0 in both split columns.
                table.Rows.Add(
                    movement.CreatedAt,
                    DbValue(movement.MedicineName),
                    DbValue(type),
                    DbValue(movement.SourceId),
                    movement.Delta > 0m ? movement.Delta : 0m,
                    movement.Delta < 0m ? -movement.Delta : 0m,
                    movement.Delta,
                    DbValue(movement.Before),
                    DbValue(movement.After),
                    DbValue(movement.UnitCost),
                    DbValue(movement.UnitPrice),
                    DbValue(movement.UserName),
                    DbValue(movement.Notes));
            }

            return table;
        }


        /// <summary>
        /// Maps null to DBNull.Value so that missing values are stored in the row as database
        /// nulls. Any non-null value passes through unchanged.
        /// </summary>
        private static object DbValue(object value)
        {
            return value ?? DBNull.Value;
        }
    }
}
