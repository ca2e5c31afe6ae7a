// Invoice notes on printed pages: the cursor interface the print jobs expose and the renderer that
// draws as much of the notes as fits and moves the cursor past what it drew.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace telvitia
{
    /// <summary>The notes of one print job and how far printing has got through them.</summary>
    internal interface IInvoiceNoteCursor
    {
        string Notes { get; }
        int NotesOffset { get; set; }
    }

    internal static class InvoiceNoteRenderer
    {
        private const float Padding = 6;

        /// <summary>
        /// The first strong letter from offset on decides the direction: Arabic or Hebrew gives
        /// right to left, any other letter left to right. Notes without letters follow the UI.
        /// </summary>
        internal static bool A4NoteRightToLeft(string notes, int offset)
        {
            for (int i = Math.Max(0, offset); notes != null && i < notes.Length; i++)
            {
                char c = notes[i];
                if ((c >= '\u0590' && c <= '\u08FF') || (c >= '\uFB1D' && c <= '\uFDFF') || (c >= '\uFE70' && c <= '\uFEFF')) return true;
                if (char.IsLetter(c)) return false;
            }
            return !UiDirection.IsLeftToRight;
        }

        /// <summary>
        /// Draws the notes from the cursor's offset in a framed box no taller than available and
        /// advances the cursor by the characters drawn, so the rest continues on the next page.
        /// Returns the height used (0 when nothing is left). Throws when not even one line fits.
        /// </summary>
        internal static float DrawA4Notes(Graphics g, IInvoiceNoteCursor cursor, Font font, Brush text, Brush background, Pen border, float x, float y, float width, float available)
        {
            string notes = cursor.Notes ?? string.Empty;
            int offset = Math.Max(0, Math.Min(cursor.NotesOffset, notes.Length));
            // The blanks where the previous page was cut are skipped, so a continued box never
            // starts with an empty line.
            while (offset < notes.Length && char.IsWhiteSpace(notes[offset])) offset++;
            cursor.NotesOffset = offset;
            if (offset >= notes.Length) return 0;
            float innerWidth = width - 2 * Padding, innerHeight = available - 2 * Padding;
            if (innerWidth < 1 || innerHeight < font.GetHeight(g))
                throw new InvalidOperationException("مساحة الصفحة لا تكفي لملاحظات الفاتورة؛ عدّل الورق أو الهوامش.");
            string rest = notes.Substring(offset);
            using (StringFormat format = new StringFormat { FormatFlags = A4NoteRightToLeft(notes, offset) ? StringFormatFlags.DirectionRightToLeft : 0 })
            {
                // The longest run of whole words whose wrapped height fits is found by halving;
                // only a single word longer than the box is cut inside the word.
                Func<int, bool> fits = length => g.MeasureString(rest.Substring(0, length), font, new SizeF(innerWidth, 100000), format).Height <= innerHeight;
                List<int> ends = new List<int>();
                for (int i = 1; i <= rest.Length; i++) if (i == rest.Length || (char.IsWhiteSpace(rest[i]) && !char.IsWhiteSpace(rest[i - 1]))) ends.Add(i);
                int fitted = Longest(ends, fits);
                if (fitted <= 0) fitted = Longest(Enumerable.Range(1, ends[0]).ToList(), fits);
                if (fitted <= 0)
                    throw new InvalidOperationException("مساحة الصفحة لا تكفي لملاحظات الفاتورة؛ عدّل الورق أو الهوامش.");
                string chunk = rest.Substring(0, fitted);
                float height = Math.Min(innerHeight, (float)Math.Ceiling(g.MeasureString(chunk, font, new SizeF(innerWidth, 100000), format).Height)) + 2 * Padding;
                g.FillRectangle(background, x, y, width, height);
                g.DrawRectangle(border, x, y, width, height);
                g.DrawString(chunk, font, text, new RectangleF(x + Padding, y + Padding, innerWidth, height - 2 * Padding), format);
                cursor.NotesOffset = offset + fitted;
                return height;
            }
        }

        /// <summary>The largest of the ascending lengths that fits, or 0 when none does.</summary>
        private static int Longest(List<int> lengths, Func<int, bool> fits)
        {
            int low = 0, high = lengths.Count - 1, best = 0;
            while (low <= high)
            {
                int middle = (low + high) / 2;
                if (fits(lengths[middle])) { best = lengths[middle]; low = middle + 1; }
                else high = middle - 1;
            }
            return best;
        }
    }
}
