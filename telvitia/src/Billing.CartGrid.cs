using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AntdUI;
using Button = AntdUI.Button;
using Input = AntdUI.Input;
using MessageBox = System.Windows.Forms.MessageBox;
using System.Security.Cryptography;

namespace telvitia
{
    public partial class Billing : Form, ICommerceShortcutHints
    {
        // The other Billing fields, and the computed SalesRecoveryLocked, are declared in Billing.cs.
        private readonly Dictionary<DataGridViewRow, PharmacyManagement.Domain.MedicineUnitSelection> cartUnits =
            new();
        private readonly List<(string itemName, int quantity)> tempTransaction = new List<(string, int)>();

        internal async Task<bool> TrySelectMedicineByBarcodeAsync()
        {
            // The staged read (Billing.StagedBarcode.cs) looks the barcode up, selects the matching medicine
            // and refreshes its stock; a missing or ambiguous barcode is reported in the status.
            if (!await ProcessStagedMedicineBarcodeCoreAsync()) return false;
            txtBarcode.Clear();
            txtQuantity.Focus();
            txtQuantity.SelectAll();
            // Success means the refresh left a medicine selected, not just that the barcode
            // matched.
            return MediComboCb.SelectedItem != null;
        }

        private async void txtBarcode_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return) return;
            e.SuppressKeyPress = true;
            e.Handled = true;
            if (await TrySelectMedicineByBarcodeAsync())
            {
                txtBarcode.Clear();
                ((Control)txtQuantity).Focus();
                txtQuantity.SelectAll();
            }
        }

        private void MedicineSelectionChanged(object sender, EventArgs args)
        {
            if (previewMode) return;
            MediComboCb_SelectedIndexChanged(
                sender,
                EventArgs.Empty);
        }

        private async void MediComboCb_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Changes made by code while a barcode selection is being applied are ignored.
            // Otherwise the barcode read would cancel itself.
            if (previewMode || medicineBarcodeApplyingSelection) return;
            CancelMedicineBarcodeRead();
            await RefreshSelectedMedicineAsync();
        }

        private async void btnAddToCart_Click(object sender, EventArgs e)
        {
            await AddMedicineToCartAsync();
        }

        // An older copy of AddMedicineToCartAsync. The fuller one (cancellation, currency context,
        // read-actor checks) is in Billing.CartAdd.cs and is the one built; this copy stays out of the build.
