/*
 * Exposes an AntdUI table bound to a DataTable to accessibility clients as a table of row objects.
 * The first row is a header, followed by one row per table row, and each row holds cell objects
 * for the visible columns. Every query goes through Read, which runs on the UI thread and returns
 * a fallback unless the handle exists and the ReadContextIsCurrent check passes both before and
 * after the read. Row and cell objects remember the source, record, index and column key they were
 * built for, and report empty, unavailable values once these no longer match the table.
 * NotifyAccessibleRowsChanged raises a Reorder event so clients can re-read the rows.
 */
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using AntdUI;

namespace telvitia
{
    internal sealed class ManufacturerAccessibleTable : Table
    {
        /// <summary>
        /// While this is null, every Read returns its fallback value, so it must be set before any
        /// real data is reported.
        /// </summary>
        internal Func<bool> ReadContextIsCurrent { get; set; }

        private T Read<T>(Func<T> read,T unavailable)
        {
            // A control without a handle, or one being disposed, cannot be invoked, so the
            // fallback is returned at once.
            if (IsDisposed ||  Disposing || !IsHandleCreated) return unavailable;
            try
            {
                // Off the UI thread, the same call is re-run through Invoke, so the checks and the
                // read below only run on the UI thread.
                if (InvokeRequired) return (T)Invoke(new Func<T>(() => Read(read,unavailable)));
                if (ReadContextIsCurrent is null || !ReadContextIsCurrent()) return unavailable;
                var snapshot = read();
                // The context is checked again after reading, so a snapshot taken while the
                // context changed is thrown away rather than returned.
                return ReadContextIsCurrent is null || !ReadContextIsCurrent() ? unavailable : snapshot;
            }
            catch (InvalidOperationException) { return unavailable; }
        }

        /// <summary>
        /// Counts only visible columns: with columns A (hidden), B and C, index 1 yields C, and a
        /// negative or too large index yields null.
        /// </summary>
        private Column ColumnAt(int visibleIndex)
        {
            if (Columns is null) return null;
            foreach (var column in Columns)
            {
                if (!column.Visible) continue;
                if (visibleIndex-- == 0) return column;
            }
            return null;
        }

        private int VisibleColumnCount()
        {
            var count = 0;
            if (Columns is not null) foreach (var column in Columns) { if (column.Visible) count++; }
            return count;
        }

        protected override AccessibleObject CreateAccessibilityInstance() => new TableAccess(this);

        internal void NotifyAccessibleRowsChanged()
        {
            // Nothing is raised before the handle exists or while the control is being disposed.
            if (IsHandleCreated && !IsDisposed && !Disposing)
                AccessibilityNotifyClients(AccessibleEvents.Reorder,-1);
        }

        private sealed class TableAccess : ControlAccessibleObject
        {
            private readonly ManufacturerAccessibleTable table;

            internal TableAccess(ManufacturerAccessibleTable table) : base(table) => this.table = table;
            public override AccessibleRole Role => AccessibleRole.Table;

            public override int GetChildCount() => table.Read(() =>
            {
                var source = table.DataSource as DataTable;
                // Children are the header plus one per table row, so 5 rows give 6 children; a
                // source that isn't a DataTable, or has no columns, gives none.
                return source is { Columns.Count: not 0 } ? table.RowCount + 1 : 0;
            }, 0);

            public override AccessibleObject GetChild(int index) => table.Read(() =>
            {
                var source = table.DataSource as DataTable;
                if (source is not { Columns.Count: not 0 } || index < 0 || index > table.RowCount) return null;
                // Child 0 is the header with no record, and child n maps to table row n-1, whose
                // record must still belong to the current DataTable.
                var record = index == 0 ? null : table.GetRow(index - 1)?.record as DataRow;
                if (index > 0 && (record is null || !ReferenceEquals(record.Table,source))) return null;
                return new RowAccess(table,this,source,record,index);
            }, null);
        }

        private sealed class RowAccess : AccessibleObject
        {
            private readonly ManufacturerAccessibleTable table;
            private readonly AccessibleObject parent;
            private readonly DataTable source;
            private readonly DataRow record;
            private readonly int index;

            internal RowAccess(ManufacturerAccessibleTable table,AccessibleObject parent,
                DataTable source,DataRow record,int index)
            {
                (this.table,this.parent,this.source,this.record,this.index) = (table,parent,source,record,index);
            }

            /// <summary>
            /// A data row stays current only while the same DataTable is shown, its record is
            /// neither deleted nor detached, still sits at position index-1 and still belongs to
            /// that source.
            /// </summary>
            private bool Current() => ReferenceEquals(table.DataSource,source) &&
                (index == 0 || (record is not null && record.RowState is not DataRowState.Deleted and not DataRowState.Detached &&
                    ReferenceEquals(table.GetRow(index - 1)?.record,record) && ReferenceEquals(record.Table,source)));

