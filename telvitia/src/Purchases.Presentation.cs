/*
 * Lays out the purchases screen in Arabic or English. It relabels the screen, sets its direction
 * and sizes the cart grid by hand. ApplyPresentation sets every caption through Present, mirrors
 * controls to match presentationLeftToRight and wires each free-text picker to
 * ApplyContentDirection. That method lets each picker follow the script of its own first typed
 * character, with the shared changingContentDirection flag stopping re-entry from TextChanged.
 * ApplyPurchaseGridSizing turns fill weights into fixed pixel widths and hides the diagnostic
 * columns when space runs short. ProcessCmdKey maps the shortcut profile onto focus moves, quick
 * search and printing.
 */
using AntdUI;
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Button = AntdUI.Button;
using Form = System.Windows.Forms.Form;
using Message = System.Windows.Forms.Message;
using Panel = AntdUI.Panel;

namespace telvitia
{
    public partial class Purchases : Form, ICommerceShortcutHints
    {
        private void ApplyPresentation()
        {
            // The window caption and the page title share one string, so both change together.
            Text = Present("المشتريات");
            lblPurchasesTitle.Text = Present("المشتريات");
            lblPurchasesSubtitle.Text = Present("إضافة فواتير الموردين وتحديث المخزون");
            lblTabCart.Text = Present("الفاتورة الحالية");
            lblTabHistory.Text = Present("سجل فواتير المشتريات");
            lblHistoryTitle.Text = Present("سجل فواتير المشتريات");
            lblHistorySubtitle.Text = Present("انقر مرتين على أي فاتورة لعرض الأصناف والتواريخ");
            lblCartTitle.Text = Present("بنود المشتريات — استخدم زر إزالة لحذف الصنف");
            lblSidebarTitle.Text = Present("الإدخال السريع");
            lblSupplier.Text = Present("المورد");
            lblBarcode.Text = Present("الباركود");
            lblProductSection.Text = Present("بحث الأصناف (F3)");
            lblQuantity.Text = Present("الكمية");
            lblProdDate.Text = Present("تاريخ الإنتاج");
            lblExpDate.Text = Present("تاريخ الانتهاء");
            lblCashier.Text = Present("الموظف");
            lblNotes.Text = Present("ملاحظات");
            lblStockInfo.Text = Present("المخزون الحالي — اختر صنفاً أولاً");
            ConfigurePurchaseAction(btnAddToPurchase, "إضافة للقائمة", "إضافة الصنف إلى فاتورة الشراء", AppIcon.Add);
            ConfigurePurchaseAction(btnConfirmPurchase, "اعتماد بيانات المشتريات", "اعتماد فاتورة الشراء", AppIcon.Confirm);
            ConfigurePurchaseAction(btnBackToPurchase, "العودة", "العودة إلى فاتورة المشتريات", AppIcon.Back);
            ConfigurePurchaseAction(btnSaveOnly, "حفظ فقط", "حفظ فاتورة المشتريات", AppIcon.Save);
            ConfigurePurchaseAction(btnPreviewPrint, "طباعة كاشير", "حفظ وطباعة إيصال المشتريات", AppIcon.Print);
            ConfigurePurchaseAction(btnPrintA4, "طباعة A4", "حفظ وطباعة فاتورة A4", AppIcon.Print);
            ConfigurePurchaseAction(btnClearPurchase, "مسح القائمة", "مسح فاتورة المشتريات", AppIcon.Refresh);
            ConfigurePurchaseAction(btnBack, "رجوع", "إغلاق شاشة المشتريات", AppIcon.Back);
            // These three buttons are looked up by name through the whole control tree, and each
            // is configured only if it exists, so the form still works when they are absent.
            var savePurchaseValidatedPdf = Controls.Find("btnSavePdf", true).OfType<Button>().FirstOrDefault();
            if (savePurchaseValidatedPdf != null) ConfigurePurchaseAction(savePurchaseValidatedPdf, "حفظ PDF", "حفظ فاتورة المشتريات PDF", AppIcon.Save);
            var previewPurchaseHistory = Controls.Find("btnPreviewPurchaseHistory", true).OfType<Button>().FirstOrDefault();
            if (previewPurchaseHistory != null) ConfigurePurchaseAction(previewPurchaseHistory, "معاينة الفاتورة", "معاينة فاتورة المشتريات المحددة", AppIcon.Search);
            var cancelPurchaseHistory = Controls.Find("btnCancelPurchaseHistory", true).OfType<Button>().FirstOrDefault();
            if (cancelPurchaseHistory != null) ConfigurePurchaseAction(cancelPurchaseHistory, "إلغاء الفاتورة", "إلغاء فاتورة المشتريات المحددة", AppIcon.Close);
            // Mirroring runs after captions and icons are set. The label loop below then realigns
            // the labels it lists, overriding whatever alignment the mirroring left on them.
            UiDirection.Apply(this, presentationLeftToRight);
            CommerceWorkspaceTheme.ApplyCommerceShortcutHints(this);
            // RightToLeftLayout mirrors the form's child placement only when RightToLeft is on, so
            // the two settings must agree with presentationLeftToRight.
            RightToLeftLayout = !presentationLeftToRight;
            foreach (var label in new[]
            {
                lblPurchasesTitle, lblPurchasesSubtitle, lblHistoryTitle, lblHistorySubtitle,
                lblCartTitle, lblSidebarTitle, lblSupplier, lblBarcode,
                lblProductSection, lblQuantity, lblProdDate, lblExpDate,
                lblCashier, lblNotes, lblStockInfo, PriceBDLabel,
                PriceADLabel, lblPurchaseEmployee, lblPurchaseSupplier, lblPurchaseTiming
            })
                label.TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            // The supplier and employee pickers start out in the screen's direction.
            // RefreshContentDirections below may then switch each one to match the script of its
            // current text.
            cmbSupplier.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            cmbSupplier.TextAlign = presentationLeftToRight ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            MediComboCb.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            SelectEmployee.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            SelectEmployee.TextAlign = presentationLeftToRight ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            UiDirection.ApplyContentDirection(txtPurchaseNotesInput, presentationLeftToRight);
            // Each handler is removed before it is added, so calling ApplyPresentation again never
            // leaves two subscriptions that would run ApplyContentDirection twice per keystroke.
            cmbSupplier.TextChanged -= PurchaseContent_TextChanged;
            cmbSupplier.TextChanged += PurchaseContent_TextChanged;
            MediComboCb.TextChanged -= PurchaseContent_TextChanged;
            MediComboCb.TextChanged += PurchaseContent_TextChanged;
            SelectEmployee.TextChanged -= PurchaseContent_TextChanged;
            SelectEmployee.TextChanged += PurchaseContent_TextChanged;
            RefreshContentDirections();
            UiTheme.ApplyStatusStripPresentation(this, presentationLeftToRight);
            ApplyPurchaseGridPresentation();
            UiTheme.ApplyDataGridQuality(PurchaseHistoryGV, Present("لا توجد فواتير مشتريات محفوظة للعرض حالياً."));
            // In preview mode every action that would change or save the purchase is disabled;
            // navigation buttons stay enabled.
            if (previewMode)
            {
                foreach (var control in new Control[]
                {
                    btnAddToPurchase, btnConfirmPurchase, btnSaveOnly,
                    btnPreviewPrint, btnPrintA4, btnClearPurchase
                })
                    control.Enabled = false;
            }
            // The ready flag is set last, after captions, directions and grid sizing have all been
            // applied.
            purchasesPresentationReady = true;
        }

