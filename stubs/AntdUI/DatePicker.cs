// Stand-in for AntdUI: DatePicker (an Input holding a date shown in Format) and its drop-down
// calendar LayeredFormDatePicker, whose words come from Localization.Provider.
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace AntdUI
{
    public class DatePicker : Input
    {
        DateTime? value, minDate, maxDate;
        string format = "yyyy-MM-dd";
        LayeredFormDatePicker popup;
        bool expandDrop;

        public DatePicker() { SetStyle(ControlStyles.StandardClick, true); }

        /// <summary>The chosen date, kept within MinDate..MaxDate; null when empty.</summary>
        public DateTime? Value
        {
            get { return value; }
            set
            {
                var v = Clamp(value);
                // The value is stored before the text is written, so a Text override already sees it.
                bool changed = v != this.value;
                this.value = v;
                string text = v.HasValue ? v.Value.ToString(format, CultureInfo.InvariantCulture) : string.Empty;
                if (box.Text != text && !(v.HasValue && Parse(box.Text) == v)) SetTextQuietly(text);
                if (!changed) return;
                OnValueChanged(new DateTimeNEventArgs(v));
            }
        }
        public DateTime? MinDate { get { return minDate; } set { minDate = value; if (this.value.HasValue) Value = this.value; } }
        public DateTime? MaxDate { get { return maxDate; } set { maxDate = value; if (this.value.HasValue) Value = this.value; } }
        /// <summary>Display format (invariant culture), e.g. "yyyy/MM/dd".</summary>
        public string Format
        {
            get { return format; }
            set { format = string.IsNullOrEmpty(value) ? "yyyy-MM-dd" : value; if (this.value.HasValue) SetTextQuietly(this.value.Value.ToString(format, CultureInfo.InvariantCulture)); }
        }
        /// <summary>Typed text that reads as a date changes Value.</summary>
        public bool EnabledValueTextChange { get; set; }
        public bool ShowIcon { get; set; } = true;
        public bool ShowButtonToDay { get; set; }
        /// <summary>True while the calendar is open; setting it opens or closes the calendar. The
        /// state is kept even before the control has a handle; the calendar then shows no window.</summary>
        public bool ExpandDrop
        {
            get { return expandDrop; }
            set { if (value == expandDrop) return; expandDrop = value; if (value) OpenCalendar(); else CloseCalendar(); }
        }
        public event DateTimeNEventHandler ValueChanged;
        protected virtual void OnValueChanged(DateTimeNEventArgs e) { ValueChanged?.Invoke(this, e); }

        internal DateTime? Clamp(DateTime? v)
        {
            if (!v.HasValue) return null;
            var d = v.Value;
            if (minDate.HasValue && d < minDate.Value) d = minDate.Value;
            if (maxDate.HasValue && d > maxDate.Value) d = maxDate.Value;
            return d;
        }

        /// <summary>Reads text in Format first, then any invariant or current-culture date.</summary>
        internal DateTime? Parse(string text)
        {
            DateTime d;
            if (string.IsNullOrWhiteSpace(text)) return null;
            if (DateTime.TryParseExact(text.Trim(), format, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out d)) return d;
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out d)) return d;
            if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out d)) return d;
            return null;
        }

        protected override void OnSetText(string text, bool isempty)
        {
            if (!EnabledValueTextChange) return;
            if (isempty) { Value = null; return; }
            var d = Parse(text);
            // Only a date inside the allowed range is taken; other text stays as typed.
            if (d.HasValue && Clamp(d) == d) Value = d;
        }

        protected override void OnLostFocus(EventArgs e)
        {
            // Text that reads as the chosen date is shown in Format again; other text stays as typed.
            if (value.HasValue && !Editor.Focused && Parse(box.Text) == value)
                SetTextQuietly(value.Value.ToString(format, CultureInfo.InvariantCulture));
            base.OnLostFocus(e);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled) return;
            if (e.KeyCode == Keys.F4 || (e.Alt && e.KeyCode == Keys.Down)) { ExpandDrop = !ExpandDrop; e.Handled = true; }
            else if (e.KeyCode == Keys.Escape && ExpandDrop) { ExpandDrop = false; e.Handled = true; }
        }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button == MouseButtons.Left && Enabled && !box.ReadOnly && IconArea.Contains(e.Location)) ExpandDrop = !ExpandDrop;
        }

        internal override int EndSpace => base.EndSpace + (ShowIcon ? 24 : 0);
        Rectangle IconArea => RightToLeft == RightToLeft.Yes ? new Rectangle(0, 0, Padding.Left + 24, Height) : new Rectangle(Width - Padding.Right - 24, 0, Padding.Right + 24, Height);

        internal override void PaintEnd(Graphics g)
        {
            if (!ShowIcon) return;
            // A small calendar outline.
            var a = IconArea;
            var r = new Rectangle(a.X + (a.Width - 14) / 2, (Height - 14) / 2, 14, 14);
            using (var pen = new Pen(Style.Get(Colour.TextSecondary), 1.2F))
            {
                g.DrawRectangle(pen, r.X, r.Y + 2, r.Width, r.Height - 2);
                g.DrawLine(pen, r.X, r.Y + 6, r.Right, r.Y + 6);
                g.DrawLine(pen, r.X + 4, r.Y, r.X + 4, r.Y + 3);
                g.DrawLine(pen, r.Right - 4, r.Y, r.Right - 4, r.Y + 3);
            }
        }

        void OpenCalendar()
        {
            if (popup != null || !IsHandleCreated) return;
            var opened = new LayeredFormDatePicker(this, d => { Value = d; Editor.Focus(); }, null, null);
            opened.FormClosed += (s, e) => { if (popup == opened) { popup = null; expandDrop = false; } };
            popup = opened;
            opened.Show(FindForm());
        }
        void CloseCalendar()
        {
            var opened = popup;
            popup = null;
            expandDrop = false;
            if (opened != null && !opened.IsDisposed) opened.Close();
        }

        protected override void Dispose(bool disposing) { if (disposing) CloseCalendar(); base.Dispose(disposing); }
    }

    /// <summary>
    /// The drop-down calendar of a DatePicker: a month of days, Today and OK. Its words, culture and
    /// heading formats come from Localization.Provider (keys ID, YearFormat, MonthFormat, Mon..Sun, ToDay, OK).
    /// </summary>
    public class LayeredFormDatePicker : Form
    {
        readonly DatePicker control;
        readonly Action<DateTime> action;
        readonly DateTime? minDate, maxDate;
        DateTime month, selected;
        internal CultureInfo Culture;
        internal string YearFormat, MonthFormat, MondayButton, TuesdayButton, WednesdayButton, ThursdayButton, FridayButton, SaturdayButton, SundayButton, button_text, OKButton;
        const int Cell = 32, Head = 36, Foot = 40;

        /// <param name="minDate">Earliest date offered; null takes the picker's MinDate.</param>
        /// <param name="maxDate">Latest date offered; null takes the picker's MaxDate.</param>
        public LayeredFormDatePicker(DatePicker control, Action<DateTime> action, DateTime? minDate, DateTime? maxDate)
        {
            this.control = control;
            this.action = action;
            this.minDate = minDate ?? control.MinDate;
            this.maxDate = maxDate ?? control.MaxDate;
            Culture = CultureFor(Localization.Get("ID", CultureInfo.CurrentUICulture.Name));
            YearFormat = Localization.Get("YearFormat", "yyyy");
            MonthFormat = Localization.Get("MonthFormat", "MMMM");
            var names = Culture.DateTimeFormat.AbbreviatedDayNames;
            SundayButton = Localization.Get("Sun", names[0]); MondayButton = Localization.Get("Mon", names[1]);
            TuesdayButton = Localization.Get("Tue", names[2]); WednesdayButton = Localization.Get("Wed", names[3]);
            ThursdayButton = Localization.Get("Thu", names[4]); FridayButton = Localization.Get("Fri", names[5]);
            SaturdayButton = Localization.Get("Sat", names[6]);
            button_text = Localization.Get("ToDay", "Today");
            OKButton = Localization.Get("OK", "OK");

            selected = control.Value ?? DateTime.Today;
            month = new DateTime(selected.Year, selected.Month, 1);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
            Font = control.Font;
            RightToLeft = control.RightToLeft;
            BackColor = Style.Get(Colour.BgElevated);
            ForeColor = Style.Get(Colour.Text);
            ClientSize = new Size(Cell * 7 + 16, Head + Cell * 7 + Foot);
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            if (control.IsHandleCreated)
            {
                var screen = control.PointToScreen(new Point(0, control.Height));
                var area = Screen.FromControl(control).WorkingArea;
                Location = new Point(Math.Max(area.Left, Math.Min(screen.X, area.Right - Width)), screen.Y + Height > area.Bottom ? control.PointToScreen(Point.Empty).Y - Height : screen.Y);
            }
        }

        /// <summary>The culture named by the provider, always with the Gregorian calendar; the thread culture is left alone.</summary>
        static CultureInfo CultureFor(string name)
        {
            CultureInfo culture;
            try { culture = new CultureInfo(name); } catch (CultureNotFoundException) { culture = new CultureInfo("en-US"); }
            if (!(culture.DateTimeFormat.Calendar is GregorianCalendar))
                foreach (var c in culture.OptionalCalendars)
                    if (c is GregorianCalendar) { culture.DateTimeFormat.Calendar = c; break; }
            return culture;
        }

        bool Allowed(DateTime d) { return (!minDate.HasValue || d >= minDate.Value.Date) && (!maxDate.HasValue || d <= maxDate.Value.Date); }
        DateTime FirstCell()
        {
            int shift = ((int)month.DayOfWeek - (int)Culture.DateTimeFormat.FirstDayOfWeek + 7) % 7;
            return month.AddDays(-shift);
        }
        bool Rtl => RightToLeft == RightToLeft.Yes;
        /// <summary>Cell rectangle of column c (0 = first weekday) in row r (0 = weekday names).</summary>
        Rectangle CellRect(int c, int r) { int x = Rtl ? 8 + (6 - c) * Cell : 8 + c * Cell; return new Rectangle(x, Head + r * Cell, Cell, Cell); }
        Rectangle PrevRect => Rtl ? new Rectangle(ClientSize.Width - 36, 4, 28, 28) : new Rectangle(8, 4, 28, 28);
        Rectangle NextRect => Rtl ? new Rectangle(8, 4, 28, 28) : new Rectangle(ClientSize.Width - 36, 4, 28, 28);
        Rectangle TodayRect => new Rectangle(8, ClientSize.Height - Foot + 6, 90, 28);
        Rectangle OkRect => new Rectangle(ClientSize.Width - 78, ClientSize.Height - Foot + 6, 70, 28);

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            Color primary = Style.Get(Colour.Primary), muted = Style.Get(Colour.TextSecondary);
            using (var pen = new Pen(Style.Get(Colour.BorderColor))) g.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            var center = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine;
            string heading = month.ToString(MonthFormat, Culture) + " " + month.ToString(YearFormat, Culture);
            TextRenderer.DrawText(g, heading, Font, new Rectangle(0, 4, ClientSize.Width, 28), ForeColor, center);
            TextRenderer.DrawText(g, Rtl ? "›" : "‹", Font, PrevRect, ForeColor, center);
            TextRenderer.DrawText(g, Rtl ? "‹" : "›", Font, NextRect, ForeColor, center);
            var days = new[] { SundayButton, MondayButton, TuesdayButton, WednesdayButton, ThursdayButton, FridayButton, SaturdayButton };
            int first = (int)Culture.DateTimeFormat.FirstDayOfWeek;
            for (int c = 0; c < 7; c++) TextRenderer.DrawText(g, days[(first + c) % 7], Font, CellRect(c, 0), muted, center);
            var day = FirstCell();
            for (int r = 1; r <= 6; r++)
                for (int c = 0; c < 7; c++, day = day.AddDays(1))
                {
                    var rect = CellRect(c, r);
                    bool isSelected = day == selected.Date;
                    if (isSelected) using (var brush = new SolidBrush(primary)) g.FillRectangle(brush, Rectangle.Inflate(rect, -2, -2));
                    else if (day == DateTime.Today) using (var pen = new Pen(primary)) g.DrawRectangle(pen, Rectangle.Inflate(rect, -2, -2));
                    Color color = isSelected ? Color.White : !Allowed(day) ? Color.FromArgb(90, muted) : day.Month != month.Month ? muted : ForeColor;
                    TextRenderer.DrawText(g, day.Day.ToString(CultureInfo.InvariantCulture), Font, rect, color, center);
                }
            if (control.ShowButtonToDay) TextRenderer.DrawText(g, button_text, Font, TodayRect, Allowed(DateTime.Today) ? primary : muted, center);
            using (var brush = new SolidBrush(primary)) g.FillRectangle(brush, OkRect);
            TextRenderer.DrawText(g, OKButton, Font, OkRect, Color.White, center);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (PrevRect.Contains(e.Location)) { month = month.AddMonths(-1); Invalidate(); return; }
            if (NextRect.Contains(e.Location)) { month = month.AddMonths(1); Invalidate(); return; }
            if (control.ShowButtonToDay && TodayRect.Contains(e.Location)) { Pick(DateTime.Today); return; }
            if (OkRect.Contains(e.Location)) { Pick(selected); return; }
            var day = FirstCell();
            for (int r = 1; r <= 6; r++)
                for (int c = 0; c < 7; c++, day = day.AddDays(1))
                    if (CellRect(c, r).Contains(e.Location)) { Pick(day); return; }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            int step = e.KeyCode == Keys.Left ? (Rtl ? 1 : -1) : e.KeyCode == Keys.Right ? (Rtl ? -1 : 1) : e.KeyCode == Keys.Up ? -7 : e.KeyCode == Keys.Down ? 7 : 0;
            if (step != 0) { selected = selected.AddDays(step); month = new DateTime(selected.Year, selected.Month, 1); Invalidate(); }
            else if (e.KeyCode == Keys.Enter) Pick(selected);
            else if (e.KeyCode == Keys.Escape) Close();
        }
        protected override bool IsInputKey(Keys keyData) { return (keyData & Keys.KeyCode) is Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.Enter || base.IsInputKey(keyData); }
        protected override void OnDeactivate(EventArgs e) { base.OnDeactivate(e); if (IsHandleCreated && !IsDisposed && !Disposing) BeginInvoke(new Action(() => { if (!IsDisposed) Close(); })); }

        void Pick(DateTime day)
        {
            if (!Allowed(day.Date)) return;
            // The time of day already chosen is kept.
            var time = control.Value?.TimeOfDay ?? TimeSpan.Zero;
            action?.Invoke(day.Date + time);
            Close();
        }
    }
}
