/*
 * Runs the sales-history page of the billing form. ReloadInvoiceHistory gets a SalesHistoryPage
 * from salesHistoryLoader, and ApplyInvoiceHistoryPage turns it into a DataTable whose columns
 * depend on the page mode. It stores that table in invoiceHistoryAllRows and builds the filter bar
 * the first time. Every filter control calls ApplyHistoryFilter. That method puts a RowFilter
 * expression from BuildHistoryRowFilter on the full table's DefaultView, copies at most
 * invoiceHistoryPageSize matches into a fresh table for the grid, and refreshes the "show more"
 * button and the summary label. Export reads that same filtered DefaultView, and
 * invoiceHistoryRequiresReload decides whether the row actions may be enabled.
 */
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace telvitia
{
    public partial class Billing
    {
        #region Sales history

        /// <summary>Builds invoice, customer, and date-range filters for the history page.</summary>
        private void EnsureHistorySearch()
        {
            // The bar is built only once per form, because ApplyInvoiceHistoryPage calls this on
            // every load. Building it again would add duplicate controls and attach every handler
            // a second time.
            if (historyFilterBar != null)
                return;

            // A height of 32 fits the single row of basic controls. ToggleAdvancedHistoryFilter
            // raises it to 96 when the hidden advanced controls wrap onto more rows. The flow
            // direction follows the form's own RightToLeft setting.
            historyFilterBar = new FlowLayoutPanel
            {
                Name = "historyFilterBar",
                Dock = DockStyle.Top,
                Height = 32,
                WrapContents = true,
                AutoScroll = false,
                FlowDirection = RightToLeft == System.Windows.Forms.RightToLeft.Yes ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
            };
            historySearch = new TextBox
            {
                Name = "txtHistorySearch",
                Width = 132,
                Font = AppFonts.Create(9.5F),
                RightToLeft = RightToLeft.Yes,
                AccessibleName = Present("بحث في سجل الفواتير")
            };
            // Each keystroke filters the whole cached table again, not only the rows currently
            // shown.
            historySearch.TextChanged += (sender, args) => ApplyHistoryFilter();
            historyFilterBar.Controls.Add(historySearch);
            historyAdvanced = new Button
            {
                Name = "btnHistoryAdvanced",
                Text = Present("تصفية متقدمة"),
                Width = 104,
                Height = 26,
                Cursor = Cursors.Hand,
                AccessibleName = Present("إظهار تصفية التاريخ والعميل ورقم الفاتورة")
            };
            historyAdvanced.Click += delegate { ToggleAdvancedHistoryFilter(); };
            historyFilterBar.Controls.Add(historyAdvanced);
            var reset = new Button
            {
                Name = "btnHistoryReset",
                Text = Present("مسح"),
                Width = 62,
                Height = 26,
                Cursor = Cursors.Hand,
                AccessibleName = Present("مسح كل شروط البحث")
            };
            reset.Click += delegate { ResetHistoryFilter(); };
            historyFilterBar.Controls.Add(reset);

            // DropDownList allows only names from the list. Index 0 is the "all customers" entry
            // added by PopulateHistoryCustomers, so only an index above 0 adds a customer
            // condition to the filter.
            historyCustomer = new ComboBox
            {
                Name = "cmbHistoryCustomer",
                Width = 150,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Visible = false,
                AccessibleName = Present("تصفية باسم العميل")
            };
            historyCustomer.SelectedIndexChanged += delegate { ApplyHistoryFilter(); };
            historyFilterBar.Controls.Add(historyCustomer);

            historyInvoiceNumber = new TextBox
            {
                Name = "txtHistoryInvoiceNumber",
                Width = 112,
                Font = AppFonts.Create(9.5F),
                Visible = false,
                AccessibleName = Present("تصفية برقم الفاتورة")
            };
            historyInvoiceNumber.TextChanged += delegate { ApplyHistoryFilter(); };
            historyFilterBar.Controls.Add(historyInvoiceNumber);

            // The checkbox only gates the date pickers. BuildHistoryRowFilter ignores the picker
            // values unless it is checked, so toggling it enables or disables the pickers and then
            // filters again.
            historyDateRange = new CheckBox
            {
                Name = "chkHistoryDateRange",
                Text = Present("تاريخ الإصدار"),
                Width = 100,
                Height = 26,
                Visible = false,
                AccessibleName = Present("تفعيل التصفية بتاريخ الإصدار")
            };
            historyDateRange.CheckedChanged += delegate
            {
                ApplyHistoryDateState();
                ApplyHistoryFilter();
            };
            historyFilterBar.Controls.Add(historyDateRange);

            // Both pickers start hidden and disabled. They stay disabled until the date checkbox
            // is ticked, even while the advanced controls are visible.
            historyFrom = CreateHistoryDatePicker("dtHistoryFrom", Present("من تاريخ"));
            historyTo = CreateHistoryDatePicker("dtHistoryTo", Present("إلى تاريخ"));
            historyFilterBar.Controls.Add(historyFrom);
            historyFilterBar.Controls.Add(historyTo);

            // BringToFront changes the z-order, which WinForms also uses to decide the docking
            // order among docked siblings of pnlInvoiceHistory.
            pnlInvoiceHistory.Controls.Add(historyFilterBar);
            historyFilterBar.BringToFront();

            // Moving the selection only rewrites the summary for the new current row. Passing
            // false clears the filtered-count accessible description until the next filter run
            // sets it again.
            InvoiceHistoryGV.SelectionChanged += delegate
            {
                UpdateHistoryResultSummary(InvoiceHistoryGV.Rows.Count, false);
            };
        }

        /// <summary>
        /// Each picker filters again as soon as its value changes. BuildHistoryRowFilter only reads
        /// the date part of the value.
        /// </summary>
        private DateTimePicker CreateHistoryDatePicker(string name, string accessibleName)
        {
            var picker = new DateTimePicker
            {
                Name = name,
                Width = 118,
                Format = DateTimePickerFormat.Short,
                Visible = false,
                Enabled = false,
                AccessibleName = accessibleName
            };
            picker.ValueChanged += delegate { ApplyHistoryFilter(); };
            return picker;
        }

        private void ToggleAdvancedHistoryFilter()
        {
            // The expanded state is kept as a boxed bool in the button's Tag. A null Tag compares
            // unequal to true, so the first click shows the advanced controls and the next one
            // hides them.
            bool show = !Equals(historyAdvanced == null ? null : historyAdvanced.Tag, true);
            if (historyAdvanced != null)
                historyAdvanced.Tag = show;

            foreach (var control in new Control[] { historyCustomer, historyInvoiceNumber, historyDateRange, historyFrom, historyTo })
            {
                if (control != null)
                    control.Visible = show;
            }
            // The customer list is filled here only while it is still empty.
            // ApplyInvoiceHistoryPage normally fills it already when a page is bound.
            if (show && historyCustomer != null && historyCustomer.Items.Count == 0)
                PopulateHistoryCustomers(invoiceHistoryAllRows);
            ApplyHistoryDateState();

            if (historyFilterBar != null)
                historyFilterBar.Height = show ? 96 : 32;
            ApplyHistoryFilter();
            // Filtering runs again because showing or hiding the controls changes which ones are
            // read: hidden controls keep their values and still take part in the filter.
            CommerceWorkspaceTheme.RefreshLayout(this);
        }

        private void ApplyHistoryDateState()
        {
            // The pickers are enabled only while the checkbox exists and is checked.
            bool enabled = historyDateRange != null && historyDateRange.Checked;
            if (historyFrom != null) historyFrom.Enabled = enabled;
            if (historyTo != null) historyTo.Enabled = enabled;
        }

        private void ResetHistoryFilter()
        {
            // Each assignment can raise its control's change event, so the filter may run several
            // times during a reset. The final explicit call makes sure it runs once even when no
            // value changed. The visibility of the advanced controls is left as it is.
            if (historySearch != null) historySearch.Text = string.Empty;
            if (historyInvoiceNumber != null) historyInvoiceNumber.Text = string.Empty;
            if (historyCustomer != null && historyCustomer.Items.Count > 0)
                historyCustomer.SelectedIndex = 0;
            if (historyDateRange != null) historyDateRange.Checked = false;
            ApplyHistoryDateState();
            ApplyHistoryFilter();
        }

        private void PopulateHistoryCustomers(DataTable rows)
        {
            // The list is built from the customer-name column. A table without that column leaves
            // the current items untouched.
            if (historyCustomer == null || rows == null || !rows.Columns.Contains("اسم العميل"))
                return;
            // The previous choice is remembered by its text, not by its index, because the index
            // of a name can move once the list is rebuilt from new rows.
            string selected = historyCustomer.SelectedIndex > 0 ? historyCustomer.Text : null;
            // BeginUpdate only suspends repainting. Clearing and reselecting can still raise
            // SelectedIndexChanged, which runs ApplyHistoryFilter during the rebuild.
            historyCustomer.BeginUpdate();
            try
            {
                historyCustomer.Items.Clear();
                historyCustomer.Items.Add(Present("كل العملاء"));
                // Names are trimmed and compared without regard to case, so the first spelling
                // seen wins. For example, "Ali" followed by " ali " adds only "Ali".
                var customers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (DataRow row in rows.Rows)
                {
                    var name = Convert.ToString(row["اسم العميل"], CultureInfo.CurrentCulture);
                    if (!string.IsNullOrWhiteSpace(name) && customers.Add(name.Trim()))
                        historyCustomer.Items.Add(name.Trim());
                }
                historyCustomer.SelectedIndex = 0;
                if (selected != null)
                {
                    // FindStringExact returns -1 when the name is gone. Requiring an index above 0
                    // also avoids matching the "all customers" entry, so the selection falls back
                    // to index 0.
                    int matchedIndex = historyCustomer.FindStringExact(selected);
                    if (matchedIndex > 0)
                        historyCustomer.SelectedIndex = matchedIndex;
                }
            }
            finally
            {
                historyCustomer.EndUpdate();
            }
        }

        private void ApplyHistoryFilter()
        {
            // Falls back to the grid's DataSource only when no full table is cached yet. Once
            // cached, the full table is always filtered, never the paged copy bound to the grid.
            DataTable table = invoiceHistoryAllRows ?? InvoiceHistoryGV.DataSource as DataTable;
            if (table == null)
                return;
            invoiceHistoryAllRows = table;

            string filter = BuildHistoryRowFilter(
                table,
                historySearch == null ? string.Empty : historySearch.Text,
                historyCustomer != null && historyCustomer.SelectedIndex > 0 ? historyCustomer.Text : string.Empty,
                historyInvoiceNumber == null ? string.Empty : historyInvoiceNumber.Text,
                historyDateRange != null && historyDateRange.Checked,
                historyFrom == null ? DateTime.Today : historyFrom.Value.Date,
                historyTo == null ? DateTime.Today : historyTo.Value.Date);
            DataView view = table.DefaultView;
            try
            {
                // RowFilter is assigned only when the text differs, since each assignment rebuilds
                // the view's index. An expression the parser rejects leaves the view unfiltered
                // instead of throwing.
                if (view.RowFilter != filter) view.RowFilter = filter;
            }
            catch (SyntaxErrorException)
            {
                view.RowFilter = string.Empty;
            }

            // Clone copies only the schema. ImportRow copies the matches, so the grid gets its own
            // detached page while the full table keeps its filtered view for export. For example,
            // 1,234 matches with a page size of 500 shows 500 rows and the "show more" button. Two
            // clicks later all 1,234 rows show and the button hides.
            DataTable result = table.Clone();
            int count = Math.Min(invoiceHistoryPageSize, view.Count);
            for (int i = 0; i < count; i++)
            {
                result.ImportRow(view[i].Row);
            }
            InvoiceHistoryGV.DataSource = result;
            // These column settings are applied again after every rebind of DataSource, so they
            // also hold for the freshly bound page.
            if (InvoiceHistoryGV.Columns["العنوان"] != null)
                InvoiceHistoryGV.Columns["العنوان"].Visible = false;
            if (InvoiceHistoryGV.Columns["ملاحظات"] != null)
                InvoiceHistoryGV.Columns["ملاحظات"].Visible = false;
            if (InvoiceHistoryGV.Columns["إجمالي إنفاق العميل"] != null)
                InvoiceHistoryGV.Columns["إجمالي إنفاق العميل"].DefaultCellStyle.Format = "N2";
            if (InvoiceHistoryGV.Columns["إجمالي الفاتورة"] != null)
                InvoiceHistoryGV.Columns["إجمالي الفاتورة"].DefaultCellStyle.Format = "N2";
            UpdateHistoryShowMore(view.Count > count);
            UpdateHistoryResultSummary(view.Count, filter.Length > 0);
            // UpdateHistoryResultSummary leaves the label text alone when there is no current row.
            // Here an empty result replaces that text with either a "no matches" or a "no
            // invoices" message.
            if (result.Rows.Count == 0 && lblHistorySubtitle != null && !lblHistorySubtitle.IsDisposed)
            {
                string message = filter.Length > 0
                    ? Present("لا توجد فواتير مطابقة لشروط البحث.")
                    : Present("لا توجد فواتير محفوظة للعرض حالياً.");
                lblHistorySubtitle.Text = message;
                lblHistorySubtitle.AccessibleName = message;
            }
        }

        private static string EscapeHistoryLiteral(string value)
        {
            // This escapes text for a LIKE pattern in a DataColumn expression. Quotes are doubled,
            // and wildcard characters are wrapped in brackets so they match literally, so "50%"
            // becomes "50[%]". "[" is replaced first, so the brackets added by the later
            // replacements are not escaped again.
            return value.Replace("'", "''")
                .Replace("[", "[[]")
                .Replace("%", "[%]")
                .Replace("*", "[*]")
                .Replace("_", "[_]");
        }

        /// <summary>
        /// This is a pure function of its arguments and returns every condition joined with AND. An
        /// empty string means no condition, and ApplyHistoryFilter treats its length as the
        /// "filtered" flag.
        /// </summary>
        internal static string BuildHistoryRowFilter(DataTable rows, string text, string customer, string invoiceNumber, bool dateEnabled, DateTime from, DateTime to)
        {
            if (rows == null)
                return string.Empty;

            var parts = new List<string>();
            string trimmed = (text ?? string.Empty).Trim();
            if (trimmed.Length > 0)
            {
                var columns = new List<string>();
                // Free text is searched only in string-typed columns, joined with OR. For example,
                // "ali" with string columns A and B gives "([A] LIKE '%ali%' OR [B] LIKE
                // '%ali%')". Numeric, Guid and date columns are never matched by free text. A "]"
                // in a column name is doubled to keep the brackets balanced.
                foreach (DataColumn column in rows.Columns)
                {
                    if (column.DataType == typeof(string))
                        columns.Add("[" + column.ColumnName.Replace("]", "]]") + "] LIKE '%" + EscapeHistoryLiteral(trimmed) + "%'");
                }
                if (columns.Count > 0)
                    parts.Add("(" + string.Join(" OR ", columns) + ")");
            }

            string selectedCustomer = (customer ?? string.Empty).Trim();
            // The customer filter is an exact match, unlike the free-text LIKE, so only its quotes are
            // doubled (an = comparison reads brackets as text). It is skipped when the table has no
            // customer column.
            if (selectedCustomer.Length > 0 && rows.Columns.Contains("اسم العميل"))
                parts.Add("[اسم العميل] = '" + selectedCustomer.Replace("'", "''") + "'");

            string invoiceFilter = (invoiceNumber ?? string.Empty).Trim();
            if (invoiceFilter.Length > 0)
            {
                // Only the commercial schema has a long invoice-number column. There the input
                // must parse as a whole number and match exactly. Non-numeric input adds "1 = 0",
                // which matches no row, so typing letters empties the list instead of being
                // ignored.
                if (rows.Columns.Contains("رقم الفاتورة") && rows.Columns["رقم الفاتورة"].DataType == typeof(long))
                {
                    long invoiceNumeric;
                    parts.Add(long.TryParse(invoiceFilter, out invoiceNumeric)
                        ? "[رقم الفاتورة] = " + invoiceNumeric.ToString(CultureInfo.InvariantCulture)
                        : "1 = 0");
                }
                else if (rows.Columns.Contains("مرجع الفاتورة"))
                {
                    // The legacy schema has a text reference column, which gets a substring match.
                    // In customer mode neither column exists, so the invoice-number input is
                    // ignored.
                    parts.Add("[مرجع الفاتورة] LIKE '%" + EscapeHistoryLiteral(invoiceFilter) + "%'");
                }
            }

            // The issue date is preferred. The customer schema has only a last-update column, so
            // that column is used there.
            string dateColumn = rows.Columns.Contains("تاريخ الإصدار") ? "تاريخ الإصدار" : rows.Columns.Contains("آخر تحديث") ? "آخر تحديث" : null;
            if (dateColumn != null && dateEnabled)
            {
                DateTime start = from.Date;
                DateTime end = to.Date;
                // Reversed bounds are swapped, so choosing the later day in "from" still gives a
                // valid range rather than no rows.
                if (end < start)
                {
                    DateTime swap = start;
                    start = end;
                    end = swap;
                }
                // The range is half-open: it starts at the from day and ends before the day after
                // the to day, so rows with any time on the last day are included. For example,
                // from and to both set to day D give ">= #D#" and "< #D+1#". The invariant
                // month/day/year format matches how the expression parser reads #-delimited dates.
                parts.Add("[" + dateColumn + "] >= #" + start.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + "#");
                parts.Add("[" + dateColumn + "] < #" + end.AddDays(1).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + "#");
            }
            return string.Join(" AND ", parts);
        }

        private void UpdateHistoryResultSummary(int visibleRows, bool filtered)
        {
            // The label belongs to the designer part of the form and may be absent or disposed,
            // for example when called during shutdown.
            if (lblHistorySubtitle == null || lblHistorySubtitle.IsDisposed)
                return;
            // With no current row, only the accessible name is cleared. The visible text stays, so
            // an empty-result message set by ApplyHistoryFilter remains readable.
            if (InvoiceHistoryGV == null || InvoiceHistoryGV.CurrentRow == null)
            {
                lblHistorySubtitle.AccessibleName = null;
                return;
            }

            string text = HistoryRowSummary(InvoiceHistoryGV.CurrentRow);
            lblHistorySubtitle.Text = text;
            lblHistorySubtitle.AccessibleName = text;
            // The match count appears only in the accessible description, and only when a filter
            // is active.
            lblHistorySubtitle.AccessibleDescription = filtered ? Present("نتائج التصفية الحالية") + ": " + visibleRows.ToString(CultureInfo.CurrentCulture) : null;
        }

        private string HistoryRowSummary(DataGridViewRow row)
        {
            if (row == null)
                return string.Empty;
            var parts = new List<string>();
            // The columns are read in a fixed order and missing ones are skipped, so each mode
            // shows what it has. Commercial pages show number, customer, date and total, legacy
            // pages show the reference instead of the number, and customer pages have only the
            // customer name among these.
            foreach (string column in new[] { "رقم الفاتورة", "مرجع الفاتورة", "اسم العميل", "تاريخ الإصدار", "إجمالي الفاتورة" })
            {
                if (InvoiceHistoryGV.Columns.Contains(column))
                {
                    object value = row.Cells[column].Value;
                    if (value != null && value != DBNull.Value)
                    {
                        // Totals use N2 in the current culture, while dates use yyyy-MM-dd with
                        // the invariant culture, so the date text does not change with regional
                        // settings.
                        string text = column == "إجمالي الفاتورة"
                            ? Convert.ToDecimal(value, CultureInfo.CurrentCulture).ToString("N2", CultureInfo.CurrentCulture)
                            : column == "تاريخ الإصدار"
                                ? Convert.ToDateTime(value, CultureInfo.CurrentCulture).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                                : Convert.ToString(value, CultureInfo.CurrentCulture);
                        if (!string.IsNullOrWhiteSpace(text))
                            parts.Add(Present(column) + ": " + text);
                    }
                }
            }
            // Each part is written as "label: value", and empty or DBNull cells are left out.
            return string.Join("  |  ", parts);
        }

        /// <summary>Shows the "Show more" control only when more rows are available than the visible limit.</summary>
        private void UpdateHistoryShowMore(bool hasMore)
        {
            // The bottom action bar is created on first use, so the first ApplyHistoryFilter run
            // also builds it.
            EnsureHistoryBar();
            if (invoiceHistoryShowMore != null)
                invoiceHistoryShowMore.Visible = hasMore;
        }

        private void EnsureHistoryBar()
        {
            if (invoiceHistoryBar != null) return;
            // The bar is docked to the bottom, apart from the filter bar docked to the top.
            // WrapContents is off, so both buttons stay on one row.
            invoiceHistoryBar = new FlowLayoutPanel
            {
                Name = "historyActionsBar",
                Dock = DockStyle.Bottom,
                Height = 38,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false
            };
            invoiceHistoryExport = new Button
            {
                Name = "btnHistoryExport",
                Width = 120,
                Height = 32,
                Text = Present("تصدير Excel"),
                AccessibleName = Present("تصدير السجل إلى ملف CSV"),
                Cursor = Cursors.Hand
            };
            invoiceHistoryExport.Click += delegate { ExportHistoryCsv(); };
            invoiceHistoryShowMore = new Button
            {
                Name = "btnHistoryShowMore",
                Width = 120,
                Height = 32,
                Text = Present("عرض المزيد"),
                AccessibleName = Present("عرض المزيد من السجل"),
                Cursor = Cursors.Hand
            };
            // Each click grows the page by 500 rows and filters again from the cached table.
            // ApplyInvoiceHistoryPage resets the size to 500 when new data is bound.
            invoiceHistoryShowMore.Click += delegate
            {
                invoiceHistoryPageSize += 500;
                ApplyHistoryFilter();
            };
            invoiceHistoryBar.Controls.Add(invoiceHistoryExport);
            invoiceHistoryBar.Controls.Add(invoiceHistoryShowMore);
            UiTheme.ApplyToolbarButtons(invoiceHistoryExport, invoiceHistoryShowMore);
            pnlInvoiceHistory.Controls.Add(invoiceHistoryBar);
            invoiceHistoryBar.BringToFront();
        }

        /// <summary>Exports the filtered history view as an Excel workbook or CSV file.</summary>
        private void ExportHistoryCsv()
        {
            // This reads the cached full table's DefaultView, which still carries the current
            // RowFilter. The export therefore contains every matching row, not only the page shown
            // in the grid.
            DataTable source = invoiceHistoryAllRows;
            if (source == null) return;
            DataView view = source.DefaultView;
            if (view.Count == 0)
            {
                UiTheme.SetFormStatus(this, Present("لا توجد بيانات لتصديرها."), false);
                return;
            }
            using (var dialog = new SaveFileDialog())
            {
                // The first filter entry and the default extension make xlsx the default. Only a
                // ".csv" extension, compared without regard to case, selects the CSV writer. Any
                // other name goes to the Excel writer.
                dialog.Filter = "Excel Workbook (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv";
                dialog.DefaultExt = "xlsx";
                dialog.AddExtension = true;
                dialog.FileName = "sales-history-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".xlsx";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                var publicationGuard = new SessionPublicationGuard(null, null);
                // ToTable copies the filtered rows in view order, so the writers work on a
                // snapshot that is independent of later filtering.
                DataTable rows = view.ToTable();
                if (string.Equals(System.IO.Path.GetExtension(dialog.FileName), ".csv", StringComparison.OrdinalIgnoreCase))
                {
                    string content = ReportCsvWriter.Serialize(rows);
                    Exception csvException;
                    // The CSV writer reports failure through its return value and out exception,
                    // while the Excel writer throws. Both paths log under the same tag, show the
                    // same status and return before the success message.
                    if (!ReportCsvWriter.TryWriteText(dialog.FileName, content, out csvException, publicationGuard.PublicationLease))
                    {
                        AppDiagnostics.Log("BillingHistoryExport", csvException);
                        UiTheme.SetFormStatus(this, Present("تعذر حفظ ملف التصدير. تحقق من صلاحية المجلد."), false);
                        return;
                    }
                }
                else
                {
                    try
                    {
                        ExcelWorkbookWriter.WriteCompleteFile(rows, "SalesHistory", dialog.FileName, publicationGuard.PublicationLease);
                    }
                    catch (Exception exportException)
                    {
                        AppDiagnostics.Log("BillingHistoryExport", exportException);
                        UiTheme.SetFormStatus(this, Present("تعذر حفظ ملف التصدير. تحقق من صلاحية المجلد."), false);
                        return;
                    }
                }
                UiTheme.SetFormStatus(this, Present("تم تصدير السجل إلى Excel بنجاح."), true);
            }
        }

        /// <summary>Loads the current sales history page and binds it to the grid.</summary>
        private void ReloadInvoiceHistory()
        {
            var stopwatch = Stopwatch.StartNew();
            // The current legacy-mode flag is passed to the loader. Load time and bind time are
            // logged as separate trace entries.
            SalesHistoryPage page = salesHistoryLoader(isLegacyMappedInvoiceHistory);
            PerfTrace.Log("history-load", "sales", stopwatch.Elapsed.TotalMilliseconds);
            ApplyInvoiceHistoryPage(page);
        }

        /// <summary>
        /// Applies the committed latest page without starting or waiting for another
        /// enumeration.
        /// </summary>
        private void ApplyInvoiceHistoryPage(SalesHistoryPage page)
        {
            var stopwatch = Stopwatch.StartNew();
            // The mode flags are set from the page before anything is bound, because the titles
            // and action labels below read them.
            isCommercialInvoiceHistory = page.Mode == SalesHistoryMode.CommercialInvoice;
            isLegacyMappedInvoiceHistory = page.Mode == SalesHistoryMode.LegacyInvoice;
            DataTable table = BuildSalesHistoryTable(page);
            // The new table must be cached before ApplyHistoryFilter runs. That method prefers
            // invoiceHistoryAllRows, so without this step it would keep filtering the previous
            // data.
            invoiceHistoryAllRows = table;
            invoiceHistoryPageSize = 500;
            EnsureHistorySearch();
            // The customer list is rebuilt from the new rows before filtering. A kept selection
            // then still applies, and a customer missing from the new data falls back to all
            // customers.
            PopulateHistoryCustomers(table);
            ApplyHistoryFilter();
            PerfTrace.Log("history-bind", "sales", stopwatch.Elapsed.TotalMilliseconds);
            if (InvoiceHistoryGV.Columns["العنوان"] != null)
                InvoiceHistoryGV.Columns["العنوان"].Visible = false;
            if (InvoiceHistoryGV.Columns["ملاحظات"] != null)
                InvoiceHistoryGV.Columns["ملاحظات"].Visible = false;
            // The phone column width is set only here, not on each filter run.
            if (InvoiceHistoryGV.Columns["الهاتف"] != null)
                InvoiceHistoryGV.Columns["الهاتف"].Width = 100;
            if (InvoiceHistoryGV.Columns["إجمالي إنفاق العميل"] != null)
                InvoiceHistoryGV.Columns["إجمالي إنفاق العميل"].DefaultCellStyle.Format = "N2";
            if (InvoiceHistoryGV.Columns["إجمالي الفاتورة"] != null)
                InvoiceHistoryGV.Columns["إجمالي الفاتورة"].DefaultCellStyle.Format = "N2";
            // Both invoice modes are labelled as invoice history. Any other mode is labelled as
            // customer history.
            lblTabHistory.Text = Present(isCommercialInvoiceHistory || isLegacyMappedInvoiceHistory ? "سجل الفواتير" : "سجل العملاء");
            lblHistoryTitle.Text = Present(isCommercialInvoiceHistory ? "سجل فواتير البيع المعتمدة"
                : isLegacyMappedInvoiceHistory ? "الفواتير الجديدة القابلة للاستئناف" : "سجل العملاء");
            Control preview = pnlInvoiceHistory.Controls["btnPreviewInvoiceHistory"];
            if (preview != null)
                preview.Text = Present(isCommercialInvoiceHistory || isLegacyMappedInvoiceHistory ? "عرض الفاتورة" : "عرض سجل العميل");
            // The reload flag is cleared before the action states are computed, since
            // UpdateInvoiceHistoryActions keeps preview disabled while it is set.
            invoiceHistoryRequiresReload = false;
            UpdateInvoiceHistoryActions(table.Rows.Count > 0);
            UpdateLegacyInvoiceHistoryActions(table.Rows.Count > 0, page.HasLegacyArchive);
            CommerceWorkspaceTheme.RefreshLayout(this);
        }

        /// <summary>Invalidates a visible history after an authoritative change; the next open
        /// or deliberate reload must read current data before exposing mutating actions.</summary>
        private void InvalidateInvoiceHistory()
        {
            // The flag is set even when the form is disposing, so the next bind still knows the
            // data is stale. Only the control updates are skipped.
            invoiceHistoryRequiresReload = true;
            if (IsDisposed || Disposing) return;
            // Preview, cancel and commercial return are disabled and described as needing a
            // reload. ApplyInvoiceHistoryPage clears the flag and sets preview's state again.
            foreach (string actionName in new[] { "btnPreviewInvoiceHistory", "btnCancelHistoryInvoice", "btnCommercialReturn" })
            {
                Control action = pnlInvoiceHistory.Controls[actionName];
                if (action != null)
                {
                    action.Enabled = false;
                    action.AccessibleDescription = Present("تعذر تحديث السجل. أعد فتحه قبل تنفيذ إجراء آخر.");
                }
            }
        }

        /// <summary>
        /// Builds one of three schemas depending on the page mode. Columns added without a type are
        /// strings, and only those are searched by free text. The long invoice number enables exact
        /// numeric matching, and the text reference gets substring matching.
        /// </summary>
        private static DataTable BuildSalesHistoryTable(SalesHistoryPage page)
        {
            var table = new DataTable();
            if (page.Mode == SalesHistoryMode.CommercialInvoice)
            {
                table.Columns.Add("معرف الفاتورة", typeof(Guid));
                table.Columns.Add("رقم الفاتورة", typeof(long));
                table.Columns.Add("اسم العميل");
                table.Columns.Add("الهاتف");
                table.Columns.Add("إجمالي الفاتورة", typeof(decimal));
                table.Columns.Add("تاريخ الإصدار", typeof(DateTime));
                table.Columns.Add("الكاشير");
                table.Columns.Add("الحالة");
                table.Columns.Add("ملاحظات");
                // The invoice id is kept as a Guid column. The commercial return action reads it
                // back from the selected row.
                foreach (var invoice in page.Records)
                    table.Rows.Add(invoice.InvoiceId.Value, invoice.InvoiceNumber.Value, invoice.CustomerName, invoice.PhoneNumber, invoice.TotalAmount, invoice.IssuedAt, invoice.CashierName, invoice.Status, invoice.Notes);
                return table;
            }

            if (page.Mode == SalesHistoryMode.LegacyInvoice)
            {
                table.Columns.Add("مرجع الفاتورة");
                table.Columns.Add("اسم العميل");
                table.Columns.Add("الهاتف");
                table.Columns.Add("إجمالي الفاتورة", typeof(decimal));
                table.Columns.Add("تاريخ الإصدار", typeof(DateTime));
                table.Columns.Add("الكاشير");
                table.Columns.Add("الحالة");
                table.Columns.Add("ملاحظات");
                foreach (var invoice in page.Records)
                    table.Rows.Add(invoice.InvoiceReference, invoice.CustomerName, invoice.PhoneNumber, invoice.TotalAmount, invoice.IssuedAt, invoice.CashierName, invoice.Status, invoice.Notes);
                return table;
            }

            table.Columns.Add("رقم العميل");
            table.Columns.Add("اسم العميل");
            table.Columns.Add("الهاتف");
            table.Columns.Add("إجمالي إنفاق العميل", typeof(decimal));
            table.Columns.Add("آخر تحديث", typeof(DateTime));
            table.Columns.Add("الكاشير");
            table.Columns.Add("العنوان");
            table.Columns.Add("ملاحظات");
            // In customer mode, a DateTime.MinValue date is stored as DBNull. The cell then shows
            // blank, is skipped by HistoryRowSummary, and never satisfies a date-range condition.
            foreach (var customer in page.Records)
                table.Rows.Add(customer.CustomerId, customer.CustomerName, customer.PhoneNumber, customer.TotalAmount, customer.IssuedAt == DateTime.MinValue ? (object)DBNull.Value : customer.IssuedAt, customer.CashierName, customer.Address, customer.Notes);
            return table;
        }

        /// <summary>
        /// Enables the preview action only when the grid holds rows and the history
        /// does not need a reload first.
        /// </summary>
        private void UpdateInvoiceHistoryActions(bool hasRows)
        {
            // Any row is usable only when the history is not stale. The description explains which
            // of the three states applies.
            hasRows = hasRows && !invoiceHistoryRequiresReload;
            Control preview = pnlInvoiceHistory.Controls["btnPreviewInvoiceHistory"];
            if (preview == null) return;
            preview.Enabled = hasRows;
            preview.AccessibleDescription = invoiceHistoryRequiresReload
                ? Present("تعذر تحديث السجل. أعد فتحه قبل تنفيذ إجراء آخر.")
                : hasRows
                    ? Present("يعرض تفاصيل الفاتورة أو سجل العميل المحدد.")
                    : Present("لا توجد فواتير محفوظة للعرض حالياً.");
        }

        private void AddLegacyInvoiceHistoryActions()
        {
            // The name check makes this safe to call again without adding a second toggle or
            // cancel button.
            if (pnlInvoiceHistory.Controls.ContainsKey("btnToggleLegacyInvoiceHistory")) return;
            // Buttons are placed to the left of btnBackToCart at fixed offsets and clamped to at
            // least 24 px. For example, a Left of 700 puts the toggle at 372 and the cancel button
            // at 208.
            var toggle = new Button
            {
                Name = "btnToggleLegacyInvoiceHistory",
                Text = Present("الفواتير الحديثة"),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Size = new Size(150, 40),
                Location = new Point(Math.Max(24, btnBackToCart.Left - 328), btnBackToCart.Top),
                Cursor = Cursors.Hand,
                AccessibleDescription = "يعرض الفواتير التي ربطها النظام صراحة بعد التحديث."
            };
            toggle.Click += btnToggleLegacyInvoiceHistory_Click;
            pnlInvoiceHistory.Controls.Add(toggle);
            toggle.BringToFront();
            CommerceWorkspaceTheme.ApplySecondaryAction(toggle);

            // The cancel button starts hidden and disabled. It only appears once other code shows
            // and enables it.
            var cancel = new AccessibleAntdButton
            {
                Name = "btnCancelHistoryInvoice",
                Text = Present("إلغاء المحددة"),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Size = new Size(150, 40),
                Location = new Point(Math.Max(24, btnBackToCart.Left - 492), btnBackToCart.Top),
                Cursor = Cursors.Hand,
                Visible = false,
                Enabled = false,
                AccessibleDescription = "ينشئ عكساً موثقاً للمخزون والقيد لفاتورة حديثة محددة."
            };
            cancel.Click += btnCancelHistoryInvoice_Click;
            pnlInvoiceHistory.Controls.Add(cancel);
            cancel.BringToFront();
            CommerceWorkspaceTheme.ApplySecondaryAction(cancel);
        }

        private void AddCommercialReturnHistoryAction()
        {
            // Placed 656 px left of btnBackToCart, clamped at 24, and starts hidden and disabled
            // like the cancel button.
            var button = new Button
            {
                Name = "btnCommercialReturn",
                Text = Present("إشعار مرتجع"),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Size = new Size(150, 40),
                Location = new Point(Math.Max(24, btnBackToCart.Left - 656), btnBackToCart.Top),
                Visible = false,
                Enabled = false,
                Cursor = Cursors.Hand,
                AccessibleDescription = Present("ينشئ إشعار مرتجع من فاتورة بيع تجارية محددة.")
            };
            button.Click += (s, e) =>
            {
                var row = GetSelectedHistoryRow(InvoiceHistoryGV);
                Guid invoiceId;
                // The id is read from the selected row's invoice-id cell as text. A missing row or
                // an unparsable value shows a prompt instead of opening the return form.
                if (row == null || !Guid.TryParse(Convert.ToString(row.Cells["معرف الفاتورة"].Value), out invoiceId))
                {
                    AppNotifications.Show(Present("حدد فاتورة بيع تجارية أولاً."), Present("إشعار مرتجع"));
                    return;
                }
                // The history is reloaded only when the return form closes with OK.
                using (var returnForm = new CommercialSalesReturnForm(invoiceId))
                    if (returnForm.ShowDialog(this) == DialogResult.OK)
                        LoadInvoiceHistory();
            };
            pnlInvoiceHistory.Controls.Add(button);
            button.BringToFront();
            CommerceWorkspaceTheme.ApplySecondaryAction(button);
        }
        #endregion
    }
}