        /// <summary>
        /// A null button is ignored. The icon is drawn 18 px square at 96 DPI and scaled up, never
        /// down. At 144 DPI, 18*144/96 = 27 px. At 120 DPI, 22.5 rounds to even, giving 22 px. At
        /// 72 DPI the Math.Max keeps 18 px.
        /// </summary>
        private void ConfigurePurchaseAction(Button button, string text, string accessibleName, AppIcon icon)
        {
            if (button == null) return;
            button.Text = Present(text);
            button.AccessibleName = Present(accessibleName);
            button.IconSvg = OutlinedIcons.Svg(icon, !presentationLeftToRight);
            int side = (int)Math.Round(18 * Math.Max(96, ControlDpi.Of(button)) / 96d);
            button.IconSize = new Size(side, side);
            button.IconPosition = presentationLeftToRight ? TAlignMini.Left : TAlignMini.Right;
        }

        /// <summary>
        /// The guard drops TextChanged events raised while ApplyContentDirection is itself
        /// restoring text. Without it, each restore would start another direction change.
        /// </summary>
        private void PurchaseContent_TextChanged(object sender, EventArgs e)
        {
            if (!changingContentDirection)
                ApplyContentDirection(sender as Control);
        }

        /// <summary>
        /// Re-evaluates the three free-text pickers, then re-sizes the cart grid and the history
        /// columns. Call it whenever their text or the available width may have changed.
        /// </summary>
        internal void RefreshContentDirections()
        {
            ApplyContentDirection(cmbSupplier);
            ApplyContentDirection(MediComboCb);
            ApplyContentDirection(SelectEmployee);
            ApplyPurchaseGridSizing();
            ApplyPurchaseHistoryColumnPresentation();
        }

