// The receipt-printer (58/80 mm roll) layout of a sales or purchase invoice, the narrow
// counterpart of the A4 layouts in InvoicePrintModels.cs and SalesA4PrintLayout.cs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;

namespace telvitia
{
    /// <summary>One receipt line; holds only copied, already formatted values.</summary>
    internal sealed class ThermalInvoicePrintRow
    {
        internal string Name { get; private set; }
        internal string Quantity { get; private set; }
        internal string Price { get; private set; }
        internal string Total { get; private set; }
        internal string Expiry { get; private set; }
        internal string Unit { get; private set; }
        /// <summary>
        /// Every value is turned from null into an empty string, so the drawing code can test
        /// Length and join parts without null checks. When Unit is empty, the Trim in the amount
        /// text removes the space that would have come before it.
        /// </summary>
        internal ThermalInvoicePrintRow(string name, string quantity, string price, string total, string expiry, string unit = null) { Name = name ?? string.Empty; Quantity = quantity ?? string.Empty; Price = price ?? string.Empty; Total = total ?? string.Empty; Expiry = expiry ?? string.Empty; Unit = unit ?? string.Empty; }
    }

    /// <summary>
    /// Each line prints as its name, then "quantity unit × price" with the line total on the
    /// opposite side. The header prints once on the first page; the cursors (NextRow,
    /// TotalsPrinted, NotesOffset) carry progress when a long receipt needs more paper.
    /// </summary>
    internal sealed class ThermalInvoicePrintLayout : IInvoiceNoteCursor, IDisposable
    {
        /// <summary>
        /// The rows are copied into an array when the layout is built, so NextRow indexes the same
        /// fixed list on every page even if the caller's sequence changes.
        /// </summary>
        private readonly ThermalInvoicePrintRow[] rows;
        private readonly InvoicePrintHeader header;
        private readonly string reference, currency, notes;
        /// <summary>
        /// The amounts are printed as given; the layout never works out net from gross, discount
        /// and tax.
        /// </summary>
        private readonly decimal gross, discount, tax, net;
        /// <summary>
        /// isCommercial and taxInclusive only choose the tax caption; saved only decides whether
        /// the draft mark prints on page one.
        /// </summary>
        private readonly bool isPurchase, isCommercial, taxInclusive, saved;
        private readonly CultureInfo culture;
        private readonly InvoicePrintIdentity identity;
        /// <summary>
        /// Flow supplies the two-language captions, text formats, column splits and field drawing,
        /// all fixed to one direction for the whole job.
        /// </summary>
        internal readonly InvoicePrintFlow Flow;
        private bool disposed;
        /// <summary>
        /// Index of the first row not yet drawn. It only moves forward after a row has been drawn,
        /// so a row that did not fit is the first one tried on the next page.
        /// </summary>
        internal int NextRow { get; private set; }
        /// <summary>
        /// Offset into notes that has already been printed. It is readable and writable through
        /// IInvoiceNoteCursor, because the note renderer receives this layout as its cursor.
        /// </summary>
        internal int NotesOffset { get; set; }
        /// <summary>
        /// Goes up at the start of every PrintPage call. Page 1 gets the full header, later pages
        /// get a one-line continuation title, and the footer prints this number.
        /// </summary>
        internal int PageNumber { get; private set; }
        internal bool TotalsPrinted { get; private set; }
        /// <summary>
        /// Set only after the closing line and the footer are drawn. Once it is true, PrintPage
        /// refuses further calls, so one layout serves one print job.
        /// </summary>
        internal bool Completed { get; private set; }
        string IInvoiceNoteCursor.Notes { get { return notes; } }
        int IInvoiceNoteCursor.NotesOffset { get { return NotesOffset; } set { NotesOffset = value; } }

