/*
 * Drives the invoice history panel of the billing form and its cancel-to-close path, and runs the
 * form's versioned background reads for currency and the selected medicine. The history panel has
 * three views: customer history, mapped invoices and commercial invoices. The
 * isCommercialInvoiceHistory and isLegacyMappedInvoiceHistory flags pick the view; the buttons,
 * previews and cancellation all branch on them. invoiceHistoryRequiresReload marks the grid as
 * stale and blocks row actions while it is set. Each async read captures the actor, employee and
 * session context and a fresh version number before awaiting. After the await it drops its result
 * if the version moved, the token was cancelled or the session changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PharmacyManagement.Application;

namespace telvitia
{
    public partial class Billing : Form, ICommerceShortcutHints
    {
        /// <summary>
        /// Finds each optional action button by name and skips any that is absent, since
        /// ControlCollection's string indexer returns null for an unknown key. It then sets
        /// visibility, enabled state and accessible text from the current view flags.
        /// </summary>
        private void UpdateLegacyInvoiceHistoryActions(bool hasRows, bool hasLegacyInvoiceArchive)
        {
            // While the list is stale, the caller's row count is overridden to false so that
            // cancel and return stay disabled on rows that may be out of date.
            hasRows = hasRows && !invoiceHistoryRequiresReload;
            var toggleButton = pnlInvoiceHistory.Controls["btnToggleLegacyInvoiceHistory"];
            if (toggleButton != null)
            {
                // The toggle only switches between the customer view and the mapped-invoice view,
                // so it is hidden and disabled in commercial mode. Its label names the view a
                // click would switch to.
                toggleButton.Visible = !isCommercialInvoiceHistory;
                toggleButton.Text = Present(isLegacyMappedInvoiceHistory ? "سجل العملاء" : "الفواتير الحديثة");
                toggleButton.Enabled = !isCommercialInvoiceHistory;
                // The alternate text, which says no mapped invoices exist yet, is shown only when
                // there is no archive and the customer view is active.
                toggleButton.AccessibleDescription = hasLegacyInvoiceArchive || !isLegacyMappedInvoiceHistory
                    ? Present("ينتقل بين سجل العملاء وسجل الفواتير الحديثة المربوطة.")
                    : Present("لا توجد بعد فواتير حديثة مربوطة؛ الفواتير القديمة لا تُجمع تلقائياً حفاظاً على الدقة.");
            }

            var cancelButton = pnlInvoiceHistory.Controls["btnCancelHistoryInvoice"];
            if (cancelButton != null)
            {
                cancelButton.Visible = isLegacyMappedInvoiceHistory;
                cancelButton.Enabled = isLegacyMappedInvoiceHistory && hasRows;
                cancelButton.AccessibleDescription = invoiceHistoryRequiresReload
                    ? Present("تعذر تحديث السجل. أعد فتحه قبل تنفيذ إجراء آخر.")
                    : Present("ينشئ عكساً موثقاً للمخزون والقيد لفاتورة حديثة محددة.");
            }

            var returnButton = pnlInvoiceHistory.Controls["btnCommercialReturn"];
            if (returnButton != null)
            {
                returnButton.Visible = isCommercialInvoiceHistory;
                // The permission is checked each time the buttons refresh, so a role change shows
                // up on the next refresh without reopening the panel.
                returnButton.Enabled = isCommercialInvoiceHistory && hasRows && PermissionService.CanExecute(AppOperation.IssueCommercialSalesReturn);
                returnButton.AccessibleDescription = invoiceHistoryRequiresReload
                    ? Present("تعذر تحديث السجل. أعد فتحه قبل تنفيذ إجراء آخر.")
                    : Present("ينشئ إشعار مرتجع من فاتورة بيع تجارية محددة.");
            }
        }

        private void btnToggleLegacyInvoiceHistory_Click(object sender, EventArgs e)
        {
            // A guard for the case where the handler fires in commercial mode even though the
            // button is hidden there.
            if (isCommercialInvoiceHistory)
            {
                return;
            }

            // Flips the view and rebuilds the grid, which takes the new flag into account.
            isLegacyMappedInvoiceHistory = !isLegacyMappedInvoiceHistory;
            LoadInvoiceHistory();
        }

        /// <summary>
        /// Runs its guards in order: view, permission, stale list, selection, already-cancelled
        /// status and user confirmation. Only after all of them pass does it call the cancellation
        /// operation.
        /// </summary>
        private void btnCancelHistoryInvoice_Click(object sender, EventArgs e)
        {
            if (!isLegacyMappedInvoiceHistory)
            {
                return;
            }

            if (!PermissionService.EnsureAllowed(AppOperation.CancelSalesInvoice, this))
            {
                return;
            }

            // A stale list is reloaded instead of acted on, and the user has to pick the row again
            // afterwards.
            if (invoiceHistoryRequiresReload)
            {
                LoadInvoiceHistory();
                return;
            }

            var row = GetSelectedHistoryRow(InvoiceHistoryGV);
            // With no selected row, the null-conditional chain yields an empty reference, so the
            // same prompt covers "no row" and "row without a reference".
            var reference = row?.Cells["مرجع الفاتورة"].Value?.ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(reference))
            {
                AppNotifications.Show(Present("حدد فاتورة حديثة من السجل أولاً."), Present("إلغاء الفاتورة"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // row is non-null here, because a null row produces an empty reference and returns
            // above. The status text is compared to the cancelled label, ignoring case.
            var status = row.Cells["الحالة"].Value?.ToString() ?? string.Empty;
            if (string.Equals(status, "ملغاة", StringComparison.OrdinalIgnoreCase))
            {
                AppNotifications.Show(Present("هذه الفاتورة ملغاة مسبقاً، ولا يمكن تكرار الإلغاء."), Present("إلغاء الفاتورة"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The default button is No (Button2), so pressing Enter does not confirm an
            // irreversible reversal.
            var consent = AppNotifications.Show(
                PresentFormat("سيتم إلغاء الفاتورة رقم {0} فقط، وإعادة مخزونها وإنشاء قيد محاسبي معاكس.\nلن تُحذف السجلات الأصلية.\n\nهل تريد المتابعة؟", reference),
                Present("تأكيد إلغاء الفاتورة"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (consent != DialogResult.Yes)
            {
                return;
            }

            // Stays null until Cancel returns. The catch block uses it to tell a failed
            // cancellation apart from a failure in the follow-up steps after the reversal was
            // committed.
            SalesInvoiceCancellationOutcome completedCancellation = null;

            try
            {
                completedCancellation = salesCancellationOperation.Cancel(new SalesInvoiceCancellationRequest
                {
                    InvoiceReference = reference,
                    Reason = "إلغاء من سجل الفواتير",
                    ActorName = SessionContext.CurrentUser
                });

                // Set immediately after the cancellation succeeds, so every guard that reads the
                // flag treats the grid as stale while it stays set, including when the later
                // status, reload or message steps throw.
                invoiceHistoryRequiresReload = true;
                UiTheme.SetStatus(lblStockStatus,
                    PresentFormat("تم إلغاء الفاتورة {0} وإعادة {1} وحدة إلى المخزون.", completedCancellation.OriginalInvoiceReference, completedCancellation.RestoredQuantity),
                    success: true);
                ReloadInvoiceHistory();
                AppNotifications.Show(PresentFormat("تم الإلغاء بأمان. المبلغ المعكوس: {0}", FormatMoney(completedCancellation.TotalAmount)),
                    Present("تم الإلغاء"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // With no outcome, the cancellation itself failed and a normal failure message is
                // shown.
                if (completedCancellation == null)
                {
                    UiTheme.ShowOperationFailure(this, "إلغاء الفاتورة", ex);
                }
                else
                {
                    // The sale reversal is already committed. Never present a
                    // retryable stale-action prompt after that point; a stale list
                    // refresh would encourage a duplicate cancellation attempt.
                    InvalidateInvoiceHistory();
                    UiTheme.ShowCompletedOperationFollowUpFailure(this, "إلغاء الفاتورة", completedCancellation.OriginalInvoiceReference, ex);
                }
            }
        }

        private void InvoiceHistoryGV_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // A double click on the column header row reports RowIndex -1, so it is ignored.
            if (e.RowIndex < 0)
            {
                return;
            }

            ShowInvoiceHistoryPreview(InvoiceHistoryGV.Rows[e.RowIndex]);
        }

        /// <summary>
        /// Adds the preview button at most once, checking by its control name. It sits 164 px to
        /// the left of the back button but never closer than 24 px to the left edge. For example, a
        /// back button at Left 300 puts the preview at 136, and one at Left 100 puts it at 24.
        /// </summary>
        private void AddInvoiceHistoryPreviewButton()
        {
            if (pnlInvoiceHistory.Controls.ContainsKey("btnPreviewInvoiceHistory"))
            {
                return;
            }

            var previewButton = new Button
            {
                Name = "btnPreviewInvoiceHistory",
                Text = Present("عرض سجل العميل"),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Size = new Size(150, 40),
                Location = new Point(Math.Max(24, btnBackToCart.Left - 164), btnBackToCart.Top),
                Cursor = Cursors.Hand
            };
            previewButton.Click += btnPreviewInvoiceHistory_Click;
            pnlInvoiceHistory.Controls.Add(previewButton);
            previewButton.BringToFront();
            CommerceWorkspaceTheme.ApplySecondaryAction(previewButton);
            // Refreshes the action states with no rows, because the button is added before any
            // history has been loaded.
            UpdateInvoiceHistoryActions(false);
        }

        private void btnPreviewInvoiceHistory_Click(object sender, EventArgs e)
        {
            var selectedRow = GetSelectedHistoryRow(InvoiceHistoryGV);
            if (selectedRow == null)
            {
                AppNotifications.Show(Present("حدد عميلاً من السجل ثم اضغط عرض التفاصيل."), Present("سجل العملاء"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            ShowInvoiceHistoryPreview(selectedRow);
        }

        /// <summary>
        /// Prefers the first highlighted row and falls back to the current cell's row. The grid's
        /// trailing new-row placeholder is not returned, so null means "nothing to act on".
        /// </summary>
        private DataGridViewRow GetSelectedHistoryRow(DataGridView grid)
        {
            if (grid.SelectedRows.Count > 0)
            {
                return grid.SelectedRows[0];
            }

            if (grid.CurrentRow == null || grid.CurrentRow.IsNewRow)
            {
                return null;
            }

            return grid.CurrentRow;
        }

        /// <summary>
        /// Reloads a stale list instead of previewing it. Otherwise it routes by view with
        /// commercial mode checked first, so the mapped flag is ignored while commercial mode is
        /// on; the customer view is the fallback.
        /// </summary>
        private void ShowInvoiceHistoryPreview(DataGridViewRow row)
        {
            if (invoiceHistoryRequiresReload)
            {
                LoadInvoiceHistory();
                return;
            }

            if (row == null)
            {
                return;
            }

            if (isCommercialInvoiceHistory)
            {
                ShowCommercialInvoiceHistoryPreview(row);
                return;
            }

            if (isLegacyMappedInvoiceHistory)
            {
                ShowMappedLegacyInvoiceHistoryPreview(row);
                return;
            }

            // A row with no customer code is skipped without a message.
            var customerCode = row.Cells["رقم العميل"].Value?.ToString() ?? "";
            if (string.IsNullOrEmpty(customerCode))
            {
                return;
            }

            string details;
            try
            {
                // Any load failure gives the same connection warning, and the exception details
                // are not shown.
                details = FormatSalesHistoryLines(ApplicationServices.SalesHistory.LoadCustomerLines(customerCode));
            }
            catch
            {
                AppNotifications.Show(Present("تعذر تحميل سجل العميل. راجع الاتصال ثم أعد المحاولة."), Present("سجل العملاء"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // In the customer view, an empty history still opens the details panel, with a
            // placeholder line.
            if (string.IsNullOrEmpty(details))
            {
                details = Present("لا توجد تفاصيل متاحة.");
            }

            // The header comes from the grid row's own cells, not from the loaded lines, so it
            // shows what the list displayed when the row was clicked.
            string summary = PresentFormat("📋 العميل: {0}\n📅 آخر تحديث: {1}\n💰 إجمالي الإنفاق: {2}\n👤 الكاشير: {3}\n\n--- جميع بنود العميل المسجلة تاريخياً ---\n\n",
                row.Cells["اسم العميل"].Value,
                row.Cells["آخر تحديث"].Value,
                row.Cells["إجمالي إنفاق العميل"].Value,
                row.Cells["الكاشير"].Value);

            ShowInvoiceHistoryDetails(Present("سجل العميل"), summary + details);
        }

        /// <summary>
        /// Unlike the other two previews, an empty line list here shows a warning and does not open
        /// the details panel.
        /// </summary>
        private void ShowMappedLegacyInvoiceHistoryPreview(DataGridViewRow row)
        {
            var reference = row.Cells["مرجع الفاتورة"].Value?.ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(reference))
            {
                return;
            }

            string details;
            try
            {
                details = FormatSalesHistoryLines(ApplicationServices.SalesHistory.LoadLegacyInvoiceLines(reference));
            }
            catch (Exception ex)
            {
                UiTheme.ShowOperationFailure(this, "عرض الفاتورة", ex, false);
                return;
            }

            if (string.IsNullOrWhiteSpace(details))
            {
                AppNotifications.Show(Present("لا توجد بنود قابلة للتحقق لهذه الفاتورة؛ لا يمكن عرض تفاصيلها. الإلغاء محجوب حفاظاً على سلامة المخزون والحسابات."), Present("عرض الفاتورة"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string summary = PresentFormat(
                "📋 فاتورة: {0}\n📅 التاريخ: {1}\n💰 الإجمالي: {2}\n👤 الكاشير: {3}\nالحالة: {4}\n\n--- بنود هذه الفاتورة فقط ---\n\n",
                reference,
                row.Cells["تاريخ الإصدار"].Value,
                row.Cells["إجمالي الفاتورة"].Value,
                row.Cells["الكاشير"].Value,
                Present(Convert.ToString(row.Cells["الحالة"].Value)));

            ShowInvoiceHistoryDetails(Present("تفاصيل الفاتورة"), summary + details);
        }

        private void ShowCommercialInvoiceHistoryPreview(DataGridViewRow row)
        {
            var invoiceId = row.Cells["معرف الفاتورة"].Value?.ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(invoiceId))
            {
                return;
            }

            string details;
            try
            {
                // An invalid identifier is thrown inside the try block, so it ends in the same
                // warning as a failed load. For example, a cell holding "abc" never reaches the
                // service.
                if (!Guid.TryParse(invoiceId, out var parsedInvoiceId))
                {
                    throw new InvalidOperationException("معرف الفاتورة المحددة غير صالح.");
                }

                details = FormatSalesHistoryLines(ApplicationServices.SalesHistory.LoadCommercialInvoiceLines(parsedInvoiceId));
            }
            catch (Exception exception)
            {
                // The message body comes from the exception and the current text direction.
                AppNotifications.Show(
                    PresentFormat("تعذر تحميل بنود الفاتورة المعتمدة.\n\n{0}", ConnectionSettingsService.BuildConnectionHelp(exception, presentationLeftToRight)),
                    Present("سجل الفواتير"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(details))
            {
                details = Present("لا توجد بنود متاحة لهذه الفاتورة.");
            }

            string summary = PresentFormat(
                "فاتورة رقم: {0}\nالعميل: {1}\nتاريخ الإصدار: {2}\nالإجمالي: {3}\nالكاشير: {4}\n\n--- بنود الفاتورة ---\n\n",
                row.Cells["رقم الفاتورة"].Value,
                row.Cells["اسم العميل"].Value,
                row.Cells["تاريخ الإصدار"].Value,
                row.Cells["إجمالي الفاتورة"].Value,
                row.Cells["الكاشير"].Value);

            ShowInvoiceHistoryDetails(Present("تفاصيل فاتورة البيع"), summary + details);
        }

        /// <summary>
        /// Builds the details overlay on first use and reuses it afterwards; later calls only
        /// replace the title and text. The overlay is docked to fill pnlInvoiceHistory, and
        /// bringing it to the front covers the grid.
        /// </summary>
        private void ShowInvoiceHistoryDetails(string title, string details)
        {
            if (invoiceHistoryDetailsPanel == null)
            {
                invoiceHistoryDetailsPanel = new Panel
                {
                    Name = "invoiceHistoryDetailsPanel",
                    Dock = DockStyle.Fill,
                    BackColor = UiTheme.Surface,
                    Padding = new Padding(16),
                    RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes
                };

                var detailsHeader = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 52,
                    BackColor = UiTheme.Surface
                };

                var backDetailsButton = new Button
                {
                    Name = "btnBackToInvoiceHistory",
                    Text = Present("العودة إلى السجل"),
                    AccessibleName = Present("العودة إلى سجل الفواتير"),
                    Dock = DockStyle.Right,
                    Width = 160,
                    Height = 44,
                    TabStop = true
                };
                // The back button only hides the overlay. The grid underneath keeps its rows and
                // selection.
                backDetailsButton.Click += (buttonSender, buttonArgs) => HideInvoiceHistoryDetails();

                CommerceWorkspaceTheme.ApplySecondaryAction(backDetailsButton);

                var detailsTitle = new Label
                {
                    Name = "invoiceHistoryDetailsTitle",
                    Dock = DockStyle.Fill,
                    Font = AppFonts.Create(12F, FontStyle.Bold),
                    ForeColor = UiTheme.Text,
                    TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight
                };

                // The Fill control is added before its Right-docked sibling. WinForms docks
                // controls from the back of the z-order, so the Fill label is laid out last and
                // takes only the space the button leaves. The text box and header below follow the
                // same rule.
                detailsHeader.Controls.Add(detailsTitle);
                detailsHeader.Controls.Add(backDetailsButton);

                invoiceHistoryDetailsText = new TextBox
                {
                    Name = "invoiceHistoryDetailsText",
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Both,
                    WordWrap = false,
                    Dock = DockStyle.Fill,
                    Font = AppFonts.Create(10F),
                    BackColor = UiTheme.Surface,
                    ForeColor = UiTheme.Text,
                    RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes,
                    AccessibleName = Present("تفاصيل الفاتورة")
                };

                invoiceHistoryDetailsPanel.Controls.Add(invoiceHistoryDetailsText);
                invoiceHistoryDetailsPanel.Controls.Add(detailsHeader);
                pnlInvoiceHistory.Controls.Add(invoiceHistoryDetailsPanel);
            }

            // Find is expected to return at least one match, because the label with this name is
            // created along with the panel above.
            invoiceHistoryDetailsPanel.Controls.Find("invoiceHistoryDetailsTitle", true)[0].Text = title;
            invoiceHistoryDetailsText.Text = details ?? string.Empty;
            invoiceHistoryDetailsPanel.Visible = true;
            invoiceHistoryDetailsPanel.BringToFront();
            // Moves the caret to the start so the view opens at the first line, then focuses the
            // text for keyboard scrolling.
            invoiceHistoryDetailsText.SelectionStart = 0;
            invoiceHistoryDetailsText.Focus();
        }

        /// <summary>
        /// Clears the text so a large detail string is not kept after the overlay is hidden. Focus
        /// goes back to the grid only when its panel is visible.
        /// </summary>
        private void HideInvoiceHistoryDetails()
        {
            if (invoiceHistoryDetailsPanel == null)
            {
                return;
            }

            invoiceHistoryDetailsPanel.Visible = false;
            invoiceHistoryDetailsText.Clear();
            if (pnlInvoiceHistory.Visible)
            {
                InvoiceHistoryGV.Focus();
            }
        }

        /// <summary>
        /// Produces one line per item, joined by newlines, and returns an empty string for a null
        /// or empty list; callers test for that. A blank unit prints as a dash. For example, price
        /// 12.5, quantity 2 and total 25 format as 12.50, 2.000 and 25.00 under the N2/N3/N2
        /// specifiers.
        /// </summary>
        private string FormatSalesHistoryLines(IReadOnlyList<SalesHistoryLine> lines)
        {
            if (lines == null || lines.Count == 0)
            {
                return string.Empty;
            }

            return string.Join(Environment.NewLine,
                lines.Select(line => PresentFormat(
                    "{0}  |  سعر: {1:N2}  |  كمية: {2:N3}  |  إجمالي: {3:N2}  |  وحدة: {4}",
                    line.MedicineName, line.UnitPrice, line.Quantity, line.TotalAmount,
                    string.IsNullOrWhiteSpace(line.Unit) ? "—" : line.Unit)));
        }

        /// <summary>
        /// Ignores the click during a recovery step. With a pending, faulted or stale recovery, it
        /// closes without touching the cart. Otherwise it asks before discarding an unsaved,
        /// non-empty cart.
        /// </summary>
        private void btnBack_Click(object sender, EventArgs e)
        {
            if (salesRecoveryBusy)
            {
                return;
            }

            if (salesPending != null || salesRecoveryFault || salesRecoveryStale)
            {
                // Never silently rollback or discard an unresolved write outcome before the
                // employee has reconciled this bounded server-side reservation. A stale
                // resume token also remains durable; local cancellation must neither delete
                // it nor restore inventory that the blocked operation may still retain.
                Close();
                return;
            }

            try
            {
                if (!_isInvoiceSaved && tempTransaction.Count > 0)
                {
                    var result = AppNotifications.Show(Present("هل أنت متأكد أنك تريد الخروج؟ سيتم إلغاء سلة البيع غير المحفوظة."), Present("تأكيد الخروج"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (result == DialogResult.Yes)
                    {
                        // Rolls back first and only then clears the grid and unit state, so a
                        // rollback that throws leaves the cart rows visible and the form open.
                        RollbackTransaction();
                        BillingGV.Rows.Clear();
                        savedUnitPresentation = null;
                        acceptedUnitOrigin = null;

                        // Reapplies the grid layout after the rows are cleared.
                        CustomizeDataGridView();
                    }
                    else
                    {
                        return;
                    }
                }

                // Also reached when the invoice is saved or the cart is empty; in those cases it
                // closes without a prompt.
                Close();
            }
            catch (Exception ex)
            {
                UiTheme.ShowOperationIssue(this, "الرجوع من الفاتورة", ex);
            }
        }

        private void SelectEmployee_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Records the user and role at the start of a read so they can be compared with the
        /// session after the await.
        /// </summary>
        private static OperationActor MedicineReadActor()
        {
            return new OperationActor
            {
                UserName = SessionContext.CurrentUser,
                UserRole = SessionContext.CurrentRole
            };
        }

        /// <summary>
        /// User and role are compared ignoring case, and the employee id with exact string
        /// equality. The form must also be alive, signed in and allowed to open Sales.
        /// </summary>
        private bool IsMedicineReadSession(OperationActor actor, string employee)
        {
            return !IsDisposed && !Disposing
                && SessionContext.IsAuthenticated
                && PermissionService.CanOpen(AppPermission.Sales)
                && string.Equals(actor.UserName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actor.UserRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && employee == SessionContext.CurrentEmployeeId;
        }

        /// <summary>
        /// Captures the session revision and a connection-context check now. The returned closure
        /// is true only if the revision is unchanged, the connection check still passes and the
        /// session still matches the actor and employee. For example, signing in again as the same
        /// user fails the check if the revision counter moved.
        /// </summary>
        private Func<bool> CaptureMedicineReadContext(OperationActor actor, string employee)
        {
            long sessionRevision = SessionContext.CurrentSessionRevision;
            Func<bool> connectionIsCurrent = ApplicationServices.CaptureRuntimeConnectionContext();
            return () => SessionContext.CurrentSessionRevision == sessionRevision
                && connectionIsCurrent()
                && IsMedicineReadSession(actor, employee);
        }

        private void CancelMedicineBarcodeRead()
        {
            // The field is detached before Cancel so that code running during cancellation sees no
            // active barcode read.
            var cancellation = medicineBarcodeCancellation;
            medicineBarcodeCancellation = null;
            cancellation?.Cancel();
            medicineBarcodeVersion++;
            // When the barcode read started the current selection read (the two versions are
            // equal), that selection read is cancelled too, and its stock preview is dropped.
            if (medicineBarcodeSelectionVersion == medicineSelectionVersion)
            {
                var selectionCancellation = medicineSelectionCancellation;
                medicineSelectionCancellation = null;
                selectionCancellation?.Cancel();
                medicineSelectionVersion++;
                medicineSelectionLoading = false;
                selectedStockPreview = null;
            }
            // The -1 marker clears the link between the barcode read and a selection version.
            medicineBarcodeSelectionVersion = -1L;
            medicineBarcodeLoading = false;
            ApplyMedicineReadActions();
        }

        private void CancelCurrencyRead()
        {
            // The field is cleared and the version bumped before Cancel. Any continuation that
            // runs during Cancel then sees a newer version and leaves the shared state alone.
            var cancellation = currencyCancellation;
            currencyCancellation = null;
            currencyReadVersion++;
            currencyLoading = false;
            cancellation?.Cancel();
        }

        /// <summary>
        /// Returns false without reading in preview mode, after save or cancel, or while saving. A
        /// snapshot that already exists is not re-read; the call just reports whether its context
        /// is still current.
        /// </summary>
        internal async Task<bool> LoadCurrencySnapshotAsync()
        {
            if (IsDisposed || Disposing || previewMode || _isInvoiceSaved || _isInvoiceCancelled || _isSavingInvoice)
            {
                return false;
            }

            if (currencySnapshot != null)
            {
                return IsCurrencyContextCurrent;
            }

            CancelCurrencyRead();
            var cancellation = new CancellationTokenSource();
            currencyCancellation = cancellation;
            // CancelCurrencyRead has already incremented the counter, so this read takes the next
            // value. For example, a counter at 4 becomes 5 and then 6.
            long version = ++currencyReadVersion;
            var actor = MedicineReadActor();
            string employee = SessionContext.CurrentEmployeeId;
            // The context is captured before any await so it reflects the session that started the
            // read.
            Func<bool> readContextIsCurrent = CaptureMedicineReadContext(actor, employee);
            currencyLoading = true;
            UiTheme.SetStatus(lblStockStatus, Present("جارٍ التحقق من عملة الفاتورة…"));

            try
            {
                if (!readContextIsCurrent())
                {
                    return false;
                }

                var snapshot = await currencyReadService.GetSystemCurrencySnapshotAsync(actor, cancellation.Token);
                // The result is dropped if the read was cancelled or superseded, the session
                // changed, or the invoice was saved or cancelled during the await.
                if (cancellation.IsCancellationRequested || version != currencyReadVersion
                    || !readContextIsCurrent() || !readContextIsCurrent() || _isInvoiceSaved || _isInvoiceCancelled)
                {
                    return false;
                }

                if (snapshot == null)
                {
                    // A null snapshot is turned into the exception so it shares the
                    // unavailable-currency handler below.
                    throw new CurrencySnapshotUnavailableException();
                }

                // The snapshot is stored together with the actor, employee and context closure it
                // was read under.
                currencySnapshot = snapshot;
                currencyActor = actor;
                currencyEmployee = employee;
                currencyConnectionIsCurrent = readContextIsCurrent;
                UpdateTotalAmount();
                ApplyMedicineReadActions();
                UiTheme.SetStatus(lblStockStatus, Present("تم التحقق من العملة؛ تبقى ثابتة لهذه المسودة."), success: true);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (CurrencySnapshotUnavailableException)
            {
                // Status is only written when this read is still the latest and the session is
                // unchanged, so a superseded read cannot overwrite a newer message.
                if (version == currencyReadVersion && readContextIsCurrent())
                {
                    UiTheme.SetStatus(lblStockStatus, Present("عملة النظام غير محددة. راجع الإعدادات ثم اضغط تحديث."), success: false);
                }

                return false;
            }
            catch (Exception exception)
            {
                if (version == currencyReadVersion && readContextIsCurrent())
                {
                    SetBillingStatusFailure("قراءة عملة الفاتورة", exception);
                }

                return false;
            }
            finally
            {
                // Only the latest read clears the loading flag and the field, so an older read
                // cannot drop a newer read's token source. Each read always disposes its own
                // source.
                if (version == currencyReadVersion && !IsDisposed && !Disposing)
                {
                    currencyLoading = false;
                    if (ReferenceEquals(currencyCancellation, cancellation))
                    {
                        currencyCancellation = null;
                    }
                }
                cancellation.Dispose();
            }
        }

        private PharmacyManagement.Application.CurrencyDisplaySnapshot RequireCurrencySnapshot()
        {
            // Fails if there is no snapshot, if its context is no longer current, or while a read
            // is running. Save can therefore never use a currency from another session or one
            // still being read.
            if (currencySnapshot == null || !IsCurrencyContextCurrent || currencyLoading)
            {
                throw new InvalidOperationException("عملة الفاتورة غير متاحة. اضغط تحديث وانتظر التحقق قبل الحفظ.");
            }

            return currencySnapshot;
        }

        /// <summary>
        /// Drops the draft's currency, refreshes totals and buttons, then starts a new read unless
        /// the form is in preview or a display override is set.
        /// </summary>
        private void ResetDraftCurrency()
        {
            CancelCurrencyRead();
            currencySnapshot = null;
            currencyActor = null;
            savedLegacyCurrencyText = null;
            UpdateTotalAmount();
            ApplyMedicineReadActions();
            if (!previewMode && currencyDisplayOverride == null)
            {
                // The task is discarded. Its outcome reaches the user through the status label and
                // the button states that the load sets.
                _ = LoadCurrencySnapshotAsync();
            }
        }

        private void CancelMedicineReads()
        {
            CancelCustomerReads();
            CancelCurrencyRead();
            CancelMedicineBarcodeRead();

            // Every source is detached before any is cancelled, so code that runs during
            // cancellation sees no active read.
            var namesCancellation = medicineNamesCancellation;
            medicineNamesCancellation = null;
            var selectionCancellation = medicineSelectionCancellation;
            medicineSelectionCancellation = null;
            var cartCancellation = medicineCartCancellation;
            medicineCartCancellation = null;
            namesCancellation?.Cancel();
            selectionCancellation?.Cancel();
            cartCancellation?.Cancel();
            // The name and selection versions are bumped and their loading flags reset only when
            // one of those two reads was in flight.
            if (namesCancellation != null || selectionCancellation != null)
            {
                medicineNamesVersion++;
                medicineSelectionVersion++;
                medicineNamesLoading = false;
                medicineSelectionLoading = false;
                selectedStockPreview = null;
                ApplyMedicineReadActions();
            }
        }

        private void ApplyMedicineReadActions()
        {
            // Customer actions are refreshed first, even when the form is being disposed.
            ApplyCustomerReadActions();
            if (IsDisposed || Disposing)
            {
                return;
            }

            // Adding to the cart needs a currency, which can be a display override or a current
            // snapshot. It also needs no read in flight, an open and unsaved draft, a selected
            // medicine with a stock preview, and a signed-in user allowed to open Sales.
            btnAddToCart.Enabled = (currencyDisplayOverride != null
                    || (currencySnapshot != null && IsCurrencyContextCurrent))
                && !medicineNamesLoading && !medicineSelectionLoading && !medicineBarcodeLoading && !medicineCartPending
                && !_isInvoiceSaved && !_isInvoiceCancelled && !_isSavingInvoice
                && MediComboCb.SelectedItem != null
                && selectedStockPreview.HasValue
                && SessionContext.IsAuthenticated
                && PermissionService.CanOpen(AppPermission.Sales);

            MediComboCb.Enabled = !medicineNamesLoading && !medicineCartPending;

            // Under the recovery lock, that lock decides the remaining controls, so the refresh
            // button is not updated here.
            if (SalesRecoveryLocked)
            {
                ApplySalesRecoveryLock();
                return;
            }

            btnRefreshMedicineNames.Enabled = !previewMode
                && !medicineNamesLoading && !medicineCartPending && !_isSavingInvoice && !_isInvoiceSaved && !_isInvoiceCancelled
                && SessionContext.IsAuthenticated && PermissionService.CanOpen(AppPermission.Sales);
        }

        /// <summary>
        /// Starts a new versioned stock read for the selected name, cancelling the previous one.
        /// The preview and unit choice are cleared first, so add-to-cart stays disabled until this
        /// read finishes. Returns true only when the stock preview is set.
        /// </summary>
        internal async Task<bool> RefreshSelectedMedicineAsync()
        {
            if (IsDisposed || Disposing) return false;

            lblStockStatus.AccessibleDescription = null;
            medicineSelectionCancellation?.Cancel();
            var cancellation = new CancellationTokenSource();
            medicineSelectionCancellation = cancellation;
            long version = ++medicineSelectionVersion;
            var actor = MedicineReadActor();
            string employee = SessionContext.CurrentEmployeeId;
            Func<bool> readContextIsCurrent = CaptureMedicineReadContext(actor, employee);
            string name = MediComboCb.SelectedItem?.ToString();
            selectedStockPreview = null;
            medicineUnitPicker?.ResetSelection();
            // An empty selection is not marked as loading, so the buttons do not wait on a read
            // that never starts.
            medicineSelectionLoading = !string.IsNullOrWhiteSpace(name);
            ApplyMedicineReadActions();

            try
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    UiTheme.SetStatus(lblStockStatus, Present("المخزون المتاح — اختر صنفاً أولاً"));
                    ResetQuantityToDefault();
                    return false;
                }

                UiTheme.SetStatus(lblStockStatus, Present("جارٍ التحقق من الصنف…"));
                if (!readContextIsCurrent())
                {
                    return false;
                }

                var medicine = await medicineService.FindByNameAsync(name, actor, cancellation.Token);
                // Besides the usual checks, the result is dropped if the user picked another
                // medicine during the await.
                if (cancellation.IsCancellationRequested || version != medicineSelectionVersion
                    || !readContextIsCurrent() || MediComboCb.SelectedItem?.ToString() != name)
                {
                    return false;
                }

                if (medicine == null)
                {
                    UiTheme.SetStatus(lblStockStatus, Present("تعذر العثور على الصنف المحدد. حدّث قائمة الأدوية."), success: false);
                    return false;
                }

                if (unitCatalogEnabled)
                {
                    // The unit read runs on the thread pool. The token only prevents it from
                    // starting; a read that has started runs to completion, and the checks after
                    // the await then drop it.
                    var units = await System.Threading.Tasks.Task.Run(() => MedicineUnitInvoiceBridge.ReadUnits(name, true), cancellation.Token);
                    if (cancellation.IsCancellationRequested || version != medicineSelectionVersion
                        || !readContextIsCurrent() || MediComboCb.SelectedItem?.ToString() != name)
                    {
                        return false;
                    }
                    medicineUnitPicker.SetUnits(name, units);
                    CommerceWorkspaceTheme.RefreshLayout(this);
                }
                selectedStockPreview = medicine.Quantity;
                // Re-runs the quantity handler so it validates against the stock just loaded.
                txtQuantity_TextChanged(this, EventArgs.Empty);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                if (version == medicineSelectionVersion && readContextIsCurrent())
                {
                    SetBillingStatusFailure("التحقق من المخزون", ex);
                }

                return false;
            }
            finally
            {
                if (version == medicineSelectionVersion && !IsDisposed && !Disposing)
                {
                    medicineSelectionLoading = false;
                    if (ReferenceEquals(medicineSelectionCancellation, cancellation)) medicineSelectionCancellation = null;
                    // If the session changed, the stock preview is cleared even on the success
                    // path, so stale stock cannot enable add-to-cart.
                    if (!readContextIsCurrent()) selectedStockPreview = null;
                    ApplyMedicineReadActions();
                }
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Matches items ignoring case and selects by index, which raises the combo's
        /// selection-change event; for example, "aspirin" selects an item "Aspirin". With no match,
        /// only the text is set and no item is selected.
        /// </summary>
        private void SelectMedicineByName(string medicineName)
        {
            if (string.IsNullOrWhiteSpace(medicineName))
            {
                return;
            }

            for (int i = 0; i < MediComboCb.Items.Count; i++)
            {
                if (string.Equals(MediComboCb.Items[i].ToString(), medicineName, StringComparison.OrdinalIgnoreCase))
                {
                    MediComboCb.SelectedIndex = i;
                    return;
                }
            }

            MediComboCb.Text = medicineName;
        }
    }
}