        /// <summary>
        /// Direction comes from the first non-whitespace character. Anything in the U+0600–U+06FF
        /// block means right-to-left, so a name that starts with a Latin letter stays left-to-right
        /// even on the Arabic screen. Empty or all-blank text yields '\0' and falls back to the
        /// screen's direction.
        /// </summary>
        private void ApplyContentDirection(Control control)
        {
            if (control == null) return;
            string value = control.Text ?? string.Empty;
            char first = value.FirstOrDefault(character => !char.IsWhiteSpace(character));
            bool rightToLeft = first >= 0x0600 && first <= 0x06FF
                || first == '\0' && !presentationLeftToRight;
            // For a native ComboBox that already has a handle, the direction switch is posted with
            // BeginInvoke instead of being applied inside the current TextChanged. The return
            // after posting skips the immediate path below.
            if (control is ComboBox nativeCombo && nativeCombo.IsHandleCreated)
            {
                var desired = rightToLeft ? RightToLeft.Yes : RightToLeft.No;
                if (nativeCombo.RightToLeft != desired)
                {
                    // The selection and text are captured now. When the posted call runs, it gives
                    // up if the control is gone or the user has since changed either one, so a
                    // stale switch never overwrites newer input.
                    int selectedIndex = nativeCombo.SelectedIndex;
                    nativeCombo.BeginInvoke(new Action(() =>
                    {
                        if (nativeCombo.IsDisposed || nativeCombo.Disposing
                            || nativeCombo.Text != value || nativeCombo.SelectedIndex != selectedIndex)
                            return;
                        // The flag's previous value is saved and restored rather than cleared, so
                        // a nested call cannot switch the guard off early for an outer one.
                        bool wasChangingContentDirection = changingContentDirection;
                        try
                        {
                            changingContentDirection = true;
                            nativeCombo.RightToLeft = desired;
                            // After the direction change, the saved selection is put back only if
                            // it is still a valid item index, and the text only if it differs.
                            // This keeps the combo showing what the user had.
                            if (selectedIndex >= 0 && selectedIndex < nativeCombo.Items.Count)
                                nativeCombo.SelectedIndex = selectedIndex;
                            if (nativeCombo.Text != value)
                                nativeCombo.Text = value;
                        }
                        finally
                        {
                            changingContentDirection = wasChangingContentDirection;
                        }
                    }));
                    return;
                }
            }
            // This immediate path covers controls without a handle yet and controls that are not
            // native combos. It raises the same guard while restoring the combo's selection and
            // text.
            var contentRightToLeft = rightToLeft ? RightToLeft.Yes : RightToLeft.No;
            if (control.RightToLeft != contentRightToLeft)
            {
                var previousComboBox = control as ComboBox;
                int selectedIndex = previousComboBox == null ? -1 : previousComboBox.SelectedIndex;
                bool wasChangingContentDirection = changingContentDirection;
                try
                {
                    changingContentDirection = true;
                    control.RightToLeft = contentRightToLeft;
                    if (previousComboBox != null && !previousComboBox.IsDisposed)
                    {
                        if (selectedIndex >= 0 && selectedIndex < previousComboBox.Items.Count)
                            previousComboBox.SelectedIndex = selectedIndex;
                        if (previousComboBox.Text != value)
                            previousComboBox.Text = value;
                    }
                }
                finally { changingContentDirection = wasChangingContentDirection; }
            }
            // Text alignment follows the content direction for AntdUI Select and TextBox controls
            // only; other control types keep their own alignment.
            if (control is Select select) select.TextAlign = rightToLeft ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            if (control is TextBox textBox) textBox.TextAlign = rightToLeft ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        }

