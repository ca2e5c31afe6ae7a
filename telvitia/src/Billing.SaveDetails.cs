/*
 * Issues the bill in BillingGV through ApplicationServices.SalesInvoices and then locks the form,
 * stamps each grid row with the identifier the service returned, and refreshes the stock alerts.
 * Commercial invoices also load the issued print snapshot and apply the committed customer credit.
 * Other invoices record their bill line ids and enable cancellation. The rest handles parsing of
 * "label: value" text, customer lookup when the phone box changes, resetting to a new customer,
 * and disposal.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;
using telvitia;
using PharmacyManagement.Domain;

namespace telvitia
{
    public partial class Billing : Form, ICommerceShortcutHints
    {
        private void SaveDetailsToDatabase(
            string customerId, string customerName, string phoneNumber, string customerAddress,
            decimal totalAmount, string employeeName, DateTime invoiceDate, string invoiceNotes = "")
        {
            // Rows are captured before issuing, leaving out the grid's blank new-entry row, so
            // that their positions line up with the returned line ids.
            var rows = BillingGV.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow).ToList();
            var request = CreateSalesIssueRequest(customerId, customerName, phoneNumber, customerAddress,
                totalAmount, employeeName, invoiceDate, invoiceNotes);

            PharmacyManagement.Application.SalesInvoiceIssueResult result;
            try
            {
                result = ApplicationServices.SalesInvoices.Issue(request);
            }
            catch (Exception ex)
            {
                // A failed save leaves no bill line ids recorded for the session, and the caller
                // gets the original exception as the inner exception.
                _sessionBillLineIds.Clear();
                throw new InvalidOperationException("تعذر حفظ الفاتورة: " + ex.Message, ex);
            }

            _isInvoiceSaved = true;
            savedLegacyCurrencyText = currencySnapshot.DisplayText;
            // Disabling save-only after success keeps the same bill from being issued a second
            // time.
            btnSaveOnly.Enabled = false;
            btnSaveOnly.AccessibleDescription = "تم حفظ الفاتورة؛ افتح فاتورة جديدة قبل الحفظ مرة أخرى.";
            _currentCustomerId = result.CustomerId;
            CustomerIdLabel.Text = PresentFormat("رقم العميل: {0}", new object[] { _currentCustomerId });
            UpdateCustomerTypeIndicator();
            tempTransaction.Clear();
            BillingGV.ReadOnly = true;

            if (result.IsCommercial)
            {
                _currentCommercialInvoiceNumber = result.CommercialInvoiceNumber;
                ApplyCommittedCustomerCredit(result.CustomerCreditApplied);
                // For example, commercial invoice number 42 tags every row with "C-42".
                string alertSourceId = "C-" + result.CommercialInvoiceNumber;
                foreach (var row in rows) row.Cells["BillId"].Value = alertSourceId;
                InvoiceInventoryAlertPresenter.Refresh(lblStockStatus, BillingGV, alertSourceId,
                    () => _isInvoiceSaved && !_isInvoiceCancelled
                        && _currentCommercialInvoiceNumber == result.CommercialInvoiceNumber);
                try
                {
                    _currentCommercialInvoiceSnapshot = CommercialInvoiceSnapshotRepository
                        .LoadIssued(result.CommercialInvoiceId.Value);
                    acceptedUnitOrigin = new MedicineUnitPresentationContext(
                        GetSavedSalesReference(), SavedUnitRowIdentity());
                    savedUnitPresentation = new Dictionary<string, MedicineUnitSelection>();
                }
                catch (Exception snapshotEx)
                {
                    _currentCommercialInvoiceSnapshot = null;
                    throw new InvalidOperationException(
                        "تم اعتماد الفاتورة التجارية رقم " + alertSourceId + "، لكن تعذر التحقق من لقطة الطباعة المعتمدة. الطباعة محظورة؛ أعد فتح الفاتورة من سجل الفواتير بعد استعادة اتصال قاعدة البيانات.",
                        snapshotEx);
                }
                // Returning here skips the line-id path, so cancellation is not enabled for
                // commercial invoices.
                return;
            }

            _sessionBillLineIds.Clear();
            // Ids pair with rows by position: BillLineIds[0] goes to rows[0], and so on.
            for (int i = 0; i < result.BillLineIds.Count; i++)
            {
                _sessionBillLineIds.Add(result.BillLineIds[i]);
                rows[i].Cells["BillId"].Value = result.BillLineIds[i];
            }
            LoadSavedUnitPresentation();
            InvoiceInventoryAlertPresenter.Refresh(lblStockStatus, BillingGV, result.AccountingSourceId,
                () => _isInvoiceSaved && !_isInvoiceCancelled && _currentCustomerId == result.CustomerId);
            SetCancelSavedInvoiceEnabled(true);
        }

        private string ExtractValue(string input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;
            // "Phone: 0123" gives "0123", and "a:b:c" gives only "b". Input with no colon is
            // returned unchanged.
            return input.Split(':') is var parts && parts.Length > 1 ? parts[1].Trim() : input;
        }

        private string ExtractEmployeeName(string input) => ExtractValue(input);
        private string ExtractCustomerPhone(string input) => ExtractValue(input);

        private async void cmbCustomerPhone_Leave(object sender, EventArgs e)
        {
            // Leaving the box is ignored while a customer is being applied or loaded, which avoids
            // a second lookup.
            if (customerApplying != 0 || customerSelectionLoading) return;
            await SelectCustomerAsync(
                CustomerReferenceKind.ByPhone,
                cmbCustomerPhone.Text.Trim());
        }

        private async void cmbCustomerPhone_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Unlike Leave, this handler checks only customerApplying.
            if (customerApplying != 0) return;
            await SelectCustomerAsync(
                CustomerReferenceKind.ByPhone,
                cmbCustomerPhone.Text.Trim());
        }

        private void MarkNewCustomer(string message)
        {
            // An empty id marks the customer as not yet saved. The notification is shown only for
            // non-blank messages.
            _currentCustomerId = string.Empty;
            CustomerIdLabel.Text = Present("رقم العميل: جديد");
            RefreshCustomerSummary();
            ResetCustomerCreditDisplay();
            if (!string.IsNullOrWhiteSpace(message))
                AppNotifications.Show(message);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }
    }
}
