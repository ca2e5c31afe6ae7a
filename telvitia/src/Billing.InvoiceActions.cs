// Billing (point of sale): the full constructor, the totals, the saved-invoice reference, the
// output and cancel actions, and the designer's event handlers that the other parts call.
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;

namespace telvitia
{
    public partial class Billing : Form, ICommerceShortcutHints
    {
        internal Billing(bool previewMode, bool presentationLeftToRight,
            IMedicineService medicineService, Func<string> currencyDisplay,
            IMedicineSearchService medicineSearchService, ICurrencyReadService currencyReadService,
            FrequentMedicineCartRecorder frequentMedicineRecorder,
            Func<bool, SalesHistoryPage> salesHistoryLoader,
            ISalesInvoiceCancellationOperation salesCancellationOperation)
        {
            this.previewMode = previewMode;
            this.presentationLeftToRight = presentationLeftToRight;
            // Injected services mean a verification screen: it keeps only what it was given, and
            // neither reads the unit catalog nor opens sales recovery. The real screen takes the
            // application services of the session it was opened in.
            bool liveServices = !previewMode && medicineService == null;
            this.medicineService = medicineService ?? (liveServices ? ApplicationServices.Medicines : null);
            this.medicineSearchService = medicineSearchService ?? (liveServices ? ApplicationServices.MedicineSearch : null);
            this.currencyReadService = currencyReadService ?? (liveServices ? ApplicationServices.CurrencyRead : null);
            currencyDisplayOverride = currencyDisplay?.Invoke();
            unitCatalogEnabled = liveServices;
            this.frequentMedicineRecorder = frequentMedicineRecorder ?? (liveServices ? CreateFrequentMedicineRecorder() : null);
            this.salesHistoryLoader = salesHistoryLoader ?? (legacy => ApplicationServices.SalesHistory.Load(legacy));
            this.salesCancellationOperation = salesCancellationOperation
                ?? (previewMode ? null : ApplicationServices.SalesInvoiceCancellations);
            _sessionBillLineIds = new HashSet<string>(StringComparer.Ordinal);
            invoiceHistoryPageSize = 500;
            cartCopyWriter = text => Clipboard.SetText(text);
            salesShortcutProfile = LoadShortcutProfile();

            InitializeComponent();
            btnRefreshMedicineNames = DesktopComponents.Action("billingRefreshMedicines", Present("تحديث"), AppIcon.Refresh);
            btnRefreshMedicineNames.AccessibleDescription = Present("يعيد قراءة أسماء الأدوية وعملة الفاتورة.");
            btnRefreshMedicineNames.Click += async (_, _) =>
            {
                if (await LoadMedicineNamesAsync()) await LoadCurrencySnapshotAsync();
            };
            // The unit picker always exists, so the add path can disable it with the other
            // inputs; CommerceWorkspaceTheme places it in the scan strip.
            medicineUnitPicker = new MedicineUnitPicker("billingMedicineUnit", presentationLeftToRight);
            approvedInvoiceSummary = new Label
            {
                Name = "approvedInvoiceSummary",
                Dock = DockStyle.Bottom,
                Height = 30,
                AutoEllipsis = true,
                Visible = false,
                Font = AppFonts.Create(9.5f, FontStyle.Bold),
                RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes,
                TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight
            };

            InitializeStableInvoiceNotesEditor();
            ConfigureSalesInputs();
            ConfigureCustomerMasterSelection();
            InitializeCustomerTypeIndicator();
            InitializeCustomerCreditControls();
            AddSavePdfButton();
            AddCancelSavedInvoiceButton();
            flowFooterButtons.Controls.Add(btnRefreshMedicineNames);
            AddInvoiceHistoryPreviewButton();
            AddLegacyInvoiceHistoryActions();
            AddCommercialReturnHistoryAction();

            BillingGV.ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable;
            BillingGV.KeyDown += CartGridKeyDown;
            txtQuantity.KeyDown += txtQuantity_KeyDown;
            // Editing the barcode abandons the read started for the previous text.
            txtBarcode.TextChanged += (_, _) => CancelMedicineBarcodeRead();
            cmbCustomerPhone.Leave += cmbCustomerPhone_Leave;
            SalesShortcutProfileStore.Changed += OnShortcutProfileChanged;
            Disposed += (_, _) =>
            {
                SalesShortcutProfileStore.Changed -= OnShortcutProfileChanged;
                CancelPendingReadsOnDispose();
            };
            ConfigureUnifiedMedicineSearch();
            // A new sign-in stops the medicine, customer and currency reads begun for the previous
            // user, so none of their results reaches the new session's screen.
            UiSessionSubscription.Attach(this, CancelMedicineReads);

            UiTheme.Apply(this);
            CommerceWorkspaceTheme.ApplyBilling(this);
            ArrangePointOfSaleRightSide();
            ApplySalesValueCaptions();
            ApplyPresentation();
            InitializeSalesRecoveryControls();
            // Below the cart grid, so the approved reference stays on the page after saving.
            (Controls.Find("pnlBillingGridHost", true).FirstOrDefault() ?? pnlCartHost)
                .Controls.Add(approvedInvoiceSummary);

            // Preview never loads real data, so the load handler is removed before the form can
            // show; the sample invoice is marked saved so no edit path runs on it.
            if (previewMode)
            {
                Load -= Billing_Load;
                PopulatePreviewData();
            }
        }

