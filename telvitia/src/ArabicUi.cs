/*
 * Localizes WinForms screens for Arabic. Starting from a form or control, it walks the control
 * tree recursively, switching each control to right-to-left, resizing fonts, aligning labels and
 * inputs, and replacing known English captions with Arabic ones from fixed lookup tables.
 * DataGridView controls get extra treatment: headers are mapped from column names, and a layout
 * pass sets minimum widths, fill weights and alignment from keyword matches on each column's name,
 * data property and header. Grid handlers are hooked on each pass, so later data binding reruns
 * the whole grid setup and resizing reruns the layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace telvitia
{
    /// <summary>
    /// Holds no mutable fields of its own; every entry point is a static method that changes the
    /// controls passed in and, for grids, subscribes static handlers to them.
    /// </summary>
    internal static class ArabicUi
    {
        /// <summary>
        /// Maps a control's trimmed caption to Arabic. Lookup ignores case, so "login" and "LOGIN"
        /// both hit "Login"; several English spellings share one translation, so variant captions
        /// end up identical.
        /// </summary>
        private static readonly Dictionary<string, string> TextMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Pharmacy Management", "إدارة الصيدلية" },
            { "Login", "تسجيل الدخول" },
            { "Username", "اسم المستخدم" },
            { "Password", "كلمة المرور" },
            { "Close", "إغلاق" },
            { "Add", "إضافة" },
            { "Update", "تعديل" },
            { "Delete", "حذف" },
            { "Back", "رجوع" },
            { "Clear", "مسح" },
            { "Agent", "الموظفون" },
            { "Agent List", "قائمة الموظفين" },
            { "Employee Id", "رقم الموظف" },
            { "Employee Name", "اسم الموظف" },
            { "Employee Age", "العمر" },
            { "Employee Salary", "الراتب" },
            { "Phone Number", "رقم الهاتف" },
            { "Manufacturor", "الشركات المصنعة" },
            { "Manufacturer", "الشركات المصنعة" },
            { "Manufacturer List", "قائمة الشركات المصنعة" },
            { "Company Id", "رقم الشركة" },
            { "Company Name", "اسم الشركة" },
            { "Address", "العنوان" },
            { "Medicine", "الأدوية" },
            { "Medicine List", "قائمة الأدوية" },
            { "MedicineName", "اسم الدواء" },
            { "Medicine Name", "اسم الدواء" },
            { "BuyingPrice", "سعر الشراء" },
            { "Buying Price", "سعر الشراء" },
            { "SellingPrice", "سعر البيع" },
            { "Selling Price", "سعر البيع" },
            { "Quantity", "الكمية" },
            { "Barcode", "الباركود" },
            { "Production Date", "تاريخ الإنتاج" },
            { "Expiration Date", "تاريخ الانتهاء" },
            { "Prod.Date", "تاريخ الإنتاج" },
            { "Ex.Date", "تاريخ الانتهاء" },
            { "Select Company", "اختر الشركة" },
            { "Gen", "توليد" },
            { "Remember Me", "تذكرني" },
            { "Remembers the user name and password (encrypted) on this device.", "يحفظ اسم المستخدم وكلمة المرور (مشفرة) على هذا الجهاز." },
            { "Dashboard", "لوحة التحكم" },
            { "Billing", "الفواتير" },
            { "Purchases", "المشتريات" },
            { "Settings", "الإعدادات" },
            { "Employees", "الموظفون" },
            { "Companies", "الشركات" },
            { "Customers", "العملاء" },
            { "Sales", "المبيعات" },
            { "Revenue", "الإيرادات" },
            { "Stock", "المخزون" },
            { "Reports", "التقارير" },
            { "Basic Data", "البيانات الأساسية" },
            { "Pharmacy Info", "بيانات الصيدلية" },
            { "Help", "مساعدة" },
            { "Logout", "تسجيل الخروج" },
            { "Exit", "خروج" },
            { "Search", "بحث" },
            { "Refresh", "تحديث" },
            { "Save", "حفظ" },
            { "Print", "طباعة" },
            { "Preview", "معاينة" },
            { "Today", "اليوم" },
            { "From", "من" },
            { "To", "إلى" },
            { "Filter", "تصفية" },
            { "Customer Name", "اسم العميل" },
            { "Phone", "الهاتف" },
            { "Total", "الإجمالي" },
            { "Date", "التاريخ" },
            { "Cashier", "الكاشير" }
        };

        /// <summary>
        /// Maps DataGridView column names, and as a fallback English header texts, to Arabic
        /// headers. Keys must match whole, ignoring case, unlike the substring keyword checks used
        /// for widths and alignment.
        /// </summary>
        private static readonly Dictionary<string, string> GridHeaderMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "EmpId", "رقم الموظف" },
            { "EmpName", "اسم الموظف" },
            { "EmpSal", "الراتب" },
            { "EmpAge", "العمر" },
            { "EmpPhone", "رقم الهاتف" },
            { "EmpPassword", "كلمة المرور" },
            { "CompId", "رقم الشركة" },
            { "CompName", "اسم الشركة" },
            { "CompPhone", "رقم الهاتف" },
            { "CompAddress", "العنوان" },
            { "MedName", "اسم الدواء" },
            { "Barcode", "الباركود" },
            { "Bprice", "سعر الشراء" },
            { "Sprice", "سعر البيع" },
            { "MedQty", "الكمية" },
            { "ProdDate", "تاريخ الإنتاج" },
            { "ExpDate", "تاريخ الانتهاء" }
        };

        /// <summary>
        /// Gives the form itself mirrored RTL and a 9.25-point font and translates its caption,
        /// then hands each direct child to the Control overload, which recurses further; children
        /// therefore end up at 9 points, not 9.25. A null form is ignored.
        /// </summary>
        public static void Apply(Form form)
        {
            if (form == null)
            {
                return;
            }

            // RTL with mirrored layout for the whole form.
            form.RightToLeft = RightToLeft.Yes;
            form.RightToLeftLayout = true;

            form.Font = AppFonts.CreateLike(form.Font, 9.25f);

            TranslateControl(form);
            foreach (Control child in form.Controls)
            {
                Apply(child);
            }
        }

        /// <summary>
        /// Recursive worker for every control below a form. The blanket RightToLeft.Yes comes first
        /// so ApplyDirectionalLayout can turn it back off for text boxes and combo boxes that need
        /// left-to-right entry. A null control is ignored.
        /// </summary>
        public static void Apply(Control control)
        {
            if (control == null)
            {
                return;
            }

            control.RightToLeft = RightToLeft.Yes;

            // Keep the icon font for icon buttons.
            if (!AppFonts.IsIconFont(control.Font))
            {
                // Controls whose font AppFonts reports as the icon font keep that font entirely,
                // size included.
                control.Font = AppFonts.CreateLike(control.Font, 9f);
            }

            ApplyDirectionalLayout(control);
            TranslateControl(control);

            // A grid goes through the ordinary control steps above and then also gets the
            // grid-specific setup.
            var grid = control as DataGridView;
            if (grid != null)
            {
                ApplyGrid(grid);
            }

            foreach (Control child in control.Controls)
            {
                Apply(child);
            }
        }

        /// <summary>
        /// Grid-specific setup, also rerun from Grid_DataBindingComplete after every binding, so it
        /// must stay repeatable: handlers are detached before being attached, and header mapping
        /// still works once headers are already Arabic. Grids that UiTheme reports as owning their
        /// localized presentation are left untouched.
        /// </summary>
        public static void ApplyGrid(DataGridView grid)
        {
            if (grid == null)
            {
                return;
            }

            if (UiTheme.OwnsLocalizedGridPresentation(grid))
            {
                return;
            }

            // Layout is suspended while many properties change; ResumeLayout sits in finally so an
            // exception in the column loop cannot leave the grid suspended.
            grid.SuspendLayout();
            try
            {
                grid.RightToLeft = RightToLeft.Yes;
                grid.ScrollBars = ScrollBars.Both;
                grid.AllowUserToResizeColumns = true;
                grid.AllowUserToOrderColumns = true;

                grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;

                grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
                // These only grow heights: a header designed at 50 stays 50, while one at 23
                // becomes 40; rows below 34 are raised to 34.
                grid.ColumnHeadersHeight = Math.Max(grid.ColumnHeadersHeight, 40);
                grid.RowTemplate.Height = Math.Max(grid.RowTemplate.Height, 34);

                // Mirrored headers and the row data (RTL only).
                grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                grid.RowHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

                // Row cells: NO wrapping (WrapMode=False on row cells). Headers: set independently below.
                grid.DefaultCellStyle.WrapMode = DataGridViewTriState.False;

                // Column headers: wrap mirrored titles and use a taller header.
                grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;

                // Remove-then-add keeps one subscription per grid however often ApplyGrid runs;
                // without the removal each binding would add another handler and multiply the
                // work.
                grid.DataBindingComplete -= Grid_DataBindingComplete;
                grid.DataBindingComplete += Grid_DataBindingComplete;
                grid.SizeChanged -= Grid_SizeChanged;
                grid.SizeChanged += Grid_SizeChanged;

                // Name is tried first because after the first run HeaderText is already Arabic and
                // no longer a key; a column named "EmpName" gets its Arabic header on every run.
                // HeaderText is the fallback for columns whose name isn't a key but whose header
                // still is.
                foreach (DataGridViewColumn column in grid.Columns)
                {
                    string mapped;
                    if (GridHeaderMap.TryGetValue(column.Name, out mapped))
                    {
                        column.HeaderText = mapped;
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(column.HeaderText) &&
                        GridHeaderMap.TryGetValue(column.HeaderText, out mapped))
                    {
                        column.HeaderText = mapped;
                    }
                }

                // Runs after headers are translated, so the width and alignment keywords also see
                // the Arabic header text.
                ApplySmartGridLayout(grid);
            }
            finally
            {
                grid.ResumeLayout();
            }
        }

        /// <summary>
        /// Per-type tweaks; only the first matching type applies. Text boxes and combo boxes
        /// consult ShouldUseLeftToRightInput and may override the RTL set by Apply. Horizontal flow
        /// panels are forced to flow right to left; top-down and bottom-up flows are left as they
        /// are.
        /// </summary>
        private static void ApplyDirectionalLayout(Control control)
        {
            var label = control as Label;
            if (label != null)
            {
                // Arabic text aligns right.
                label.TextAlign = ContentAlignment.MiddleRight;
                return;
            }

            var textBox = control as TextBox;
            if (textBox != null)
            {
                bool ltr = ShouldUseLeftToRightInput(textBox);
                textBox.RightToLeft = ltr ? RightToLeft.No : RightToLeft.Yes;
                textBox.TextAlign = ltr ? HorizontalAlignment.Left : HorizontalAlignment.Right;
                return;
            }

            var combo = control as ComboBox;
            if (combo != null)
            {
                combo.RightToLeft = ShouldUseLeftToRightInput(combo) ? RightToLeft.No : RightToLeft.Yes;
                return;
            }

            var dto = control as DateTimePicker;
            if (dto != null)
            {
                dto.RightToLeft = RightToLeft.Yes;
                dto.RightToLeftLayout = true;
                return;
            }

            var flow = control as FlowLayoutPanel;
            if (flow != null)
            {
                if (flow.FlowDirection == FlowDirection.LeftToRight ||
                    flow.FlowDirection == FlowDirection.RightToLeft)
                {
                    flow.FlowDirection = FlowDirection.RightToLeft;
                }
            }
        }

        /// <summary>
        /// Replaces a control's caption with Arabic. Input controls are skipped because their Text
        /// holds entered data rather than a caption, and the two listed header and value types are
        /// skipped too. Blank text is left alone, and each branch writes Text only when the new
        /// value differs.
        /// </summary>
        private static void TranslateControl(Control control)
        {
            if (control is BusinessValueLabel || control is HomeSessionHeader)
            {
                // Do not translate business values or the session header.
                return;
            }

            if (control is TextBoxBase || control is ComboBox || control is AntdUI.Input || control is DateTimePicker || control is NumericUpDown)
            {
                return;
            }

            string current = control.Text;
            if (string.IsNullOrWhiteSpace(current))
            {
                return;
            }

            string normalized = current.Trim();
            // Close-button captions: either listed string, after trimming, becomes the "×" sign.
            if (string.Equals(normalized, "Ã—", StringComparison.Ordinal) ||
                string.Equals(normalized, "X", StringComparison.Ordinal))
            {
                if (!string.Equals(control.Text, "×", StringComparison.Ordinal))
                {
                    control.Text = "×";
                }
                return;
            }

            // Matched by substring rather than exactly, so a longer caption containing "Remember
            // Me" also collapses to the bare Arabic phrase, and whatever else it held is dropped.
            if (normalized.IndexOf("Remember Me", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (!string.Equals(control.Text, "تذكرني", StringComparison.Ordinal))
                {
                    control.Text = "تذكرني";
                }
                return;
            }

            string translated;
            // Exact lookup on the trimmed caption; captions not in the table stay in English.
            if (TextMap.TryGetValue(normalized, out translated))
            {
                if (!string.Equals(control.Text, translated, StringComparison.Ordinal))
                {
                    control.Text = translated;
                }
            }
        }

        /// <summary>
        /// Binding can add or replace columns, so the full grid setup reruns to translate new
        /// headers and redo the layout.
        /// </summary>
        private static void Grid_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            ApplyGrid(sender as DataGridView);
        }

        /// <summary>
        /// Only the layout is redone on resize, because the fill-or-fixed choice depends on the
        /// client width.
        /// </summary>
        private static void Grid_SizeChanged(object sender, EventArgs e)
        {
            var grid = sender as DataGridView;
            if (!IsGridReadyForSmartLayout(grid))
            {
                // The grid may be disposed or not yet have a handle.
                return;
            }

            ApplySmartGridLayout(grid);
        }

        /// <summary>
        /// Two passes over visible columns. The first sets each minimum from the preferred width
        /// (clamped to 64..260, which leaves the 90..240 range of GetPreferredColumnWidth
        /// unchanged), counts columns that accepted it and sums their minimums. At most eight
        /// columns whose minimums fit the available width fill the grid by weight; otherwise
        /// columns keep fixed preferred widths and the grid scrolls.
        /// </summary>
        private static void ApplySmartGridLayout(DataGridView grid)
        {
            if (UiTheme.OwnsCustomGridColumns(grid) || UiTheme.OwnsLocalizedGridPresentation(grid))
            {
                return;
            }

            if (!IsGridReadyForSmartLayout(grid) || grid.Columns.Count == 0)
            {
                return;
            }

            int columns = 0;
            int minimumTotal = 0;

            foreach (DataGridViewColumn column in grid.Columns)
            {
                if (!column.Visible)
                {
                    continue;
                }

                int preferred = GetPreferredColumnWidth(column);
                int minimum = Math.Max(64, Math.Min(preferred, 260));
                if (!TryPrepareColumnForLayout(column, minimum))
                {
                    continue;
                }

                columns++;
                column.SortMode = DataGridViewColumnSortMode.Automatic;
                // Alignment is set per column, so centered columns override the grid-wide right
                // alignment set in ApplyGrid.
                column.DefaultCellStyle.Alignment = GetColumnAlignment(column);
                minimumTotal += column.MinimumWidth;
            }

            // Available width is the client width less 24, never under 320. Example: client width
            // 800 gives 776; minimums of 190, 190, 135, 115 and 95 total 725, so the grid fills.
            // At 700 (available 676) the same columns switch to fixed widths.
            int available = Math.Max(320, grid.ClientSize.Width - 24);
            bool shouldFill = columns <= 8 && minimumTotal <= available;
            grid.AutoSizeColumnsMode = shouldFill
                ? DataGridViewAutoSizeColumnsMode.Fill
                : DataGridViewAutoSizeColumnsMode.None;

            foreach (DataGridViewColumn column in grid.Columns)
            {
                if (!column.Visible)
                {
                    continue;
                }

                // Fill weights are set even when not filling, so a later resize that enables Fill
                // finds them ready.
                column.FillWeight = GetFillWeight(column);
                if (!shouldFill)
                {
                    TrySetColumnWidth(column, GetPreferredColumnWidth(column));
                }
            }
        }

        /// <summary>
        /// A layout pass needs a live grid with a window handle; resize events can arrive before
        /// the handle exists or while the grid is being disposed.
        /// </summary>
        private static bool IsGridReadyForSmartLayout(DataGridView grid)
        {
            return grid != null
                && !grid.IsDisposed
                && !grid.Disposing
                && grid.IsHandleCreated;
        }

        /// <summary>
        /// Returns false when the column is detached, its grid disposed, or setting the width
        /// throws one of the caught exceptions; such a column is left out of the count and minimum
        /// total, though the second pass still gives it a fill weight.
        /// </summary>
        private static bool TryPrepareColumnForLayout(DataGridViewColumn column, int minimumWidth)
        {
            if (column == null || column.DataGridView == null || column.DataGridView.IsDisposed)
            {
                return false;
            }

            try
            {
                column.MinimumWidth = minimumWidth;
                if (column.Width < minimumWidth)
                {
                    column.Width = minimumWidth;
                }
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            catch (NullReferenceException)
            {
                return false;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }

        /// <summary>
        /// Never sets a width below the column's minimum; the same exceptions are swallowed so one
        /// failing column does not stop the rest.
        /// </summary>
        private static void TrySetColumnWidth(DataGridViewColumn column, int width)
        {
            if (column == null || column.DataGridView == null || column.DataGridView.IsDisposed)
            {
                return;
            }

            try
            {
                column.Width = Math.Max(column.MinimumWidth, width);
            }
            catch (InvalidOperationException)
            {
            }
            catch (NullReferenceException)
            {
            }
            catch (ArgumentOutOfRangeException)
            {
            }
        }

        /// <summary>
        /// Name- and address-like columns read right; everything else, such as numbers, dates and
        /// prices, is centered.
        /// </summary>
        private static DataGridViewContentAlignment GetColumnAlignment(DataGridViewColumn column)
        {
            string key = GetColumnKey(column);
            if (ContainsAny(key, "name", "address", "notes", "customer", "supplier", "employee", "medname", "compname", "العنوان", "ملاحظ", "اسم", "المورد", "العميل", "الموظف", "الدواء", "الشركة"))
            {
                return DataGridViewContentAlignment.MiddleRight;
            }

            return DataGridViewContentAlignment.MiddleCenter;
        }

        /// <summary>
        /// The first keyword group that matches wins, so group order decides overlaps. Because the
        /// key includes the translated header, a column named "EmpId" whose header became "رقم
        /// الموظف" hits the employee token in the name group and gets 190 rather than the id
        /// group's 95. Short tokens such as "no" or "id" also match inside longer words.
        /// </summary>
        private static int GetPreferredColumnWidth(DataGridViewColumn column)
        {
            string key = GetColumnKey(column);
            if (ContainsAny(key, "address", "notes", "العنوان", "ملاحظ"))
            {
                return 240;
            }
            if (ContainsAny(key, "name", "customer", "supplier", "employee", "medname", "compname", "اسم", "المورد", "العميل", "الموظف", "الدواء", "الشركة"))
            {
                return 190;
            }
            if (ContainsAny(key, "date", "time", "prod", "exp", "التاريخ", "تاريخ", "الوقت"))
            {
                return 145;
            }
            if (ContainsAny(key, "phone", "barcode", "هاتف", "الهاتف", "باركود"))
            {
                return 135;
            }
            if (ContainsAny(key, "price", "total", "amount", "qty", "quantity", "salary", "سعر", "الإجمالي", "الصافي", "الكمية", "الراتب"))
            {
                return 115;
            }
            if (ContainsAny(key, "id", "no", "number", "رقم"))
            {
                return 95;
            }

            // Fallback for unmatched columns: header text width in the grid's font plus 36,
            // clamped to 90..180. A header measuring 40 gives 76 and is raised to 90; one
            // measuring 200 gives 236 and is cut to 180.
            string header = string.IsNullOrWhiteSpace(column.HeaderText) ? column.Name : column.HeaderText;
            Font gridFont = column.DataGridView == null ? Control.DefaultFont : column.DataGridView.Font;
            int measured = TextRenderer.MeasureText(header, gridFont).Width + 36;
            return Math.Max(90, Math.Min(measured, 180));
        }

        /// <summary>
        /// Relative shares, used when AutoSizeColumnsMode is Fill. A name column (160) beside an id
        /// column (90) shares the width in the ratio 160:90.
        /// </summary>
        private static float GetFillWeight(DataGridViewColumn column)
        {
            string key = GetColumnKey(column);
            if (ContainsAny(key, "address", "notes", "العنوان", "ملاحظ"))
            {
                return 190f;
            }
            if (ContainsAny(key, "name", "customer", "supplier", "employee", "medname", "compname", "اسم", "المورد", "العميل", "الموظف", "الدواء", "الشركة"))
            {
                return 160f;
            }
            if (ContainsAny(key, "date", "time", "phone", "barcode", "التاريخ", "تاريخ", "الهاتف", "باركود"))
            {
                return 115f;
            }
            return 90f;
        }

        /// <summary>
        /// Lowercased name, data property and header joined by spaces, with nulls read as empty, so
        /// every keyword check searches all three at once.
        /// </summary>
        private static string GetColumnKey(DataGridViewColumn column)
        {
            return ((column.Name ?? string.Empty) + " " + (column.DataPropertyName ?? string.Empty) + " " + (column.HeaderText ?? string.Empty)).ToLowerInvariant();
        }

        /// <summary>
        /// Case-insensitive ordinal substring test; a null or blank value matches nothing, and the
        /// first hit ends the scan.
        /// </summary>
        private static bool ContainsAny(string value, params string[] tokens)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            for (int i = 0; i < tokens.Length; i++)
            {
                if (value.IndexOf(tokens[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Decides whether an input keeps left-to-right entry. Checks run in order: AntdUI date
        /// pickers always do; the first list of names never does; the second list always does;
        /// anything else does when any keyword appears in its name, its current text or, for the
        /// listed input types only, its accessible name and description.
        /// </summary>
        internal static bool ShouldUseLeftToRightInput(Control control)
        {
            if (control is AntdUI.DatePicker)
            {
                return true;
            }

            string name = (control.Name ?? string.Empty).Trim();
            if (string.Equals(name, "journalAccount", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "journalEntryNumber", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "customerSearch", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "inventoryStockSearch", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "txtPurchaseNotesInput", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "txtInvoiceNotes", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "inventoryOperationNotes", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(name, "journalDebit", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "generalLedgerAccount", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "generalLedgerCostCenter", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "generalLedgerAccount", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "generalLedgerCostCenter", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "journalCredit", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "journalCurrency", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "journalLineDate", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "journalReferenceNo", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "quickJournalSource", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // For control types outside this list, only the name and text are searched.
            string accessibility = control is AntdUI.Input || control is AntdUI.InputNumber || control is AntdUI.DatePicker || control is TextBox || control is ComboBox || control is NumericUpDown
                ? " " + (control.AccessibleName ?? string.Empty) + " " + (control.AccessibleDescription ?? string.Empty)
                : string.Empty;
            // Text is read at the time of the call, so the result can depend on what the control
            // holds then. A box named "txtPhone" matches "phone" and gets left-to-right input; one
            // named "txtCity" with empty text and no accessible strings matches nothing and stays
            // right-to-left.
            string value = (name + " " + (control.Text ?? string.Empty) + accessibility).ToLowerInvariant();
            return ContainsAny(
                value,
                "phone", "mobile", "barcode", "code", "password", "pass", "qty", "quantity", "price", "amount", "exchangerate", "localvalue", "total", "salary", "number", "id", "no", "tb1", "tb3", "tb5", "tb6",
                "هاتف", "الباركود", "باركود", "كلمة المرور", "الكمية", "السعر", "الإجمالي", "الصافي", "الراتب", "رقم");
        }
    }
}