        /// <summary>
        /// rows and culture must not be null, since ToArray and Clone use them directly; a null
        /// header throws ArgumentNullException explicitly.
        /// </summary>
        internal ThermalInvoicePrintLayout(IEnumerable<ThermalInvoicePrintRow> rows, InvoicePrintHeader header, string reference, string currency, string notes, decimal gross, decimal discount, decimal tax, decimal net, bool isPurchase, bool isCommercial, bool taxInclusive, bool saved, CultureInfo culture, InvoicePrintIdentity identity)
        {
            this.rows = rows.ToArray();
            this.header = header ?? throw new ArgumentNullException("header");
            this.reference = reference ?? string.Empty;
            this.currency = currency ?? string.Empty;
            this.notes = notes ?? string.Empty;
            this.gross = gross; this.discount = discount; this.tax = tax; this.net = net;
            this.isPurchase = isPurchase; this.isCommercial = isCommercial; this.taxInclusive = taxInclusive; this.saved = saved;
            // A read-only clone fixes the number format Money uses, so a later change to the
            // caller's culture object cannot change the amounts between pages.
            this.culture = CultureInfo.ReadOnly((CultureInfo)culture.Clone());
            // The caller's identity may be disposed right after (the sales side copies it from a
            // short-lived A4 job), so the layout keeps its own copy.
            this.identity = identity?.Copy();
            // The direction comes from the identity when one is given; otherwise it is the UI
            // direction at the moment the layout is built.
            Flow = new InvoicePrintFlow(identity?.LeftToRight ?? UiDirection.IsLeftToRight);
        }

        /// <summary>
        /// Handles PrintDocument.PrintPage. Each call draws one page and asks for another through
        /// Continue while content remains.
        /// </summary>
        internal void PrintPage(object sender, PrintPageEventArgs args)
        {
            if (disposed)
                throw new ObjectDisposedException("ThermalInvoicePrintLayout");
            if (Completed)
                throw new InvalidOperationException("انتهت مهمة الطباعة؛ ابدأ مهمة جديدة.");
            // Reset first, so a page that finishes or throws never asks for another page; only
            // Continue sets it back to true.
            args.HasMorePages = false;
            PageNumber++;
            // A layout that cannot fit cancels the whole job, so no partial receipt is spooled.
            try { Draw(args); }
            catch (InvalidOperationException) { args.Cancel = true; throw; }
        }

        /// <summary>
        /// Formats the amount with grouping and two decimals in the layout's culture, then adds the
        /// currency. Trim removes the trailing space when currency is empty: 1234.5 gives
        /// "1,234.50" in a culture that groups with commas.
        /// </summary>
        private string Money(decimal value) { return (value.ToString("N2", culture) + " " + currency).Trim(); }

        /// <summary>
        /// True only while the part of notes not yet printed holds visible text, so trailing spaces
        /// or line breaks never force an extra page.
        /// </summary>
        private bool NotesLeft { get { return NotesOffset < notes.Length && notes.Substring(NotesOffset).Trim().Length > 0; } }

