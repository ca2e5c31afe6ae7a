/*
 * Sets up the sales screen of the Billing form: its input controls, text direction, cart grid
 * layout, customer and customer-credit indicators, keyboard shortcuts, and switching between the
 * cart and invoice history. Layout follows the presentationLeftToRight flag, while the barcode,
 * quantity and discount inputs stay left-to-right. Customer selection, quick search and the
 * Quantity shortcut do nothing once the invoice is saved, cancelled or being saved. Invoice
 * history loads on a background task tagged with a version number and a cancellation source.
 * Starting a new load or cancelling bumps the version, so results from an older load are dropped.
 */
using AntdUI;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    public partial class Billing : Form, ICommerceShortcutHints
    {
        /// <summary>
        /// Hides the AntdUI notes input and puts a native multiline TextBox in its place. The new
        /// box takes over the name txtInvoiceNotes, so a lookup by that name finds it. The
        /// txtInvoiceNotes field still refers to the hidden input, which keeps holding the text for
        /// the rest of the form.
        /// </summary>
        private void InitializeStableInvoiceNotesEditor()
        {
            txtInvoiceNotes.Name = "txtInvoiceNotesAntdBacking";
            txtInvoiceNotes.Visible = false;
            stableInvoiceNotesEditor = new TextBox
            {
                Name = "txtInvoiceNotes",
                Multiline = true,
                WordWrap = true,
                AcceptsReturn = true,
                AccessibleName = Present("ملاحظة داخلية للفاتورة"),
                AccessibleRole = AccessibleRole.Text,
                Font = AppFonts.Create(9.5f),
                TabIndex = 6,
                BackColor = UiTheme.Surface,
                ForeColor = UiTheme.Text,
                ScrollBars = ScrollBars.Vertical
            };
            // Copies the editor's text to the hidden input. The ordinal equality check stops the
            // two TextChanged handlers from setting each other endlessly: the second handler sees
            // equal text and stops.
            stableInvoiceNotesEditor.TextChanged += (sender, args) =>
            {
                if (!string.Equals(txtInvoiceNotes.Text, stableInvoiceNotesEditor.Text, StringComparison.Ordinal))
                    txtInvoiceNotes.Text = stableInvoiceNotesEditor.Text;
            };
            // Mirrors changes made in code to the hidden input back into the visible editor, with
            // the same equality guard.
            txtInvoiceNotes.TextChanged += (sender, args) =>
            {
                if (!string.Equals(stableInvoiceNotesEditor.Text, txtInvoiceNotes.Text, StringComparison.Ordinal))
                    stableInvoiceNotesEditor.Text = txtInvoiceNotes.Text;
            };

            // The editor is wrapped in a frame, and the frame gets the editor's tab index (6) so
            // it keeps its place in the sidebar's tab order.
            var frame = DesktopComponents.NativeTextFrame(stableInvoiceNotesEditor, "billingNotesFrame", true);
            frame.TabIndex = stableInvoiceNotesEditor.TabIndex;
            pnlBillingSidebar.Controls.Add(frame);
        }
        /// <summary>
        /// Re-checks direction on every text change, so a field flips as soon as its first visible
        /// character changes script.
        /// </summary>
        private void BillingContent_TextChanged(object sender, EventArgs e)
        {
            ApplyContentDirection(sender as Control);
        }
        internal void RefreshContentDirections()
        {
            // Ordered sale values and cash amounts must stay LTR, even in Arabic.
            txtDiscountPercent.RightToLeft = System.Windows.Forms.RightToLeft.No;
            txtDiscountPercent.TextAlign = System.Windows.Forms.HorizontalAlignment.Left;
            // The medicine and cashier pickers take their direction from their current text, not
            // from the UI language.
            ApplyContentDirection(MediComboCb); ApplyContentDirection(SelectEmployee);
            chkUseCustomerCredit.ForeColor = UiTheme.Text;
            chkUseCustomerCredit.BackColor = UiTheme.Surface;
            ApplyBillingGridSizing();
        }
        private void ApplyContentDirection(Control control)
        {
            if (control == null) return;
            // FirstOrDefault returns '\0' when the text is empty or only whitespace, and that
            // feeds the fallback below.
            char first = (control.Text ?? string.Empty).FirstOrDefault(character => !char.IsWhiteSpace(character));
            // Since && binds tighter than ||, text counts as Arabic if its first visible character
            // is in U+0600–U+06FF, or if it has no visible character and the presentation is
            // right-to-left. For example, "باراسيتامول" gives RTL, "Panadol" gives LTR, and empty
            // text follows the presentation.
            bool arabic = first >= 0x0600 && first <= 0x06FF || first == '\0' && !presentationLeftToRight;
            control.RightToLeft = arabic ? RightToLeft.Yes : RightToLeft.No;
            // Only an AntdUI Select also gets its text alignment switched to match the direction.
            if (control is AntdUI.Select combo)
                combo.TextAlign = arabic ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        }
        /// <summary>
        /// Searches child controls recursively and uses the first match by name. An unknown name is
        /// ignored. The accessible name copies whatever text ends up displayed, translated or
        /// passed through unchanged.
        /// </summary>
        private void SetPresentationText(string controlName, string text, bool translateText = true)
        {
            var c = Controls.Find(controlName, true).FirstOrDefault(); if (c == null) return;
            c.Text = translateText ? Present(text) : text;
            c.AccessibleName = c.Text;
        }
        /// <summary>
        /// Sets direction and alignment on the cart and history grids from the presentation flag,
        /// skipping any grid not yet created. It then formats the money columns, picks Arabic or
        /// English headers, and resizes the cart columns.
        /// </summary>
        private void ApplyBillingGridPresentation()
        {
            foreach (DataGridView grid in new[] { BillingGV, InvoiceHistoryGV })
            {
                if (grid == null) continue;
                grid.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
                grid.ColumnHeadersDefaultCellStyle.Alignment = presentationLeftToRight ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight;
                grid.DefaultCellStyle.Alignment = presentationLeftToRight ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight;
            }
            // Runs after the grid-wide alignment, passing the money columns Sprice and TotalAmount
            // and the current direction.
            ApplyBillingMoneyColumnAlignment();
            // SetBillingColumn skips any name the cart grid does not contain, so headers can be
            // set before every column exists.
            SetBillingColumn("BillId", "رمز", "ID"); SetBillingColumn("MedName", "الصنف", "Medicine");
            SetBillingColumn("Sprice", "سعر الوحدة", "Unit price"); SetBillingColumn("Quantity", "الكمية", "Quantity");
            SetBillingColumn("TotalAmount", "الإجمالي", "Total"); SetBillingColumn("RemoveCartItem", "إزالة", "Remove");
            ApplyBillingGridSizing();
        }
        private void ApplyBillingMoneyColumnAlignment()
        {
            CommerceWorkspaceTheme.FormatCartMoneyColumns(BillingGV, presentationLeftToRight, new[] { "Sprice", "TotalAmount" });
        }
        private void ApplyBillingGridSizing()
        {
            // Columns share the width by fill weight and are tagged with
            // UiTheme.PreserveCustomGridColumns before the per-column settings below.
            BillingGV.Tag = UiTheme.PreserveCustomGridColumns; BillingGV.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // Header height is at least 48 px, or two text lines plus 12. With a 20 px font that
            // gives max(48, 52) = 52.
            BillingGV.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True; BillingGV.ColumnHeadersHeight = Math.Max(48, BillingGV.Font.Height * 2 + 12);
            foreach (DataGridViewColumn column in BillingGV.Columns)
            {
                // Minimum width is a twelfth of the grid width, clamped to 32–64 px. For example,
                // 600 px gives 50, 900 px gives 75 capped to 64, and 300 px gives 25 raised to 32.
                column.MinimumWidth = Math.Min(64, Math.Max(32, BillingGV.ClientSize.Width / 12));
                // MedName weighs 160, TotalAmount 95 and every other column 75. With the six
                // columns named above, the total is 555, so MedName gets about 29% of the width.
                column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; column.FillWeight = column.Name == "MedName" ? 160 : (column.Name == "TotalAmount" ? 95 : 75);
                column.HeaderCell.Style.SelectionBackColor = UiTheme.Primary; column.HeaderCell.Style.SelectionForeColor = Color.White;
            }
        }
        private void SetBillingColumn(string name, string arabic, string english)
        { if (BillingGV.Columns.Contains(name)) BillingGV.Columns[name].HeaderText = presentationLeftToRight ? english : arabic; }
        /// <summary>
        /// Fills the screen with one sample cart line and matching totals for preview.
        /// </summary>
        private void PopulatePreviewData()
        {
            UiTheme.UseDedicatedStatus(this);
            InitializeBillingGrid();
            const string medicine = "باراسيتامول 500 mg";
            // Quantity 2 at unit price 1200 gives the 2400 total, which the before- and
            // after-discount labels below repeat.
            BillingGV.Rows.Add("DRAFT-001", medicine, 1200, 2, 2400, Present("إزالة"));
            MediComboCb.Items.Add(medicine);
            MediComboCb.SelectedIndex = 0;
            SelectEmployee.Text = presentationLeftToRight ? "System manager" : "مدير النظام";
            txtQuantity.Text = "2"; txtDiscountPercent.Text = "0"; txtInvoiceNotes.Text = string.Empty;
            PriceBDLabel.Text = Present("الإجمالي") + ": " + FormatMoney(2400m);
            PriceADLabel.Text = Present("الصافي") + ": " + FormatMoney(2400m);
            TimingLabel.Text = Present("التوقيت:") + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            EmployeeLabel.Text = Present("الكاشير") + ": " + SelectEmployee.Text;
            lblStockStatus.Text = string.Empty;
            ApplyBillingGridPresentation();
            // Marking the sample invoice as saved makes customer selection, quick search and the
            // Quantity shortcut return early.
            _isInvoiceSaved = true;
        }
        /// <summary>
        /// Makes barcode, quantity and discount left-to-right entry fields with accessible
        /// descriptions. The notes input follows UiDirection. Tab order runs from barcode at 0 to
        /// notes at 6.
        /// </summary>
        private void ConfigureSalesInputs()
        {
            ConfigureSalesInput(txtBarcode, "الباركود", "امسح الباركود أو أدخله يدويًا ثم اضغط Enter.");
            ConfigureSalesInput(txtQuantity, "الكمية", "أدخل كمية صحيحة ثم اضغط Enter لإضافة الصنف.");
            ConfigureSalesInput(txtDiscountPercent, "نسبة الخصم", "أدخل نسبة بين صفر وأقل من مئة ثم اضغط تطبيق.");
            // These settings go to the AntdUI notes input held in txtInvoiceNotes, which is the
            // hidden backing control once InitializeStableInvoiceNotesEditor has run.
            txtInvoiceNotes.AccessibleName = Present("ملاحظة داخلية للفاتورة");
            txtInvoiceNotes.AccessibleRole = AccessibleRole.Text;
            txtInvoiceNotes.Multiline = true;
            txtInvoiceNotes.WordWrap = true;
            txtInvoiceNotes.RightToLeft = UiDirection.IsLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            txtInvoiceNotes.TextAlign = UiDirection.IsLeftToRight ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            txtInvoiceNotes.Font = AppFonts.Create(9.5f);
            AntdThemeAdapter.Apply(txtInvoiceNotes);
            MediComboCb.AccessibleName = Present("اختيار الصنف");
            SelectEmployee.AccessibleName = Present("الكاشير");
            txtBarcode.TabIndex = 0; MediComboCb.TabIndex = 1; txtQuantity.TabIndex = 2;
            btnAddToCart.TabIndex = 3; txtDiscountPercent.TabIndex = 4;
            btnApplyDiscount.TabIndex = 5; txtInvoiceNotes.TabIndex = 6;
        }
        /// <summary>
        /// Gives one entry field its translated accessible label and description, left-to-right
        /// direction and alignment, a 10 pt font and the AntdUI theme.
        /// </summary>
        private void ConfigureSalesInput(Input input, string label, string description)
        {
            input.AccessibleName = Present(label);
            input.AccessibleRole = AccessibleRole.Text;
            input.AccessibleDescription = Present(description);
            input.RightToLeft = RightToLeft.No;
            input.TextAlign = HorizontalAlignment.Left;
            input.Font = AppFonts.Create(10f);
            AntdThemeAdapter.Apply(input);
        }
        /// <summary>
        /// Customer name and phone can only be picked from their lists, and the address is
        /// read-only, so customer data is edited on the customers screen. These descriptions are
        /// set without Present.
        /// </summary>
        private void ConfigureCustomerMasterSelection()
        {
            cmbCustomerName.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbCustomerPhone.DropDownStyle = ComboBoxStyle.DropDownList;
            txtCustomerAddress.ReadOnly = true;
            cmbCustomerName.AccessibleDescription = "اختيار عميل مسجل؛ تعديل البيانات من شاشة العملاء والموردين";
            cmbCustomerPhone.AccessibleDescription = "اختيار رقم هاتف عميل مسجل";
            txtCustomerAddress.AccessibleDescription = "العنوان المحفوظ للعميل؛ يعدل من شاشة العملاء والموردين";
        }
        /// <summary>
        /// Fire-and-forget handler. It does nothing in preview mode or when the invoice is closed
        /// or saving, and it checks permission before opening the picker dialog. Any exception goes
        /// to ShowOperationIssue.
        /// </summary>
        private async void OpenCustomerManagement()
        {
            if (previewMode) return;
            if (_isInvoiceSaved || _isInvoiceCancelled || _isSavingInvoice) return;
            if (!PermissionService.CanOpen(CustomerSupplierManagementForm.RequiredPermission(true)))
            {
                AppNotifications.Show(UiLanguageCatalog.GetDisplayText("لا تملك صلاحية اختيار عميل للمبيعات."), UiLanguageCatalog.GetDisplayText("الصلاحيات"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // Captured before the modal dialog so that a customer change made while the dialog
                // or the reload below was running can be detected.
                var capturedCustomerContext = CaptureCustomerReadSession();
                using (var dialog = new CustomerSupplierManagementForm(true))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK || dialog.SelectedCustomer == null) return;
                    // Abandons the choice if the customer context changed while the dialog was
                    // open; the check is repeated after the await below.
                    if (!CustomerContextCurrent(capturedCustomerContext)) return;
                    await LoadCustomerOptionsAsync();
                    if (!CustomerContextCurrent(capturedCustomerContext)) return;
                    // Reloads the customer lists first, then selects the dialog's customer by its
                    // ID.
                    await SelectCustomerAsync(CustomerReferenceKind.ById, dialog.SelectedCustomer.CustomerId);
                }
            }
            catch (Exception exception) { UiTheme.ShowOperationIssue(this, "اختيار بيانات العميل", exception); }
        }
        /// <summary>
        /// Creates the sidebar button that shows the customer type, starting as a general customer.
        /// Clicking it opens the customer picker.
        /// </summary>
        private void InitializeCustomerTypeIndicator()
        {
            btnBillingCustomerType = DesktopComponents.Action("btnBillingCustomerType", "نوع العميل: عميل عام",
                AppIcon.User, primary: false);
            btnBillingCustomerType.AccessibleName = Present("نوع العميل: عميل عام");
            btnBillingCustomerType.AccessibleDescription = Present(
                "يعرض نوع العميل فقط. اضغط لاختيار سجل محفوظ من شاشة العملاء والموردين.");
            btnBillingCustomerType.Click += (sender, args) => OpenCustomerManagement();
            pnlBillingSidebar.Controls.Add(btnBillingCustomerType);
        }
        private void UpdateCustomerTypeIndicator()
        {
            if (btnBillingCustomerType == null) return;
            string phone = cmbCustomerPhone == null
                ? string.Empty
                : (cmbCustomerPhone.Text ?? string.Empty).Trim();
            // A selected customer ID means a registered customer. Otherwise a phone that is
            // neither blank nor "000000000" means an unregistered customer, and anything else is a
            // general customer.
            string type = !string.IsNullOrWhiteSpace(_currentCustomerId) ? "عميل مسجل"
                : !string.IsNullOrWhiteSpace(phone) && phone != "000000000" ? "عميل غير مسجل"
                : "عميل عام";
            btnBillingCustomerType.Text = PresentFormat("نوع العميل: {0}", Present(type));
            btnBillingCustomerType.AccessibleName = PresentFormat("نوع العميل: {0}", Present(type));
            btnBillingCustomerType.AccessibleDescription = PresentFormat(
                "يعرض نوع العميل فقط. اضغط لاختيار سجل محفوظ من شاشة العملاء والموردين. النوع الحالي: {0}",
                Present(type));
        }

        /// <summary>
        /// Adds the balance label, the use-credit checkbox (disabled until credit is known) and the
        /// availability label to the sidebar at fixed positions, then fills in the availability
        /// text.
        /// </summary>
        private void InitializeCustomerCreditControls()
        {
            lblCustomerCreditBalance = new System.Windows.Forms.Label
            {
                Name = "lblCustomerCreditBalance",
                Location = new Point(25, 624),
                Size = new Size(350, 28),
                TextAlign = ContentAlignment.MiddleRight,
                RightToLeft = RightToLeft.Yes,
                Text = Present("رصيد العميل المتاح: اختر عميلاً مسجلاً")
            };
            chkUseCustomerCredit = new AntdUI.Checkbox
            {
                Name = "chkUseCustomerCredit",
                Location = new Point(25, 654),
                Size = new Size(350, 36),
                RightToLeft = RightToLeft.Yes,
                Text = Present("استخدام رصيد العميل في هذه الفاتورة"),
                Enabled = false
            };
            pnlBillingSidebar.Controls.Add(lblCustomerCreditBalance);
            pnlBillingSidebar.Controls.Add(chkUseCustomerCredit);

            lblCustomerCreditAvailability = new System.Windows.Forms.Label
            {
                Name = "lblCustomerCreditAvailability",
                AutoSize = false,
                AutoEllipsis = true,
                Font = AppFonts.Create(9f),
                TextAlign = ContentAlignment.MiddleRight,
                RightToLeft = RightToLeft.Yes
            };
            pnlBillingSidebar.Controls.Add(lblCustomerCreditAvailability);
            UpdateCustomerCreditAvailabilityPresentation();
        }

        /// <summary>
        /// Explains why customer credit can or cannot be used. The first matching case wins, from
        /// saving, recovery lock and closed invoice, through loading states, down to the balance
        /// check.
        /// </summary>
        private void UpdateCustomerCreditAvailabilityPresentation()
        {
            // Returns when the credit controls are not created yet or the form is being disposed.
            if (lblCustomerCreditAvailability == null || chkUseCustomerCredit == null ||
                IsDisposed || Disposing) return;
            string state;
            if (_isSavingInvoice) state = "جارٍ حفظ الفاتورة.";
            else if (SalesRecoveryLocked) state = "تحقق من نتيجة الحفظ أولًا.";
            else if (_isInvoiceSaved || _isInvoiceCancelled) state = "ابدأ فاتورة جديدة لاستخدام الرصيد.";
            else if (customerCreditLoading) state = "جارٍ تحميل رصيد العميل…";
            else if (customerOptionsLoading || customerSelectionLoading) state = "جارٍ تحميل بيانات العميل…";
            else if (string.IsNullOrWhiteSpace(_currentCustomerId)) state = "اختر عميلًا مسجلًا لاستخدام رصيده.";
            else if (!customerSelectionReady || !string.Equals(_creditCustomerId, _currentCustomerId.Trim(),
                StringComparison.OrdinalIgnoreCase)) state = "أعد اختيار العميل للتحقق من الرصيد.";
            else if (_displayedCustomerCreditBalance <= 0m) state = "لا يوجد رصيد متاح للاستخدام.";
            else state = "يمكن استخدام الرصيد في هذه الفاتورة.";
            string text = Present(state);
            // The text is assigned only when it changes.
            if (lblCustomerCreditAvailability.Text != text) lblCustomerCreditAvailability.Text = text;
            lblCustomerCreditAvailability.AccessibleName = Present("حالة استخدام رصيد العميل");
            lblCustomerCreditAvailability.AccessibleDescription = text;
            chkUseCustomerCredit.AccessibleDescription = text;
            lblCustomerCreditAvailability.ForeColor = UiTheme.Text;
            lblCustomerCreditAvailability.BackColor = UiTheme.Surface;
            lblCustomerCreditAvailability.RightToLeft = presentationLeftToRight
                ? RightToLeft.No : RightToLeft.Yes;
            lblCustomerCreditAvailability.TextAlign = presentationLeftToRight
                ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
        }

        /// <summary>
        /// Clears the remembered credit owner and balance, and unchecks and disables the checkbox,
        /// so no credit is used until a customer's balance is loaded again.
        /// </summary>
        private void ResetCustomerCreditDisplay()
        {
            _creditCustomerId = string.Empty;
            _displayedCustomerCreditBalance = 0m;
            if (chkUseCustomerCredit != null)
            {
                chkUseCustomerCredit.Checked = false;
                chkUseCustomerCredit.Enabled = false;
            }
            if (lblCustomerCreditBalance != null)
                lblCustomerCreditBalance.Text = Present("رصيد العميل المتاح: اختر عميلاً مسجلاً");
            UpdateCustomerCreditAvailabilityPresentation();
        }

        /// <summary>
        /// Subtracts credit used by a committed invoice, rounds the result and floors it at zero.
        /// For example, 500 minus 120.5 gives 379.5, and 500 minus 600 gives 0, which disables the
        /// checkbox. Expects InitializeCustomerCreditControls to have created the label and
        /// checkbox.
        /// </summary>
        private void ApplyCommittedCustomerCredit(decimal amount)
        {
            _displayedCustomerCreditBalance = Math.Max(0m,
                InvoiceTotalsCalculator.Round(_displayedCustomerCreditBalance - amount));
            lblCustomerCreditBalance.Text = PresentFormat("رصيد العميل المتاح: {0}",
                FormatMoney(_displayedCustomerCreditBalance));
            chkUseCustomerCredit.Checked = false;
            chkUseCustomerCredit.Enabled = _displayedCustomerCreditBalance > 0m;
            UpdateCustomerCreditAvailabilityPresentation();
        }
        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, Keys keyData)
        {
            // The shortcut profile is resolved first, but F2 and Escape are handled before any
            // resolved action.
            SalesShortcutAction? action = salesShortcutProfile.Resolve(keyData);
            // F2 remains standard in-cell editing for quantity changes.
            if (keyData == Keys.F2 && (BillingGV.ContainsFocus || BillingGV.IsCurrentCellInEditMode))
                return base.ProcessCmdKey(ref msg, keyData);
            // Escape is left to the grid while it is editing a cell. Otherwise Escape first clears
            // a non-empty medicine picker and keeps the key. If the picker is empty, the key is
            // passed on.
            if (keyData == Keys.Escape)
            {
                if (BillingGV.IsCurrentCellInEditMode) return base.ProcessCmdKey(ref msg, keyData);
                if (!string.IsNullOrEmpty(MediComboCb.Text))
                {
                    MediComboCb.Text = string.Empty;
                    MediComboCb.Focus();
                    return true;
                }
                return base.ProcessCmdKey(ref msg, keyData);
            }
            if (action == SalesShortcutAction.Search) { OpenMedicineQuickSearch(); return true; }
            // The Barcode action focuses the medicine picker and selects its text.
            if (action == SalesShortcutAction.Barcode) { MediComboCb.Focus(); MediComboCb.SelectAll(); return true; }
            if (action == SalesShortcutAction.Quantity)
            {
                if (!_isInvoiceSaved && !_isInvoiceCancelled && !_isSavingInvoice)
                { txtQuantity.Focus(); txtQuantity.SelectAll(); }
                // The key is consumed even when the invoice is closed, so it does nothing rather
                // than reaching other handlers.
                return true;
            }
            if (action == SalesShortcutAction.Preview)
            {
                // Preview runs only while its button is enabled, but the key is consumed either
                // way.
                if (btnPreviewPrint.Enabled) btnPreviewPrint.PerformClick();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        /// <summary>
        /// Fire-and-forget handler. It opens the search seeded with the picker's current text; on
        /// OK it selects the chosen medicine by name and then adds it. Errors go to
        /// ShowOperationIssue.
        /// </summary>
        private async void OpenMedicineQuickSearch()
        {
            if (previewMode) return;
            if (_isInvoiceSaved || _isInvoiceCancelled || _isSavingInvoice) return;
            try
            {
                using (var dialog = new MedicineQuickSearchForm(MediComboCb.Text))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    SelectMedicineByName(dialog.SelectedMedicine.MedicineName);
                    await AddSelectedMedicineFromKeyboardAsync();
                }
            }
            catch (Exception exception) { UiTheme.ShowOperationIssue(this, "البحث السريع", exception); }
        }
        /// <summary>
        /// Flips the whole form between left-to-right and right-to-left and mirrors its layout. The
        /// sidebar docks left in left-to-right mode and right otherwise, the cart and history
        /// panels fill, and UiDirection.Apply then runs on the form.
        /// </summary>
        private void ArrangePointOfSaleRightSide()
        {
            // The whole POS window follows one explicit presentation mode.
            bool ltr = presentationLeftToRight;
            RightToLeft = ltr ? RightToLeft.No : RightToLeft.Yes;
            RightToLeftLayout = !ltr;
            if (pnlBillingSidebar != null) { pnlBillingSidebar.Dock = ltr ? DockStyle.Left : DockStyle.Right; pnlBillingSidebar.BringToFront(); }
            if (pnlCartHost != null) pnlCartHost.Dock = DockStyle.Fill;
            if (pnlInvoiceHistory != null) pnlInvoiceHistory.Dock = DockStyle.Fill;
            UiDirection.Apply(this);
        }
        /// <summary>
        /// Only direct children are changed, not nested ones: each becomes right-to-left, and
        /// labels and text boxes are right-aligned while buttons are centred.
        /// </summary>
        private void AlignBillingInputsRight(Control parent)
        {
            if (parent == null) return;
            foreach (Control child in parent.Controls)
            {
                child.RightToLeft = RightToLeft.Yes;
                if (child is System.Windows.Forms.Label rightLabel) rightLabel.TextAlign = ContentAlignment.MiddleRight;
                else if (child is TextBox box) box.TextAlign = HorizontalAlignment.Right;
                else if (child is ComboBox combo) combo.RightToLeft = RightToLeft.Yes;
                else if (child is System.Windows.Forms.Button button) button.TextAlign = ContentAlignment.MiddleCenter;
            }
        }
        /// <summary>
        /// Resets the quantity to "1" with the TextChanged handler detached, so the reset does not
        /// run txtQuantity_TextChanged, then reattaches it.
        /// </summary>
        private void ResetQuantityToDefault()
        {
            if (txtQuantity == null) return;
            txtQuantity.TextChanged -= txtQuantity_TextChanged;
            txtQuantity.Text = "1";
            txtQuantity.TextChanged += txtQuantity_TextChanged;
        }
        private void btnCloseBilling_Click(object sender, EventArgs e) { Close(); }
        private void SwitchToCartView()
        {
            // A history load still running is cancelled so its result cannot land after the user
            // returns to the cart.
            CancelInvoiceHistoryLoad();
            HideInvoiceHistoryDetails();
            pnlCartHost.Visible = true; pnlInvoiceHistory.Visible = false; pnlTotals.Visible = true;
            lblTabCart.Font = AppFonts.Create(10.2f, FontStyle.Bold); lblTabCart.ForeColor = Color.White;
            lblTabHistory.Font = AppFonts.Create(10.2f); lblTabHistory.ForeColor = Color.FromArgb(200, 230, 220);
            CommerceWorkspaceTheme.RefreshLayout(this);
        }
        /// <summary>
        /// Shows the history panel and hides the cart totals, then starts a fresh history load.
        /// </summary>
        private void SwitchToHistoryView()
        {
            HideInvoiceHistoryDetails();
            pnlCartHost.Visible = false; pnlInvoiceHistory.Visible = true; pnlTotals.Visible = false;
            lblTabHistory.Font = AppFonts.Create(10.2f, FontStyle.Bold); lblTabHistory.ForeColor = Color.White;
            lblTabCart.Font = AppFonts.Create(10.2f); lblTabCart.ForeColor = Color.FromArgb(200, 230, 220);
            CommerceWorkspaceTheme.RefreshLayout(this);
            LoadInvoiceHistory();
        }
        private void lblTabCart_Click(object sender, EventArgs e) { SwitchToCartView(); }
        private void lblTabHistory_Click(object sender, EventArgs e) { SwitchToHistoryView(); }
        private void btnBackToCart_Click(object sender, EventArgs e) { SwitchToCartView(); }
        /// <summary>
        /// Preview mode reloads synchronously, and a failure invalidates the history before the
        /// error is shown. Otherwise the load runs in the background.
        /// </summary>
        private void LoadInvoiceHistory()
        {
            if (previewMode)
            {
                try { ReloadInvoiceHistory(); }
                catch (Exception exception) { InvalidateInvoiceHistory(); UiTheme.ShowOperationFailure(this, "تحميل سجل الفواتير", exception); }
                return;
            }
            StartInvoiceHistoryLoad();
        }

        /// <summary>
        /// Cancels any earlier load, which bumps the version, then bumps it again for this load.
        /// For example, version 4 becomes 5 on cancel, and this load carries 6. The legacy flag is
        /// read now, so a later change does not affect this load.
        /// </summary>
        private void StartInvoiceHistoryLoad()
        {
            if (IsDisposed || Disposing) return;
            CancelInvoiceHistoryLoad();
            var cancellation = new CancellationTokenSource();
            invoiceHistoryLoadCancellation = cancellation;
            long version = ++invoiceHistoryLoadVersion;
            bool legacy = isLegacyMappedInvoiceHistory;
            UiTheme.SetStatus(lblStockStatus, Present("جارٍ تحميل سجل الفواتير…"));
            // Not awaited, because LoadInvoiceHistoryPageAsync catches its own exceptions.
            _ = LoadInvoiceHistoryPageAsync(legacy, version, cancellation);
        }

        /// <summary>
        /// Runs the loader on a worker thread and continues after the await on the form's thread.
        /// The page is applied only if this load is still current and the form is alive.
        /// </summary>
        private async Task LoadInvoiceHistoryPageAsync(bool legacy, long version,
            CancellationTokenSource cancellation)
        {
            var historyClock = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // The loader receives only the legacy flag, not the token, so cancelling does not
                // stop it; cancelling only causes its result to be discarded.
                var page = await Task.Run(() => salesHistoryLoader(legacy));
                // The timing is logged even when the result turns out to be stale.
                PerfTrace.Log("history-load", "sales", historyClock.Elapsed.TotalMilliseconds);
                if (cancellation.IsCancellationRequested || version != invoiceHistoryLoadVersion || IsDisposed || Disposing) return;
                ApplyInvoiceHistoryPage(page);
                UiTheme.SetStatus(lblStockStatus, Present("تم تحميل سجل الفواتير."), true);
            }
            catch (Exception exception)
            {
                // Errors from a cancelled or superseded load are ignored so they don't overwrite
                // the state of a newer one.
                if (!cancellation.IsCancellationRequested && version == invoiceHistoryLoadVersion &&
                    !IsDisposed && !Disposing)
                {
                    InvalidateInvoiceHistory();
                    UiTheme.ShowOperationFailure(this, "تحميل سجل الفواتير", exception);
                }
            }
            finally
            {
                // A newer load may already have replaced the field, so it is cleared only if it
                // still holds this load's source; the source is then disposed.
                if (ReferenceEquals(invoiceHistoryLoadCancellation, cancellation))
                    invoiceHistoryLoadCancellation = null;
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Bumping the version makes any in-flight load stale even if its token check runs first.
        /// The field is cleared before Cancel, so no later call cancels the same source twice.
        /// </summary>
        private void CancelInvoiceHistoryLoad()
        {
            invoiceHistoryLoadVersion++;
            var cancellation = invoiceHistoryLoadCancellation;
            invoiceHistoryLoadCancellation = null;
            cancellation?.Cancel();
        }
    }
}