        /// <summary>
        /// Headers are renamed by column name, and SetColumnHeader skips any column the grid lacks.
        /// Money formatting and the remove-button caption are set before sizing so the measured
        /// header text is final.
        /// </summary>
        private void ApplyPurchaseGridPresentation()
        {
            ApplyGridDirection(PurchasesGV);
            ApplyGridDirection(PurchaseHistoryGV);
            SetColumnHeader(PurchasesGV, "DetailId", "رمز", "ID");
            SetColumnHeader(PurchasesGV, "MedName", "الصنف", "Medicine");
            SetColumnHeader(PurchasesGV, "Gtin", "GTIN", "GTIN");
            SetColumnHeader(PurchasesGV, "BatchNumber", "رقم التشغيلة", "Batch");
            SetColumnHeader(PurchasesGV, "SerialNumber", "الرقم التسلسلي", "Serial number");
            SetColumnHeader(PurchasesGV, "BuyingPrice", "سعر الشراء", "Price");
            SetColumnHeader(PurchasesGV, "Quantity", "الكمية", "Quantity");
            SetColumnHeader(PurchasesGV, "ProdDate", "تاريخ الإنتاج", "Production date");
            SetColumnHeader(PurchasesGV, "ExpDate", "تاريخ الانتهاء", "Expiry date");
            SetColumnHeader(PurchasesGV, "TotalAmount", "الإجمالي", "Total");
            CommerceWorkspaceTheme.FormatCartMoneyColumns(PurchasesGV, presentationLeftToRight, "BuyingPrice", "TotalAmount");
            SetColumnHeader(PurchasesGV, "RemoveCartItem", "إزالة", "Remove");
            if (PurchasesGV.Columns["RemoveCartItem"] is DataGridViewButtonColumn removeColumn)
                removeColumn.Text = presentationLeftToRight ? "Remove" : "إزالة";
            ApplyPurchaseGridSizing();
        }

