/*
 * Shows, read-only, the inventory movements that a read session flags for review, and reports how
 * many there are. The constructor builds and themes the header, status label, grid card and
 * footer. In preview mode it fills the grid with a fixed sample table; otherwise it wires form
 * load, refresh, close and user-session changes to the live read. LoadIssues creates a read
 * session or reuses the cached one, awaits its result with a cancellation token, and binds the
 * result only if the form still exists and no newer read has started. CancelRead bumps a
 * generation counter so that late results are dropped. The status is kept in its Arabic form with
 * its count and success flag, so ApplyPresentation can show it again in the other language after a
 * direction change.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;
using Button = AntdUI.Button;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;

namespace telvitia
{
    /// <summary>
    /// Every child control is looked up by the Name given in BuildLayout, so renaming a control
    /// there breaks the casts and lookups in the other methods.
    /// </summary>
    internal sealed class InventoryIntegrityForm : Form
    {
        /// <summary>
        /// The columns come from the bound DataTable, so each column Name is an Arabic column name,
        /// and that name is both the lookup key and the source of the translated header text.
        /// </summary>
        private readonly DataGridView grid = new DataGridView
        {
            Name = "inventoryIntegrityGrid", AccessibleName = "حركات المخزون التي تحتاج مراجعة"
        };

        private readonly Label status = new Label { Name = "inventoryIntegrityStatus" };
        /// <summary>
        /// When true, the database is never read: the grid shows CreatePreviewIssues and LoadIssues
        /// only sets a status message.
        /// </summary>
        private readonly bool previewMode;
        private bool leftToRight;
        /// <summary>
        /// The last status text in its untranslated form, replayed by ApplyPresentation;
        /// statusCount is non-null only when this text is a format template.
        /// </summary>
        private string statusArabic;
        private bool? statusSuccess;
        private int? statusCount;
        /// <summary>
        /// Created on the first live load and reused by later reloads; a user-session change sets
        /// it to null so that the next load creates a new one.
        /// </summary>
        private InventoryIntegrityReadSession readSession;
        /// <summary>
        /// Token source of the read in flight, or null; CancelRead cancels and disposes it.
        /// </summary>
        private System.Threading.CancellationTokenSource readCancellation;
        /// <summary>
        /// Incremented by every CancelRead; a load remembers the value it started with and discards
        /// its outcome once the two differ.
        /// </summary>
        private int readGeneration;

        internal InventoryIntegrityForm() : this(false) { }

        internal InventoryIntegrityForm(bool previewMode)
        {
            this.previewMode = previewMode;
            leftToRight = UiDirection.IsLeftToRight;
            Text = "فحص مطابقة المخزون";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(760, 520);
            Size = new Size(940, 620);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;

            // Must run before the lookup below, because the header panel only exists in Controls
            // after BuildLayout.
            BuildLayout();
            Controls["inventoryIntegrityHeader"].Resize += (sender, args) => LayoutHeader();
            UiTheme.Apply(this);
            if (previewMode)
            {
                // UiTheme.Apply may add a control named "__UiStatusStrip"; in preview mode it is
                // removed and disposed before the custom visuals are applied.
                Control stripBeforeCustomVisuals = Controls["__UiStatusStrip"];
                if (stripBeforeCustomVisuals != null)
                {
                    Controls.Remove(stripBeforeCustomVisuals);
                    stripBeforeCustomVisuals.Dispose();
                }
            }
            ApplyVisualChrome();
            grid.DataBindingComplete += (sender, args) => ApplyGridPresentation();
            // Only in left-to-right mode, values in the "الحالة" column are translated at display
            // time; the bound table keeps the Arabic text. Header cells (index -1) and null values
            // are skipped.
            grid.CellFormatting += (sender, args) =>
            {
                if (!leftToRight || args.RowIndex < 0 || args.ColumnIndex < 0 ||
                    grid.Columns[args.ColumnIndex].Name != "الحالة" || args.Value == null)
                {
                    return;
                }
                args.Value = Localize(Convert.ToString(args.Value));
                args.FormattingApplied = true;
            };
            if (previewMode) grid.DataSource = CreatePreviewIssues();
            ApplyPresentation(leftToRight);
            if (!previewMode)
            {
                // Closing or disposing the form cancels a pending read, so a late result cannot
                // touch disposed controls.
                Load += (sender, args) => LoadIssues();
                FormClosed += (sender, args) => CancelRead();
                Disposed += (sender, args) => CancelRead();
                // On a user-session change, the pending read is cancelled, the cached session and
                // the grid are cleared, and the user is told to reload.
                UiSessionSubscription.Attach(this, () =>
                {
                    CancelRead();
                    readSession = null;
                    grid.DataSource = null;
                    SetStatus("تغيرت جلسة المستخدم. أعد تحميل القائمة.", false);
                });
            }
            else
            {
                // A null success flag gives a neutral status, neither success nor failure.
                SetStatus("معاينة واجهة القراءة فقط؛ لم يُنفذ فحص على قاعدة البيانات.", null);
            }
        }

        private string Localize(string arabic)
        {
            // Text is translated only for left-to-right; right-to-left shows the Arabic source
            // unchanged.
            return leftToRight ? UiLanguageCatalog.Translate(arabic) : arabic;
        }

        /// <summary>
        /// Clears statusCount so that a later replay goes through this method and not the count
        /// template.
        /// </summary>
        private void SetStatus(string arabic, bool? success)
        {
            statusArabic = arabic;
            statusCount = null;
            statusSuccess = success;
            string localized = Localize(arabic);
            UiTheme.SetStatus(status, localized, success);
            status.AccessibleName = localized;
            status.BackColor = UiTheme.Background;
        }

        /// <summary>
        /// The template is translated first and formatted afterwards, so any translation must keep
        /// the {0} placeholder; with count 2 the placeholder becomes "2".
        /// </summary>
        private void SetCountStatus(string arabicTemplate, int count, bool? success)
        {
            statusArabic = arabicTemplate;
            statusCount = count;
            statusSuccess = success;
            string localized = string.Format(Localize(arabicTemplate), count);
            UiTheme.SetStatus(status, localized, success);
            status.AccessibleName = localized;
            status.BackColor = UiTheme.Background;
        }

        /// <summary>
        /// Can be called again with a new direction: it re-translates every label from its Arabic
        /// source, mirrors the controls, lays out the header and footer again and replays the
        /// stored status.
        /// </summary>
        internal void ApplyPresentation(bool useLeftToRight)
        {
            leftToRight = useLeftToRight;
            grid.Tag = UiTheme.PreserveLocalizedCustomGridColumns;
            Text = Localize("فحص مطابقة المخزون");
            Panel header = (Panel)Controls["inventoryIntegrityHeader"];
            header.Controls["inventoryIntegrityTitle"].Text = Text;
            header.Controls["inventoryIntegritySubtitle"].Text = Localize("قراءة فقط دون تعديل.");
            header.Controls["inventoryIntegritySubtitle"].AccessibleDescription = Localize(
                "فحص قراءة فقط: يراجع تسلسل حركات الصنف ومطابقة الرصيد الحالي مع آخر حركة مسجلة.");
            Panel actions = (Panel)Controls["inventoryIntegrityActions"];
            Button refresh = (Button)actions.Controls["refreshInventoryIntegrity"];
            Button close = (Button)actions.Controls["closeInventoryIntegrity"];
            refresh.Text = Localize("إعادة الفحص");
            close.Text = Localize("إغلاق");
            refresh.AccessibleName = Localize("إعادة فحص مطابقة المخزون");
            close.AccessibleName = Localize("إغلاق فحص مطابقة المخزون");
            status.AccessibleName = Localize("نتيجة فحص مطابقة المخزون");
            grid.AccessibleName = Localize("حركات المخزون التي تحتاج مراجعة");
            UiDirection.Apply(this, leftToRight);
            ApplyGridPresentation();
            LayoutFooter(actions, refresh, close);
            LayoutHeader();
            ApplyVisualChrome();
            // Replaying stores the same three values again, so repeated calls leave the status
            // state unchanged.
            if (statusArabic != null)
            {
                if (statusCount.HasValue) SetCountStatus(statusArabic, statusCount.Value, statusSuccess);
                else SetStatus(statusArabic, statusSuccess);
            }
            grid.Invalidate();
        }

        /// <summary>
        /// Header text is always rebuilt from column.Name, which stays Arabic, so switching
        /// direction back and forth does not translate an already translated header.
        /// </summary>
        private void ApplyGridPresentation()
        {
            UiDirection.Apply(grid, leftToRight);
            foreach (DataGridViewColumn column in grid.Columns)
                column.HeaderText = Localize(column.Name);
            ConfigureGridColumns();
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            // A fixed 60-pixel header height, with resizing disabled, leaves room for translated
            // headers that are longer than the Arabic ones.
            grid.ColumnHeadersHeight = 60;
        }

        /// <summary>
        /// Sample rows for preview mode only; the first row has balances 8 before, 28 after and 31
        /// current, and each row carries one of two different status texts.
        /// </summary>
        private static DataTable CreatePreviewIssues()
        {
            DataTable table = new DataTable();
            table.Columns.Add("الصنف", typeof(string));
            table.Columns.Add("الشركة", typeof(string));
            table.Columns.Add("رقم الحركة", typeof(int));
            table.Columns.Add("تاريخ الحركة", typeof(DateTime));
            table.Columns.Add("المصدر", typeof(string));
            table.Columns.Add("رقم المرجع", typeof(string));
            table.Columns.Add("الرصيد قبل", typeof(int));
            table.Columns.Add("الرصيد بعد", typeof(int));
            table.Columns.Add("الرصيد الحالي", typeof(int));
            table.Columns.Add("الحالة", typeof(string));
            table.Rows.Add("Amoxicillin 250 mg", "Global Pharma", 8325, new DateTime(2026, 9, 22),
                "PurchaseInvoice", "PUR-781", 8, 28, 31, "تسلسل الحركات غير متصل");
            table.Rows.Add("باراسيتامول 500 mg", "شركة الدواء", 8341, new DateTime(2026, 9, 23),
                "SalesInvoice", "INV-1042", 24, 20, 18, "الرصيد الحالي لا يطابق آخر حركة");
            return table;
        }

        private void ConfigureGridColumns()
        {
            foreach (DataGridViewColumn column in grid.Columns)
            {
                // "N0" shows whole numbers with group separators, for example 8325 as "8,325"
                // under a culture that groups with commas.
                if (column.ValueType == typeof(decimal) || column.ValueType == typeof(int))
                    column.DefaultCellStyle.Format = "N0";
                if (column.ValueType == typeof(DateTime))
                    column.DefaultCellStyle.Format = "yyyy/MM/dd";
                if (column.Name == "الحالة") column.FillWeight = 170;
                if (column.Name == "الصنف") column.FillWeight = 155;
            }
            if (grid.Columns.Contains("الحالة"))
            {
                // Moves the status column to the second display position; Math.Min keeps the index
                // at 0 when the grid has only one column.
                grid.Columns["الحالة"].DisplayIndex = Math.Min(1, grid.Columns.Count - 1);
                grid.Columns["الحالة"].MinimumWidth = 300;
                // With AutoSizeMode None, the grid's Fill mode does not resize this column, so it
                // stays 300 pixels wide.
                grid.Columns["الحالة"].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                grid.Columns["الحالة"].Width = 300;
            }
            if (grid.Columns.Contains("الصنف"))
            {
                grid.Columns["الصنف"].MinimumWidth = 200;
                grid.Columns["الصنف"].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                grid.Columns["الصنف"].Width = 200;
            }
        }

        /// <summary>
        /// Docking is resolved from the last added control backwards. The header, added last, takes
        /// the top edge first, then the actions panel takes the bottom, the status label sits under
        /// the header, and the grid card fills what remains.
        /// </summary>
        private void BuildLayout()
        {
            Panel header = new Panel
            {
                Name = "inventoryIntegrityHeader", Dock = DockStyle.Top, Height = 82,
                Padding = new Padding(22, 12, 22, 10), BackColor = UiTheme.Background
            };
            Label title = new Label
            {
                Name = "inventoryIntegrityTitle", Dock = DockStyle.Top, Height = 34,
                Text = "فحص مطابقة المخزون", TextAlign = ContentAlignment.MiddleRight,
                Font = AppFonts.Create(16, FontStyle.Bold)
            };
            Label subtitle = new Label
            {
                Name = "inventoryIntegritySubtitle", Dock = DockStyle.Fill,
                Text = "قراءة فقط دون تعديل.", TextAlign = ContentAlignment.MiddleRight
            };
            header.Controls.Add(subtitle);
            // The title is added after the subtitle so it docks at the top first, and the
            // Fill-docked subtitle takes the rest of the header.
            header.Controls.Add(title);

            Panel actions = new Panel
            {
                Name = "inventoryIntegrityActions", Dock = DockStyle.Bottom, Height = 64,
                BackColor = UiTheme.Background
            };
            Button refresh = DesktopComponents.Action(
                "refreshInventoryIntegrity", "إعادة الفحص", AppIcon.Refresh, false);
            refresh.AccessibleName = "إعادة فحص مطابقة المخزون";
            refresh.Size = new Size(160, 44);
            // Refresh goes through LoadIssues, which first cancels any read still running.
            refresh.Click += (sender, args) => LoadIssues();
            Button close = DesktopComponents.Action(
                "closeInventoryIntegrity", "إغلاق", AppIcon.Close, false);
            close.AccessibleName = "إغلاق فحص مطابقة المخزون";
            close.Size = new Size(118, 44);
            close.Click += (sender, args) => Close();
            actions.Controls.Add(refresh);
            actions.Controls.Add(close);
            actions.Resize += (sender, args) => LayoutFooter(actions, refresh, close);

            status.Dock = DockStyle.Top;
            status.AccessibleRole = AccessibleRole.StatusBar;
            status.Height = 42;
            status.Padding = new Padding(24, 4, 24, 4);
            status.TextAlign = ContentAlignment.MiddleRight;
            status.AccessibleName = "نتيجة فحص مطابقة المخزون";
            AntdUI.Panel gridCard = DesktopComponents.Card("inventoryIntegrityGridCard");
            gridCard.Dock = DockStyle.Fill;
            gridCard.Padding = new Padding(12);
            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            // Cells cannot be edited and rows cannot be added or deleted, but users may reorder
            // columns.
            grid.AllowUserToOrderColumns = true;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.RowHeadersVisible = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            gridCard.Controls.Add(grid);
            Controls.Add(gridCard);
            Controls.Add(status);
            Controls.Add(actions);
            Controls.Add(header);
            // The text passed here is the grid's empty-state message, for when the scan finds no
            // rows.
            UiTheme.ApplyDataGridQuality(grid, "لا توجد فروقات في تسلسل الحركات أو الرصيد الحالي");
            AntdThemeAdapter.Apply(gridCard);
            LayoutFooter(actions, refresh, close);
        }

        /// <summary>
        /// Runs both in the constructor and in ApplyPresentation, so colors follow the current
        /// theme after a direction change.
        /// </summary>
        private void ApplyVisualChrome()
        {
            Panel header = (Panel)Controls["inventoryIntegrityHeader"];
            Panel footer = (Panel)Controls["inventoryIntegrityActions"];
            Control strip = Controls["__UiStatusStrip"];
            // Moving the strip to the last child index makes it dock before the other panels, so
            // it takes the outer edge.
            if (strip != null) Controls.SetChildIndex(strip, Controls.Count - 1);
            header.BackColor = UiTheme.Background;
            Label title = (Label)header.Controls["inventoryIntegrityTitle"];
            Label subtitle = (Label)header.Controls["inventoryIntegritySubtitle"];
            title.BackColor = UiTheme.Background;
            title.ForeColor = UiTheme.Text;
            subtitle.BackColor = UiTheme.Background;
            subtitle.ForeColor = UiTheme.MutedText;
            status.BackColor = UiTheme.Background;
            status.ForeColor = UiTheme.MutedText;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = UiTheme.Primary;
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.White;
            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.HeaderCell.Style.SelectionBackColor = UiTheme.Primary;
                column.HeaderCell.Style.SelectionForeColor = Color.White;
            }
            footer.BackColor = UiTheme.Background;
            AntdThemeAdapter.Apply((AntdUI.Panel)Controls["inventoryIntegrityGridCard"]);
            foreach (object item in footer.Controls)
                DesktopComponents.StyleOutlinedFooterAction((Button)item, false);
        }

        private void LayoutHeader()
        {
            ScreenChrome.Relayout((Panel)Controls["inventoryIntegrityHeader"]);
        }

        /// <summary>
        /// Left-to-right places refresh at x=22 and close 12 pixels after it. Right-to-left mirrors
        /// this: with a footer 900 wide and refresh 160 wide, refresh starts at 900-22-160=718 and
        /// close at 718-118-12=588. A top of 10 centers the 44-pixel buttons in the 64-pixel
        /// footer.
        /// </summary>
        private void LayoutFooter(Panel footer, Button refresh, Button close)
        {
            int left = leftToRight ? 22 : footer.ClientSize.Width - 22 - refresh.Width;
            refresh.SetBounds(left, 10, refresh.Width, 44);
            left += leftToRight ? refresh.Width + 12 : -close.Width - 12;
            close.SetBounds(left, 10, close.Width, 44);
        }

        /// <summary>
        /// An async void handler, so every exception from the read is caught inside this method
        /// rather than passed back to the caller.
        /// </summary>
        private async void LoadIssues()
        {
            if (previewMode)
            {
                SetStatus("المعاينة للعرض فقط؛ لم يُنفذ فحص على قاعدة البيانات.", null);
                return;
            }
            // CancelRead runs before the generation is captured, so this load owns the new
            // generation value.
            CancelRead();
            int generation = readGeneration;
            System.Threading.CancellationTokenSource cancellation =
                new System.Threading.CancellationTokenSource();
            readCancellation = cancellation;
            grid.DataSource = null;
            SetStatus("جارٍ فحص تسلسل حركات المخزون...", null);
            try
            {
                InventoryIntegrityReadSession session = readSession ??
                    (readSession = ApplicationServices.CreateInventoryIntegrityReadSession());
                OperationalReportResult issues = await session.LoadAsync(cancellation.Token);
                // After the await, the form may have been disposed, or another load or cancel may
                // have started; in either case the result is dropped.
                if (IsDisposed || Disposing || generation != readGeneration) return;
                // Called after the result arrives and before binding; if it throws, the catch
                // block reports a failure and nothing is bound.
                session.EnsureContext();
                DataTable table = InventoryStockPresentation.ToTable(issues);
                grid.DataSource = table;
                // Reapplies localized headers and formats to the columns that the new table just
                // created.
                ApplyGridPresentation();
                if (table.Rows.Count == 0)
                {
                    SetStatus("فحص سليم: لا توجد فروقات في الحركات المسجلة أو الرصيد الحالي.", true);
                }
                else
                {
                    SetCountStatus("توجد {0} حركات تحتاج مراجعة. لم تُعدّل أي كمية تلقائياً.",
                        table.Rows.Count, false);
                }
            }
            catch (Exception ex)
            {
                // Cancelled, disposed or superseded runs end silently, so only the current read
                // can report an error.
                if (ex is OperationCanceledException || IsDisposed || Disposing ||
                    generation != readGeneration) return;
                ApplyLoadFailure();
                UiTheme.ShowOperationIssue(this, Localize("فحص مطابقة المخزون"), ex, leftToRight,
                    status);
            }
        }

        private void CancelRead()
        {
            // The counter is incremented even when no read is pending, so any load already past
            // its await is still marked as superseded.
            readGeneration++;
            System.Threading.CancellationTokenSource cancellation = readCancellation;
            // The field is cleared before Cancel and Dispose, so it never refers to a disposed
            // token source.
            readCancellation = null;
            if (cancellation == null) return;
            cancellation.Cancel();
            cancellation.Dispose();
        }

        private void ApplyLoadFailure()
        {
            // The message is chosen by whether the grid currently contains rows.
            SetStatus(grid.Rows.Count > 0
                    ? "تعذر إكمال الفحص. النتائج المعروضة سابقة؛ أعد الفحص بعد التحقق من الاتصال."
                    : "تعذر إكمال الفحص. تحقق من الاتصال ثم أعد المحاولة.", false);
        }
    }
}
