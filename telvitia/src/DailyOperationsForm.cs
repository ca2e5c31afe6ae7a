/*
 * Shows one day's saved sales, purchases and vouchers in a grid, filters them in memory by type
 * and search text, and opens a modal, printable view of one document's lines. A day change,
 * Refresh or first showing runs ReloadAsync, which starts a fresh DailyOperationsReadSession and
 * loads the rows. BindRows then copies the rows that pass the filters into the grid, and filter
 * edits call only BindRows. OpenDetailsAsync reads lines through the session captured at the start
 * of the read and shows them in a DailyOperationDetailsForm. The fields rows, session, both
 * cancellation sources and detailsPending are shared across these methods, and the reload and
 * details paths drop an async result when the source or session they started with has since been
 * replaced. A self-test builds the details view without showing it and checks that Delete leaves
 * its rows intact.
 */
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    internal sealed class DailyOperationsForm : Form
    {
        /// <summary>
        /// Set once in the constructor; picks English or Arabic text and left-to-right or
        /// right-to-left layout.
        /// </summary>
        private readonly bool english;
        /// <summary>
        /// Every user-visible string goes through T, which returns the English text when english is
        /// true and the Arabic text otherwise.
        /// </summary>
        private string T(string ar, string en) { return english ? en : ar; }
        internal DailyOperationsForm() : this(UiDirection.IsLeftToRight) { }
        private readonly DataGridView grid = new DataGridView();
        private readonly DateTimePicker day = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 145 };
        private readonly TextBox search = new TextBox { Width = 240 };
        private readonly ComboBox operationType = new ComboBox { Name = "dailyOperationType", Width = 135, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly AntdUI.Button refresh;
        private readonly AntdUI.Button details;
        private readonly Label matchCount = new Label { Name = "dailyMatchCount", AutoSize = true, Margin = new Padding(8, 12, 8, 0) };
        private readonly Label status = new Label { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        /// <summary>
        /// Holds the whole load for the current day; BindRows shows only a filtered subset of it.
        /// It is replaced on a successful load and cleared on reload, session change or failure.
        /// </summary>
        private List<DailyOperation> rows = new List<DailyOperation>();
        /// <summary>
        /// Holds the session of the latest ReloadAsync and stays null until the first reload, so
        /// OpenDetailsAsync does nothing before then. The self-test relies on it staying null for a
        /// form that is never shown.
        /// </summary>
        private DailyOperationsReadSession session;
        /// <summary>
        /// Belongs to the in-flight reload. Other code compares by reference whether a finishing
        /// load is still the latest one.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// Belongs to the in-flight details read, so reload, session change and disposal can cancel
        /// it.
        /// </summary>
        private CancellationTokenSource detailCancellation;
        /// <summary>
        /// True from the start of a details read until its dialog closes. It blocks re-entry and
        /// keeps BindRows from re-enabling the details button.
        /// </summary>
        private bool detailsPending;
        internal DailyOperationsForm(bool presentationLeftToRight)
        {
            english = presentationLeftToRight;
            Text = T("سجل العمليات اليومية", "Daily operations");
            MinimumSize = new Size(780, 540);
            Size = new System.Drawing.Size(1100, 730);
            AutoScaleMode = AutoScaleMode.Dpi;
            Name = "DailyOperationsForm";
            // Four rows: filters at 58 px, the grid filling the rest, a 44 px status line and a 58
            // px action bar.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(16) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            FlowLayoutPanel filters = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true };
            Label dateLabel = new Label { Text = T("التاريخ", "Date"), AutoSize = true, Margin = new Padding(8, 8, 8, 0) };
            filters.Controls.Add(dateLabel); filters.Controls.Add(day);
            Label searchLabel = new Label { Text = T("بحث", "Search"), AutoSize = true, Margin = new Padding(8, 8, 8, 0) };
            filters.Controls.Add(searchLabel); filters.Controls.Add(search);
            // The item order is the index that MatchesOperationType switches on: 0 All, 1 Sales, 2
            // Purchases, 3 Vouchers.
            operationType.Items.AddRange(new object[] { T("الكل", "All"), T("المبيعات", "Sales"), T("المشتريات", "Purchases"), T("السندات", "Vouchers") });
            operationType.SelectedIndex = 0;
            Label typeLabel = new Label { Text = T("النوع", "Type"), AutoSize = true, Margin = new Padding(8, 8, 8, 0) };
            filters.Controls.Add(typeLabel); filters.Controls.Add(operationType);
            refresh = DesktopComponents.Action("dailyRefresh", T("تحديث", "Refresh"), AppIcon.Refresh);
            details = DesktopComponents.Action("dailyDetails", T("تفاصيل وطباعة", "Details / print"), AppIcon.Print);
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            actions.Controls.Add(details); actions.Controls.Add(refresh); actions.Controls.Add(matchCount);
            grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.AutoGenerateColumns = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = false; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // Each pair is a column name and its header. BindRows adds cell values in this same
            // order, and "Amount" is looked up by name below.
            foreach (var column in new[] { new[] { "Kind", T("النوع", "Type") }, new[] { "Reference", T("المرجع", "Reference") }, new[] { "Date", T("الوقت", "Time") }, new[] { "Party", T("الطرف", "Party") }, new[] { "Amount", T("المبلغ", "Amount") }, new[] { "Employee", T("الموظف", "Employee") }, new[] { "Status", T("الحالة / نوع السند", "Status / voucher type") } })
                grid.Columns.Add(column[0], column[1]);
            grid.Columns["Amount"].DefaultCellStyle.Format = "N2";
            root.Controls.Add(filters, 0, 0); root.Controls.Add(grid, 0, 1); root.Controls.Add(status, 0, 2); root.Controls.Add(actions, 0, 3);
            Controls.Add(root);
            var header = new Panel { Name = "dailyOperationsHeader", Dock = DockStyle.Top, Height = 80 };
            var title = new Label { Name = "dailyOperationsTitle", Text = T("سجل العمليات اليومية", "Daily operations") };
            var subtitle = new Label { Name = "dailyOperationsSubtitle", Text = T("المبيعات والمشتريات والسندات ضمن يوم واحد", "Sales, purchases and vouchers for one day") };
            header.Controls.Add(subtitle); header.Controls.Add(title);
            Controls.Add(header);
            UiTheme.Apply(this);
            UiDirection.Apply(this, english);
            RightToLeftLayout = !english;
            ScreenChrome.Apply(this, header, title, subtitle, 0, true, AppIcon.Report);
            // Both strips are forced back to left-to-right after UiDirection.Apply, so their flow
            // order is not mirrored in Arabic.
            filters.RightToLeft = RightToLeft.No;
            actions.RightToLeft = RightToLeft.No;
            // Labels, button texts and the date format are set again after the theme, direction
            // and chrome helpers have run, so the values set here are the final ones.
            dateLabel.Text = T("التاريخ", "Date");
            searchLabel.Text = T("بحث", "Search");
            typeLabel.Text = T("النوع", "Type");
            refresh.Text = T("تحديث", "Refresh");
            details.Text = T("تفاصيل وطباعة", "Details / print");
            refresh.AccessibleName = refresh.Text;
            details.AccessibleName = details.Text;
            day.Format = DateTimePickerFormat.Custom;
            day.CustomFormat = "yyyy-MM-dd";
            UiTheme.ApplyDataGridQuality(grid, T("لا توجد عمليات مطابقة للفلاتر الحالية.", "No operations match the current filters."));
            UiDirection.Apply(grid, english);
            day.AccessibleName = T("يوم العمليات", "Operations date");
            search.AccessibleName = T("بحث بالمرجع أو الطرف أو الموظف", "Search reference, party or employee");
            operationType.AccessibleName = T("تصفية حسب نوع العملية", "Filter by operation type");
            // Type and search changes only re-filter the rows already loaded. Only a day change,
            // Refresh or Shown reads again.
            operationType.SelectedIndexChanged += (s, e) => BindRows();
            search.TextChanged += (s, e) => BindRows();
            day.ValueChanged += async (s, e) => await ReloadAsync();
            refresh.Click += async (s, e) => await ReloadAsync();
            details.Click += async (s, e) => await OpenDetailsAsync();
            // Skips a header double-click, whose RowIndex is -1.
            grid.CellDoubleClick += async (s, e) => { if (e.RowIndex >= 0) await OpenDetailsAsync(); };
            Shown += async (s, e) => await ReloadAsync();
            // On a session change, pending reads are cancelled and the list is emptied without
            // reloading. The user has to press Refresh.
            UiSessionSubscription.Attach(this, () =>
            {
                cancellation?.Cancel();
                detailCancellation?.Cancel();
                rows.Clear();
                BindRows();
                status.Text = T("تغيرت الجلسة؛ اضغط تحديث.", "Session changed; refresh.");
            });
            // Cancelling on disposal makes pending awaits end in cancellation or fail their
            // IsDisposed checks before touching controls.
            Disposed += (sender, eventArgs) =>
            {
                cancellation?.Cancel();
                detailCancellation?.Cancel();
            };
        }
        /// <summary>
        /// Cancels the details read and the previous load, then installs a new token source and a
        /// new session before awaiting. Any older load that finishes later finds cancellation !=
        /// request or its session no longer current, and returns without writing.
        /// </summary>
        private async Task ReloadAsync()
        {
            if (IsDisposed || Disposing) return;
            detailCancellation?.Cancel();
            cancellation?.Cancel();
            var request = new CancellationTokenSource();
            cancellation = request;
            var captured = new DailyOperationsReadSession();
            session = captured;
            // Empties the grid at once, so rows of the previous day never sit under the new date
            // while the load runs.
            rows.Clear();
            BindRows();
            refresh.Enabled = false;
            status.Text = T("جارٍ قراءة المستندات المسموح بها…", "Loading permitted documents…");
            try
            {
                var loaded = await captured.LoadAsync(day.Value.Date, request.Token);
                // Keeps the result only if the form is alive, this request was not cancelled or
                // superseded, and its session is still current.
                if (IsDisposed || Disposing || request.IsCancellationRequested || cancellation != request || !captured.IsCurrent) return;
                rows = loaded;
                BindRows();
                // Counts rows per Kind against 1000. A kind with exactly 1000 rows gives the
                // normal message, and 1001 sales give the capped one.
                bool capped = rows.GroupBy(r => r.Kind).Any(g => g.Count() > 1000);
                status.Text = capped
                    ? T("توجد أكثر من 1000 عملية لبعض الأنواع؛ المعروض أحدث 1001 عملية لكل نوع.", "More than 1000 operations of a type; showing the latest 1001 per type.")
                    : T("المستندات المحفوظة حسب صلاحياتك. البيع القديم بلا تاريخ موثق لا يدخل في هذا السجل.", "Saved documents permitted for your role. Undated legacy sales are excluded.");
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                // A failure is shown and logged only when this load is still the current one.
                // Failures of superseded loads are ignored.
                if (!IsDisposed && !Disposing && !request.IsCancellationRequested && cancellation == request && captured.IsCurrent)
                {
                    rows.Clear();
                    BindRows();
                    status.Text = T("تعذر تحميل السجل. اضغط تحديث.", "Could not load operations. Refresh.");
                    AppDiagnostics.Log("DailyOperationsRead", exception);
                }
            }
            finally { if (cancellation == request) { cancellation = null; if (!IsDisposed && !Disposing) refresh.Enabled = true; } request.Dispose(); }
        }
        /// <summary>
        /// Rebuilds the grid from rows on every call. The trimmed query is matched
        /// case-insensitively in the current culture against reference, party and employee joined
        /// by spaces, and an empty query matches every row. For example, "ali" matches party "Ali
        /// Hassan".
        /// </summary>
        private void BindRows()
        {
            grid.Rows.Clear();
            string q = search.Text.Trim();
            foreach (var row in rows.Where(r => MatchesOperationType(r.Kind) && (q.Length == 0 || (r.DisplayReference + " " + r.Party + " " + r.Employee).IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0)))
            {
                string status = OperationStateText(row);
                // Only the time is shown because every loaded row belongs to the picked day. The
                // Tag keeps the DailyOperation for OpenDetailsAsync.
                int index = grid.Rows.Add(DailyOperationsReadSession.KindText(row.Kind, english), row.DisplayReference, row.Date.ToString("HH:mm:ss"), row.Party, row.Amount, row.Employee, status);
                grid.Rows[index].Tag = row;
            }
            // The details button is enabled only when no details dialog is pending and at least
            // one row is visible.
            details.Enabled = !detailsPending && grid.Rows.Count > 0;
            // Shows visible against loaded rows, for example "Results: 3 of 12" when the filters
            // hide nine.
            matchCount.Text = T("النتائج: ", "Results: ") + grid.Rows.Count.ToString("N0") + T(" من ", " of ") + rows.Count.ToString("N0");
            matchCount.AccessibleName = matchCount.Text;
        }

        /// <summary>
        /// For vouchers, Status holds the voucher type. Arabic text comes from
        /// VoucherTableProjection.TypeDisplay and English text from a case-insensitive switch, and
        /// unknown codes pass through unchanged. For other kinds, English shows Status as is, while
        /// Arabic gives Saved and Issued one shared label, Cancelled another, and any other value
        /// unchanged.
        /// </summary>
        private string OperationStateText(DailyOperation item)
        {
            if (item.Kind == "Voucher")
            {
                if (!english) return VoucherTableProjection.TypeDisplay(item.Status);
                switch ((item.Status ?? string.Empty).ToUpperInvariant())
                {
                    case "RECEIPTINTERNAL": return "Internal receipt";
                    case "RECEIPTEXTERNAL": return "External receipt";
                    case "RECEIPTMULTI": return "Multi-account receipt";
                    case "PAYMENTINTERNAL": return "Internal payment";
                    case "PAYMENTEXTERNAL": return "External payment";
                    case "PAYMENTMULTI": return "Multi-account payment";
                    default: return item.Status;
                }
            }
            if (english) return item.Status;
            return item.Status == "Saved" || item.Status == "Issued" ? "محفوظة" : item.Status == "Cancelled" ? "ملغاة" : item.Status;
        }

        private bool MatchesOperationType(string kind)
        {
            switch (operationType.SelectedIndex)
            {
                // Both Sale and CommercialSale count as sales.
                case 1: return kind == "Sale" || kind == "CommercialSale";
                case 2: return kind == "Purchase";
                case 3: return kind == "Voucher";
                default: return true;
            }
        }
        /// <summary>
        /// Reads the lines of the current row's document and shows them modally. CanRead is checked
        /// before and after the await, and the captured session must still be the form's session
        /// afterwards.
        /// </summary>
        private async Task OpenDetailsAsync()
        {
            if (IsDisposed || Disposing || detailsPending || grid.CurrentRow == null || session == null) return;
            var item = grid.CurrentRow.Tag as DailyOperation;
            DailyOperationsReadSession captured = session;
            if (item == null || !captured.CanRead(item.Kind)) return;
            // Set before the first await, so a second click or double-click during the read
            // returns at the guard.
            detailsPending = true;
            details.Enabled = false;
            using (var read = new CancellationTokenSource())
            {
                // Published so ReloadAsync, a session change or disposal can cancel this read.
                detailCancellation = read;
                try
                {
                    // The table stays alive until the dialog closes, because the print preview
                    // reads it while the view is open.
                    using (DataTable table = await captured.ReadLinesAsync(item, english, read.Token))
                    {
                if (IsDisposed || Disposing || read.IsCancellationRequested || !captured.CanRead(item.Kind) || session != captured) return;
                // An empty result only sets the status text and opens no dialog.
                if (table.Rows.Count == 0) { status.Text = T("لا توجد تفاصيل موثقة لهذا المستند.", "No documented lines for this document."); return; }
                string title = DailyOperationsReadSession.KindText(item.Kind, english) + " — " + item.DisplayReference;
                string subtitle = item.Party + " | " + item.Date.ToString("yyyy-MM-dd HH:mm") + " | " + T("مبلغ المستند: ", "Document amount: ") + item.Amount.ToString("N2") + " | " + OperationStateText(item) + " | " + T("العملة: غير موثقة في هذا العرض", "Currency: unverified in this view");
                using (Form view = CreateDetailsView(title, subtitle, table))
                {
                    // Finds the button that DailyOperationDetailsForm creates under this name.
                    // Single throws unless exactly one matches, and the general catch below
                    // reports that.
                    var print = view.Controls.Find("dailyPrintDocument", false).OfType<AntdUI.Button>().Single();
                    // Evaluated anew on every call, so the print preview and the lifetime guard
                    // see a later cancellation, session change or loss of read permission.
                    Func<bool> documentCurrent = () => !IsDisposed && !Disposing && !view.IsDisposed && !read.IsCancellationRequested && captured.CanRead(item.Kind) && session == captured;
                    print.Click += (s, e) => { if (documentCurrent()) { DataTablePrintPreview.ShowWithOptions(view, title, item.Date.ToString("yyyy-MM-dd"), table, null, out ReportPrintOptions options, english, subtitle, documentCurrent); } };
                    using (var viewLifetime = new ReportPreviewLifetime(view, documentCurrent))
                    {
                        if (viewLifetime.CanUse)
                        {
                            ScreenModeSettings.ApplyOpeningPreference(view, this);
                            // Modal. The rest of this method, including the finally, runs only
                            // after the view closes.
                            view.ShowDialog(this);
                        }
                    }
                }
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception exception)
                {
                    if (!IsDisposed && !Disposing && !read.IsCancellationRequested && session == captured && captured.IsCurrent)
                    {
                        status.Text = T("تعذر قراءة المستند؛ أعد تحديث السجل.", "Could not read document; refresh operations.");
                        AppDiagnostics.Log("DailyOperationDetails", exception);
                    }
                }
                finally { if (detailCancellation == read) detailCancellation = null; detailsPending = false; if (!IsDisposed && !Disposing) details.Enabled = grid.Rows.Count > 0; }
            }
        }

        /// <summary>
        /// Internal so the self-test can build the view without loading or showing anything.
        /// </summary>
        internal Form CreateDetailsView(string title, string subtitle, DataTable table)
        {
            return new DailyOperationDetailsForm(title, subtitle, table, english);
        }
    }

    /// <summary>
    /// Read-only view of one document's lines: a header with title and subtitle, a grid bound to
    /// the given table and a bottom button named "dailyPrintDocument". The button gets no click
    /// handler here; the owning form attaches the print action.
    /// </summary>
    internal sealed class DailyOperationDetailsForm : Form
    {
        internal DailyOperationDetailsForm(string title, string subtitle, DataTable table, bool english)
        {
            // A null table throws before any control is created.
            if (table == null) throw new ArgumentNullException("table");
            Text = title;
            Size = new Size(1000, 700);
            MinimumSize = new Size(700, 450);
            StartPosition = FormStartPosition.CenterParent;
            try
            {
                var grid = new DataGridView { Name = "dailyOperationDetailsGrid", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, DataSource = table, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells };
                var header = new Panel { Name = "dailyOperationDetailsHeader", Dock = DockStyle.Top, Height = 80, BackColor = ScreenChrome.HeaderBackground };
                var titleLabel = new Label { Name = "dailyOperationDetailsTitle", Text = title, Dock = DockStyle.None };
                var subtitleLabel = new Label { Name = "dailyOperationDetailsSubtitle", Text = subtitle, Dock = DockStyle.None };
                header.Controls.Add(subtitleLabel);
                header.Controls.Add(titleLabel);
                var print = DesktopComponents.Action("dailyPrintDocument", english ? "Print preview" : "معاينة الطباعة", AppIcon.Print);
                print.Dock = DockStyle.Bottom;
                Controls.Add(grid);
                Controls.Add(print);
                Controls.Add(header);
                UiTheme.Apply(this);
                UiDirection.Apply(this, english);
                RightToLeftLayout = !english;
                print.Text = english ? "Print preview" : "معاينة الطباعة";
                print.AccessibleName = print.Text;
                ScreenChrome.Relayout(header);
                // Widens and wraps the first column. The guard covers a table with no columns.
                if (grid.Columns.Count > 0)
                {
                    grid.Columns[0].FillWeight = 230;
                    grid.Columns[0].MinimumWidth = 200;
                    grid.Columns[0].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
                }
            }
            catch
            {
                // Disposes the half-built form before rethrowing, since the caller never receives
                // the instance.
                Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Checks that the details grid leaves both its visible rows and the print-source DataTable
    /// intact when Delete is pressed, in light and dark themes for both languages, without showing
    /// a form.
    /// </summary>
    internal static class DailyOperationDetailsSelfTests
    {
        internal static void Run()
        {
            // Runs the control case first. It proves the simulated Delete does remove a row when
            // deletion is allowed, so a later pass means something.
            VerifyDeleteProbe();
            // The theme setting is changed per case and restored in the finally.
            string original = Properties.Setings.Default.ThemeMode;
            int cases = 0;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    foreach (bool english in new[] { false, true })
                    {
                        Properties.Setings.Default.ThemeMode = theme;
                        // The owner is never shown, so Shown never fires, ReloadAsync never runs
                        // and session stays null, which is checked below.
                        using (var owner = new DailyOperationsForm(english))
                        using (DataTable source = Rows())
                        using (Form view = owner.CreateDetailsView("QA document", "QA read-only details", source))
                        {
                            var grid = view.Controls.OfType<DataGridView>().Single();
                            BindHidden(view, grid);
                            bool keyHandled = DeleteSelectedRow(grid);
                            Console.WriteLine("Daily details Delete: theme=" + theme + "; english=" + english + "; gridRows=" + grid.Rows.Count + "; sourceRows=" + source.Rows.Count + "; allowDelete=" + grid.AllowUserToDeleteRows + "; keyHandled=" + keyHandled);
                            // Expects two rows in both grid and table, no row marked Deleted, the
                            // first item and its quantity unchanged, and line totals of 12.50 + 20
                            // = 32.50.
                            if (grid.Rows.Count != 2 || source.Rows.Count != 2 || source.Rows.Cast<DataRow>().Any(row => row.RowState == DataRowState.Deleted) || (string)source.Rows[0][0] != "باراسيتامول 500 mg" || (decimal)source.Rows[0][1] != 1.25m || source.Rows.Cast<DataRow>().Sum(row => (decimal)row[2]) != 32.50m) throw new InvalidOperationException("Read-only daily details allowed Delete to change visible rows or the print-source data.");
                            // Reads the private session field by reflection to confirm that no
                            // load started.
                            if (!grid.ReadOnly || grid.AllowUserToAddRows || view.Visible || owner.Visible || typeof(DailyOperationsForm).GetField("session", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(owner) != null) throw new InvalidOperationException("Daily detail component verifier entered a displayed or database-backed flow.");
                            cases++;
                        }
                    }
                }
                // After all four theme and language cases pass, cases is 4.
                Console.WriteLine("PASS daily detail row protection: " + cases + " theme/direction cases; real grid Delete handling preserves both visible rows and print-source values; positive delete control; forms never shown, no desktop input, SQL or authentication.");
            }
            finally
            {
                Properties.Setings.Default.ThemeMode = original;
                using (var restore = new Form()) UiTheme.Apply(restore);
            }
        }
        private static DataTable Rows()
        {
            // Two fixed lines with decimal columns, so the casts in the checks succeed and the
            // totals add up to 32.50.
            var table = new DataTable("DailyDetails");
            table.Columns.Add("Item"); table.Columns.Add("Quantity", typeof(decimal)); table.Columns.Add("Line total", typeof(decimal));
            table.Rows.Add("باراسيتامول 500 mg", 1.25m, 12.50m);
            table.Rows.Add("Amoxicillin 250 mg", 2m, 20m);
            return table;
        }
        /// <summary>
        /// A fresh BindingContext and forcing handle creation make the grid bind its DataSource
        /// while the form stays hidden. It then demands exactly two bound rows.
        /// </summary>
        private static void BindHidden(Form form, DataGridView grid) { form.BindingContext = new BindingContext(); grid.BindingContext = form.BindingContext; _ = grid.Handle; if (form.Visible || grid.Rows.Count != 2) throw new InvalidOperationException("Owned hidden grid fixture did not bind exactly two rows."); }
        /// <summary>
        /// Makes the first row current and selected, then calls the grid's non-public
        /// ProcessDataGridViewKey with Delete through reflection, returning whether the key was
        /// handled.
        /// </summary>
        private static bool DeleteSelectedRow(DataGridView grid) { grid.ClearSelection(); grid.CurrentCell = grid.Rows[0].Cells[0]; grid.Rows[0].Selected = true; return (bool)typeof(DataGridView).GetMethod("ProcessDataGridViewKey", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(grid, new object[] { new KeyEventArgs(Keys.Delete) }); }
        /// <summary>
        /// Uses the same bound fixture but with AllowUserToDeleteRows true and full-row selection,
        /// and expects the table to drop from two rows to one.
        /// </summary>
        private static void VerifyDeleteProbe()
        {
            using (var owner = new Form())
            using (DataTable table = Rows())
            using (var grid = new DataGridView { ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect, DataSource = table })
            {
                owner.Controls.Add(grid);
                BindHidden(owner, grid);
                DeleteSelectedRow(grid);
                if (table.Rows.Count != 1) throw new InvalidOperationException("Delete control did not exercise bound-row deletion; regression result would be inconclusive.");
            }
        }
    }
}
