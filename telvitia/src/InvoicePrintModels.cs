/*
 * Holds copied invoice data for A4 printing and lays out purchase invoices across pages.
 * A4InvoicePrintJob keeps the sales rows, totals and a read-only culture for money formatting,
 * plus mutable cursors (NextRow, NotesOffset, PageNumber, TotalsPrinted, Completed) that printing
 * code advances between pages. PurchaseA4PrintLayout carries its own copied rows and cursors. Its
 * PrintPage handler draws, in order, the identity block, title, metadata box, column headings,
 * rows, total, notes and footer, and sets HasMorePages whenever something does not fit. Both
 * classes expose their notes through IInvoiceNoteCursor, and both dispose only the identity copy
 * they made.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;

namespace telvitia
{
    /// <summary>One sales invoice line; holds only copied values, not grid cells.</summary>
    internal sealed class A4InvoicePrintRow
    {
        internal string Id { get; private set; }
        internal string Name { get; private set; }
        internal string Price { get; private set; }
        internal string Quantity { get; private set; }
        internal string Unit { get; private set; }
        internal string Total { get; private set; }
        /// <summary>
        /// Null arguments become empty strings. Values arrive already formatted as text, and the
        /// unit is optional.
        /// </summary>
        internal A4InvoicePrintRow(string id, string name, string price, string quantity, string total, string unit = null) { Id = id ?? string.Empty; Name = name ?? string.Empty; Price = price ?? string.Empty; Quantity = quantity ?? string.Empty; Total = total ?? string.Empty; Unit = unit ?? string.Empty; }
    }
    internal sealed class A4InvoicePrintJob : IInvoiceNoteCursor, IDisposable
    {
        /// <summary>
        /// A read-only clone, so later changes to the caller's culture cannot alter FormatMoney
        /// output.
        /// </summary>
        private readonly CultureInfo culture;
        internal readonly InvoicePrintIdentity Identity;
        internal readonly InvoicePrintFlow Flow;
        private bool disposed;
        internal void ThrowIfDisposed()
        {
            if (disposed)
                throw new ObjectDisposedException("A4InvoicePrintJob");
        }
        /// <summary>
        /// Safe to call twice. It disposes only the identity copy taken in the constructor;
        /// ThrowIfDisposed lets callers refuse work after that.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;

            disposed = true;
            Identity?.Dispose();
        }
        internal IReadOnlyList<A4InvoicePrintRow> Rows { get; private set; }
        internal InvoicePrintHeader Header { get; private set; }
        internal string Reference { get; private set; }
        internal string Currency { get; private set; }
        internal string Notes { get; private set; }
        internal decimal Gross { get; private set; }
        internal decimal Net { get; private set; }
        internal decimal Discount { get; private set; }
        internal decimal Tax { get; private set; }
        internal bool IsCommercial { get; private set; }
        internal bool TaxInclusive { get; private set; }
        /// <summary>
        /// These cursor properties have internal setters, so printing code can advance them across
        /// PrintPage calls.
        /// </summary>
        internal int NextRow { get; set; }
        internal int NotesOffset { get; set; }
        /// <summary>
        /// Explicit interface members expose the same notes and offset, so a note renderer can
        /// advance NotesOffset on this job.
        /// </summary>
        string IInvoiceNoteCursor.Notes { get { return Notes; } }
        int IInvoiceNoteCursor.NotesOffset { get { return NotesOffset; } set { NotesOffset = value; } }
        internal int PageNumber { get; set; }
        internal bool TotalsPrinted { get; set; }
        internal bool Completed { get; set; }
        /// <summary>
        /// The rows are copied into a read-only array, so later changes to the source sequence do
        /// not reach printing. Notes default to empty; header, reference and currency are stored as
        /// given. Text direction comes from the explicit argument first, then the identity, then
        /// UiDirection.
        /// </summary>
        internal A4InvoicePrintJob(IEnumerable<A4InvoicePrintRow> rows, InvoicePrintHeader header, string reference, string currency, string notes, decimal gross, decimal net, decimal discount, decimal tax, bool commercial, bool taxInclusive, CultureInfo culture, InvoicePrintIdentity identity = null, bool? leftToRight = null) { Rows = Array.AsReadOnly(rows.ToArray()); Header = header; Reference = reference; Currency = currency; Notes = notes ?? string.Empty; Gross = gross; Net = net; Discount = discount; Tax = tax; IsCommercial = commercial; TaxInclusive = taxInclusive; this.culture = CultureInfo.ReadOnly((CultureInfo)culture.Clone()); Identity = identity?.Copy(); Flow = new InvoicePrintFlow(leftToRight ?? identity?.LeftToRight ?? UiDirection.IsLeftToRight); }
        /// <summary>
        /// Example: 1234.5 under en-US with currency "USD" gives "1,234.50 USD". A null currency
        /// leaves a trailing space.
        /// </summary>
        internal string FormatMoney(decimal value) { return value.ToString("N2", culture) + " " + Currency; }
    }

    /// <summary>Formats one complete printable value per column; partial values never become independent cells.</summary>
    internal sealed class PurchaseA4PrintRow
    {
        internal readonly string[] Cells;
        /// <summary>
        /// Cells are stored in constructor order, with unit last at index 7, and nulls become empty
        /// strings.
        /// </summary>
        internal PurchaseA4PrintRow(string id, string name, string price, string quantity, string production, string expiry, string total, string unit = null) { Cells = new[] { id, name, price, quantity, production, expiry, total, unit }.Select(x => x ?? string.Empty).ToArray(); }
        /// <summary>
        /// Any index outside 0–7 throws IndexOutOfRangeException.
        /// </summary>
        internal string Cell(int index) { return Cells[index]; }
    }

    /// <summary>
    /// A failure-driven layout for purchase invoices.  It owns its own A4 channel and never
    /// mutates/borrows the sales job, no matter how many notes or pages are rendered.
    /// </summary>
    internal sealed class PurchaseA4PrintLayout : IInvoiceNoteCursor, IDisposable
    {
        private readonly PurchaseA4PrintRow[] rows;
        private readonly InvoicePrintHeader header;
        private readonly string reference;
        private readonly string currency;
        private readonly string notes;
        private readonly decimal total;
        private readonly CultureInfo culture;
        private readonly InvoicePrintIdentity identity;
        internal readonly InvoicePrintFlow Flow;
        private bool disposed;
        internal int NextRow { get; private set; }
        internal int NotesOffset { get; set; }
        internal int PageNumber { get; private set; }
        internal bool TotalsPrinted { get; private set; }
        internal bool Completed { get; private set; }
        internal string Notes { get { return notes; } }
        string IInvoiceNoteCursor.Notes { get { return notes; } }
        int IInvoiceNoteCursor.NotesOffset { get { return NotesOffset; } set { NotesOffset = value; } }
        internal decimal Total { get { return total; } }

        /// <summary>
        /// Each source row is rebuilt, so the layout shares no row instances with the caller. A
        /// null header throws; other null strings become empty. The culture is cloned read-only and
        /// the identity copied. Direction precedence matches A4InvoicePrintJob.
        /// </summary>
        internal PurchaseA4PrintLayout(IEnumerable<PurchaseA4PrintRow> source, InvoicePrintHeader header, string reference, string currency, string notes, decimal total, CultureInfo culture, InvoicePrintIdentity identity = null, bool? leftToRight = null)
        {
            rows = source.Select(r => new PurchaseA4PrintRow(r.Cell(0), r.Cell(1), r.Cell(2), r.Cell(3), r.Cell(4), r.Cell(5), r.Cell(6), r.Cell(7))).ToArray();
            this.header = header ?? throw new ArgumentNullException("header");
            this.reference = reference ?? string.Empty;
            this.currency = currency ?? string.Empty;
            this.notes = notes ?? string.Empty;
            this.total = total;
            this.culture = CultureInfo.ReadOnly((CultureInfo)culture.Clone());
            this.identity = identity?.Copy();
            Flow = new InvoicePrintFlow(leftToRight ?? identity?.LeftToRight ?? UiDirection.IsLeftToRight);
        }
        /// <summary>
        /// HasMorePages is reset on every page, so only Continue can request another one.
        /// PageNumber is incremented before drawing, so the first page prints as 1. Once Completed
        /// is set, the layout refuses further pages. A layout InvalidOperationException cancels the
        /// print job and is rethrown.
        /// </summary>
        internal void PrintPage(object sender, PrintPageEventArgs args)
        {
            if (disposed)
                throw new ObjectDisposedException("PurchaseA4PrintLayout");
            if (Completed)
                throw new InvalidOperationException("انتهت مهمة الطباعة؛ ابدأ مهمة جديدة.");
            args.HasMorePages = false;
            PageNumber++;
            try { Draw(args); }
            catch (InvalidOperationException) { args.Cancel = true; throw; }
        }
        private void Draw(PrintPageEventArgs args)
        {
            Graphics g = args.Graphics;
            Rectangle bounds = args.MarginBounds;
            // Bottom keeps 65 units clear for the closing rule, footer text and the page number
            // drawn 18 units above the margin.
            float left = bounds.Left, top = bounds.Top, width = bounds.Width, bottom = bounds.Bottom - 65;
            if (width < 420)
                throw new InvalidOperationException("عرض صفحة A4 لا يكفي؛ راجع مقاس الورق والهوامش.");
            using (Font title = AppFonts.Create(16, FontStyle.Bold)) using (Font label = AppFonts.Create(8, FontStyle.Bold)) using (Font value = AppFonts.Create(9)) using (Font small = AppFonts.Create(8))
            using (SolidBrush accent = new SolidBrush(Color.FromArgb(33, 105, 92))) using (SolidBrush soft = new SolidBrush(Color.FromArgb(245, 247, 246))) using (Pen rule = new Pen(Color.FromArgb(220, 230, 227)))
            using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center })
            using (StringFormat text = Flow.TextFormat())
            {
                // Two metadata columns with 36 units of padding between them; for example, width
                // 650 gives 307 each.
                float halfWidth = (width - 36) / 2;
                string supplier = Flow.Text("المورد: ", "Supplier: ") + header.PartyName;
                string issued = Flow.Text("التاريخ:", "Date:");
                string operator_ = Flow.Text("الموظف:", "Employee:");
                float issuedHeight = Flow.MeasureFieldHeight(g, issued, header.Timing, value, value, halfWidth, 90, true);
                float operatorHeight = Flow.MeasureFieldHeight(g, operator_, header.EmployeeName, value, value, halfWidth, 90, false);
                // The box height is the taller of the wrapped supplier text and the stacked date
                // and employee fields, plus 20 for padding.
                float metadata = Math.Max(g.MeasureString(supplier, value, new SizeF(halfWidth, 100000), text).Height, issuedHeight + operatorHeight) + 20;
                // Checked before the identity block, so the header must fit on the page. The
                // constants reserve space for the title, reference line and a 30-unit heading row,
                // plus one value line.
                if (top + 72 + metadata + 30 + value.Height + 8 > bottom)
                    throw new InvalidOperationException("بيانات رأس فاتورة المشتريات أطول من مساحة الصفحة؛ عدّل الورق أو الهوامش.");
                // The identity block gets only the height left after that reservation; the height
                // it returns moves top down. It receives the inverse of Flow.LeftToRight.
                if (identity != null)
                    top += identity.Draw(g, new RectangleF(left, top, width, bottom - top - (72 + metadata + 30 + value.Height + 8)), !Flow.LeftToRight);
                g.DrawString(Flow.Text("فاتورة مشتريات", "Purchase invoice"), title, accent, new RectangleF(left, top, width, 30), text);
                top += 32;
                g.DrawString(Flow.Text("رقم الفاتورة: ", "Invoice number: ") + reference, small, Brushes.DimGray, new RectangleF(left, top, width, 22), text);
                top += 26;
                g.FillRectangle(soft, left, top, width, metadata); g.DrawRectangle(rule, left, top, width, metadata);
                g.DrawString(supplier, value, Brushes.Black, new RectangleF(Flow.LeftToRight ? left + 8 : left + halfWidth + 20, top + 8, halfWidth, metadata - 16), text);
                // The date and employee fields take the half opposite the supplier.
                float x = Flow.LeftToRight ? left + halfWidth + 20 : left + 8;
                Flow.Field(g, issued, header.Timing, value, value, Brushes.Black, new RectangleF(x, top + 8, halfWidth, issuedHeight), 90, true);
                Flow.Field(g, operator_, header.EmployeeName, value, value, Brushes.Black, new RectangleF(x, top + 8 + issuedHeight, halfWidth, operatorHeight), 90, false);
                top += metadata + 12;
                // The widest ID is measured plus 8; with no rows, DefaultIfEmpty falls back to 6%
                // of the width.
                float widestId = rows.Select(row => g.MeasureString(row.Cell(0), value, new SizeF(100000, 100000), center).Width + 8).DefaultIfEmpty(width * (float)0.06).Max();
                // Clamped to 6–14% of the width. Example: a 130-unit ID on a 650-unit page gives
                // 0.2, which is clamped to 0.14.
                float barcodeWidth = Math.Min((float)0.14, Math.Max((float)0.06, widestId / width));
                // The name column takes 0.31 minus the ID share, so the weights always sum to 1.0.
                float[] weights = { barcodeWidth, (float)0.31 - barcodeWidth, (float)0.13, (float)0.10, (float)0.08, (float)0.12, (float)0.12, (float)0.14 };
                string[] headings = { Flow.Text("الرقم", "No."), Flow.Text("اسم الدواء", "Medicine"), Flow.Text("سعر الشراء", "Purchase price"), Flow.Text("الوحدة", "Unit"), Flow.Text("الكمية", "Quantity"), Flow.Text("تاريخ الإنتاج", "Production date"), Flow.Text("تاريخ الانتهاء", "Expiry date"), Flow.Text("الإجمالي", "Total") };
                // The last column takes the remainder, so float rounding cannot leave a gap at the
                // edge.
                float[] widths = weights.Select(w => width * w).ToArray(); widths[7] = width - widths.Take(7).Sum();
                // Headings wrap within their column. The header row is at least 30 high, or the
                // tallest wrapped heading plus 8.
                float headerHeight = Math.Max(30, headings.Select((caption, i) => (float)Math.Ceiling(g.MeasureString(caption, label, new SizeF(widths[i] - 6, 100000), center).Height) + 8).Max()); g.FillRectangle(accent, left, top, width, headerHeight);
RectangleF[] headingRects = Flow.Columns(left, top, width, headerHeight, weights);
// Only the name column uses the direction-aware format; the rest are centred.
for (int i = 0; i < 8; i++) { RectangleF cell = headingRects[i]; cell.Inflate(-3, -3); g.DrawString(headings[i], label, Brushes.White, cell, i == 1 ? text : center); }
                top += headerHeight;
                bool printed = false;
                while (NextRow < rows.Length)
                {
                    PurchaseA4PrintRow row = rows[NextRow];
                    float height = value.Height + 10;
                    // Each row is at least one line plus 10, and grows to its tallest wrapped
                    // cell. Cells are measured at width minus 8 to match the Inflate(-4, ...) used
                    // when drawing.
                    for (int cell = 0; cell < 8; cell++) height = Math.Max(height, (float)Math.Ceiling(g.MeasureString(RowText(row, cell), value, new SizeF(widths[cell] - 8, 100000), center).Height) + 10);
                    // If nothing has been printed on this page yet, the row can never fit, so the
                    // layout throws rather than emit blank pages forever. Otherwise NextRow still
                    // points at this row for the next page.
                    if (top + height > bottom) { if (!printed) throw new InvalidOperationException("سطر فاتورة المشتريات أطول من مساحة الصفحة؛ عدّل الورق أو الهوامش."); Continue(args, g, bounds, small, center); return; }
                    // Striping follows the absolute row index, so the pattern carries on across
                    // pages.
                    if (NextRow % 2 == 0) g.FillRectangle(soft, left, top, width, height);
                    g.DrawRectangle(rule, left, top, width, height);
                    RectangleF[] rowRects = Flow.Columns(left, top, width, height, weights);
for (int cell = 0; cell < 8; cell++) { RectangleF target = rowRects[cell]; target.Inflate(-4, -5); g.DrawString(RowText(row, cell), value, Brushes.Black, target, cell == 1 ? text : center); }
                    top += height; NextRow++; printed = true;
                }
                if (!TotalsPrinted)
                {
                    // 58 covers the 12 gap and 36 box, with room to spare; a total that does not
                    // fit moves whole to the next page.
                    if (top + 58 > bottom) { if (!printed) throw new InvalidOperationException("مساحة الصفحة لا تكفي لإجمالي فاتورة المشتريات."); Continue(args, g, bounds, small, center); return; }
                    top += 12; g.FillRectangle(soft, left, top, width, 36); g.DrawRectangle(rule, left, top, width, 36);
                    string value_ = total.ToString("N2", culture) + " " + currency;
                    g.DrawString(Flow.Text("إجمالي المشتريات: ", "Purchase total: ") + value_, label, accent, new RectangleF(left + 8, top + 8, width - 16, 24), text);
                    top += 48; TotalsPrinted = true; printed = true;
                }
                // 30 units are held back for the closing footer. A page with less than one line
                // plus 8 left defers the notes.
                if (NotesOffset < notes.Length)
                {
                    float available = bottom - top - 30;
                    if (available < value.Height + 8) { if (!printed) throw new InvalidOperationException("مساحة الصفحة لا تكفي لملاحظات المشتريات."); Continue(args, g, bounds, small, center); return; }
                    g.DrawString(Flow.Text("ملاحظات:", "Notes:"), label, accent, new RectangleF(left, top, width, 22), text); top += 22;
                    // The renderer receives this layout as IInvoiceNoteCursor. The check below
                    // relies on the offset it leaves to decide whether notes continue.
                    top += InvoiceNoteRenderer.DrawA4Notes(g, this, value, Brushes.Black, soft, rule, left, top, width, available) + 8;
                    if (NotesOffset < notes.Length) { Continue(args, g, bounds, small, center); return; }
                }
                // Completed is set only after rows, total and every note have been drawn on this
                // page.
                g.DrawLine(rule, left, top, left + width, top); g.DrawString(Flow.Text("فاتورة مشتريات — نظام إدارة الصيدلية", "Purchase invoice — Pharmacy Management"), small, Brushes.DimGray, new RectangleF(left, top + 8, width, 22), center);
                PageNumberFooter(g, bounds, small, center); Completed = true;
            }
        }
        private string RowText(PurchaseA4PrintRow row, int index)
        {
            // Maps display columns to cells: 0–2 map straight, display 3 (Unit) reads cell 7, and
            // 4–7 read cells 3–6. For example, display 5 (production date) reads cell 4.
            int source = index < 3 ? index : index == 3 ? 7 : index - 1;
            string text = row.Cell(source);
            if (index == 3 && string.IsNullOrWhiteSpace(text)) return "—";
            // Price and total get the currency suffix only when a non-blank currency is set.
            return (index == 2 || index == 7) && !string.IsNullOrWhiteSpace(currency) ? text + " " + currency : text;
        }
        /// <summary>
        /// Draws the page number and asks for another page; the cursors keep their positions for
        /// the next call.
        /// </summary>
        private void Continue(PrintPageEventArgs args, Graphics g, Rectangle bounds, Font font, StringFormat format) { PageNumberFooter(g, bounds, font, format); args.HasMorePages = true; }
        private void PageNumberFooter(Graphics g, Rectangle bounds, Font font, StringFormat format) { g.DrawString(Flow.Text("صفحة ", "Page ") + PageNumber.ToString(CultureInfo.InvariantCulture), font, Brushes.DimGray, new RectangleF(bounds.Left, bounds.Bottom - 18, bounds.Width, 18), format); }
        /// <summary>
        /// Safe to call twice. It disposes only the identity copy, and PrintPage throws once this
        /// has run.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;

            disposed = true;
            identity?.Dispose();
        }
    }
}
