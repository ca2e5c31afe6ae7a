/*
 * Runs the purchase-history tab, cancels past purchase invoices from that tab, starts the form up,
 * builds the cart grid and loads medicine names in the background. History rows come from
 * purchaseHistoryLoader and go into a new DataTable that is bound to PurchaseHistoryGV. The
 * purchaseHistoryRequiresReload flag marks the grid stale after a failed load, or after a
 * cancellation whose refresh failed; while it is set, the preview and cancel actions reload the
 * grid instead of acting. Medicine-name reads share namesReadVersion and namesReadCancellation
 * with CancelNamesRead, so a newer read, or a change of supplier, document or session, discards an
 * older result. Startup loads lookups, then names, then restores any pending purchase, and only
 * then sets startupLookupsReady.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace telvitia
{
    public partial class Purchases : Form, ICommerceShortcutHints
    {
        /// <summary>
        /// Seeds a search dialog with the current combo text. After OK it selects the chosen
        /// medicine's supplier, reloads names for that supplier, selects the medicine and adds it.
        /// It returns silently while a barcode action is pending or the form is in preview, saved
        /// or saving state.
        /// </summary>
        private async void OpenMedicineQuickSearch()
        {
            if (RejectPendingBarcodeAction()) return;
            if (previewMode || isPurchaseSaved || isSavingPurchase) return;

            try
            {
                using var dialog = new MedicineQuickSearchForm(MediComboCb.Text);
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                var selected = dialog.SelectedMedicine;
                try
                {
                    // The flag is raised around the supplier change so handlers that check it can
                    // tell this change came from code. The finally clears the flag even if the
                    // selection throws.
                    isSyncingSupplierSelection = true;
                    SelectSupplierByName(selected.CompanyName);
                }
                finally
                {
                    isSyncingSupplierSelection = false;
                }

                // A false result means the names read was superseded, cancelled or failed, so the
                // medicine is not selected or added.
                if (!await LoadMedicineNamesAsync(selected.CompanyName))
                {
                    return;
                }
                SelectMedicineByName(selected.MedicineName);
                await AddSelectedMedicineFromKeyboardAsync();
            }
            catch (Exception ex)
            {
                // This is an async void handler, so any failure in the flow is reported here under
                // the quick-search title instead of escaping.
                UiTheme.ShowOperationIssue(this, "البحث السريع", ex);
            }
        }

        // ============ 21. BUTTON EVENT HANDLERS ============

        private void btnClosePurchases_Click(object sender, EventArgs e)
        {
            Close();
        }

        // ============ 20b. PURCHASE TAB NAVIGATION ============

        private void SwitchToPurchaseCartView()
        {
            // Shows the cart panel and hides history, gives the cart tab bold white text and the
            // history tab regular muted text, then refreshes the layout once visibility has
            // changed.
            pnlPurchaseCartHost.Visible = true;
            pnlPurchaseHistory.Visible = false;
            lblTabCart.Font = AppFonts.Create(10.2F, FontStyle.Bold);
            lblTabCart.ForeColor = Color.White;
            lblTabHistory.Font = AppFonts.Create(10.2F, FontStyle.Regular);
            lblTabHistory.ForeColor = Color.FromArgb(200, 230, 220);
            CommerceWorkspaceTheme.RefreshLayout(this);
        }

        /// <summary>
        /// Mirrors the cart switch and then reloads history every time the tab opens, so the grid
        /// shows current data rather than what was loaded earlier.
        /// </summary>
        private void SwitchToPurchaseHistoryView()
        {
            pnlPurchaseCartHost.Visible = false;
            pnlPurchaseHistory.Visible = true;
            lblTabHistory.Font = AppFonts.Create(10.2F, FontStyle.Bold);
            lblTabHistory.ForeColor = Color.White;
            lblTabCart.Font = AppFonts.Create(10.2F, FontStyle.Regular);
            lblTabCart.ForeColor = Color.FromArgb(200, 230, 220);
            CommerceWorkspaceTheme.RefreshLayout(this);
            LoadPurchaseHistory();
        }

        private void lblTabCart_Click(object sender, EventArgs e)
        {
            SwitchToPurchaseCartView();
        }

        private void lblTabHistory_Click(object sender, EventArgs e)
        {
            SwitchToPurchaseHistoryView();
        }

        private void btnBackToPurchase_Click(object sender, EventArgs e)
        {
            SwitchToPurchaseCartView();
        }

        /// <summary>
        /// Wraps ReloadPurchaseHistory. On failure it marks the history stale before showing the
        /// error, so preview and cancel stay disabled and later trigger a retry.
        /// </summary>
        private void LoadPurchaseHistory()
        {
            // Load previous purchase records
            try
            {
                ReloadPurchaseHistory();
            }
            catch (Exception ex)
            {
                InvalidatePurchaseHistory();
                UiTheme.ShowOperationFailure(
                    this,
                    "تحميل سجل المشتريات",
                    ex);
            }
        }

        /// <summary>
        /// Builds a fresh table on every call. Date and total are typed as DateTime and decimal, so
        /// the grid formats and sorts them as values rather than text. The loader delegate is
        /// dereferenced with !, so it must be assigned before history is loaded.
        /// </summary>
        private void ReloadPurchaseHistory()
        {
            var history = purchaseHistoryLoader!();

            var dt = new DataTable();
            dt.Columns.Add("رقم الفاتورة");
            dt.Columns.Add("المورد");
            dt.Columns.Add("التاريخ", typeof(DateTime));
            dt.Columns.Add("الإجمالي", typeof(decimal));
            dt.Columns.Add("الموظف");
            dt.Columns.Add("ملاحظات");
            dt.Columns.Add("الحالة");
            dt.Columns.Add("العملة");

            // Status is stored as presented text, either the cancelled or the approved wording,
            // and a null currency becomes the presented unspecified text. The cancel checks later
            // compare the status cell against the same presented cancelled text, so the two must
            // match.
            foreach (PurchaseHistoryRecord row in history)
            {
                dt.Rows.Add(
                    row.PurchaseId,
                    row.SupplierName,
                    row.PurchaseDate,
                    row.TotalAmount,
                    row.EmployeeName,
                    row.Notes,
                    row.IsCancelled ? Present("ملغاة") : Present("معتمدة"),
                    row.SystemCurrencyCode ?? Present("غير محدد"));
            }

            // Binding the table auto-generates grid columns named after the table columns, and
            // every lookup by name below depends on those names.
            PurchaseHistoryGV.DataSource = dt;
            ApplyPurchaseGridPresentation();
            SetColumnHeader(PurchaseHistoryGV, "رقم الفاتورة", "رقم الفاتورة", "Invoice");
            SetColumnHeader(PurchaseHistoryGV, "المورد", "المورد", "Supplier");
            SetColumnHeader(PurchaseHistoryGV, "التاريخ", "التاريخ", "Date");
            SetColumnHeader(PurchaseHistoryGV, "الإجمالي", "الإجمالي", "Total");
            SetColumnHeader(PurchaseHistoryGV, "الموظف", "الموظف", "Employee");
            SetColumnHeader(PurchaseHistoryGV, "الحالة", "الحالة", "Status");
            SetColumnHeader(PurchaseHistoryGV, "العملة", "العملة", "Currency");
            // The notes column is hidden, not removed, so its value stays in each bound row.
            if (PurchaseHistoryGV.Columns["ملاحظات"] != null) PurchaseHistoryGV.Columns["ملاحظات"]!.Visible = false;
            // The total shows with two decimal places.
            if (PurchaseHistoryGV.Columns["الإجمالي"] != null) PurchaseHistoryGV.Columns["الإجمالي"]!.DefaultCellStyle.Format = "N2";
            if (PurchaseHistoryGV.Columns["التاريخ"] != null) PurchaseHistoryGV.Columns["التاريخ"]!.DefaultCellStyle.Format = "yyyy-MM-dd HH:mm";
            if (PurchaseHistoryGV.Columns["الحالة"] != null) PurchaseHistoryGV.Columns["الحالة"]!.MinimumWidth = 84;
            // Re-applies the date format with the invariant culture and sets minimum widths. It
            // runs after the format lines above, so it has the final word on the date column.
            ApplyPurchaseHistoryColumnPresentation();
            // The stale flag is cleared only after a successful rebuild, and before the action
            // update, because UpdatePurchaseHistoryActions reads it and would otherwise keep both
            // buttons disabled.
            purchaseHistoryRequiresReload = false;
            UpdatePurchaseHistoryActions(dt.Rows.Count > 0);
        }

        /// <summary>
        /// Always sets the stale flag, but skips touching the buttons while the form is disposed or
        /// disposing.
        /// </summary>
        private void InvalidatePurchaseHistory()
        {
            purchaseHistoryRequiresReload = true;
            if (IsDisposed || Disposing)
            {
                return;
            }
            UpdatePurchaseHistoryActions(false);
        }

        /// <summary>
        /// Widths come from measured text. The date column's minimum is the single-line width of a
        /// full-length sample timestamp plus 20 px, measured in the column's inherited font or else
        /// the grid font.
        /// </summary>
        private void ApplyPurchaseHistoryColumnPresentation()
        {
            DataGridViewColumn? date = PurchaseHistoryGV.Columns["التاريخ"];
            if (date != null)
            {
                date.DefaultCellStyle.Format = "yyyy-MM-dd HH:mm";
                date.DefaultCellStyle.FormatProvider = CultureInfo.InvariantCulture;
                date.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
                date.MinimumWidth = TextRenderer.MeasureText("2099-12-31 23:59", date.InheritedStyle?.Font ?? PurchaseHistoryGV.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + 20;
            }
            // Each column's minimum width is the larger of 84 and the measured width of its
            // longest value plus 20. For example, if the cancelled text measures 50 px, max(84,
            // 70) gives 84; if it measures 90 px, the result is 110.
            foreach (string columnName in new[] { "العملة", "الحالة" })
            {
                DataGridViewColumn? column = PurchaseHistoryGV.Columns[columnName];
                if (column == null) continue;
                string longestPersistedHeader = columnName == "العملة" ? Present("غير محدد") : Present("ملغاة");
                column.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
                column.MinimumWidth = Math.Max(84, TextRenderer.MeasureText(longestPersistedHeader, column.InheritedStyle?.Font ?? PurchaseHistoryGV.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + 20);
            }
        }

        /// <summary>
        /// A stale grid forces hasRows to false. If the preview button is missing, the method
        /// returns before the cancel button is updated too. The preview description explains which
        /// case applies: stale, a selectable invoice, or an empty history.
        /// </summary>
        private void UpdatePurchaseHistoryActions(bool hasRows)
        {
            hasRows = hasRows && !purchaseHistoryRequiresReload;
            Control? preview = pnlPurchaseHistory.Controls["btnPreviewPurchaseHistory"];
            if (preview == null) return;
            preview.Enabled = hasRows;
            preview.AccessibleDescription = purchaseHistoryRequiresReload
                ? Present("تعذر تحديث السجل. أعد فتحه قبل تنفيذ إجراء آخر.")
                : hasRows ? Present("يعرض تفاصيل فاتورة المشتريات المحددة.")
                : Present("لا توجد فواتير مشتريات محفوظة للعرض حالياً.");
            // Cancel is enabled only when the data is fresh, a row is selected, the row's status
            // is not the cancelled text (ordinal comparison), and the permission service allows
            // CancelPurchaseInvoice. Its description is picked in this order: stale, already
            // cancelled, nothing selected, allowed, permission denied.
            if (pnlPurchaseHistory.Controls["btnCancelPurchaseHistory"] is AntdUI.Button cancel)
            {
                DataGridViewRow? row = GetSelectedPurchaseHistoryRow();
                bool alreadyCancelled = row != null
                    && row.Cells["الحالة"]?.Value != null
                    && string.Equals(Convert.ToString(row.Cells["الحالة"]!.Value), Present("ملغاة"), StringComparison.Ordinal);
                // التحقق من الصلاحية فرض حقيقي في شاشة السجل، لا إشارة وصفية فقط:
                cancel.Enabled = hasRows && row != null && !alreadyCancelled
                    && PermissionService.CanExecute(AppOperation.CancelPurchaseInvoice);
                cancel.AccessibleDescription = purchaseHistoryRequiresReload
                    ? Present("تعذر تحديث السجل. أعد فتحه قبل تنفيذ إجراء آخر.")
                    : alreadyCancelled ? Present("هذه الفاتورة ملغاة مسبقاً.")
                    : !hasRows || row == null ? Present("حدد فاتورة من السجل أولاً.")
                    : cancel.Enabled ? Present("يعكس القيد والمخزون لفاتورة المشتريات بعد التأكيد.")
                    : Present("إلغاء الفواتير متاح للمدير فقط.");
            }
        }

        private void PurchaseHistoryGV_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
        {
            // Header double-clicks arrive with RowIndex -1 and are ignored.
            if (e.RowIndex < 0) return;
            ShowPurchaseHistoryPreview(PurchaseHistoryGV.Rows[e.RowIndex]);
        }

        /// <summary>
        /// Adds the button only once, keyed by name. It sits 164 px left of the back button but no
        /// nearer the left edge than 24; a back button at Left 400 puts it at 236. It starts
        /// disabled until a history load enables it.
        /// </summary>
        private void AddPurchaseHistoryPreviewButton()
        {
            if (pnlPurchaseHistory.Controls.ContainsKey("btnPreviewPurchaseHistory")) return;
            var button = DesktopComponents.Action("btnPreviewPurchaseHistory", "معاينة الفاتورة", AppIcon.Search, false);
            button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            button.Size = new Size(150, 40);
            button.Location = new Point(Math.Max(24, btnBackToPurchase.Left - 164), btnBackToPurchase.Top);
            button.Click += btnPreviewPurchaseHistory_Click;
            pnlPurchaseHistory.Controls.Add(button);
            button.BringToFront();
            CommerceWorkspaceTheme.ApplySecondaryAction(button);
            UpdatePurchaseHistoryActions(false);
        }

        /// <summary>
        /// Same pattern as the preview button, offset 328 px so it sits left of the 150 px preview
        /// button. It gets the destructive style.
        /// </summary>
        private void AddPurchaseHistoryCancelButton()
        {
            if (pnlPurchaseHistory.Controls.ContainsKey("btnCancelPurchaseHistory")) return;
            var button = DesktopComponents.Action("btnCancelPurchaseHistory", "إلغاء الفاتورة", AppIcon.Close, false);
            button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            button.Size = new Size(156, 40);
            button.Location = new Point(Math.Max(24, btnBackToPurchase.Left - 328), btnBackToPurchase.Top);
            button.Click += btnCancelPurchaseHistory_Click;
            pnlPurchaseHistory.Controls.Add(button);
            button.BringToFront();
            CommerceWorkspaceTheme.ApplyDestructiveAction(button);
            UpdatePurchaseHistoryActions(false);
        }

        // إلغاء فاتورة مشتريات من سجلها مع عكس القيد.
        private void btnCancelPurchaseHistory_Click(object? sender, EventArgs e)
        {
            // Permission is checked first. A stale grid is then reloaded instead of cancelling, so
            // the user acts only on rows that match current data.
            if (!PermissionService.EnsureAllowed(AppOperation.CancelPurchaseInvoice, this))
            {
                return;
            }

            if (purchaseHistoryRequiresReload)
            {
                LoadPurchaseHistory();
                return;
            }

            DataGridViewRow? row = GetSelectedPurchaseHistoryRow();
            if (row == null)
            {
                AppNotifications.Show(
                    Present("حدد فاتورة من السجل أولاً."),
                    Present("إلغاء الفاتورة"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            // Re-checks at click time that the selected row's status is not the cancelled text,
            // the same value ReloadPurchaseHistory writes.
            if (string.Equals(Convert.ToString(row.Cells["الحالة"]!.Value), Present("ملغاة"), StringComparison.Ordinal))
            {
                AppNotifications.Show(
                    Present("هذه الفاتورة ملغاة مسبقاً."),
                    Present("إلغاء الفاتورة"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            // Reads the invoice number from the row; the ! operators assume the column exists and
            // the value converts to text.
            string purchaseId = Convert.ToString(row.Cells["رقم الفاتورة"]!.Value)!;

            // Anything other than an explicit Yes stops here.
            if (AppNotifications.Show(
                    Present(
                        "سيُعكس القيد وتُخصم الكمية من المخزون. سيُرفض الإلغاء إذا استُهلكت التشغيلة أو لم يكفِ الرصيد. هل تريد المتابعة؟"),
                    Present("تأكيد إلغاء فاتورة مشتريات"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            // Declared outside the try so the catch can tell whether Cancel returned before the
            // failure happened.
            PurchaseInvoiceCancellationOutcome? outcome = null;
            try
            {
                // The operation field must be assigned. The request carries the session's current
                // user and role and a fixed reason text.
                outcome = purchaseCancellationOperation!.Cancel(
                    new PurchaseInvoiceCancellationRequest
                    {
                        PurchaseId = purchaseId,
                        ActorName = SessionContext.CurrentUser,
                        ActorRole = SessionContext.CurrentRole,
                        Reason = "إلغاء معتمد من سجل المشتريات",
                    });
                // The flag is set before the reload so that if ReloadPurchaseHistory throws, the
                // grid stays marked stale; a successful reload clears it again. The status line
                // then reports outcome.RemovedQuantity.
                purchaseHistoryRequiresReload = true;
                ReloadPurchaseHistory();
                UiTheme.SetStatus(
                    lblStockInfo,
                    Present("تم إلغاء الفاتورة وعكس ") + outcome.RemovedQuantity + Present(" وحدة بنجاح."),
                    true);
            }
            catch (Exception ex)
            {
                // بعد COMMIT يبقى الإلغاء مكتملاً حتى لو فشل تحديث السجل بسبب خطأ عارض:
                if (outcome == null)
                {
                    // With no outcome, the cancellation itself failed and is reported as a plain
                    // failure.
                    UiTheme.ShowOperationFailure(this, "إلغاء فاتورة المشتريات", ex, true, null);
                }
                else
                {
                    // With an outcome, the cancellation finished but the refresh or status update
                    // failed. The history is marked stale and the follow-up failure names the
                    // cancelled invoice id.
                    InvalidatePurchaseHistory();
                    UiTheme.ShowCompletedOperationFollowUpFailure(
                        this,
                        "إلغاء فاتورة المشتريات",
                        outcome.PurchaseId,
                        ex);
                }
            }
        }

        private void btnPreviewPurchaseHistory_Click(object? sender, EventArgs e)
        {
            // Uses the selected row, or asks the user to pick one when there is none.
            DataGridViewRow? row = GetSelectedPurchaseHistoryRow();
            if (row == null)
            {
                AppNotifications.Show(
                    Present("حدد فاتورة من سجل المشتريات ثم اضغط معاينة."),
                    Present("معاينة الفاتورة"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            ShowPurchaseHistoryPreview(row);
        }

        /// <summary>
        /// Prefers the first selected row. It falls back to the current row unless that is the
        /// new-row placeholder, and returns null when neither exists.
        /// </summary>
        private DataGridViewRow? GetSelectedPurchaseHistoryRow()
        {
            if (PurchaseHistoryGV.SelectedRows.Count > 0)
            {
                return PurchaseHistoryGV.SelectedRows[0];
            }

            return PurchaseHistoryGV.CurrentRow != null && !PurchaseHistoryGV.CurrentRow.IsNewRow
                ? PurchaseHistoryGV.CurrentRow
                : null;
        }

        /// <summary>
        /// A stale grid is reloaded and nothing is shown, because the row may no longer match
        /// stored data. A blank invoice number is ignored.
        /// </summary>
        private void ShowPurchaseHistoryPreview(DataGridViewRow row)
        {
            if (purchaseHistoryRequiresReload)
            {
                LoadPurchaseHistory();
                return;
            }

            if (row == null) return;

            string invoiceNo = row.Cells["رقم الفاتورة"].Value?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(invoiceNo)) return;

            string detailLines;
            try
            {
                // Item lines are fetched per invoice number. A failure is reported and no dialog
                // opens.
                IReadOnlyList<PurchaseHistoryLine> lines = ApplicationServices.PurchaseWorkspace.GetHistoryLines(invoiceNo);
                detailLines = FormatPurchaseHistoryLines(lines);
            }
            catch (Exception ex)
            {
                UiTheme.ShowOperationIssue(
                    this, "تحميل تفاصيل فاتورة المشتريات", ex);
                return;
            }
            // An invoice with no lines still opens the dialog, with fallback text in place of the
            // items.
            if (string.IsNullOrWhiteSpace(detailLines))
            {
                detailLines = Present("لا توجد تفاصيل متاحة.");
            }

            // The header comes from the grid row's supplier, date, total, currency and employee
            // cells, and the formatted item lines are appended after it.
            AppNotifications.Show(
                PresentFormat(
                    "📋 المورد: {0}\n📅 التاريخ: {1}\n💰 الإجمالي: {2} {3}\n👤 الموظف: {4}\n\n--- بنود فاتورة المشتريات ---\n\n",
                    row.Cells["المورد"].Value, row.Cells["التاريخ"].Value, row.Cells["الإجمالي"].Value,
                    row.Cells["العملة"].Value, row.Cells["الموظف"].Value) + detailLines,
                Present("تفاصيل فاتورة المشتريات"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Writes one line per item, joined with Environment.NewLine. Price and total get two
        /// decimals and quantity three, so price 12.5 and quantity 2 show as 12.50 and 2.000. Dates
        /// use yyyy-MM-dd in the invariant culture, or empty when null, and a blank unit shows as a
        /// dash.
        /// </summary>
        private string FormatPurchaseHistoryLines(IReadOnlyList<PurchaseHistoryLine> lines) => string.Join(
            Environment.NewLine,
            lines.Select(line => PresentFormat(
            "{0}  |  سعر: {1:N2}  |  كمية: {2:N3}  |  إجمالي: {3:N2}  |  إنتاج: {4}  |  انتهاء: {5}  |  وحدة: {6}",
            line.MedicineName,
            line.BuyingPrice,
            line.Quantity,
            line.TotalAmount,
            line.ProductionDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty,
            line.ExpiryDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty,
            string.IsNullOrWhiteSpace(line.Unit) ? "—" : line.Unit)));

        // ============ 22. BACK BUTTON ============
        private void btnBack_Click(object sender, EventArgs e)
        {
            Close();
        }

        // ============ 23. FORM LOAD ============
        private async void Purchases_Load(object sender, EventArgs e)
        {
            // startupLookupsReady stays false and fullStartupPending stays true for the whole
            // startup. The barcode session taken here is checked after each await, so a session
            // change stops startup.
            startupLookupsReady = false;
            fullStartupPending = true;
            try
            {
                PurchaseBarcodeReadSession startupSession = BarcodeSessionFactory!();
                if (!await LoadPurchaseLookupsAsync() || !startupSession.IsCurrent)
                {
                    startupLookupsReady = false;
                    return;
                }
                // Ready stays false through the names load and the recovery below; it becomes true
                // only once pending-purchase recovery completes.
                startupLookupsReady = false;
                ApplyCurrentCashier();
                ResetPurchaseDates();
                UpdateTotalAmount();

                // Load all medicines initially
                if (!await LoadMedicineNamesAsync())
                {
                    return;
                }
                // The session can change while names load, so the startup stops with a status
                // message instead of continuing.
                if (!startupSession.IsCurrent)
                {
                    UiTheme.SetStatus(lblStockInfo, Present("تغيرت جلسة المشتريات. أعد البحث."), false);
                    return;
                }
                // Clears any selection and shows placeholder text in the medicine combo.
                MediComboCb.SelectedIndex = -1;
                MediComboCb.Text = Present("اختر الصنف");

                // The token source is kept in a field so it is reachable while the restore is
                // awaited. A cancelled restore ends in the OperationCanceledException catch with
                // ready left false.
                purchaseRecoveryCancellation = new CancellationTokenSource();
                await RestorePendingPurchaseAsync(purchaseRecoveryCancellation.Token);
                startupLookupsReady = true;
            }
            catch (OperationCanceledException)
            {
                startupLookupsReady = false;
            }
            catch (Exception ex)
            {
                startupLookupsReady = false;
                // The error is shown only if the form is still alive.
                if (!IsDisposed && !Disposing)
                {
                    UiTheme.ShowOperationIssue(this, "تحميل شاشة المشتريات", ex);
                }
            }
            finally
            {
                // On every path, the pending flag is cleared and the recovery token source is
                // disposed and detached.
                fullStartupPending = false;
                purchaseRecoveryCancellation?.Dispose();
                purchaseRecoveryCancellation = null;
            }
        }

        // ============ 24. INIT PURCHASE GRID ============

        private void InitializePurchaseGrid()
        {
            // The rebuilding flag stays raised while the columns are rebuilt, and the finally
            // clears it even if the rebuild throws. Presentation is applied only after the flag is
            // down.
            rebuildingPurchaseGrid = true;
            try
            {
            PurchasesGV.Columns.Clear();

            PurchasesGV.Columns.Add("DetailId", "رمز");
            PurchasesGV.Columns.Add("MedName", "الصنف");
            // GTIN, batch and serial columns exist only in commercial inventory mode. Later
            // accesses repeat the same check, because a missing column looked up by name and
            // dereferenced with ! would throw.
            if (_commercialInventoryEnabled)
            {
                PurchasesGV.Columns.Add("Gtin", "GTIN");
                PurchasesGV.Columns.Add("BatchNumber", "رقم التشغيلة");
                PurchasesGV.Columns.Add("SerialNumber", "الرقم التسلسلي");
            }
            PurchasesGV.Columns.Add("BuyingPrice", "سعر الشراء");
            PurchasesGV.Columns.Add("Quantity", "الكمية");
            PurchasesGV.Columns.Add("ProdDate", "تاريخ الإنتاج");
            PurchasesGV.Columns.Add("ExpDate", "تاريخ الانتهاء");
            PurchasesGV.Columns.Add("TotalAmount", "الإجمالي");

            // ✅ زر إزالة (نص واضح في عمود مستقل)
            var removeCol = new DataGridViewButtonColumn
            {
                Name = "RemoveCartItem",
                HeaderText = "إزالة",
                Text = "إزالة",
                UseColumnTextForButtonValue = true,
                FlatStyle = FlatStyle.Flat,
                Width = 86,
                MinimumWidth = 78,
                ReadOnly = false
            };
            removeCol.DefaultCellStyle.BackColor = UiTheme.WarningSurface;
            removeCol.DefaultCellStyle.ForeColor = UiTheme.Warning;
            removeCol.DefaultCellStyle.SelectionBackColor = UiTheme.WarningSurface;
            removeCol.DefaultCellStyle.SelectionForeColor = UiTheme.Warning;
            PurchasesGV.Columns.Add(removeCol);
            // The unit picker and price comparison columns are added after the remove column, so
            // the loops below cover them too.
            MedicineUnitPicker.EnsureColumn(PurchasesGV, presentationLeftToRight);
            AddPurchasePriceComparisonColumn();

            PurchasesGV.ReadOnly = false;
            PurchasesGV.AllowUserToAddRows = false;
            PurchasesGV.AllowUserToDeleteRows = false;

            // Every column is made read-only first, then only buying price, quantity, the remove
            // button and the commercial columns are unlocked.
            foreach (DataGridViewColumn col in PurchasesGV.Columns)
                col.ReadOnly = true;

            PurchasesGV.Columns["BuyingPrice"]!.ReadOnly = false;
            PurchasesGV.Columns["Quantity"]!.ReadOnly = false;
            PurchasesGV.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
            PurchasesGV.Columns["Quantity"]!.ToolTipText = presentationLeftToRight
                ? "Double-click or press F2 to edit quantity before saving."
                : "انقر مرتين أو اضغط F2 لتعديل الكمية قبل الحفظ.";
            // Detaching before attaching keeps repeated rebuilds from subscribing the same handler
            // more than once; the same applies to the validating and end-edit handlers.
            PurchasesGV.CellBeginEdit -= PurchasesGV_CellBeginEdit;
            PurchasesGV.CellBeginEdit += PurchasesGV_CellBeginEdit;
            PurchasesGV.Columns["RemoveCartItem"]!.ReadOnly = false;
            if (_commercialInventoryEnabled)
            {
                PurchasesGV.Columns["Gtin"]!.ReadOnly = false;
                PurchasesGV.Columns["BatchNumber"]!.ReadOnly = false;
                PurchasesGV.Columns["SerialNumber"]!.ReadOnly = false;
            }

            PurchasesGV.CellValidating -= PurchasesGV_CellValidating;
            PurchasesGV.CellValidating += PurchasesGV_CellValidating;

            PurchasesGV.CellEndEdit -= PurchasesGV_CellEndEdit;
            PurchasesGV.CellEndEdit += PurchasesGV_CellEndEdit;

            // Style
            PurchasesGV.ColumnHeadersDefaultCellStyle.Font =
                AppFonts.Create(9.75F, FontStyle.Bold);

            foreach (DataGridViewColumn col in PurchasesGV.Columns)
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            PurchasesGV.Columns["DetailId"]!.Width = 80;
            PurchasesGV.Columns["MedName"]!.Width = 140;
            if (_commercialInventoryEnabled)
            {
                PurchasesGV.Columns["Gtin"]!.Width = 120;
                PurchasesGV.Columns["BatchNumber"]!.Width = 110;
                PurchasesGV.Columns["SerialNumber"]!.Width = 120;
            }
            PurchasesGV.Columns["BuyingPrice"]!.Width = 90;
            PurchasesGV.Columns["Quantity"]!.Width = 70;
            PurchasesGV.Columns["ProdDate"]!.Width = 100;
            PurchasesGV.Columns["ExpDate"]!.Width = 100;
            PurchasesGV.Columns["TotalAmount"]!.Width = 110;
            }
            finally
            {
                rebuildingPurchaseGrid = false;
            }
            ApplyPurchaseGridPresentation();
        }

        /// <summary>
        /// Asks the application service each time rather than caching the mode.
        /// </summary>
        private bool IsCommercialInventoryEnabled()
            => ApplicationServices.PurchaseInventoryMode.IsCommercialInventoryEnabled();

        // ============ 25. LOAD MEDICINE NAMES ============

        private void CancelNamesRead()
        {
            // Incrementing the version makes any in-flight load see a mismatch and drop its
            // result. The field is detached before the source is cancelled and disposed, so that
            // load's finally, which checks the version, does not dispose it again.
            namesReadVersion++;
            namesReadPending = false;
            CancellationTokenSource? source = namesReadCancellation;
            namesReadCancellation = null;
            if (source != null)
            {
                source.Cancel();
                source.Dispose();
            }
        }

        /// <summary>
        /// Does nothing, not even a version bump, when no read holds a token source.
        /// </summary>
        private void CancelActiveNamesRead()
        {
            if (namesReadCancellation != null)
            {
                CancelNamesRead();
            }
        }

        /// <summary>
        /// Returns true only when names were loaded into the combo for the unchanged supplier,
        /// document and session. It returns false at once in preview, saved, saving or disposed
        /// state.
        /// </summary>
        private async Task<bool> LoadMedicineNamesAsync(string? supplierName = null)
        {
            if (previewMode || IsDisposed || Disposing || isPurchaseSaved || isSavingPurchase)
            {
                return false;
            }

            // Competing barcode, selection and quantity reads are cancelled so none of them writes
            // to the combo at the same time. The version is captured after CancelNamesRead
            // increments it, and the document id is kept for later comparison.
            CancelNamesRead();
            CancelBarcodeRead();
            CancelSelectionRead();
            CancelQuantityRead();
            long version = namesReadVersion;
            namesReadPending = true;
            string? document = currentPurchaseId;
            CancellationTokenSource? request = null;
            try
            {
                // Yielding lets the caller continue before the read starts. State is checked again
                // afterwards because another load or a document change may have run in between.
                await Task.Yield();
                if (IsDisposed || Disposing || version != namesReadVersion
                    || currentPurchaseId != document || isPurchaseSaved || isSavingPurchase)
                {
                    return false;
                }

                // When a supplier name is given, it must match the supplier combo text ignoring
                // case and surrounding spaces; "Alpha " and "alpha" match. A mismatch returns
                // false without clearing anything.
                string supplier = cmbSupplier.Text;
                if (!string.IsNullOrWhiteSpace(supplierName)
                    && !string.Equals(supplierName.Trim(), supplier.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                request = new CancellationTokenSource();
                namesReadCancellation = request;
                try
                {
                    // applyingBarcodeResult is raised while the combo is changed, so handlers that
                    // check it ignore these changes. The items, the selection and the quantity are
                    // cleared before the read.
                    applyingBarcodeResult = true;
                    MediComboCb.Items.Clear();
                    MediComboCb.SelectedIndex = -1;
                    txtQuantity.Clear();
                }
                finally
                {
                    applyingBarcodeResult = false;
                }
                PurchaseBarcodeReadSession session = BarcodeSessionFactory!();
                UiTheme.SetStatus(
                    lblStockInfo,
                    Present("جارٍ قراءة الصنف. انتظر اكتمال القراءة أو غيّر الإدخال لإلغائها."),
                    false);
                // A null supplier name passes through to the read unchanged. The session's actor
                // and the request token go with it.
                IReadOnlyList<string> medicines = await session.Medicines.GetNamesAsync(
                    supplierName,
                    session.Actor,
                    request.Token);
                // The result is dropped if anything moved during the await: cancellation, version,
                // session, supplier text, document id, or saved or saving state.
                if (request.IsCancellationRequested || IsDisposed || Disposing
                    || version != namesReadVersion || !session.IsCurrent
                    || cmbSupplier.Text != supplier
                    || currentPurchaseId != document || isPurchaseSaved || isSavingPurchase)
                {
                    return false;
                }

                try
                {
                    applyingBarcodeResult = true;
                    foreach (string medicine in medicines)
                    {
                        MediComboCb.Items.Add(medicine);
                    }
                }
                finally
                {
                    applyingBarcodeResult = false;
                }
                UiTheme.SetStatus(
                    lblStockInfo,
                    Present("تم تحميل الأصناف. اختر الصنف وأدخل الكمية."),
                    true);
                return true;
            }
            catch (OperationCanceledException)
            {
                // A cancelled read returns false with no message.
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                // An access failure shows a session-changed status, but only if this call is still
                // the current read.
                if (!IsDisposed && !Disposing && version == namesReadVersion)
                    UiTheme.SetStatus(lblStockInfo, Present("تغيرت جلسة المشتريات. أعد البحث."), false);
                return false;
            }
            catch (Exception ex)
            {
                // Other errors are reported only by the current read, so a superseded call stays
                // silent.
                if (!IsDisposed && !Disposing && version == namesReadVersion)
                    SetPurchaseStatusFailure("تحميل الأدوية", ex);
                return false;
            }
            finally
            {
                // Only the current call clears the pending flag and the field. When
                // CancelNamesRead superseded this call, it already cancelled and disposed the
                // source it detached.
                if (version == namesReadVersion)
                {
                    namesReadPending = false;
                    namesReadCancellation = null;
                    request?.Dispose();
                }
            }
        }

        /// <summary>
        /// A case-insensitive match selects that item. Otherwise the name is written as plain text,
        /// so the combo shows it even when it is not in the list.
        /// </summary>
        private void SelectMedicineByName(string medicineName)
        {
            if (string.IsNullOrWhiteSpace(medicineName))
            {
                return;
            }

            for (int i = 0; i < MediComboCb.Items.Count; i++)
            {
                if (string.Equals(MediComboCb.Items[i]?.ToString(), medicineName, StringComparison.OrdinalIgnoreCase))
                {
                    MediComboCb.SelectedIndex = i;
                    return;
                }
            }

            MediComboCb.Text = medicineName;
        }

        /// <summary>
        /// Same matching as for medicines, but with no match the selection is cleared before the
        /// text is set, so the earlier supplier does not stay selected.
        /// </summary>
        private void SelectSupplierByName(string supplierName)
        {
            if (string.IsNullOrWhiteSpace(supplierName))
            {
                return;
            }

            for (int i = 0; i < cmbSupplier.Items.Count; i++)
            {
                if (string.Equals(cmbSupplier.Items[i]?.ToString(), supplierName, StringComparison.OrdinalIgnoreCase))
                {
                    cmbSupplier.SelectedIndex = i;
                    return;
                }
            }

            cmbSupplier.SelectedIndex = -1;
            cmbSupplier.Text = supplierName;
        }
    }
}