        private static FrequentMedicineCartRecorder CreateFrequentMedicineRecorder()
        {
            // Frequent-medicine suggestions are best effort; without a usable profile the screen
            // sells as usual and records nothing.
            try
            {
                return new FrequentMedicineCartRecorder(ApplicationServices.CreateFrequentMedicineSession(),
                    error => AppDiagnostics.Log("BillingFrequentPreferences", error));
            }
            catch (Exception ex)
            {
                AppDiagnostics.Log("BillingFrequentPreferencesOpen", ex);
                return null;
            }
        }

        private SalesShortcutProfile LoadShortcutProfile()
        {
            if (previewMode || !SessionContext.IsAuthenticated) return SalesShortcutProfile.Defaults;
            try
            {
                return new SalesShortcutProfileStore(SalesShortcutProfileStore.DefaultDirectory)
                    .Load(SessionContext.CurrentUser) ?? SalesShortcutProfile.Defaults;
            }
            catch (Exception ex)
            {
                AppDiagnostics.Log("BillingShortcutSettingsLoad", ex);
                return SalesShortcutProfile.Defaults;
            }
        }

        private void CancelPendingReadsOnDispose()
        {
            // Only the token sources are signalled here: the controls are already gone, and every
            // read drops its result once it sees the cancellation.
            foreach (var pending in new[] { medicineBarcodeCancellation, medicineNamesCancellation,
                medicineSelectionCancellation, medicineCartCancellation, currencyCancellation,
                customerOptionsCancellation, customerSelectionCancellation, customerCreditCancellation,
                invoiceHistoryLoadCancellation })
            {
                try { pending?.Cancel(); }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// The reference the saved invoice is known by: "C-" and the number for a commercial
        /// invoice, otherwise the first line id, which names a legacy invoice.
        /// </summary>
        private string GetSavedSalesReference()
        {
            if (_currentCommercialInvoiceNumber.HasValue)
                return "C-" + _currentCommercialInvoiceNumber.Value;
            if (BillingGV == null || !BillingGV.Columns.Contains("BillId")) return string.Empty;
            foreach (DataGridViewRow row in BillingGV.Rows)
                if (!row.IsNewRow) return Convert.ToString(row.Cells["BillId"].Value) ?? string.Empty;
            return string.Empty;
        }

        private void SetBillingStatusFailure(string operation, Exception exception)
        {
            // Only the support code reaches the screen; the technical detail stays in the log.
            string reference = AppDiagnostics.Log("Billing:" + operation, exception);
            UiTheme.SetStatus(lblStockStatus,
                PresentFormat("تعذر {0}. رمز الدعم: {1}", Present(operation), reference), false);
        }

        private decimal CalculateGrossTotal()
        {
            decimal gross = 0m;
            foreach (DataGridViewRow row in BillingGV.Rows)
                if (!row.IsNewRow && row.Cells["TotalAmount"].Value != null)
                    gross += Convert.ToDecimal(row.Cells["TotalAmount"].Value);
            return InvoiceTotalsCalculator.Round(gross);
        }

        private decimal CalculateNetTotal(decimal gross)
        {
            // The discount is rounded before it is subtracted, the same way the sales operation
            // checks the net: 250 at 10% gives 25 and a net of 225.
            return InvoiceTotalsCalculator.Round(gross
                - InvoiceTotalsCalculator.Round(gross * _appliedDiscountPercent / 100m));
        }

        private void UpdateTotalAmount()
        {
            decimal gross = CalculateGrossTotal();
            PriceBDLabel.Text = Present("الإجمالي") + ": " + FormatMoney(gross);
            PriceADLabel.Text = Present("الصافي") + ": " + FormatMoney(CalculateNetTotal(gross));
            CommerceWorkspaceTheme.RefreshTotals(this);
            UpdateCustomerCreditAvailabilityPresentation();
        }

        internal SalesInvoiceIssueRequest CreateSalesIssueRequest(string customerId, string customerName,
            string phoneNumber, string customerAddress, decimal totalAmount, string employeeName,
            DateTime invoiceDate, string invoiceNotes = "")
        {
            // The draft's currency is frozen into the request; without a current one the request
            // is refused rather than built against a guessed currency.
            var currency = RequireCurrencySnapshot();
            var lines = BillingGV.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow)
                .Select(CreateSalesInvoiceLineRequest).ToList();
            // Credit is requested only for the customer whose balance was read and shown.
            bool useCredit = chkUseCustomerCredit != null && chkUseCustomerCredit.Checked
                && !string.IsNullOrWhiteSpace(_creditCustomerId);
            return new SalesInvoiceIssueRequest
            {
                ExpectedCurrencyCode = currency.CurrencyCode,
                CustomerId = customerId,
                CustomerName = customerName,
                PhoneNumber = phoneNumber,
                CustomerAddress = customerAddress,
                EmployeeName = employeeName,
                CashierEmployeeId = SessionContext.CurrentEmployeeId,
                Notes = invoiceNotes ?? string.Empty,
                InvoiceDate = invoiceDate,
                DisplayedGrossTotal = CalculateGrossTotal(),
                DisplayedNetTotal = totalAmount,
                DiscountPercent = _appliedDiscountPercent,
                UseCustomerCredit = useCredit,
                CreditCustomerId = useCredit ? _creditCustomerId : null,
                Lines = lines.AsReadOnly()
            };
        }

        internal InvoicePrintHeader CaptureInvoicePrintHeader()
        {
            return InvoicePrintHeader.Sales(_currentCommercialInvoiceSnapshot, CustomerIdLabel.Text,
                CustomerNameLabel.Text, CustomerPhoneLabel.Text, CustomerAddressLabel.Text,
                EmployeeIdLabel.Text, EmployeeLabel.Text, TimingLabel.Text);
        }

        private void PrintPage(object sender, PrintPageEventArgs e)
        {
            // The guard runs before and after each page, so the selected identity decides both
            // printing and page flow.
            if (invoicePrintSelection != null && !invoicePrintSelection.Guard(e)) return;
            // A finished job is captured again, so a repeated print starts at the first page.
            if (a4PrintJob == null || a4PrintJob.Completed)
            {
                a4PrintJob?.Dispose();
                a4PrintJob = CaptureA4PrintJob();
            }
            SalesA4PrintLayout.PrintPage(a4PrintJob, a4PrintJob.Identity, e);
            if (invoicePrintSelection != null) invoicePrintSelection.Guard(e);
        }

        private void PrintSmallSalesReceipt(object sender, PrintPageEventArgs e)
        {
            if (invoicePrintSelection != null && !invoicePrintSelection.Guard(e)) return;
            if (thermalPrintJob == null) thermalPrintJob = CaptureThermalPrintJob();
            thermalPrintJob.PrintPage(sender, e);
            if (invoicePrintSelection != null) invoicePrintSelection.Guard(e);
        }

        private void RefreshApprovedInvoiceSummary()
        {
            if (approvedInvoiceSummary == null || IsDisposed || Disposing) return;
            if (!_isInvoiceSaved || _isInvoiceCancelled)
            {
                approvedInvoiceSummary.Visible = false;
                approvedInvoiceSummary.Text = string.Empty;
                approvedInvoiceSummary.AccessibleDescription = string.Empty;
                return;
            }
            string reference = GetSavedSalesReference();
            int lines = BillingGV.Rows.Cast<DataGridViewRow>().Count(row => !row.IsNewRow);
            approvedInvoiceSummary.Text = PresentFormat("فاتورة معتمدة {0} — {1} بند — {2}",
                reference, lines, PriceADLabel.Text);
            approvedInvoiceSummary.AccessibleName = Present("ملخص الفاتورة المعتمدة");
            approvedInvoiceSummary.AccessibleDescription = PresentFormat(
                "تم اعتماد الفاتورة {0}. افتح فاتورة جديدة قبل إضافة أصناف أخرى.", reference);
            approvedInvoiceSummary.ForeColor = UiTheme.Text;
            approvedInvoiceSummary.BackColor = UiTheme.Surface;
            approvedInvoiceSummary.Visible = true;
        }

        /// <summary>
        /// Starts a new invoice: empties the cart and every saved-invoice state, and puts back the
        /// general customer. A finished invoice also lets the next draft read the currency again.
        /// </summary>
        private void Clear()
        {
            // An unresolved save attempt must be checked or closed first; its rows are the only
            // trace of what may have been posted.
            if (salesPending != null)
                throw new InvalidOperationException(Present("توجد محاولة حفظ غير محسومة؛ تحقق من نتيجتها قبل مسح الفاتورة."));
            bool finishedInvoice = _isInvoiceSaved || _isInvoiceCancelled;
            BillingGV.Rows.Clear();
            cartUnits.Clear();
            tempTransaction.Clear();
            _sessionBillLineIds.Clear();
            BillingGV.ReadOnly = false;
            savedUnitPresentation = null;
            acceptedUnitOrigin = null;
            _isInvoiceSaved = false;
            _isInvoiceCancelled = false;
            _currentCommercialInvoiceNumber = null;
            _currentCommercialInvoiceSnapshot = null;
            _appliedDiscountPercent = 0m;
            txtDiscountPercent.Text = "0";
            txtInvoiceNotes.Text = string.Empty;
            _currentCustomerId = string.Empty;
            customerApplying++;
            try
            {
                cmbCustomerName.Text = string.Empty;
                cmbCustomerPhone.Text = string.Empty;
                txtCustomerAddress.Text = string.Empty;
            }
            finally { customerApplying--; }
            ResetCustomerCreditDisplay();
            SetCancelSavedInvoiceEnabled(false);
            btnSaveOnly.AccessibleDescription = Present("حفظ الفاتورة دون طباعة");
            TimingLabel.Text = FormatSalesTiming(DateTime.Now);
            ResetQuantityToDefault();
            if (finishedInvoice) ResetDraftCurrency();
            UpdateTotalAmount();
            // Outside the applying guard, so the general customer is selected through the usual
            // customer read.
            ApplyDefaultCustomer();
            RefreshApprovedInvoiceSummary();
            ApplyMedicineReadActions();
            refreshInvoiceState?.Invoke();
        }

        /// <summary>
        /// Drops the draft's tracked lines. Stock is only taken when the invoice is posted, so an
        /// unsaved cart has nothing reserved to give back.
        /// </summary>
        private void RollbackTransaction()
        {
            tempTransaction.Clear();
            _sessionBillLineIds.Clear();
            cartUnits.Clear();
        }

        private void CustomizeDataGridView() => ApplyBillingGridPresentation();

        private void ShowInvoiceOutputFailure(string outputName, Exception exception)
        {
            // Before posting, an output failure is an ordinary failure. After posting, the user is
            // told the invoice exists and the output can be tried again.
            if (!_isInvoiceSaved)
            {
                UiTheme.ShowOperationFailure(this, outputName, exception, true);
                return;
            }
            ShowSavedInvoiceFollowUpFailure(outputName, exception);
        }

        private void ShowSavedInvoiceFollowUpFailure(string operation, Exception exception)
        {
            if (IsDisposed || Disposing) return;
            // The invoice is committed, so the message must not invite a second save.
            UiTheme.ShowCompletedOperationFollowUpFailure(this, operation, GetSavedSalesReference(), exception);
        }

        private async void btnSavePdf_Click(object sender, EventArgs e)
        {
            if (invoicePrintSelectionPending) return;
            if (BillingGV.Rows.Count == 0)
            {
                AppNotifications.Show(Present("لا توجد بيانات لحفظ PDF."));
                return;
            }

            try
            {
                // The PDF is an approved-invoice output, so the invoice is saved first, as for
                // printing.
                if (!await SaveInvoiceToDatabaseAsync()) return;
                using var selection = await ChooseInvoiceIdentityAsync();
                if (selection == null) return;
                invoicePrintSelection = selection;
                try
                {
                    using (var printDoc = new PrintDocument())
                    {
                        DeviceSettings.ApplyPreferredPrinter(printDoc);
                        printDoc.DefaultPageSettings.PaperSize = DeviceSettings.CreateA4PaperSize();
                        printDoc.DefaultPageSettings.Margins = new Margins(40, 40, 40, 40);
                        printDoc.BeginPrint += BeginA4Print;
                        printDoc.EndPrint += EndA4Print;
                        printDoc.PrintPage += PrintPage;
                        await PdfExportHelper.SaveAsPdfAsync(printDoc,
                            $"Sales-Invoice-{GetSavedSalesReference()}-{DateTime.Now:yyyyMMdd-HHmm}.pdf",
                            this, presentationLeftToRight, () => selection.CanUse);
                        printDoc.PrintPage -= PrintPage;
                    }
                }
                finally { invoicePrintSelection = null; ReleaseInvoicePrintJobs(); }
            }
            catch (Exception ex)
            {
                ShowInvoiceOutputFailure("حفظ PDF", ex);
            }
        }

        private void btnCancelSavedInvoice_Click(object sender, EventArgs e)
        {
            // Only the saved, still active invoice on screen can be cancelled here. Once a
            // cancellation has completed, a repeat is refused even if the button is enabled again.
            if (_isInvoiceCancelled)
            {
                SetCancelSavedInvoiceEnabled(false);
                AppNotifications.Show(this, Present("هذه الفاتورة ملغاة مسبقاً، ولا يمكن تكرار الإلغاء."),
                    Present("إلغاء الفاتورة"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!_isInvoiceSaved || _isSavingInvoice || salesRecoveryBusy) return;
            // A commercial invoice is reversed by a return notice from the invoice history.
            if (_currentCommercialInvoiceNumber.HasValue)
            {
                AppNotifications.Show(this, Present("الفاتورة التجارية تُعكس بإشعار مرتجع من سجل الفواتير."),
                    Present("إلغاء الفاتورة"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!PermissionService.EnsureAllowed(AppOperation.CancelSalesInvoice, this)) return;

            var lineIds = BillingGV.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow)
                .Select(row => Convert.ToString(row.Cells["BillId"].Value))
                .Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
            if (lineIds.Count == 0) return;
            var consent = AppNotifications.Show(this,
                PresentFormat("سيتم إلغاء الفاتورة رقم {0} فقط، وإعادة مخزونها وإنشاء قيد محاسبي معاكس.\nلن تُحذف السجلات الأصلية.\n\nهل تريد المتابعة؟", GetSavedSalesReference()),
                Present("تأكيد إلغاء الفاتورة"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (consent != DialogResult.Yes) return;

            // Declared outside the try so the catch can tell whether the reversal had completed.
            SalesInvoiceCancellationOutcome completedCancellation = null;
            try
            {
                completedCancellation = salesCancellationOperation.Cancel(new SalesInvoiceCancellationRequest
                {
                    BillLineIds = lineIds.AsReadOnly(),
                    Reason = "إلغاء من شاشة نقطة البيع",
                    ActorName = SessionContext.CurrentUser
                });
                // The reversal is committed: the screen is marked cancelled before anything else
                // can fail, so the same invoice is never offered for cancelling again.
                _isInvoiceCancelled = true;
                SetCancelSavedInvoiceEnabled(false);
                BillingGV.ReadOnly = true;
                refreshInvoiceState?.Invoke();
                UiTheme.SetStatus(lblStockStatus,
                    PresentFormat("تم إلغاء الفاتورة {0} وإعادة {1} وحدة إلى المخزون.", completedCancellation.OriginalInvoiceReference, completedCancellation.RestoredQuantity),
                    success: true);
                RefreshApprovedInvoiceSummary();
                AppNotifications.Show(this, PresentFormat("تم الإلغاء بأمان. المبلغ المعكوس: {0}", FormatMoney(completedCancellation.TotalAmount)),
                    Present("تم الإلغاء"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                if (completedCancellation == null)
                    UiTheme.ShowOperationFailure(this, "إلغاء الفاتورة", ex);
                else
                    UiTheme.ShowCompletedOperationFollowUpFailure(this, "إلغاء الفاتورة", completedCancellation.OriginalInvoiceReference, ex);
            }
        }

        private void BillingGV_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || BillingGV.Columns[e.ColumnIndex].Name != "RemoveCartItem")
                return;
            // The same locks as editing a cell: nothing is removed while saving, adding or
            // printing, or from a saved or cancelled invoice.
            if (SalesRecoveryLocked || _isSavingInvoice || medicineCartPending || invoicePrintSelectionPending) return;
            if (_isInvoiceSaved || _isInvoiceCancelled)
            {
                AppNotifications.Show(this, Present("تم اعتماد الفاتورة بالفعل. افتح فاتورة جديدة قبل تعديل البنود."),
                    Present("الفواتير"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var row = BillingGV.Rows[e.RowIndex];
            if (row.IsNewRow) return;
            if (AppNotifications.Show(this, Present("هل تريد حذف هذا الصنف من الفاتورة؟"), Present("تأكيد الحذف"),
                    MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;
            string medicineName = Convert.ToString(row.Cells["MedName"].Value);
            cartUnits.Remove(row);
            BillingGV.Rows.Remove(row);
            RemoveTemporaryTransaction(medicineName);
            UpdateTotalAmount();
        }

        private async void btnConfirmCustomer_Click(object sender, EventArgs e)
        {
            // A phone identifies the customer; the name is used when no phone was chosen. The
            // placeholders select the general customer.
            string phone = cmbCustomerPhone.Text.Trim();
            string name = cmbCustomerName.Text.Trim();
            if (!string.IsNullOrWhiteSpace(phone))
                await SelectCustomerAsync(CustomerReferenceKind.ByPhone, phone);
            else
                await SelectCustomerAsync(CustomerReferenceKind.ByName,
                    string.IsNullOrWhiteSpace(name) ? "عميل عام" : name);
        }

        private async void cmbCustomerName_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (customerApplying != 0) return;
            await SelectCustomerAsync(CustomerReferenceKind.ByName, cmbCustomerName.Text.Trim());
        }

        private void btnApplyDiscount_Click(object sender, EventArgs e)
        {
            if (SalesRecoveryLocked || _isSavingInvoice || medicineCartPending) return;
            if (_isInvoiceSaved || _isInvoiceCancelled)
            {
                AppNotifications.Show(this, Present("تم اعتماد الفاتورة بالفعل. افتح فاتورة جديدة قبل تعديل الخصم."),
                    Present("الفواتير"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The rate is from zero up to, not including, one hundred, in hundredths at most.
            if (!NumericInputNormalizer.TryDecimal(txtDiscountPercent.Text, out decimal percent)
                || percent < 0m || percent >= 100m || decimal.Round(percent, 2) != percent)
            {
                UiTheme.SetStatus(lblStockStatus, Present("أدخل نسبة خصم بين صفر وأقل من مئة."), false);
                return;
            }
            _appliedDiscountPercent = percent;
            UpdateTotalAmount();
            UiTheme.SetStatus(lblStockStatus, PresentFormat("تم تطبيق خصم {0}%.", percent), true);
        }

        private void btnClearInvoice_Click(object sender, EventArgs e)
        {
            // An unresolved save attempt is kept for checking, so clearing is refused.
            if (salesPending != null || salesRecoveryBusy)
            {
                UiTheme.SetStatus(lblStockStatus,
                    Present("نتيجة الحفظ غير محسومة؛ تحقق من النتيجة قبل مسح الفاتورة."), false);
                return;
            }
            if (_isSavingInvoice || medicineCartPending || invoicePrintSelectionPending) return;
            try
            {
                // A posted or cancelled invoice, or an empty cart, is cleared without asking,
                // because nothing unsaved is lost.
                if (_isInvoiceSaved || _isInvoiceCancelled || BillingGV.Rows.Count == 0)
                {
                    bool finished = _isInvoiceSaved || _isInvoiceCancelled;
                    Clear();
                    if (finished) UiTheme.SetStatus(lblStockStatus, Present("فاتورة جديدة جاهزة."), true);
                    return;
                }
                if (AppNotifications.Show(this, Present("هل تريد مسح جميع البنود؟"), Present("تأكيد المسح"),
                        MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    RollbackTransaction();
                    Clear();
                }
            }
            catch (Exception ex)
            {
                UiTheme.ShowOperationIssue(this, "مسح الفاتورة", ex);
            }
        }

        /// <summary>
        /// QA verification: builds the real POS request for one unit of a medicine at a 5%
        /// discount, with the draft currency frozen as the screen does, without issuing it.
        /// </summary>
        internal SalesInvoiceIssueRequest PrepareQaVerificationSalesRequest(string medicine, int price, string ownerToken)
        {
            PrepareQaVerificationCart(medicine, price, ownerToken);
            return CreateSalesIssueRequest(string.Empty, "عميل عام", "000000000", "عام",
                CalculateNetTotal(CalculateGrossTotal()), SessionContext.CurrentUser, DateTime.Now, "QA verification");
        }

        /// <summary>
        /// QA verification: issues that same one-line invoice through the screen's save path and
        /// returns the saved reference.
        /// </summary>
        internal string SaveQaVerificationInvoice(string medicine, int price, string ownerToken)
        {
            PrepareQaVerificationCart(medicine, price, ownerToken);
            SaveDetailsToDatabase(string.Empty, "عميل عام", "000000000", "عام",
                CalculateNetTotal(CalculateGrossTotal()), SessionContext.CurrentUser, DateTime.Now, "QA verification");
            return GetSavedSalesReference();
        }

        private void PrepareQaVerificationCart(string medicine, int price, string ownerToken)
        {
            // Writes are allowed only against the owned temporary QA clone.
            QaSalesInvoiceSelfTests.RequireOwnedTemporaryQa(ownerToken);
            var actor = MedicineReadActor();
            // Read on a worker thread, so the wait cannot block on this form's UI context.
            var snapshot = System.Threading.Tasks.Task.Run(() => (currencyReadService ?? ApplicationServices.CurrencyRead)
                .GetSystemCurrencySnapshotAsync(actor, System.Threading.CancellationToken.None)).GetAwaiter().GetResult();
            currencySnapshot = snapshot ?? throw new CurrencySnapshotUnavailableException();
            currencyActor = actor;
            currencyEmployee = SessionContext.CurrentEmployeeId;
            currencyConnectionIsCurrent = ApplicationServices.CaptureRuntimeConnectionContext();
            InitializeBillingGrid();
            int row = BillingGV.Rows.Add(GenerateDraftBillId(), medicine, price, 1, (decimal)price);
            BillingGV.Rows[row].Tag = 1;
            _appliedDiscountPercent = 5m;
            UpdateTotalAmount();
        }

        private void Billing_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Preview forms hold sample rows only; a running save check is held open by the
            // recovery handler, and an unresolved attempt is kept for the next opening.
            if (previewMode || e.Cancel || salesRecoveryBusy) return;
            if (!_isInvoiceSaved && salesPending == null && tempTransaction.Count > 0)
            {
                if (AppNotifications.Show(this, Present("هل أنت متأكد أنك تريد الخروج؟ سيتم إلغاء سلة البيع غير المحفوظة."),
                        Present("تأكيد الخروج"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                RollbackTransaction();
            }
            // Reads still in flight are stopped, so none completes against a closed form.
            CancelMedicineReads();
            CancelInvoiceHistoryLoad();
        }
    }
}