            /// <summary>
            /// Takes a visible-column index; header cells give the column title, data cells give
            /// the record value as invariant-culture text.
            /// </summary>
            private string CellText(int column)
            {
                var current = table.ColumnAt(column);
                if (!Current() || current is null) return string.Empty;
                if (index == 0) return current.Title ?? string.Empty;
                // A column key missing from the DataTable yields an empty string instead of an
                // indexer lookup.
                return !source.Columns.Contains(current.Key) ? string.Empty :
                    Convert.ToString(record[current.Key],CultureInfo.InvariantCulture);
            }

            public override AccessibleObject Parent => parent;
            public override AccessibleRole Role => AccessibleRole.Row;

            public override string Name
            {
                get
                {
                    return table.Read(() =>
                    {
                        if (!Current()) return string.Empty;
                        var values = new System.Collections.Generic.List<string>();
                        for (var column = 0;column < table.VisibleColumnCount();column++)
                            values.Add(CellText(column));
                        // Visible cell texts are joined with tabs, so two columns reading X and Y
                        // give the name "X\tY".
                        return string.Join("\t",values);
                    },string.Empty);
                }
                // Assigned names are ignored.
                set { }
            }

            public override int GetChildCount() => table.Read(() => Current() ? table.VisibleColumnCount() : 0,0);
            public override AccessibleObject GetChild(int childIndex) => table.Read(() =>
            {
                var current = table.ColumnAt(childIndex);
                // The column key is stored so the cell can tell when a different column later
                // takes its visible position.
                return !Current() || childIndex < 0 || current is null ? null : new CellAccess(this,childIndex,current.Key);
            }, null);

            public override Rectangle Bounds
            {
                get
                {
                    return table.Read(() =>
                    {
                        if (!Current()) return Rectangle.Empty;
                        var result = Rectangle.Empty;
                        for (var column = 0;column < table.VisibleColumnCount();column++)
                        {
                            var cell = CellBounds(column);
                            // Only the on-screen parts of cells are united, so a row scrolled
                            // fully out of view ends with empty bounds.
                            if (!cell.IsEmpty) result = result.IsEmpty ? cell : Rectangle.Union(result,cell);
                        }
                        return result;
                    },Rectangle.Empty);
                }
            }

            private Rectangle CellBounds(int column)
            {
                // The cell rectangle is clipped to the client area before converting to screen
                // coordinates; the row's own index is passed, with the header at 0.
                var client = Rectangle.Intersect(table.ClientRectangle,table.CellRectangle(index,column));
                return client.IsEmpty ? Rectangle.Empty : table.RectangleToScreen(client);
            }

            /// <summary>
            /// Rows with empty bounds are reported offscreen, stale rows unavailable, and both
            /// kinds are read-only.
            /// </summary>
            public override AccessibleStates State => table.Read(() => Current() ?
                AccessibleStates.ReadOnly | (Bounds.IsEmpty ? AccessibleStates.Offscreen : 0) :
                AccessibleStates.Unavailable | AccessibleStates.ReadOnly,
                AccessibleStates.Unavailable | AccessibleStates.ReadOnly);

            private sealed class CellAccess : AccessibleObject
            {
                private readonly RowAccess row;
                private readonly int column;
                private readonly string key;

                internal CellAccess(RowAccess row,int column,string key)
                {
                    (this.row,this.column,this.key) = (row,column,key);
                }

                /// <summary>
                /// A cell is current only while its row is current and the same visible position
                /// still holds the same column key.
                /// </summary>
                private bool Current() => row.Current() && row.table.ColumnAt(column)?.Key == key;
                public override AccessibleObject Parent => row;
                public override AccessibleRole Role => row.index == 0 ? AccessibleRole.ColumnHeader : AccessibleRole.Cell;

                public override string Name
                {
                    get
                    {
                        // Data cells prefix the column title, for example "Price: 12", while
                        // header cells give the title alone.
                        return row.table.Read(() => !Current() ? string.Empty :
                            row.index == 0 ? row.CellText(column) :
                            $"{row.table.ColumnAt(column).Title}: {row.CellText(column)}",string.Empty);
                    }
                    set { }
                }

                public override string Value
                {
                    get { return row.table.Read(() => Current() ? row.CellText(column) : string.Empty,string.Empty); }
                    // Writing a value always throws, matching the read-only state.
                    set { throw new InvalidOperationException("Supplier accessibility cells are read-only."); }
                }

                public override Rectangle Bounds
                {
                    get { return row.table.Read(() => Current() ? row.CellBounds(column) : Rectangle.Empty,Rectangle.Empty); }
                }

                public override AccessibleStates State => row.table.Read(() => Current() ?
                    AccessibleStates.ReadOnly | (Bounds.IsEmpty ? AccessibleStates.Offscreen : 0) :
                    AccessibleStates.Unavailable | AccessibleStates.ReadOnly,
                    AccessibleStates.Unavailable | AccessibleStates.ReadOnly);
            }
        }
    }
}
