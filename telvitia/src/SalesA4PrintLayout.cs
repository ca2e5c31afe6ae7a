/*
 * Draws one A4 page of a sales invoice per call, picking up from the row index and note offset
 * kept on the job, and sets HasMorePages whenever something is still left to print. Every page
 * repeats the identity block, the title, the customer and invoice box and the table header, then
 * adds item rows until space runs out. The totals box is drawn once, followed by any notes and, on
 * the last page only, the closing footer. InvoicePrintFlow provides the language choice,
 * right-to-left string formats, column splitting and caption/value fields. The job's PageNumber,
 * NextRow, TotalsPrinted, NotesOffset and Completed values carry progress from one call to the
 * next.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;

namespace telvitia
{
    /// <summary>
    /// Stateless layout helpers; all progress between pages lives on the A4InvoicePrintJob passed
    /// in.
    /// </summary>
    internal static class SalesA4PrintLayout
    {
        /// <summary>
        /// Called once per printed page. Each call draws the repeated top section and then resumes
        /// the body from job.NextRow. It returns early through ContinueA4Page when the page is
        /// full, and throws InvalidOperationException with e.Cancel set when a page cannot make any
        /// progress.
        /// </summary>
        internal static void PrintPage(A4InvoicePrintJob job, InvoicePrintIdentity identity, PrintPageEventArgs e)
        {
            // A null or finished job is rejected, so reusing a job after its last page fails
            // instead of printing again.
            if (job == null || job.Completed)
            {
                throw new InvalidOperationException("انتهت مهمة الطباعة؛ ابدأ مهمة جديدة.");
            }
            job.ThrowIfDisposed();
            // The counter advances at the start of every call, so the number drawn by
            // DrawA4PageNumber belongs to this page.
            job.PageNumber++;
            // Starts as the last page; only ContinueA4Page turns HasMorePages back on.
            e.HasMorePages = false;
            // Each brush, pen, font and format created on this page is registered here and
            // disposed in the finally block, including when an exception is thrown; the shared
            // Brushes.White is not added.
            var owned = new List<IDisposable>();
            try
            {
                var g = e.Graphics;
                var totalsHeight = 110;
                // Content stops 70 units above the margin bottom, which leaves room for the page
                // number drawn in the last 18 units of the margin bounds.
                var pageBottom = e.MarginBounds.Bottom - 70;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                var x = e.MarginBounds.Left;
                var y = e.MarginBounds.Top;
                var w = e.MarginBounds.Width;
                var brandGreen = Color.FromArgb(33, 105, 92);
                var accentTeal = Color.FromArgb(56, 142, 125);
                var textPrimary = Color.FromArgb(44, 62, 58);
                var bgLight = Color.FromArgb(245, 247, 246);
                var borderLight = Color.FromArgb(220, 230, 227);
                Brush greenBrush = KeepA4Resource(owned, new SolidBrush(brandGreen));
                Brush accentBrush = KeepA4Resource(owned, new SolidBrush(accentTeal));
                Brush textBrush = KeepA4Resource(owned, new SolidBrush(textPrimary));
                Brush lightBgBrush = KeepA4Resource(owned, new SolidBrush(bgLight));
                Brush whiteBrush = Brushes.White;
                Pen borderPen = KeepA4Resource(owned, new Pen(borderLight, 1));
                Pen greenPen = KeepA4Resource(owned, new Pen(brandGreen, 1.5f));
                var titleF = KeepA4Resource(owned, AppFonts.Create(18, FontStyle.Bold));
                var subTitleF = KeepA4Resource(owned, AppFonts.Create(9, FontStyle.Italic));
                var headerLabelF = KeepA4Resource(owned, AppFonts.Create(10, FontStyle.Bold));
                var tableHeaderF = KeepA4Resource(owned, AppFonts.Create(9, FontStyle.Bold));
                var tableRowF = KeepA4Resource(owned, AppFonts.Create(9));
                var totalLabelF = KeepA4Resource(owned, AppFonts.Create(9.5f, FontStyle.Bold));
                var rowFont = KeepA4Resource(owned, AppFonts.Create(9));
                var mainFieldValueF = KeepA4Resource(owned, AppFonts.Create(10, FontStyle.Bold));
                var grandTotalValueF = KeepA4Resource(owned, AppFonts.Create(11, FontStyle.Bold));
                var footerF = KeepA4Resource(owned, AppFonts.Create(9, FontStyle.Italic));
                var currentY = y;
                var left = KeepA4Resource(owned, job.Flow.TextFormat());

                // Space the identity block may take after reserving 100 for the info box,
                // totalsHeight, and one row-font line. Example: margins from 100 to 1069 give
                // pageBottom 999, so 999 − 100 − 100 − 110 − a 14-unit font leaves 675.
                var headerAvailable = pageBottom - currentY - 100f - totalsHeight - rowFont.Height;
                if (headerAvailable <= 0)
                {
                    throw new InvalidOperationException("مساحة الصفحة لا تكفي لبيانات الفاتورة.");
                }
                if (identity != null)
                {
                    // The identity block's drawn height is rounded up and followed by an 8-unit
                    // gap; its right-to-left flag is the inverse of the flow direction.
                    currentY += (int)Math.Ceiling(identity.Draw(
                        g,
                        new RectangleF(x, currentY, w, headerAvailable),
                        !job.Flow.LeftToRight)) + 8;
                }

                // Even the inline title font goes through KeepA4Resource so it is disposed with
                // the rest.
                g.DrawString(job.Flow.Text("فاتورة مبيعات", "Sales invoice"), KeepA4Resource(owned, AppFonts.Create(16, FontStyle.Bold)), greenBrush, new RectangleF(x, currentY, w, 30), left);
                currentY += 34;
                g.DrawString(job.Flow.Text("مرجع البيع: ", "Sale reference: ") + job.Reference, headerLabelF, accentBrush, new RectangleF(x, currentY, w, 24), left);
                currentY += 26;
                g.DrawLine(greenPen, x, currentY, x + w, currentY);
                currentY += 15;
                var infoBoxHeight = 100;
                var infoRect = new Rectangle(x, currentY, w, infoBoxHeight);
                g.FillRectangle(lightBgBrush, infoRect);
                g.DrawRectangle(borderPen, infoRect);
                var header = job.Header;
                var customerIdValue = header.PartyId;
                var customerNameValue = header.PartyName;
                var customerPhoneVal = header.PartyPhone;
                var customerAddressVal = header.PartyAddress;
                var empNameValue = header.EmployeeName;
                var empIdValue = header.EmployeeId;
                var timingValue = header.Timing;

                // Two equal halves inside 15-unit side padding. Example: w = 600 gives 570 split
                // into 285 + 285, and in right-to-left mode the first half is the right one.
                var infoColumns = job.Flow.Columns(x + 15, currentY + 12, w - 30, 80, 1, 1);
                using (var caption = job.Flow.TextFormat())
                {
                    g.DrawString(job.Flow.Text("بيانات العميل", "Customer information"), headerLabelF, greenBrush, infoColumns[0], caption);
                    g.DrawString(job.Flow.Text("تفاصيل الفاتورة", "Invoice details"), headerLabelF, greenBrush, infoColumns[1], caption);
                }
                var custLeftLabels = new[] { job.Flow.Text("رقم العميل:", "Customer ID:"), job.Flow.Text("الاسم:", "Name:"), job.Flow.Text("الهاتف / العنوان:", "Phone / address:") };
                // Phone and address share one value, joined by " | ".
                var custLeftVals = new[] { customerIdValue, customerNameValue, $"{customerPhoneVal} | {customerAddressVal}" };
                var custRightLabels = new[] { job.Flow.Text("التاريخ / الوقت:", "Date / time:"), job.Flow.Text("الكاشير:", "Cashier:"), job.Flow.Text("رقم الموظف:", "Employee ID:") };
                var custRightVals = new[] { timingValue, empNameValue, empIdValue };
                // Field rows sit at (row + 1) × 20 below the captions, so row 0 starts 20 units
                // under them. Only the date/time value (column 1, row 0) is laid out left to
                // right.
                for (var row = 0; row < 3; row++)
                {
                    for (var column = 0; column < 2; column++)
                    {
                        var fieldBounds = infoColumns[column];
                        fieldBounds.Y += (row + 1) * 20;
                        fieldBounds.Height = 20;
                        job.Flow.Field(g, column == 0 ? custLeftLabels[row] : custRightLabels[row],
                            column == 0 ? custLeftVals[row] : custRightVals[row],
                            tableHeaderF, tableRowF, textBrush, fieldBounds, 90, column == 1 && row == 0);
                    }
                }
                // Moves past the 100-unit box plus a 20-unit gap.
                currentY += infoBoxHeight + 20;

                var headerHeight = 44;
                var tableHeaderRect = new Rectangle(x, currentY, w, headerHeight);
                g.FillRectangle(greenBrush, tableHeaderRect);
                g.DrawRectangle(KeepA4Resource(owned, new Pen(brandGreen)), tableHeaderRect);
                // Fixed fractions of the width; the total column takes whatever is left so the six
                // widths always add up to w. Example: w = 600 gives 48, 192, 102, 72, 60 and 126.
                var itemCodeWidth = (int)(w * 0.08);
                var medNameWidth = (int)(w * 0.32);
                var salePriceWidth = (int)(w * 0.17);
                var unitWidth = (int)(w * 0.12);
                var qtyWidth = (int)(w * 0.10);
                var totalWidth = w - itemCodeWidth - medNameWidth - salePriceWidth - unitWidth - qtyWidth;
                var centerAlign = KeepA4Resource(owned, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                var rightAlign = KeepA4Resource(owned, new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center });
                // The price and total headings depend on whether the job is commercial and, for
                // commercial jobs, whether prices include tax.
                var tableHeaders = new[] { 
                    job.Flow.Text("الرقم", "No."), 
                    job.Flow.Text("اسم الدواء", "Medicine"), 
                    !job.IsCommercial ? job.Flow.Text("سعر الوحدة", "Unit price") : job.TaxInclusive ? job.Flow.Text("سعر شامل الضريبة", "Price incl. tax") : job.Flow.Text("سعر قبل الضريبة", "Price excl. tax"), 
                    job.Flow.Text("الوحدة", "Unit"), 
                    job.Flow.Text("الكمية", "Quantity"), 
                    !job.IsCommercial ? job.Flow.Text("الإجمالي", "Total") : job.Flow.Text("بعد الخصم والضريبة", "After discount and tax") };
                var widths = new float[] { itemCodeWidth, medNameWidth, salePriceWidth, unitWidth, qtyWidth, totalWidth };
                // The widths already add up to w, so passing them as weights gives each column
                // exactly its width, ordered by reading direction.
                var headerBounds = job.Flow.Columns(x, currentY, w, headerHeight, widths);
                using (var caption = job.Flow.TextFormat())
                {
                    caption.LineAlignment = StringAlignment.Center;
                    for (var i = 0; i < tableHeaders.Length; i++)
                    {
                        var bounds = headerBounds[i];
                        // Four units of padding on each side; the medicine name column uses the
                        // direction-aware format and the rest are centred.
                        bounds.Inflate(-4, 0);
                        g.DrawString(tableHeaders[i], totalLabelF, whiteBrush, bounds, i == 1 ? caption : centerAlign);
                    }
                }
                currentY += headerHeight;

                // Seeded from NextRow so the alternating shading continues across pages instead of
                // restarting at the top of each one.
                int rowIndex = job.NextRow;
                var printedCurrency = job.Currency;
                // The lambda captures rowHeight, currentY and rowIndex, so the loop must set
                // rowHeight before each drawRow call.
                int rowHeight = headerHeight;

                Action<string, string, string, string, string, string> drawRow = (bId, mName, sPrice, unit, qty, tot) =>
                {
                    var rowRect = new Rectangle(x, currentY, w, rowHeight);
                    g.FillRectangle(rowIndex % 2 == 1 ? lightBgBrush : whiteBrush, rowRect);
                    g.DrawRectangle(borderPen, rowRect);
                    // An empty unit is printed as a dash, and the currency is appended to the
                    // price and total.
                    var values = new[] { bId, mName, sPrice + " " + printedCurrency, string.IsNullOrWhiteSpace(unit) ? "—" : unit, qty, tot + " " + printedCurrency };
                    var bounds = job.Flow.Columns(x, currentY, w, rowHeight, widths);
                    using (var caption = job.Flow.TextFormat())
                    {
                        caption.LineAlignment = StringAlignment.Center;
                        for (var i = 0; i < values.Length; i++)
                        {
                            var cell = bounds[i];
                            cell.Inflate(-4, 0);
                            g.DrawString(values[i], rowFont, textBrush, cell, i == 1 ? caption : centerAlign);
                        }
                    }
                    currentY += rowHeight;
                    rowIndex++;
                };

                var bodyStart = job.NextRow;
                var pageTop = currentY;
                // 132 fits four 25-unit lines with the tax line; 107 leaves that line out.
                var continuationTotalsHeight = job.Tax > 0 ? 132 : 107;
                var hasBodyRows = false;
                while (job.NextRow < job.Rows.Count)
                {
                    var data = job.Rows[job.NextRow];
                    var rowText = new[] { data.Id, data.Name, data.Price + " " + printedCurrency, data.Unit, data.Quantity, data.Total + " " + printedCurrency };
                    // Measuring widths are kept narrower than the cells so wrapped text still fits
                    // once the padding is applied.
                    var rowWidths = new[] { itemCodeWidth - 8, medNameWidth - 18, salePriceWidth - 8, unitWidth - 8, qtyWidth - 8, totalWidth - 8 };
                    // Row height is the tallest measured cell, rounded up, plus 8, never less than
                    // 28. Example: a name wrapping to two lines of 14 gives 36.
                    rowHeight = Math.Max(28, (int)Math.Ceiling(rowText.Select((text, i) => g.MeasureString(text, rowFont, Math.Max(1, rowWidths[i])).Height).Max()) + 8);
                    // If even the first row drawn on this page does not fit, a new page would fail
                    // the same way, so printing is cancelled instead of looping forever.
                    if (currentY + rowHeight > pageBottom)
                    {
                        if (job.NextRow == bodyStart)
                        {
                            e.Cancel = true;
                            throw new InvalidOperationException("صفحة الطباعة لا تتسع لسطر الفاتورة؛ عدّل مقاس الصفحة أو الهوامش.");
                        }
                        ContinueA4Page(job, e);
                        return;
                    }

                    // Keeps the last row on the same page as the totals. When row and totals do
                    // not fit below the current position but would fit on an empty body, the row
                    // is moved to the next page. Two exceptions: it is the page's first row, or
                    // the block is taller than any page body.
                    var isLastRow = job.NextRow == job.Rows.Count - 1;
                    var totalsBlockHeight = rowHeight + 15 + continuationTotalsHeight + 20;
                    if (!job.TotalsPrinted && isLastRow && job.NextRow > bodyStart && totalsBlockHeight <= pageBottom - pageTop
                        && currentY + totalsBlockHeight > pageBottom)
                    {
                        ContinueA4Page(job, e);
                        return;
                    }

                    drawRow(data.Id, data.Name, data.Price, data.Unit, data.Quantity, data.Total);
                    job.NextRow++;
                    hasBodyRows = true;
                }

                // Leaves a 15-unit gap between the table and the totals box.
                currentY += 15;
                var grandTotal = job.Gross;
                var netTotal = job.Net;
                var totalDisc = job.Discount;
                var totalTax = job.Tax;
                // The totals box is at most 320 wide and never wider than the page.
                var boxWidth = Math.Min(320, w);

                // Reserve the totals as one printable unit.
                if (!job.TotalsPrinted)
                {
                    // The totals are kept together as one block. If they do not fit and this page
                    // drew no rows, another page could not do better, so it throws.
                    if (currentY + continuationTotalsHeight + 20 > pageBottom)
                    {
                        if (bodyStart == job.NextRow)
                        {
                            e.Cancel = true;
                            throw new InvalidOperationException("صفحة الطباعة لا تتسع لإجماليات الفاتورة؛ عدّل الهوامش.");
                        }
                        ContinueA4Page(job, e);
                        return;
                    }
                    // The box sits at the right edge in left-to-right mode and at x otherwise.
                    var boxX = job.Flow.LeftToRight ? x + w - boxWidth : x;
                    var totalsRect = new Rectangle(boxX, currentY, boxWidth, continuationTotalsHeight);
                    g.FillRectangle(lightBgBrush, totalsRect);
                    g.DrawRectangle(KeepA4Resource(owned, new Pen(brandGreen, 1.2f)), totalsRect);
                    var tLabelY = currentY + 8;
                    var tLabelHeight = 25;
                    // Each totals line is 25 high, with a 120-unit preferred caption width and
                    // amounts formatted by the job.
                    job.Flow.Field(g, job.Flow.Text("الإجمالي:", "Total:"), job.FormatMoney(grandTotal), tableHeaderF, tableRowF, textBrush, new RectangleF(boxX + 15, tLabelY, boxWidth - 30, tLabelHeight), 120);
                    tLabelY += tLabelHeight;
                    job.Flow.Field(g, job.Flow.Text("الخصم:", "Discount:"), job.FormatMoney(totalDisc), tableHeaderF, tableRowF, textBrush, new RectangleF(boxX + 15, tLabelY, boxWidth - 30, tLabelHeight), 120);
                    tLabelY += tLabelHeight;
                    if (totalTax > 0)
                    {
                        job.Flow.Field(g, job.Flow.Text("الضريبة:", "Tax:"), job.FormatMoney(totalTax), tableHeaderF, tableRowF, textBrush, new RectangleF(boxX + 15, tLabelY, boxWidth - 30, tLabelHeight), 120);
                        tLabelY += tLabelHeight;
                    }
                    g.DrawLine(borderPen, boxX + 10, tLabelY, boxX + boxWidth - 10, tLabelY);
                    tLabelY += 5;
                    // Net total comes after a separator and a 5-unit gap, in larger fonts and the
                    // brand colour.
                    job.Flow.Field(g, job.Flow.Text("الصافي النهائي:", "Net total:"), job.FormatMoney(netTotal), mainFieldValueF, grandTotalValueF, greenBrush, new RectangleF(boxX + 15, tLabelY, boxWidth - 30, tLabelHeight), 120);
                    currentY += continuationTotalsHeight + 20;
                    // Setting TotalsPrinted stops later pages from redrawing the box. hasBodyRows
                    // marks that this page printed something, so notes that do not fit may move
                    // on.
                    job.TotalsPrinted = true;
                    hasBodyRows = true;
                }

                // Notes resume from NotesOffset, which lets long notes be split across pages.
                if (job.NotesOffset < job.Notes.Length)
                {
                    // Keeps 30 units below the notes.
                    var available = pageBottom - currentY - 30;
                    // At least one note line plus 8 must fit. A page that has printed nothing else
                    // throws rather than emitting an empty continuation page.
                    if (available < tableRowF.Height + 8)
                    {
                        if (!hasBodyRows)
                        {
                            e.Cancel = true;
                            throw new InvalidOperationException("صفحة الطباعة لا تتسع لنص الملاحظات؛ عدّل الهوامش.");
                        }
                        ContinueA4Page(job, e);
                        return;
                    }
                    g.DrawString(job.Flow.Text("ملاحظات:", "Notes:"), headerLabelF, greenBrush, new RectangleF(x, currentY, w, 22), left);
                    currentY += 22;
                    try
                    {
                        // The returned height is rounded up and followed by an 8-unit gap; any
                        // note text still short of the end is sent to another page below.
                        currentY += (int)Math.Ceiling(DrawA4Notes(
                            g, job, tableRowF, textBrush, lightBgBrush, borderPen, x, currentY, w, available)) + 8;
                    }
                    catch (InvalidOperationException)
                    {
                        e.Cancel = true;
                        throw;
                    }
                    if (job.NotesOffset < job.Notes.Length)
                    {
                        ContinueA4Page(job, e);
                        return;
                    }
                }

                // The separator and thanks line are drawn only after rows, totals and notes have
                // all been printed.
                g.DrawLine(borderPen, x, currentY, x + w, currentY);
                currentY += 10;
                var rightAlignFormat = KeepA4Resource(owned, new StringFormat { Alignment = StringAlignment.Center });
                g.DrawString(job.Flow.Text("شكراً لتعاملكم معنا.", "Thank you for your business."), footerF, greenBrush, new RectangleF(x, currentY, w, 20), rightAlignFormat);
                currentY += 18;
                DrawA4PageNumber(job, e);
                // Marks the job finished so any later call throws at the top.
                job.Completed = true;
            }
            catch (InvalidOperationException)
            {
                e.Cancel = true;
                throw;
            }
            finally
            {
                // Runs on success, early return and exception alike.
                foreach (var resource in owned)
                {
                    resource.Dispose();
                }
            }
        }

        /// <summary>
        /// Passes the arguments straight to InvoiceNoteRenderer.A4NoteRightToLeft and returns its
        /// result.
        /// </summary>
        private static bool A4NoteRightToLeft(string notes, int offset)
        {
            return InvoiceNoteRenderer.A4NoteRightToLeft(notes, offset);
        }

        /// <summary>
        /// Passes the arguments straight to InvoiceNoteRenderer.DrawA4Notes; PrintPage uses the
        /// returned value as the height consumed.
        /// </summary>
        private static float DrawA4Notes(Graphics g, A4InvoicePrintJob job, Font font,
            Brush text, Brush background, Pen border, float x, float y, float width, float available)
        {
            return InvoiceNoteRenderer.DrawA4Notes(
                g, job, font, text, background, border, x, y, width, available);
        }

        /// <summary>
        /// Registers the resource and returns the same instance, so creation and registration fit
        /// in one expression.
        /// </summary>
        private static T KeepA4Resource<T>(List<IDisposable> owned, T resource) where T : IDisposable
        {
            owned.Add(resource);
            return resource;
        }

        /// <summary>
        /// Ends a page that still has content left: draws its number and asks for another page,
        /// without the footer.
        /// </summary>
        private static void ContinueA4Page(A4InvoicePrintJob job, PrintPageEventArgs args)
        {
            DrawA4PageNumber(job, args);
            args.HasMorePages = true;
        }

        /// <summary>
        /// Page number drawn right-aligned in the bottom 18 units of the margin bounds, with
        /// invariant-culture digits.
        /// </summary>
        private static void DrawA4PageNumber(A4InvoicePrintJob job, PrintPageEventArgs args)
        {
            using (var font = AppFonts.Create(8))
            using (var format = new StringFormat { Alignment = StringAlignment.Far })
            {
                args.Graphics.DrawString(job.Flow.Text("صفحة ", "Page ") + job.PageNumber.ToString(CultureInfo.InvariantCulture),
                    font, Brushes.DimGray,
                    new RectangleF(args.MarginBounds.Left, args.MarginBounds.Bottom - 18,
                        args.MarginBounds.Width, 18), format);
            }
        }
    }

    /// <summary>
    /// Holds the reading direction and derives language, text formats and column order from it.
    /// </summary>
    internal sealed class InvoicePrintFlow
    {
        internal bool LeftToRight { get; private set; }

        internal InvoicePrintFlow(bool leftToRight)
        {
            LeftToRight = leftToRight;
        }

        /// <summary>
        /// Left-to-right chooses the English text; otherwise the Arabic one is returned.
        /// </summary>
        internal string Text(string arabic, string english)
        {
            return LeftToRight ? english : arabic;
        }

        /// <summary>
        /// Returns a new StringFormat with the right-to-left flag in Arabic mode; the caller must
        /// dispose it.
        /// </summary>
        internal StringFormat TextFormat()
        {
            return new StringFormat {
                Alignment = StringAlignment.Near,
                FormatFlags = LeftToRight ? default(StringFormatFlags) : StringFormatFlags.DirectionRightToLeft
            };
        }

        internal RectangleF[] Columns(float x, float y, float width, float height, params float[] weights)
        {
            // Rejects a non-positive width and missing or non-positive weights, so the sum is
            // never zero.
            if (width <= 0 || weights == null || weights.Length == 0 || weights.Any(w => w <= 0))
            {
                throw new ArgumentOutOfRangeException("weights");
            }
            var total = weights.Sum();
            float offset = 0;
            var boxes = new RectangleF[weights.Length];
            for (var i = 0; i < weights.Length; i++)
            {
                // Each cell is its share of the weight sum, and the last takes the remainder so
                // rounding leaves no gap. Example: width 600, weights 1, 1, x = 0 gives cells at 0
                // and 300 left to right, or at 300 and 0 right to left.
                var cellWidth = i == weights.Length - 1 ? width - offset : width * weights[i] / total;
                // weights are in logical (reading) order: the first column is the rightmost
                // in an RTL layout and the leftmost in an LTR one
                var cellX = LeftToRight ? x + offset : x + width - offset - cellWidth;
                boxes[i] = new RectangleF(cellX, y, cellWidth, height);
                offset += cellWidth;
            }
            return boxes;
        }

        private float CaptionWidth(Graphics graphics, string caption, Font font,
            float width, float preferred)
        {
            // Measured caption width plus 6, raised to the preferred width and capped at half the
            // field. Example: width 270, preferred 90: a 40-unit caption gets 90, a 200-unit one
            // gets 135.
            return Math.Min(Math.Max(preferred, graphics.MeasureString(caption, font).Width + 6f), width / 2f);
        }

        /// <summary>
        /// Left-to-right values are aligned toward the caption side: Near when the caption is on
        /// the left, Far when it is on the right.
        /// </summary>
        private StringFormat ValueFormat(bool valueLeftToRight)
        {
            return valueLeftToRight
                ? new StringFormat { Alignment = LeftToRight ? StringAlignment.Near : StringAlignment.Far }
                : TextFormat();
        }

        /// <summary>
        /// Computes the height Field would need: the larger of both fonts' line heights and the
        /// wrapped heights of caption and value, with 100000 as an effectively unbounded height.
        /// </summary>
        internal float MeasureFieldHeight(Graphics graphics, string caption, string value,
            Font labelFont, Font valueFont, float width, float labelWidth = 90f,
            bool valueLeftToRight = false)
        {
            var capWidth = CaptionWidth(graphics, caption, labelFont, width, labelWidth);
            using (var captionFormat = TextFormat())
            using (var valueFormat = ValueFormat(valueLeftToRight))
            {
                return (float)Math.Ceiling(Math.Max(Math.Max(labelFont.GetHeight(graphics), valueFont.GetHeight(graphics)), Math.Max(
                    graphics.MeasureString(caption, labelFont, new SizeF(Math.Max(1f, capWidth), 100000), captionFormat).Height,
                    graphics.MeasureString(value ?? string.Empty, valueFont, new SizeF(Math.Max(1f, width - capWidth), 100000), valueFormat).Height)));
            }
        }

        internal void Field(Graphics graphics, string caption, string value, Font labelFont,
            Font valueFont, Brush brush, RectangleF bounds, float labelWidth = 90f,
            bool valueLeftToRight = false)
        {
            // Caption and value share the bounds, with the caption taking CaptionWidth and the
            // value the rest.
            var capWidth = CaptionWidth(graphics, caption, labelFont, bounds.Width, labelWidth);
            var valWidth = bounds.Width - capWidth;
            // the caption keeps its leading edge and the value the opposite one
            var labelBounds = new RectangleF(LeftToRight ? bounds.Left : bounds.Right - capWidth,
                bounds.Top, capWidth, bounds.Height);
            // In right-to-left mode the value fills the left part, up to where the caption starts.
            var valueBounds = new RectangleF(LeftToRight ? bounds.Left + capWidth : bounds.Left,
                bounds.Top, valWidth, bounds.Height);
            using (var captionFormat = TextFormat())
            {
                graphics.DrawString(caption, labelFont, brush, labelBounds, captionFormat);
                using (var valueFormat = ValueFormat(valueLeftToRight))
                {
                    // A null value is drawn as empty text.
                    graphics.DrawString(value ?? string.Empty, valueFont, brush,
                        valueBounds, valueFormat);
                }
            }
        }
    }
}