        private void Draw(PrintPageEventArgs args)
        {
            Graphics g = args.Graphics;
            Rectangle bounds = args.MarginBounds;
            // The bottom 20 units hold the page number.
            float left = bounds.Left, top = bounds.Top, width = bounds.Width, bottom = bounds.Bottom - 20;
            // A printable width under 150 units throws, and PrintPage turns that into a cancelled
            // job.
            if (width < 150)
                throw new InvalidOperationException("عرض ورق الإيصال لا يكفي؛ راجع مقاس الورق والهوامش.");
            g.SmoothingMode = SmoothingMode.AntiAlias;
            string title = isPurchase ? Flow.Text("فاتورة مشتريات", "Purchase invoice") : Flow.Text("فاتورة مبيعات", "Sales invoice");
            using (Font titleFont = AppFonts.Create(11, FontStyle.Bold)) using (Font label = AppFonts.Create(8, FontStyle.Bold)) using (Font value = AppFonts.Create(8)) using (Font small = AppFonts.Create(7))
            using (SolidBrush soft = new SolidBrush(Color.FromArgb(245, 247, 246))) using (Pen rule = new Pen(Color.Gray) { DashStyle = DashStyle.Dash })
            using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center })
            using (StringFormat text = Flow.TextFormat())
            using (StringFormat opposite = Flow.TextFormat())
            {
                opposite.Alignment = StringAlignment.Far;
                // Tracks whether this page has printed anything after its header. When the first
                // item after the header cannot fit, the code throws, because a fresh page would
                // give that item no more room.
                bool printed = false;
                if (PageNumber == 1)
                {
                    if (identity != null)
                        top += identity.Draw(g, new RectangleF(left, top, width, Math.Max(0, bottom - top - 100)), !Flow.LeftToRight);
                    top = Line(g, title, titleFont, Brushes.Black, left, top, width, bottom, center) + 2;
                    // An unsaved invoice is marked, so the paper is never taken for an issued one.
                    if (!saved) top = Line(g, Flow.Text("مسودة — غير محفوظة", "Draft — not saved"), label, Brushes.DarkRed, left, top, width, bottom, center);
                    List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
                    if (reference.Length > 0) fields.Add(Pair(Flow.Text("رقم الفاتورة:", "Invoice no.:"), reference));
                    if (!string.IsNullOrWhiteSpace(header.PartyName)) fields.Add(Pair(isPurchase ? Flow.Text("المورد:", "Supplier:") : Flow.Text("العميل:", "Customer:"), header.PartyName));
                    if (!string.IsNullOrWhiteSpace(header.PartyPhone)) fields.Add(Pair(Flow.Text("الهاتف:", "Phone:"), header.PartyPhone));
                    if (!string.IsNullOrWhiteSpace(header.EmployeeName)) fields.Add(Pair(isPurchase ? Flow.Text("الموظف:", "Employee:") : Flow.Text("الكاشير:", "Cashier:"), header.EmployeeName));
                    if (!string.IsNullOrWhiteSpace(header.Timing)) fields.Add(Pair(Flow.Text("التاريخ:", "Date:"), header.Timing));
                    foreach (KeyValuePair<string, string> field in fields)
                    {
                        // Only the date is laid out left to right, as on the A4 invoice.
                        bool ltrValue = field.Value == header.Timing;
                        // Each field is measured at full width with a 60-unit caption column. A
                        // field that would cross the bottom throws, because the header is never
                        // split across pages.
                        float height = Flow.MeasureFieldHeight(g, field.Key, field.Value, label, value, width, 60, ltrValue);
                        if (top + height > bottom) throw new InvalidOperationException("بيانات رأس الإيصال أطول من مساحة الورق؛ راجع مقاس الورق.");
                        Flow.Field(g, field.Key, field.Value, label, value, Brushes.Black, new RectangleF(left, top, width, height), 60, ltrValue);
                        top += height;
                    }
                }
                else
                    top = Line(g, title + " — " + Flow.Text("تابع", "continued") + (reference.Length > 0 ? " " + reference : string.Empty), small, Brushes.DimGray, left, top, width, bottom, center);
                // Draws a dashed rule with 4 units of space above and below.
                top += 4; g.DrawLine(rule, left, top, left + width, top); top += 4;

                while (NextRow < rows.Length)
                {
                    ThermalInvoicePrintRow row = rows[NextRow];
                    // For example, quantity "2", unit "box" and price "5.00" give "2 box × 5.00";
                    // with no unit, Trim gives "2 × 5.00".
                    string amount = (row.Quantity + " " + row.Unit).Trim() + " × " + row.Price;
                    string total = (row.Total + " " + currency).Trim();
                    string expiry = row.Expiry.Length == 0 ? null : Flow.Text("الانتهاء: ", "Expiry: ") + row.Expiry;
                    // This call, with zero top and height, is used only to get the two column
                    // widths for measuring. The row is later placed with the same 3 and 2
                    // arguments, so the measured widths and the drawn widths match.
                    RectangleF[] columns = Flow.Columns(left, 0, width, 0, 3, 2);
                    float nameHeight = Measure(g, row.Name, label, width, text);
                    float amountHeight = Math.Max(Measure(g, amount, value, columns[0].Width, text), Measure(g, total, value, columns[1].Width, opposite));
                    float expiryHeight = expiry == null ? 0 : Measure(g, expiry, small, width, text);
                    // The row height is the name block, plus the taller of the amount and total
                    // texts, plus the optional expiry line, plus 4 units of spacing.
                    float height = nameHeight + amountHeight + expiryHeight + 4;
                    // The first line on a page that does not fit never will, so the job fails
                    // instead of feeding blank paper.
                    if (top + height > bottom) { if (!printed) throw new InvalidOperationException("سطر الإيصال أطول من مساحة الورق؛ راجع مقاس الورق."); Continue(args, g, bounds, small, center); return; }
                    g.DrawString(row.Name, label, Brushes.Black, new RectangleF(left, top, width, nameHeight), text);
                    columns = Flow.Columns(left, top + nameHeight, width, amountHeight, 3, 2);
                    g.DrawString(amount, value, Brushes.Black, columns[0], text);
                    g.DrawString(total, value, Brushes.Black, columns[1], opposite);
                    if (expiry != null) g.DrawString(expiry, small, Brushes.DimGray, new RectangleF(left, top + nameHeight + amountHeight, width, expiryHeight), text);
                    // printed records that this page has made progress, so a later item that does
                    // not fit moves to a new page instead of throwing.
                    top += height; NextRow++; printed = true;
                }

                // TotalsPrinted stops the totals from printing again on later pages that only
                // carry notes.
                if (!TotalsPrinted)
                {
                    List<KeyValuePair<string, string>> totals = new List<KeyValuePair<string, string>>();
                    // Purchase receipts show only the net as their total. Sales receipts show
                    // gross, a discount when it is not zero (negative included), tax only when it
                    // is positive, and then net.
                    if (isPurchase)
                        totals.Add(Pair(Flow.Text("إجمالي المشتريات:", "Purchase total:"), Money(net)));
                    else
                    {
                        totals.Add(Pair(Flow.Text("الإجمالي:", "Total:"), Money(gross)));
                        if (discount != 0) totals.Add(Pair(Flow.Text("الخصم:", "Discount:"), Money(discount)));
                        if (tax > 0) totals.Add(Pair(isCommercial && taxInclusive ? Flow.Text("الضريبة (مشمولة):", "Tax (included):") : Flow.Text("الضريبة:", "Tax:"), Money(tax)));
                        totals.Add(Pair(Flow.Text("الصافي النهائي:", "Net total:"), Money(net)));
                    }
                    // Each totals line is measured with a 90-unit caption column inside a box
                    // inset 4 units on each side, plus 2 units of spacing, and the block adds 10.
                    // Four lines of 14 units give 4 × 16 + 10 = 74.
                    float[] heights = totals.Select(t => Flow.MeasureFieldHeight(g, t.Key, t.Value, label, label, width - 8, 90) + 2).ToArray();
                    float block = heights.Sum() + 10;
                    // The totals print as one block, never split across pages.
                    if (top + 4 + block > bottom) { if (!printed) throw new InvalidOperationException("مساحة الورق لا تكفي لإجماليات الإيصال."); Continue(args, g, bounds, small, center); return; }
                    top += 4; g.DrawLine(rule, left, top, left + width, top);
                    // The shading starts one unit below the top rule and ends 2 units short of the
                    // block, so both dashed rules stay visible.
                    g.FillRectangle(soft, left, top + 1, width, block - 2);
                    float y = top + 5;
                    for (int i = 0; i < totals.Count; i++)
                    {
                        Flow.Field(g, totals[i].Key, totals[i].Value, label, label, Brushes.Black, new RectangleF(left + 4, y, width - 8, heights[i]), 90);
                        y += heights[i];
                    }
                    // Moves top past the block, draws the closing rule, and leaves a 6-unit gap.
                    top += block; g.DrawLine(rule, left, top, left + width, top); top += 6;
                    TotalsPrinted = true; printed = true;
                }

                if (NotesLeft)
                {
                    // The space for note text is what remains above bottom after taking off 22 and
                    // 24 units. If that is less than one line of the value font plus 12, the notes
                    // start on the next page.
                    float available = bottom - top - 22 - 24;
                    if (available < value.Height + 12) { if (!printed) throw new InvalidOperationException("مساحة الورق لا تكفي لملاحظات الإيصال."); Continue(args, g, bounds, small, center); return; }
                    g.DrawString(Flow.Text("ملاحظات:", "Notes:"), label, Brushes.Black, new RectangleF(left, top, width, 20), text); top += 20;
                    // The renderer gets this layout as its note cursor, and the height it returns
                    // moves top. NotesLeft is then checked again, so notes that did not fit carry
                    // on from the stored offset on a new page.
                    top += InvoiceNoteRenderer.DrawA4Notes(g, this, value, Brushes.Black, soft, Pens.LightGray, left, top, width, available) + 6;
                    // No printed check is needed here, because drawing part of the notes already
                    // counts as progress on this page.
                    if (NotesLeft) { Continue(args, g, bounds, small, center); return; }
                }

                string thanks = isPurchase ? Flow.Text("فاتورة مشتريات — نظام إدارة الصيدلية", "Purchase invoice — Pharmacy Management") : Flow.Text("شكراً لتعاملكم معنا.", "Thank you for your business.");
                // The closing line never throws for lack of room; it moves to a fresh page of its
                // own.
                if (top + Measure(g, thanks, small, width, center) > bottom) { Continue(args, g, bounds, small, center); return; }
                Line(g, thanks, small, Brushes.DimGray, left, top, width, bottom, center);
                // This is the only place Completed is set, right after the final footer.
                PageNumberFooter(g, bounds, small, center); Completed = true;
            }
        }

        /// <summary>
        /// A null value becomes an empty string, so Flow.Field and MeasureFieldHeight always get
        /// text.
        /// </summary>
        private static KeyValuePair<string, string> Pair(string caption, string value) { return new KeyValuePair<string, string>(caption, value ?? string.Empty); }

        /// <summary>
        /// Measures the wrapped height at the given width with practically unlimited height, rounds
        /// it up and adds 1; a measured 13.2 gives 15. The width is raised to at least 1.
        /// </summary>
        private static float Measure(Graphics g, string value, Font font, float width, StringFormat format) { return (float)Math.Ceiling(g.MeasureString(value, font, new SizeF(Math.Max(1, width), 100000), format).Height) + 1; }

        /// <summary>Draws one wrapped line block and returns the y below it.</summary>
        private static float Line(Graphics g, string value, Font font, Brush brush, float left, float top, float width, float bottom, StringFormat format)
        {
            float height = Measure(g, value, font, width, format);
            // Header lines reach this throw when they overflow; the closing line is checked before
            // Line is called, so it never does.
            if (top + height > bottom) throw new InvalidOperationException("بيانات رأس الإيصال أطول من مساحة الورق؛ راجع مقاس الورق.");
            g.DrawString(value, font, brush, new RectangleF(left, top, width, height), format);
            return top + height;
        }

        /// <summary>
        /// Draws the footer and asks for another page. Every caller returns straight after, so
        /// nothing more is drawn on this page.
        /// </summary>
        private void Continue(PrintPageEventArgs args, Graphics g, Rectangle bounds, Font font, StringFormat format) { PageNumberFooter(g, bounds, font, format); args.HasMorePages = true; }

        private void PageNumberFooter(Graphics g, Rectangle bounds, Font font, StringFormat format)
        {
            // The page number sits in the bottom 16 units of the margin area, inside the 20 units
            // Draw keeps free.
            g.DrawString(Flow.Text("صفحة ", "Page ") + PageNumber.ToString(CultureInfo.InvariantCulture), font, Brushes.DimGray, new RectangleF(bounds.Left, bounds.Bottom - 16, bounds.Width, 16), format);
        }

        /// <summary>
        /// Releases the layout's own identity copy; after that, PrintPage throws
        /// ObjectDisposedException. Calling it again does nothing.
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