        /// <summary>
        /// Sizing is skipped while the form or grid is being torn down, while the grid is being
        /// rebuilt, when it has no columns, or when a sizing pass is already running.
        /// </summary>
        private void ApplyPurchaseGridSizing()
        {
            if (IsDisposed || Disposing || PurchasesGV.IsDisposed || PurchasesGV.Disposing
                || rebuildingPurchaseGrid || PurchasesGV.Columns.Count == 0 || applyingPurchaseGridSizing)
                return;
            // Sizing proceeds only when the grid holds exactly the eight cart columns, optionally
            // plus PreviousBuyingPrice. Any other column, such as Gtin, BatchNumber or
            // SerialNumber, makes it return and leave widths alone.
            if (new[] { "DetailId", "MedName", "BuyingPrice", "Quantity", "ProdDate", "ExpDate", "TotalAmount", "RemoveCartItem" }.Any(name => !PurchasesGV.Columns.Contains(name))
                || PurchasesGV.Columns.Cast<DataGridViewColumn>().Any(column =>
                    column.Name != "PreviousBuyingPrice" && column.Name != "DetailId" && column.Name != "MedName"
                    && column.Name != "BuyingPrice" && column.Name != "Quantity" && column.Name != "ProdDate"
                    && column.Name != "ExpDate" && column.Name != "TotalAmount" && column.Name != "RemoveCartItem"))
                return;

            applyingPurchaseGridSizing = true;
            try
            {
                // Automatic sizing is switched off at grid and column level so the pixel widths
                // assigned below are not recalculated by the grid.
                PurchasesGV.Tag = UiTheme.PreserveCustomGridColumns;
                PurchasesGV.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                foreach (DataGridViewColumn column in PurchasesGV.Columns)
                    column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                PurchasesGV.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
                // Header height fits two wrapped lines. A 15 px font gives 15*2+16 = 46, raised to
                // the 52 floor; a 20 px font gives 56.
                PurchasesGV.ColumnHeadersHeight = Math.Max(52, PurchasesGV.Font.Height * 2 + 16);
                PurchasesGV.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
                PurchasesGV.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
                foreach (DataGridViewColumn column in PurchasesGV.Columns)
                {
                    bool date = column.Name == "ProdDate" || column.Name == "ExpDate";
                    // Date columns start from the measured width of a ten-character yyyy-MM-dd
                    // pattern plus 18 px, and never wrap. Other columns start at 64 px with
                    // commercial inventory on and 40 px with it off.
                    column.MinimumWidth = date ? TextRenderer.MeasureText("8888-88-88", column.InheritedStyle.Font ?? PurchasesGV.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + 18
                        : (_commercialInventoryEnabled ? 64 : 40);
                    column.HeaderCell.Style.Padding = new Padding(2, 0, 2, 0);
                    Font headerFont = column.HeaderCell.InheritedStyle.Font ?? PurchasesGV.Font;
                    // Headers wrap at spaces, so only the widest single word, plus 8 px, must fit.
                    // A header with no words contributes 0.
                    int headerWidth = column.HeaderText.Split(new[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(w => TextRenderer.MeasureText(w, headerFont, Size.Empty,
                            TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width).DefaultIfEmpty(0).Max();
                    column.MinimumWidth = Math.Max(column.MinimumWidth, headerWidth + 8);
                    if (column.Name == "MedName")
                    {
                        // The name column must fit the widest cell value or tooltip plus 12 px,
                        // capped at 160 px but never below the header minimum. A 200 px name gives
                        // min(160, 212) = 160.
                        int nameWidth = PurchasesGV.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow)
                            .SelectMany(row => new[] { row.Cells["MedName"].Value, row.Cells["MedName"].ToolTipText }
                                .Select(value => TextRenderer.MeasureText(value?.ToString() ?? string.Empty,
                                    column.InheritedStyle.Font ?? PurchasesGV.Font, Size.Empty,
                                    TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width)).DefaultIfEmpty(0).Max();
                        column.MinimumWidth = Math.Max(column.MinimumWidth, Math.Min(160, nameWidth + 12));
                    }
                    if (date) column.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
                    column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                    // Fill weights decide how spare width is shared: name 160, dates 105, total
                    // 95, remove 90, every other column 70.
                    column.FillWeight = column.Name == "MedName" ? 160 : date ? 105
                        : column.Name == "TotalAmount" ? 95 : column.Name == "RemoveCartItem" ? 90 : 70;
                    column.HeaderCell.Style.SelectionBackColor = UiTheme.Primary; column.HeaderCell.Style.SelectionForeColor = Color.White;
                }

                // The usable width leaves out the row headers, a vertical scroll bar's width and 2
                // px, and is clamped at zero.
                int available = Math.Max(0, PurchasesGV.ClientSize.Width - (PurchasesGV.RowHeadersVisible ? PurchasesGV.RowHeadersWidth : 0) - SystemInformation.VerticalScrollBarWidth - 2);
                // Both diagnostic columns are first made visible. Each is then hidden in turn,
                // PreviousBuyingPrice before DetailId, while the visible minimum widths still
                // exceed the usable width.
                foreach (string diagnostic in new[] { "PreviousBuyingPrice", "DetailId" })
                    if (PurchasesGV.Columns.Contains(diagnostic))
                        PurchasesGV.Columns[diagnostic].Visible = true;
                foreach (string diagnostic in new[] { "PreviousBuyingPrice", "DetailId" })
                    if (PurchasesGV.Columns.Contains(diagnostic) && PurchasesGV.Columns.Cast<DataGridViewColumn>().Where(column => column.Visible).Sum(column => column.MinimumWidth) > available)
                        PurchasesGV.Columns[diagnostic].Visible = false;
                var visible = PurchasesGV.Columns.Cast<DataGridViewColumn>().Where(column => column.Visible).ToArray();
                int minimum = visible.Sum(column => column.MinimumWidth);
                // If the minimums still overflow, the name column absorbs the whole excess, down
                // to a 48 px floor. With minimums of 700 and 650 usable, a 160 px name minimum
                // drops to 110.
                if (minimum > available)
                {
                    PurchasesGV.Columns["MedName"].MinimumWidth = Math.Max(48, PurchasesGV.Columns["MedName"].MinimumWidth - (minimum - available));
                    minimum = visible.Sum(column => column.MinimumWidth);
                }
                // The leftover width is shared by weight, rounded down, and the last column takes
                // whatever rounding left. With 100 px over weights 160, 70 and 70, the shares are
                // 53, 23 and 24, so the total matches exactly. Math.Max guards against a zero
                // weight sum.
                int remaining = Math.Max(0, available - minimum);
                double fillTotal = visible.Sum(column => (double)column.FillWeight);
                int assigned = 0;
                for (int index = 0; index < visible.Length; index++)
                {
                    DataGridViewColumn column = visible[index];
                    int extra = index == visible.Length - 1
                        ? remaining - assigned
                        : (int)Math.Floor(remaining * column.FillWeight / Math.Max(1d, fillTotal));
                    assigned += extra;
                    column.Width = column.MinimumWidth + extra;
                }
                // Rows are re-measured after the widths are final, because wrapped cell text
                // changes row heights.
                if (PurchasesGV.Rows.Count > 0)
                    PurchasesGV.AutoResizeRows(DataGridViewAutoSizeRowsMode.AllCells);
            }
            finally { applyingPurchaseGridSizing = false; }
        }

        /// <summary>
        /// Grid direction and the default alignment of headers and cells follow the screen
        /// direction. Columns with their own style keep it.
        /// </summary>
        private void ApplyGridDirection(DataGridView grid)
        {
            grid.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            grid.ColumnHeadersDefaultCellStyle.Alignment = presentationLeftToRight
                ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight;
            grid.DefaultCellStyle.Alignment = presentationLeftToRight
                ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight;
        }

        private void SetColumnHeader(DataGridView grid, string name, string arabic, string english)
        {
            if (grid.Columns.Contains(name)) grid.Columns[name].HeaderText = presentationLeftToRight ? english : arabic;
        }

        /// <summary>
        /// Fills the cart with one fixed row and fills every input, for preview mode. Commercial
        /// inventory is switched off first, so InitializePurchaseGrid and the 40 px minimum widths
        /// apply.
        /// </summary>
        private void PopulatePreviewData()
        {
            _commercialInventoryEnabled = false;
            InitializePurchaseGrid();
            string medicineName = presentationLeftToRight
                ? "Paracetamol 500 mg"
                : "باراسيتامول 500 mg";
            // The values follow the cart column order. The total 10200 equals the price 850 times
            // the quantity 12. The dates are two months back and two years ahead, in invariant
            // yyyy-MM-dd.
            PurchasesGV.Rows.Add(
                "P-001", medicineName, 850, 12,
                DateTime.Today.AddMonths(-2).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                DateTime.Today.AddYears(2).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                10200,
                Present("إزالة"));
            cmbSupplier.Text = presentationLeftToRight
                ? "Al Shifa Supplier"
                : "مورد الشفاء — Al Shifa";
            MediComboCb.Items.Add(medicineName);
            MediComboCb.SelectedIndex = 0;
            SelectEmployee.Text = presentationLeftToRight
                ? "System manager"
                : "مدير النظام";
            txtQuantity.Text = "12";
            txtPurchaseNotesInput.Text = presentationLeftToRight
                ? "Preview delivery — Batch 500"
                : "توريد تجريبي — Batch 500";
            ResetPurchaseDates();
            UpdateTotalAmount();
            lblPurchaseSupplier.Text = Present("المورد") + ": " + cmbSupplier.Text;
            lblPurchaseEmployee.Text = Present("الموظف") + ": " + SelectEmployee.Text;
            // The timing label uses the business date when one is set, otherwise the current
            // clock.
            lblPurchaseTiming.Text = Present("التوقيت") + ": " + (purchaseBusinessDate ?? DateTime.Now)
                .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            // The grid is presented again after the row exists, so the name column is measured
            // against real text.
            ApplyPurchaseGridPresentation();
            // The purchase is marked saved, which among other things keeps the quantity shortcut
            // from moving focus into the quantity box.
            isPurchaseSaved = true;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Fitting to the working area waits until after base.OnShown, so the window is already
            // shown when it is resized.
            telvitia.CommerceWorkspaceTheme.FitToWorkingArea(this);
        }

        private void ConfigureAntdPurchaseInputs()
        {
            ConfigurePurchaseInput(txtBarcode, "الباركود", "الباركود الممسوح ضوئيًا أو المدخل يدويًا.");
            ConfigurePurchaseInput(txtQuantity, "الكمية", "أدخل كمية صحيحة للصنف المحدد.");
            cmbSupplier.AccessibleName = Present("المورد"); cmbSupplier.AccessibleDescription = Present("اختر مورداً مسجلاً أو اكتب اسم مورد جديد.");
            // The notes box is made multiline with vertical scrolling, stripped of its input shape
            // and wrapped in a frame panel that is added to the sidebar.
            cmbSupplier.List = false;
            cmbSupplier.Font = AppFonts.Create(10f);
            AntdThemeAdapter.Apply(cmbSupplier);
            MediComboCb.AccessibleName = Present("اسم الصنف"); MediComboCb.AccessibleRole = AccessibleRole.ComboBox;
            dtpProdDate.AccessibleName = Present("تاريخ الإنتاج"); dtpExpDate.AccessibleName = Present("تاريخ الانتهاء");
            SelectEmployee.AccessibleName = Present("الموظف المسؤول"); SelectEmployee.AccessibleRole = AccessibleRole.ComboBox;
            txtPurchaseNotesInput.AccessibleName = Present("ملاحظات فاتورة الشراء"); txtPurchaseNotesInput.AccessibleRole = AccessibleRole.Text;
            txtPurchaseNotesInput.Font = AppFonts.Create(9.5f);
            txtPurchaseNotesInput.Multiline = true;
            txtPurchaseNotesInput.WordWrap = true;
            txtPurchaseNotesInput.ScrollBars = ScrollBars.Vertical;
            WinFormsShapeAdapter.RemoveInputShape(txtPurchaseNotesInput);
            Panel fixedNotesFrame = DesktopComponents.NativeTextFrame(txtPurchaseNotesInput, "purchaseNotesFrame", true);
            pnlPurchasesSidebar.Controls.Add(fixedNotesFrame);
            UiDirection.ApplyContentDirection(txtPurchaseNotesInput, presentationLeftToRight);
            btnAddToPurchase.AccessibleName = Present("إضافة الصنف إلى فاتورة الشراء"); btnConfirmPurchase.AccessibleName = Present("اعتماد فاتورة الشراء");
            // Tab order runs supplier, barcode, medicine, quantity and the add button. It then
            // goes on to the two dates, employee, notes and finally the confirm button.
            cmbSupplier.TabIndex = 0;
            txtBarcode.TabIndex = 1;
            MediComboCb.TabIndex = 2;
            txtQuantity.TabIndex = 3;
            btnAddToPurchase.TabIndex = 4;
            dtpProdDate.TabIndex = 5;
            dtpExpDate.TabIndex = 6;
            SelectEmployee.TabIndex = 7;
            txtPurchaseNotesInput.TabIndex = 8;
            btnConfirmPurchase.TabIndex = 9;
        }

        /// <summary>
        /// Barcode and quantity inputs are always left-to-right and left-aligned, whatever the
        /// screen direction. Their height is fixed at 44 px and their width kept.
        /// </summary>
        private void ConfigurePurchaseInput(Input input, string label, string description)
        {
            input.AccessibleName = Present(label);
            input.AccessibleRole = AccessibleRole.Text;
            input.AccessibleDescription = Present(description);
            input.RightToLeft = RightToLeft.No;
            input.TextAlign = HorizontalAlignment.Left;
            input.Font = AppFonts.Create(10f);
            input.Size = new Size(input.Width, 44);
            AntdThemeAdapter.Apply(input);
        }

        /// <summary>
        /// The shortcut action is resolved first, but F2 and Escape are checked before it is used.
        /// Returning true swallows the key; the base call lets the focused control handle it.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            var action = shortcutProfile.Resolve(keyData);
            // F2 inside the cart grid, or while a cell is being edited, goes to the grid rather
            // than to any mapped shortcut.
            if (keyData == Keys.F2 && (PurchasesGV.ContainsFocus || PurchasesGV.IsCurrentCellInEditMode))
                return base.ProcessCmdKey(ref msg, keyData);
            // Escape cancels a cell edit first. If no edit is active it clears non-empty medicine
            // text and focuses that picker; only then does it fall through to default handling.
            if (keyData == Keys.Escape)
            {
                if (PurchasesGV.IsCurrentCellInEditMode) return base.ProcessCmdKey(ref msg, keyData);
                if (!string.IsNullOrEmpty(MediComboCb.Text))
                {
                    MediComboCb.Text = string.Empty;
                    MediComboCb.Focus();
                    return true;
                }
                return base.ProcessCmdKey(ref msg, keyData);
            }
            if (action == SalesShortcutAction.Search)
            {
                OpenMedicineQuickSearch();
                return true;
            }
            // The barcode action focuses and selects the medicine picker, not the barcode input.
            if (action == SalesShortcutAction.Barcode)
            {
                MediComboCb.Focus();
                MediComboCb.SelectAll();
                return true;
            }
            // The quantity and preview keys are always consumed. Quantity moves focus only while
            // the purchase is neither saved nor being saved, and preview clicks the print button
            // only when it is enabled.
            if (action == SalesShortcutAction.Quantity)
            {
                if (!isPurchaseSaved && !isSavingPurchase)
                {
                    txtQuantity.Focus();
                    txtQuantity.SelectAll();
                }
                return true;
            }
            if (action == SalesShortcutAction.Preview)
            {
                if (btnPreviewPrint.Enabled) btnPreviewPrint.PerformClick();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