#if BILLING_LEGACY_CART_ADD
        internal async Task<bool> AddMedicineToCartAsync()
        {
            if (SalesRecoveryLocked) return false;
            if (_isInvoiceSaved || _isInvoiceCancelled || _isSavingInvoice ||
                medicineCartPending || invoicePrintSelectionPending)
            {
                AppNotifications.Show(
                    Present("لا يمكن تعديل الفاتورة قبل اكتمال الطباعة أو بدء فاتورة جديدة."));
                return false;
            }

            if (MediComboCb.SelectedItem == null ||
                string.IsNullOrWhiteSpace(MediComboCb.Text) ||
                !TryReadPositiveWholeQuantity(
                    txtQuantity.Text,
                    out decimal enteredQuantity))
            {
                AppNotifications.Show(
                    Present("اختر صنفًا وأدخل كمية عددية صالحة قبل الإضافة."));
                return false;
            }

            // This flag blocks re-entry while awaits are in flight, for example a double Enter or
            // click. It is cleared in finally on every path, including early returns and
            // exceptions.
            medicineCartPending = true;
            try
            {
                // The selection is refreshed before reading the unit picker and the stock preview.
                // That way both reflect the medicine currently in the combo and not an earlier
                // pick.
                await RefreshSelectedMedicineAsync();
                var selectedUnit = medicineUnitPicker?.SelectedUnit;
                decimal unitQuantity = enteredQuantity;
                if (selectedUnit != null)
                {
                    // A quantity entered in a packaging unit is turned into base units before any
                    // stock comparison. Stock is counted in base units.
                    enteredQuantity = selectedUnit
                        .WithQuantity(enteredQuantity)
                        .BaseQuantity;
                }
                // No preview means the refresh could not resolve stock. The add stops without a
                // message here.
                if (selectedStockPreview == null) return false;

                var medicine =
                    await MedicineRepositoryService.FindMedicineSnapshotAsync(
                        MediComboCb.Text);
                if (medicine == null)
                {
                    AppNotifications.Show(Present("الصنف المحدد لم يعد موجوداً."));
                    return false;
                }
                if (string.IsNullOrWhiteSpace(medicine.ActiveIngredient))
                {
                    AppNotifications.Show(
                        Present("أكمل المادة الفعالة في بطاقة الصنف قبل البيع."),
                        Present("البيانات الطبية الناقصة"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return false;
                }
                if (!await InteractionSafetyService.AllowSaleAsync(
                    MediComboCb.Text,
                    _currentCustomerId))
                {
                    return false;
                }
                if (!CanSellMedicineByExpiry(medicine)) return false;

                // Whole units only from here on. The quantity is cast to int with overflow
                // checking, so a base quantity above int.MaxValue throws. That OverflowException
                // reaches the outer catch and is shown as a cart failure, not as a silent wrap.
                int quantity = checked((int)enteredQuantity);
                // Stock is read again from the repository rather than trusting
                // selectedStockPreview. The preview can be stale if another sale ran since the
                // medicine was picked. Zero or negative stock always refuses the add.
                int availableRecheck =
                    await MedicineRepositoryService.CountStockQuantityAsync(
                        medicine.Id);
                if (availableRecheck <= 0 || quantity > availableRecheck)
                {
                    UiTheme.SetStatus(
                        lblStockStatus,
                        PresentFormat(
                            "الرصيد تغيّر — المتاح الآن: {0} وحدة. عدّل الكمية.",
                            availableRecheck),
                        false);
                    return false;
                }
                if (!UiTheme.IsValidMedicineIndex(
                        MediComboCb.SelectedIndex,
                        MediComboCb.Text))
                    return false;

                int rowBaseQuantity = quantity;
                decimal unitPriceBase = Convert.ToDecimal(medicine.SPrice);
                var rowUnit = selectedUnit?.WithQuantity(unitQuantity);
                decimal rowTotal = rowUnit?.GrossTotal ?? unitPriceBase * rowBaseQuantity;
                // Money caps are checked after rounding, so a total that only rounds over the
                // maximum is still refused. The thrown message is shown by
                // ShowMedicineCartFailure.
                if (RoundMoney(rowTotal) > MaximumMonetaryValue)
                    throw new InvalidOperationException("إجمالي البند أكبر من الحد المسموح.");
                decimal rowUnitPrice = rowUnit?.UnitPrice ?? unitPriceBase;

                DataGridViewRow existing = FindGridRow(
                    medicine.MedName,
                    rowUnit?.Name);
                if (existing != null)
                {
                    decimal currentRowQuantity =
                        Convert.ToDecimal(
                            NumericInputNormalizer.Normalize(
                                Convert.ToString(existing.Cells["Quantity"].Value)),
                            System.Globalization.CultureInfo.InvariantCulture);
                    decimal currentRowBaseQuantity =
                        CartUnit(existing)?.BaseQuantity ?? currentRowQuantity;
                    decimal requestedBaseQuantity =
                        currentRowBaseQuantity + rowBaseQuantity;
                    int requested =
                        checked((int)requestedBaseQuantity);
                    if (NumericInputNormalizer.ExceedsBaseQuantity(requestedBaseQuantity))
                        throw new InvalidOperationException(
                            PresentFormat(
                                "الكمية تتجاوز الحد المسموح ({0}). أدخل قيمة أصغر.",
                                NumericInputNormalizer.MaxBaseQuantityText));
                    // The limit is on the sum of every cart row for this medicine, not just the
                    // merged row. Otherwise two rows with different units could each pass on their
                    // own and together exceed stock.
                    int requestedSum = requested +
                        OtherCartBaseQuantity(medicine.MedName, existing);
                    if (requestedSum > availableRecheck)
                    {
                        UiTheme.SetStatus(
                            lblStockStatus,
                            PresentFormat(
                                "مجموع الكمية في السلة يتجاوز المتاح ({0} وحدة).",
                                availableRecheck),
                            false);
                        return false;
                    }

                    // Rows without a unit add the new line total to the stored total, for example
                    // 3 + 2 at 5.00 gives 15.00 + 10.00 = 25.00. Rows with a unit recompute from
                    // the unit selection at the merged unit quantity instead.
                    decimal nextTotal = existing.Cells["MedicineUnit"].Value == null
                        ? rowTotal + Convert.ToDecimal(existing.Cells["TotalAmount"].Value)
                        : rowUnit?.WithQuantity(currentRowQuantity + unitQuantity).GrossTotal
                            ?? rowUnitPrice * requested;
                    if (RoundMoney(nextTotal) > MaximumMonetaryValue)
                        throw new InvalidOperationException(
                            "إجمالي السطر المدمج أكبر من الحد المسموح.");
                    var mergedUnit = rowUnit?.WithQuantity(currentRowQuantity + unitQuantity) ?? CartUnit(existing);
                    SetCartUnit(existing, mergedUnit);
                    existing.Cells["Quantity"].Value =
                        mergedUnit?.QuantityText ?? requested.ToString();
                    existing.Cells["TotalAmount"].Value = nextTotal;
                    // The row tag holds the stock count last checked. ValidateBillingCartCell
                    // later reads it as the ceiling for in-grid quantity edits.
                    existing.Tag = availableRecheck;
                }
                else
                {
                    // The line cap applies only to new rows. Merging into an existing row is
                    // allowed even when the cart is full.
                    if (BillingGV.Rows.Count >= MaximumInvoiceLines)
                    {
                        AppNotifications.Show(
                            PresentFormat(
                                "لا يمكن تجاوز {0} صنفاً في فاتورة واحدة. افتح فاتورة جديدة لبقية العمليات.",
                                MaximumInvoiceLines));
                        return false;
                    }

                    if (quantity + OtherCartBaseQuantity(medicine.MedName, null) > availableRecheck)
                    {
                        UiTheme.SetStatus(
                            lblStockStatus,
                            PresentFormat(
                                "مجموع الكمية في السلة يتجاوز المتاح ({0} وحدة).",
                                availableRecheck),
                            false);
                        return false;
                    }

                    // Before the row is added, the projected invoice total is checked: this line
                    // plus all current rows. A null total cell counts as zero.
                    decimal nextInvoiceTotal = rowTotal;
                    foreach (DataGridViewRow cartRow in BillingGV.Rows)
                        if (!cartRow.IsNewRow)
                            nextInvoiceTotal +=
                                Convert.ToDecimal(cartRow.Cells["TotalAmount"].Value ?? 0m);
                    if (RoundMoney(nextInvoiceTotal) > MaximumMonetaryValue)
                        throw new InvalidOperationException(
                            "إجمالي الفاتورة أكبر من الحد المسموح.");

                    int rowIndex = BillingGV.Rows.Add("", medicine.MedName, rowUnitPrice, quantity, rowTotal);
                    var row = BillingGV.Rows[rowIndex];
                    // A new row's tag comes from the snapshot's Quantity, not from
                    // availableRecheck. A merged row gets the rechecked count instead.
                    row.Tag = Convert.ToInt32(medicine.Quantity);
                    // The row id is a GUID kept in the BillId cell's Tag, separate from the
                    // visible "DRAFT-n" value. Draft numbers are per form instance, so they can
                    // repeat across invoices.
                    var rowId = Guid.NewGuid().ToString("N");
                    row.Cells["BillId"].Value = GenerateDraftBillId();
                    row.Cells["BillId"].Tag = rowId;
                    if (rowUnit != null)
                    {
                        row.Cells["MedicineUnit"].Value = rowUnit.Name;
                        AddOrReplaceCartUnit(row, rowUnit);
                    }
                }

                UpdateTotalAmount();
                if (!_isInvoiceSaved && !_isInvoiceCancelled)
                    CommerceDraftStateStore.MarkDirty();

                // Display refresh is kept apart from the cart change. A failure here must not turn
                // an add that already happened into a reported failure.
                try
                {
                    RefreshTemporaryTransactionFromGrid();
                    txtQuantity.Text = string.Empty;
                    MediComboCb.Text = string.Empty;
                    ((Control)MediComboCb).Focus();
                    UiTheme.SetStatus(lblStockStatus, Present("تمت الإضافة إلى السلة — اختر صنفاً آخر."), true);
                }
                catch
                {
                    // Cart mutation remains committed; do not blame the user for a display failure.
                }

                return true;
            }
            catch (Exception exception)
            {
                ShowMedicineCartFailure(exception);
                return false;
            }
            finally
            {
                medicineCartPending = false;
            }
        }
#endif

        private bool CanSellMedicineByExpiry(
            PharmacyManagement.Application.MedicineRecord medicine)
        {
            string name = medicine.MedName;
            // Both sides are compared as dates only, so the time of day never changes the result.
            DateTime expiry = medicine.ExpiryDate.Date;
            var today = DateTime.Today;
            if (expiry < today)
            {
                AppNotifications.Show(
                    PresentFormat(
                        "لا يمكن بيع {0} لأن صلاحيته منتهية بتاريخ {1}.",
                        name,
                        expiry.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)),
                    Present("الصلاحية"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }

            // Medicine that expires within 30 days needs explicit confirmation, and the default
            // button is No. A date past 30 days passes with no prompt. Expiry on today's date is
            // still sellable, because only dates before today are refused.
            return expiry > today.AddDays(30) ||
                AppNotifications.Show(
                    PresentFormat(
                        "تنبيه: {0} تنتهي صلاحيته بتاريخ {1}. هل تريد المتابعة؟",
                        name,
                        expiry.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)),
                    Present("قرب انتهاء الصلاحية"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        /// <summary>
        /// Keeps one entry per medicine name, ignoring case. A later call replaces the quantity
        /// rather than adding to it.
        /// </summary>
        private void TrackTemporaryTransaction(string medicineName, int quantity)
        {
            for (int i = 0; i < tempTransaction.Count; i++)
            {
                if (string.Equals(tempTransaction[i].itemName, medicineName, StringComparison.OrdinalIgnoreCase))
                {
                    tempTransaction[i] = (medicineName, quantity);
                    return;
                }
            }

            tempTransaction.Add((medicineName, quantity));
        }

        private void RemoveTemporaryTransaction(string medicineName)
        {
            tempTransaction.RemoveAll(item => string.Equals(item.itemName, medicineName, StringComparison.OrdinalIgnoreCase));
            bool stillInCart = BillingGV.Rows.Cast<DataGridViewRow>()
                .Any(r => !r.IsNewRow && string.Equals(Convert.ToString(r.Cells["MedName"].Value), medicineName, StringComparison.OrdinalIgnoreCase));
            // After the entry is dropped, it is rebuilt from rows still in the cart with the same
            // name. Passing null as the excluded row means every such row is counted.
            if (stillInCart)
                TrackTemporaryTransaction(
                    medicineName,
                    checked((int)OtherCartBaseQuantity(medicineName, null)));
        }

        private string GenerateDraftBillId()
        {
            _draftBillLineSequence++;
            return "DRAFT-" + _draftBillLineSequence;
        }

        private async void Billing_Load(object sender, EventArgs e)
        {
            try
            {
                InitializeBillingGrid();
                await InitializeSalesRecoveryAsync();
                // A locked recovery state stops loading before the grid is cleared or the lists
                // are filled.
                if (SalesRecoveryLocked) return;
                PopulateGrid(BillingGV);
                PriceBDLabel.Text = Present("الإجمالي") + ": " + FormatMoney(0m);
                PriceADLabel.Text = Present("الصافي") + ": " + FormatMoney(0m);

                LoadEmployeeNames();
                await LoadCustomerOptionsAsync();
                ApplyCurrentCashier();
                ApplyDefaultCustomer();
                MediComboCb.Text = string.Empty;
                await LoadMedicineNamesAsync();
                await LoadCurrencySnapshotAsync();
            }
            catch (Exception exception)
            {
                UiTheme.ShowOperationIssue(
                    this,
                    "تحميل شاشة الفواتير",
                    exception);
            }
        }

        private void LoadEmployeeNames()
        {
            SelectEmployee.Items.Clear();
            if (!SessionContext.IsAuthenticated || string.IsNullOrWhiteSpace(SessionContext.CurrentEmployeeId))
                return;
            SelectEmployee.Items.Add(new ComboBoxItem(SessionContext.CurrentUser, SessionContext.CurrentEmployeeId));
            SelectEmployee.SelectedIndex = 0;
        }

        private void ApplyCurrentCashier()
        {
            string cashier = SessionContext.CurrentUser;
            ComboBoxItem match = null;

            foreach (object item in SelectEmployee.Items)
            {
                if (item is ComboBoxItem combo &&
                    string.Equals(combo.Text, cashier, StringComparison.OrdinalIgnoreCase))
                {
                    match = combo;
                    break;
                }
            }

            if (match != null)
            {
                SelectEmployee.SelectedValue = match;
                EmployeeLabel.Text = PresentFormat("اسم الكاشير: {0}", match.Text);
                EmployeeIdLabel.Text = PresentFormat("رقم الكاشير: {0}", match.Value);
            }
            else
            {
                SelectEmployee.Text = cashier;
                EmployeeLabel.Text = PresentFormat("اسم الكاشير: {0}", cashier);
                EmployeeIdLabel.Text = Present("رقم الكاشير:");
            }

            // The cashier comes from the session and cannot be changed on this screen.
            SelectEmployee.Enabled = false;
        }

        private void ApplyDefaultCustomer()
        {
            // Empty customer fields get the walk-in defaults. RefreshCustomerSummary treats the
            // all-zero phone as the general customer.
            if (string.IsNullOrWhiteSpace(cmbCustomerName.Text)) cmbCustomerName.Text = "عميل عام";
            if (string.IsNullOrWhiteSpace(cmbCustomerPhone.Text)) cmbCustomerPhone.Text = "000000000";
            if (string.IsNullOrWhiteSpace(txtCustomerAddress.Text)) txtCustomerAddress.Text = "عام";
            RefreshCustomerSummary();
        }

        private void RefreshCustomerSummary()
        {
            UpdateCustomerTypeIndicator();
            if (CustomerNameLabel == null || CustomerPhoneLabel == null || CustomerAddressLabel == null) return;

            CustomerNameLabel.Text = PresentFormat("اسم العميل: {0}", cmbCustomerName.Text.Trim());
            CustomerPhoneLabel.Text = PresentFormat("هاتف العميل: {0}", cmbCustomerPhone.Text.Trim());
            CustomerAddressLabel.Text = PresentFormat("عنوان العميل: {0}", txtCustomerAddress.Text.Trim());
            if (CustomerIdLabel != null)
            {
                // With no customer id, the all-zero phone shows as general, and any other phone
                // shows as a new customer.
                CustomerIdLabel.Text = string.IsNullOrWhiteSpace(_currentCustomerId)
                    ? cmbCustomerPhone.Text.Trim() == "000000000"
                        ? Present("رقم العميل: عام")
                        : Present("رقم العميل: جديد")
                    : PresentFormat("رقم العميل: {0}", _currentCustomerId);
            }
        }

        private void PopulateGrid(DataGridView BillingGV)
        {
            try
            {
                BillingGV.Rows.Clear();
                savedUnitPresentation = null;
                acceptedUnitOrigin = null;
                Clear();
            }
            catch (Exception exception)
            {
                UiTheme.ShowOperationIssue(
                    this,
                    "عرض بنود الفاتورة",
                    exception);
            }
        }

        private void InitializeBillingGrid()
        {
            BillingGV.Columns.Clear();

            BillingGV.Columns.Add("BillId", "رمز");
            BillingGV.Columns.Add("MedName", "الصنف");
            BillingGV.Columns.Add("Sprice", "سعر الوحدة");
            BillingGV.Columns.Add("Quantity", "الكمية");
            BillingGV.Columns.Add("TotalAmount", "الإجمالي");

            var removeColumn = new DataGridViewButtonColumn
            {
                Name = "RemoveCartItem",
                HeaderText = "إزالة",
                Text = presentationLeftToRight ? "Remove" : "إزالة",
                UseColumnTextForButtonValue = true,
                FlatStyle = FlatStyle.Flat,
                Width = 86,
                MinimumWidth = 78,
                ReadOnly = false
            };
            removeColumn.DefaultCellStyle.BackColor = UiTheme.WarningSurface;
            removeColumn.DefaultCellStyle.ForeColor = UiTheme.Warning;
            removeColumn.DefaultCellStyle.SelectionBackColor = UiTheme.WarningSurface;
            removeColumn.DefaultCellStyle.SelectionForeColor = UiTheme.Warning;
            BillingGV.Columns.Add(removeColumn);

            AddStockPreviewColumn();
            MedicineUnitPicker.EnsureColumn(BillingGV, presentationLeftToRight);
            BillingGV.ReadOnly = false;
            BillingGV.AllowUserToAddRows = false;
            BillingGV.AllowUserToDeleteRows = false;
            BillingGV.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
            BillingGV.Columns["Quantity"].ToolTipText = presentationLeftToRight
                ? "Double-click or press F2 to edit quantity before saving."
                : "انقر مرتين أو اضغط F2 لتعديل الكمية قبل الحفظ.";
            // Handlers are removed before being added, so running initialization again does not
            // attach them twice.
            BillingGV.CellBeginEdit -= BillingGV_CellBeginEdit;
            BillingGV.CellBeginEdit += BillingGV_CellBeginEdit;
            BillingGV.CellValidating -= BillingGV_CellValidating;
            BillingGV.CellValidating += BillingGV_CellValidating;
            BillingGV.CellEndEdit -= BillingGV_CellEndEdit;
            BillingGV.CellEndEdit += BillingGV_CellEndEdit;
            BillingGV.ColumnHeadersDefaultCellStyle.Font =
                AppFonts.Create(9.75F, FontStyle.Bold);

            // محاذاة المحتوى إلى الوسط
            foreach (DataGridViewColumn col in BillingGV.Columns)
            {
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

                // تحديد العمود القابل للتعديل
                col.ReadOnly = col.Name != "RemoveCartItem" && col.Name != "Quantity";
            }

            // تعيين العرض
            BillingGV.Columns["BillId"].Width = 80;
            BillingGV.Columns["MedName"].Width = 120;
            BillingGV.Columns["Sprice"].Width = 100;
            BillingGV.Columns["Quantity"].Width = 80;
            BillingGV.Columns["TotalAmount"].Width = 120;
            ApplyBillingMoneyColumnAlignment();

            UiTheme.ApplyDataGridQuality(
                BillingGV,
                Present("السلة فارغة — اختر صنفًا أو امسح الباركود لإضافته."));
            ApplyBillingGridPresentation();
        }

        private bool CommitBillingCartEdit()
        {
            // With no cell being edited, there is nothing to validate, so the caller may go ahead.
            if (!BillingGV.IsCurrentCellInEditMode ||
                BillingGV.CurrentCell == null)
            {
                // Saving remains available while an ordinary cell selection is active.
                return true;
            }

            DataGridViewCell edited = BillingGV.CurrentCell;
            // The pending text is validated before EndEdit. An invalid value then stays in the
            // editor instead of being committed.
            return ValidateBillingCartCell(
                    edited.RowIndex,
                    edited.ColumnIndex,
                    edited.EditedFormattedValue) &&
                BillingGV.EndEdit();
        }

        private void BillingGV_CellBeginEdit(
            object sender,
            DataGridViewCellCancelEventArgs e)
        {
            // The same lock conditions as AddMedicineToCartAsync. The grid cannot be edited while
            // saving, printing, adding, or after the invoice is saved or cancelled.
            if (SalesRecoveryLocked ||
                _isInvoiceSaved || _isInvoiceCancelled || _isSavingInvoice ||
                medicineCartPending || invoicePrintSelectionPending)
                e.Cancel = true;
        }

        private void BillingGV_CellValidating(
            object sender,
            DataGridViewCellValidatingEventArgs e)
        {
            e.Cancel = !ValidateBillingCartCell(
                e.RowIndex,
                e.ColumnIndex,
                e.FormattedValue);
        }

        private bool ValidateBillingCartCell(
            int rowIndex,
            int columnIndex,
            object formattedValue)
        {
            // Only the Quantity column is checked. Header rows (index below zero) and other
            // columns always pass.
            if (rowIndex < 0 ||
                BillingGV.Columns[columnIndex].Name != "Quantity")
                return true;

            var row = BillingGV.Rows[rowIndex];
            string error = null;
            try
            {
                if (!MedicineUnitPicker.TryQuantity(
                        Convert.ToString(formattedValue),
                        out decimal entered))
                    throw new InvalidOperationException(Present("أدخل كمية موجبة صالحة."));
                var selectedUnit = CartUnit(row)?.WithQuantity(entered);
                // Fractions are accepted only when the row has a unit that can map them to base
                // units. A plain row needs a whole number.
                if (selectedUnit == null && entered != Math.Truncate(entered))
                    throw new InvalidOperationException(
                        Present("أدخل كمية صحيحة للصنف بلا وحدات."));
                if (NumericInputNormalizer.ExceedsBaseQuantity(entered))
                    throw new InvalidOperationException(
                        PresentFormat(
                            "الكمية تتجاوز الحد المسموح ({0}). أدخل قيمة أصغر.",
                            NumericInputNormalizer.MaxBaseQuantityText));
                int quantity = selectedUnit?.BaseQuantity ?? checked((int)entered);
                // This is the same cap the add path uses. Here it is written as a literal and
                // compared before rounding.
                if ((selectedUnit?.GrossTotal ??
                        Convert.ToDecimal(row.Cells["Sprice"].Value) * entered) > 9999999999999999.99m)
                    throw new InvalidOperationException(
                        Present("إجمالي البند أكبر من الحد المسموح."));
                // The check is skipped when the row tag is not an int, so rows without a recorded
                // stock count are not limited here.
                if (row.Tag is int available &&
                    OtherCartBaseQuantity(
                        Convert.ToString(row.Cells["MedName"].Value),
                        row) + quantity > available)
                    throw new InvalidOperationException(
                        Present("مجموع كميات الصنف يتجاوز المخزون المتاح."));
            }
            catch (Exception exception) when (
                exception is InvalidOperationException ||
                exception is ArgumentException ||
                exception is OverflowException)
            {
                // An overflow message is technical, so it is logged and replaced with a readable
                // one. Other errors already carry user-facing text.
                if (exception is OverflowException)
                {
                    AppDiagnostics.Log(
                        "BillingCartCellValidation",
                        exception);
                    error = Present("الكمية أو القيمة تتجاوز الحد المسموح؛ أدخل قيمة أصغر.");
                }
                else
                {
                    error = exception.Message;
                }
            }

            // Clearing ErrorText on success removes a marker left by an earlier failed attempt.
            row.Cells["Quantity"].ErrorText = error ?? string.Empty;
            if (error != null)
                UiTheme.SetStatus(lblStockStatus, error, false);
            return error == null;
        }

        private void BillingGV_CellEndEdit(
            object sender,
            DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 ||
                BillingGV.Columns[e.ColumnIndex].Name != "Quantity")
                return;

            var row = BillingGV.Rows[e.RowIndex];
            if (!NumericInputNormalizer.TryDecimal(
                    Convert.ToString(row.Cells["Quantity"].Value),
                    out decimal quantity))
            {
                row.Cells["Quantity"].ErrorText = Present("أدخل كمية موجبة صالحة.");
                return;
            }

            // The cell is stored in normalized form so that later numeric reads, as in the
            // merge path, parse it.
            row.Cells["Quantity"].Value = NumericInputNormalizer.Normalize(
                Convert.ToString(row.Cells["Quantity"].Value));
            var selectedUnit = CartUnit(row)?.WithQuantity(quantity);
            // The cached unit selection is replaced so that later merges and totals use the edited
            // quantity.
            if (selectedUnit != null) cartUnits[row] = selectedUnit;
            row.Cells["Quantity"].ErrorText = string.Empty;
            row.Cells["TotalAmount"].Value =
                selectedUnit?.GrossTotal ??
                Convert.ToDecimal(row.Cells["Sprice"].Value) * quantity;
            TrackTemporaryTransaction(
                Convert.ToString(row.Cells["MedName"].Value),
                selectedUnit?.BaseQuantity ?? checked((int)quantity));
            UpdateTotalAmount();
            UiTheme.SetStatus(
                lblStockStatus,
                presentationLeftToRight
                    ? "Cart totals updated."
                    : "تم تحديث إجماليات السلة.",
                true);
        }

        private void txtQuantity_TextChanged(object sender, EventArgs e)
        {
            if (MediComboCb.SelectedItem == null || _isInvoiceSaved || _isInvoiceCancelled) return;
            if (string.IsNullOrWhiteSpace(txtQuantity.Text))
            {
                UiTheme.SetStatus(lblStockStatus, Present("أدخل الكمية، ثم Enter للإضافة."), null);
                return;
            }
            if (!MedicineUnitPicker.TryQuantity(txtQuantity.Text, out decimal quantity))
            {
                UiTheme.SetStatus(
                    lblStockStatus,
                    Present("أدخل عدداً صحيحاً موجباً للكمية."),
                    false);
                return;
            }
            // Without a preview, the stock check is left to the add step. The status is neutral,
            // neither success nor error.
            if (selectedStockPreview == null)
            {
                UiTheme.SetStatus(
                    lblStockStatus,
                    Present("سيُتحقق من الرصيد عند الإضافة إلى السلة."),
                    null);
                return;
            }
            int available = selectedStockPreview.Value;
            try
            {
                var selectedUnit = medicineUnitPicker?.SelectedUnit?.WithQuantity(quantity);
                if (selectedUnit != null)
                    quantity = selectedUnit.BaseQuantity;
            }
            catch (Exception exception) when (
                exception is ArgumentException ||
                exception is InvalidOperationException ||
                exception is OverflowException)
            {
                UiTheme.SetStatus(
                    lblStockStatus,
                    exception.Message,
                    false);
                return;
            }
            UiTheme.SetStatus(
                lblStockStatus,
                quantity > available
                    ? PresentFormat(
                        "الكمية تتجاوز آخر رصيد معروض: {0}. عدّلها قبل الإضافة.",
                        available)
                    : PresentFormat(
                        "آخر رصيد معروض: {0} وحدة — Enter للإضافة.",
                        available),
                quantity <= available);
        }

        private void txtQuantity_KeyDown(object sender, KeyEventArgs e)
        {
            // Only a plain Enter adds. Modified Enter combinations pass through.
            if (e.KeyCode != Keys.Return || e.Modifiers != Keys.None) return;
            e.SuppressKeyPress = true;
            // PerformClick goes through the same handler as the button, so the locks in
            // AddMedicineToCartAsync still apply.
            if (!_isInvoiceSaved && !_isInvoiceCancelled && !_isSavingInvoice && btnAddToCart.Enabled)
                btnAddToCart.PerformClick();
        }

        private async void btnSaveOnly_Click(object sender, EventArgs e)
        {
            if (BillingGV.Rows.Count == 0)
            {
                AppNotifications.Show(Present("لا توجد بيانات للحفظ."));
                return;
            }

            if (_isInvoiceCancelled)
            {
                AppNotifications.Show(
                    Present("تم إلغاء هذه الفاتورة. افتح فاتورة جديدة؛ لا يمكن حفظها أو طباعتها كفاتورة بيع معتمدة."),
                    Present("الفواتير"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            if (_isInvoiceSaved)
            {
                AppNotifications.Show(
                    Present("تم اعتماد الفاتورة بالفعل. افتح فاتورة جديدة قبل الحفظ مرة أخرى."),
                    Present("الفواتير"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            try
            {
                if (!await SaveInvoiceToDatabaseAsync()) return;
                RefreshApprovedInvoiceSummary();
            }
            catch (Exception ex)
            {
                // Once the invoice is saved, a later failure is reported as a follow-up problem,
                // not as a failed save.
                if (_isInvoiceSaved)
                {
                    ShowSavedInvoiceFollowUpFailure(
                        "تجهيز الفاتورة",
                        ex);
                    return;
                }

                UiTheme.ShowOperationFailure(
                    this,
                    "اعتماد الفاتورة",
                    ex,
                    true);
            }
        }

        private async void btnSaveAndPrint_Click(object sender, EventArgs e)
        {
            // This stops a second print flow from starting while an identity choice is still open.
            if (invoicePrintSelectionPending) return;
            if (BillingGV.Rows.Count > 0)
            {
                try
                {
                    // The invoice must save before printing. The save call does its own checks and
                    // reports its own messages, and a false result ends the flow.
                    if (!await SaveInvoiceToDatabaseAsync()) return;
                    using var selection = await ChooseInvoiceIdentityAsync();
                    if (selection == null) return;
                    // The print handlers read this field. It is cleared in finally even if the
                    // preview throws.
                    invoicePrintSelection = selection;
                    try
                    {
                    using (var printDoc = new PrintDocument())
                    {
                        DeviceSettings.ApplyPreferredPrinter(printDoc);
                        bool receiptFormat = DeviceSettings.IsReceiptInvoiceFormat();
                        printDoc.DefaultPageSettings.PaperSize =
                            DeviceSettings.CreateInvoicePaperSize();
                        printDoc.DefaultPageSettings.Margins = receiptFormat
                            ? new Margins(5, 5, 5, 5) : new Margins(40, 40, 40, 40);
                        if (receiptFormat)
                        {
                            printDoc.BeginPrint += BeginThermalPrint;
                            printDoc.EndPrint += EndThermalPrint;
                            printDoc.PrintPage += PrintSmallSalesReceipt;
                        }
                        else
                        {
                            printDoc.BeginPrint += BeginA4Print;
                            printDoc.EndPrint += EndA4Print;
                            printDoc.PrintPage += PrintPage;
                        }
                        using (var preview = new PrintPreviewDialog
                        {
                            Document = printDoc,
                            Text = receiptFormat ? "معاينة طباعة إيصال البيع" : "معاينة طباعة الفاتورة A4"
                        })
                        {
                            InvoicePreviewOutput.Configure(
                                preview,
                                printDoc,
                                $"Sales-Invoice-{GetSavedSalesReference()}-{DateTime.Now:yyyyMMdd-HHmm}.pdf",
                                this,
                                presentationLeftToRight,
                                () => selection.CanUse);
                            ShowInvoicePreview(preview);
                        }
                        // Only PrintPage is detached, and the document is disposed right after.
                        if (receiptFormat)
                            printDoc.PrintPage -= PrintSmallSalesReceipt;
                        else
                            printDoc.PrintPage -= PrintPage;
                    }
                    }
                    finally
                    {
                        invoicePrintSelection = null;
                        ReleaseInvoicePrintJobs();
                    }
                }
                catch (Exception ex)
                {
                    ShowInvoiceOutputFailure(
                        "الطباعة",
                        ex);
                }
            }
            else
            {
                AppNotifications.Show(Present("لا توجد بيانات للطباعة."));
            }
        }

        private async void btnSaveAndPrintA4_Click(object sender, EventArgs e)
        {
            if (invoicePrintSelectionPending) return;
            if (BillingGV.Rows.Count == 0)
            {
                AppNotifications.Show(Present("لا توجد بيانات للطباعة."));
                return;
            }

            try
            {
                if (!await SaveInvoiceToDatabaseAsync()) return;
                using var selection = await ChooseInvoiceIdentityAsync();
                if (selection == null) return;
                invoicePrintSelection = selection;
                try { 
                using (PrintDocument printDoc = new PrintDocument())
                {
                    DeviceSettings.ApplyPreferredPrinter(printDoc);
                    printDoc.DefaultPageSettings.PaperSize = DeviceSettings.CreateA4PaperSize();
                    printDoc.DefaultPageSettings.Margins = new Margins(40, 40, 40, 40);
                    printDoc.BeginPrint += BeginA4Print;
                    printDoc.EndPrint += EndA4Print;
                    printDoc.PrintPage += PrintPage;
                    using (var preview = new PrintPreviewDialog { Document = printDoc, Text = Present("معاينة طباعة الفاتورة A4") })
                    {
                        InvoicePreviewOutput.Configure(
                            preview,
                            printDoc,
                            $"Sales-Invoice-{GetSavedSalesReference()}-{DateTime.Now:yyyyMMdd-HHmm}.pdf",
                            this,
                            presentationLeftToRight,
                            () => selection.CanUse);
                        ShowInvoicePreview(preview);
                    }
                    printDoc.PrintPage -= PrintPage;
                }
                } finally { invoicePrintSelection = null; ReleaseInvoicePrintJobs(); }
            }
            catch (Exception ex)
            {
                ShowInvoiceOutputFailure(
                    "طباعة A4",
                    ex);
            }
        }

        private void AddSavePdfButton()
        {
            if (flowFooterButtons.Controls.ContainsKey("btnSavePdf")) return;
            var secondaryAction = new AccessibleAntdButton
            {
                Name = "btnSavePdf",
                Text = Present("حفظ PDF"),
                Size = new Size(155, 42),
                Margin = new Padding(8, 0, 8, 0),
                Cursor = Cursors.Hand
            };
            secondaryAction.Click += btnSavePdf_Click;
            flowFooterButtons.Controls.Add(secondaryAction);
            // This places the button at position 3, or last if fewer controls exist. Calling it
            // again does nothing because of the name check.
            flowFooterButtons.Controls.SetChildIndex(
                secondaryAction,
                Math.Min(3, flowFooterButtons.Controls.Count - 1));
            CommerceWorkspaceTheme.ApplySecondaryAction(secondaryAction);
        }

        private void AddCancelSavedInvoiceButton()
        {
            if (flowFooterButtons.Controls.ContainsKey(
                    "btnCancelSavedInvoice"))
                return;
            // The button starts disabled. SetCancelSavedInvoiceEnabled turns it on, and that
            // method does nothing if the button was never added.
            var cancelAction = new AccessibleAntdButton
            {
                Name = "btnCancelSavedInvoice",
                Text = Present("إلغاء الفاتورة"),
                Size = new Size(155, 42),
                Margin = new Padding(8, 0, 8, 0),
                Cursor = Cursors.Hand,
                Enabled = false,
                AccessibleDescription =
                    "يعكس الفاتورة الحالية فقط مع المخزون والقيد المحاسبي."
            };
            cancelAction.Click += btnCancelSavedInvoice_Click;
            flowFooterButtons.Controls.Add(cancelAction);
            flowFooterButtons.Controls.SetChildIndex(
                cancelAction,
                Math.Min(4, flowFooterButtons.Controls.Count - 1));
            CommerceWorkspaceTheme.ApplySecondaryAction(cancelAction);
        }

        private void SetCancelSavedInvoiceEnabled(bool enabled)
        {
            var button = flowFooterButtons.Controls[
                "btnCancelSavedInvoice"];
            if (button != null) button.Enabled = enabled;
        }
    }
}
