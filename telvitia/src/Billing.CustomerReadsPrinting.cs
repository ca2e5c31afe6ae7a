/*
 * Handles customer lookups on the billing form and builds print jobs. It loads the name and phone
 * lists, resolves a selected customer, reads that customer's credit, and enables or disables the
 * print and save buttons depending on whether those reads finished under the current session.
 * Options, selection and credit each have their own version counter and CancellationTokenSource.
 * Starting a read increments its version and cancels the previous one, and every completion
 * rechecks the version, the session and draft editability before it touches the UI. A4 and thermal
 * print jobs are taken as snapshots at BeginPrint, from the frozen commercial invoice snapshot
 * when there is one and otherwise from the grid.
 */
using AntdUI;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace telvitia
{
    public partial class Billing : Form, ICommerceShortcutHints
    {
        /// <summary>
        /// Optional source of read sessions. When it is unset or returns null,
        /// CaptureCustomerReadSession falls back to ApplicationServices.
        /// </summary>
        internal Func<SalesCustomerReferenceReadSession> CustomerReadSessionFactory { get; set; }

        /// <summary>
        /// A session counts only if it is the exact instance the form holds now and still reports
        /// IsCurrent. Once the field is replaced or nulled, results that arrive late from the old
        /// session fail the ReferenceEquals check and are discarded.
        /// </summary>
        private bool CustomerContextCurrent(SalesCustomerReferenceReadSession session) =>
            !IsDisposed && !Disposing && session != null
            && ReferenceEquals(session, customerReadSession) && session.IsCurrent;

        /// <summary>
        /// True only for a live draft: no recovery lock, not in preview, not saved, cancelled or
        /// saving, and the form still alive. Each async read checks this before it starts and again
        /// after its await.
        /// </summary>
        private bool CustomerDraftEditable =>
            !SalesRecoveryLocked && !previewMode && !_isInvoiceSaved
            && !_isInvoiceCancelled && !_isSavingInvoice && !IsDisposed && !Disposing;
        /// <summary>
        /// Keeps the cached session while it is current and replaces it otherwise. Any caller still
        /// holding the old reference will then fail CustomerContextCurrent.
        /// </summary>
        private SalesCustomerReferenceReadSession CaptureCustomerReadSession()
        {
            if (customerReadSession == null || !customerReadSession.IsCurrent)
            {
                customerReadSession = CustomerReadSessionFactory?.Invoke()
                    ?? ApplicationServices.CreateSalesCustomerReferenceReadSession();
            }

            return customerReadSession;
        }
        private void CancelCustomerCreditRead()
        {
            // The version is incremented before cancelling, so an in-flight credit read fails its
            // post-await version check even if it finished before the cancel arrived.
            customerCreditVersion++;
            // The field is cleared before Cancel. The cancelled read's finally then finds a
            // different or null field and does not clear the flags of a newer read.
            var cancellation = customerCreditCancellation;
            customerCreditCancellation = null;
            cancellation?.Cancel();
            // The loading flag is cleared here because the superseded read's finally will no
            // longer do it.
            customerCreditLoading = false;
            ResetCustomerCreditDisplay();
        }
        /// <summary>
        /// Cancels the options, selection and credit reads together and drops the session. The next
        /// read builds a fresh session through CaptureCustomerReadSession.
        /// </summary>
        private void CancelCustomerReads()
        {
            customerOptionsVersion++;
            customerSelectionVersion++;
            var optionsCancellation = customerOptionsCancellation;
            customerOptionsCancellation = null;
            optionsCancellation?.Cancel();
            var selectionCancellation = customerSelectionCancellation;
            customerSelectionCancellation = null;
            selectionCancellation?.Cancel();
            CancelCustomerCreditRead();
            customerOptionsLoading = false;
            customerSelectionLoading = false;
            customerSelectionReady = false;
            // With the field null, every read still awaiting fails CustomerContextCurrent when it
            // resumes.
            customerReadSession = null;
            ApplyCustomerReadActions();
        }
        /// <summary>
        /// Selection is usable only when it completed, nothing is loading, the session is current,
        /// and either there is no customer id or the credit was loaded for that same id. For
        /// example, a current id of " C7 " trims to "C7" and matches a _creditCustomerId of "c7"
        /// ignoring case, so this returns true.
        /// </summary>
        private bool CanUseCustomerSelection()
        {
            if (previewMode)
            {
                return false;
            }

            return customerSelectionReady && !customerOptionsLoading
                && !customerSelectionLoading && !customerCreditLoading
                && CustomerContextCurrent(customerReadSession)
                && (string.IsNullOrWhiteSpace(_currentCustomerId)
                || string.Equals(_creditCustomerId, (_currentCustomerId ?? string.Empty).Trim(),
                    StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Recomputes the print and save button state. Every read's finally calls it, so the
        /// buttons follow the latest outcome.
        /// </summary>
        private void ApplyCustomerReadActions()
        {
            UpdateCustomerCreditAvailabilityPresentation();
            // Saved, cancelled, saving or preview invoices keep their buttons unchanged, and only
            // the credit presentation above is refreshed.
            if (previewMode || IsDisposed || Disposing || _isInvoiceSaved
                || _isInvoiceCancelled || _isSavingInvoice)
            {
                return;
            }

            if (SalesRecoveryLocked)
            {
                ApplySalesRecoveryLock();
                return;
            }

            // Printing also needs no pending cart change, no currency read in flight, and either a
            // currency display override or a current currency snapshot.
            var canPrint = CanUseCustomerSelection() && !medicineCartPending
                && !currencyLoading
                && (currencyDisplayOverride != null
                    || (currencySnapshot != null && IsCurrencyContextCurrent));
            btnPreviewPrint.Enabled = btnPrintA4.Enabled = btnSaveOnly.Enabled = canPrint;
            // The PDF button is found by name among the footer controls and may not exist, hence
            // the null check.
            var pdf = flowFooterButtons.Controls["btnSavePdf"];
            if (pdf != null) { pdf.Enabled = canPrint; }
        }
        private void SetCustomerReadStatus(string message, bool success = false)
        {
            // Skips both the status update and the button refresh once the form is being torn
            // down.
            if (IsDisposed || Disposing) { return; }

            UiTheme.SetStatus(lblStockStatus, Present(message), success);
            ApplyCustomerReadActions();
        }
        /// <summary>
        /// Reads names and phones in parallel and refills both combos while keeping the user's
        /// current text. Returns true only when the lists were applied.
        /// </summary>
        internal async System.Threading.Tasks.Task<bool> LoadCustomerOptionsAsync()
        {
            if (!CustomerDraftEditable) { return false; }
            // This call's version is kept locally. Any later call increments the field, so this
            // call's results are dropped at the post-await check.
            customerOptionsVersion++;
            var version = customerOptionsVersion;
            customerOptionsCancellation?.Cancel();
            var cancellation = new System.Threading.CancellationTokenSource();
            customerOptionsCancellation = cancellation;
            customerOptionsLoading = true;
            SalesCustomerReferenceReadSession session;
            try
            {
                session = CaptureCustomerReadSession();
                // A session that is not current right after capture is thrown as an error, which
                // the general catch reports in the status and logs.
                if (!CustomerContextCurrent(session))
                {
                    throw new UnauthorizedAccessException("أعد تسجيل الدخول لتحميل العملاء.");
                }

                var namesTask = session.ReadAsync(new CustomerReferenceReadRequest(
                    CustomerReferenceKind.Names), cancellation.Token);
                var phonesTask = session.ReadAsync(new CustomerReferenceReadRequest(
                    CustomerReferenceKind.Phones), cancellation.Token);
                // WhenAll faults if either read fails, so neither list is applied when one of them
                // errors.
                await System.Threading.Tasks.Task.WhenAll(namesTask, phonesTask);
                // A cancelled token ends the call as OperationCanceledException, which returns
                // false without a status message.
                cancellation.Token.ThrowIfCancellationRequested();
                if (version != customerOptionsVersion || !CustomerDraftEditable
                    || !CustomerContextCurrent(session))
                {
                    return false;
                }

                // While customerApplying is nonzero, SelectCustomerAsync returns false at its
                // first check. The Clear and Text changes below therefore cannot start a
                // selection.
                customerApplying++;
                try
                {
                    string currentName = cmbCustomerName.Text, currentPhone = cmbCustomerPhone.Text;
                    // The fixed placeholder name always comes first. Names are added without a
                    // duplicate check, while phones below skip duplicates.
                    cmbCustomerName.Items.Clear(); cmbCustomerName.Items.Add("عميل عام");
                    foreach (var value in namesTask.Result.Values) { cmbCustomerName.Items.Add(value); }
                    cmbCustomerPhone.Items.Clear(); cmbCustomerPhone.Items.Add("000000000");
                    foreach (var value in phonesTask.Result.Values)
                    { if (!cmbCustomerPhone.Items.Contains(value)) { cmbCustomerPhone.Items.Add(value); } }
                    // Autocomplete is configured only when the phone combo accepts typed text,
                    // that is, when it is not a DropDownList.
                    if (cmbCustomerPhone.DropDownStyle != ComboBoxStyle.DropDownList)
                    {
                        var suggestions = new AutoCompleteStringCollection();
                        suggestions.AddRange(System.Linq.Enumerable.ToArray(phonesTask.Result.Values));
                        cmbCustomerPhone.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
                        cmbCustomerPhone.AutoCompleteSource = AutoCompleteSource.CustomSource;
                        cmbCustomerPhone.AutoCompleteCustomSource = suggestions;
                    }
                    // The previous text is added back if the new lists lack it, so a value typed
                    // by the user survives the Clear and can be restored below.
                    if (!string.IsNullOrWhiteSpace(currentName) && !cmbCustomerName.Items.Contains(currentName))
                    { cmbCustomerName.Items.Add(currentName); }
                    if (!string.IsNullOrWhiteSpace(currentPhone) && !cmbCustomerPhone.Items.Contains(currentPhone))
                    { cmbCustomerPhone.Items.Add(currentPhone); }
                    cmbCustomerName.Text = currentName; cmbCustomerPhone.Text = currentPhone;
                }
                finally { customerApplying--; }
                return true;
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception error)
            {
                // Only the latest call reports an error and marks selection not ready. Superseded
                // calls fail silently.
                if (version == customerOptionsVersion && !IsDisposed && !Disposing)
                {
                    customerSelectionReady = false;
                    SetCustomerReadStatus("تعذر تحميل قائمة العملاء. أعد التحديث.");
                    AppDiagnostics.Log("Billing.CustomerOptions", error);
                }
                return false;
            }
            finally
            {
                // Shared fields are cleared only if no newer call has replaced the source. The
                // local source is disposed in every case.
                if (ReferenceEquals(customerOptionsCancellation, cancellation))
                {
                    customerOptionsCancellation = null; customerOptionsLoading = false;
                }
                cancellation.Dispose(); ApplyCustomerReadActions();
            }
        }
        /// <summary>
        /// Resolves one customer by kind and value, fills name, phone and address, then waits for
        /// the credit read. The customer id is cleared and credit cancelled up front, so the
        /// buttons stay disabled during the lookup.
        /// </summary>
        internal async System.Threading.Tasks.Task<bool> SelectCustomerAsync(CustomerReferenceKind kind, string value)
        {
            // Ignored while this code is itself writing combo text, or when the draft is not
            // editable.
            if (customerApplying != 0 || !CustomerDraftEditable) { return false; }
            customerSelectionVersion++;
            var version = customerSelectionVersion;
            customerSelectionCancellation?.Cancel(); CancelCustomerCreditRead();
            var cancellation = new System.Threading.CancellationTokenSource();
            customerSelectionCancellation = cancellation; customerSelectionLoading = true; customerSelectionReady = false;
            // Clearing the id before the await means a failure or a rejected result leaves no
            // customer selected.
            _currentCustomerId = string.Empty; RefreshCustomerSummary();
            SetCustomerReadStatus("جارٍ تحميل بيانات العميل…");
            SalesCustomerReferenceReadSession session;
            try
            {
                session = CaptureCustomerReadSession();
                var result = await session.ReadAsync(new CustomerReferenceReadRequest(kind, value), cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                if (version != customerSelectionVersion || !CustomerDraftEditable
                    || !CustomerContextCurrent(session)) { return false; }
                // With no match, the placeholder name or phone is accepted as a customer with no
                // id. Any other value is reported and returns false with selection not ready.
                if (result.Customer == null)
                {
                    if ((kind == CustomerReferenceKind.ByName && value == "عميل عام")
                        || (kind == CustomerReferenceKind.ByPhone && value == "000000000"))
                    {
                        // The writes are wrapped in customerApplying so they cannot re-enter
                        // selection.
                        customerApplying++; try { cmbCustomerName.Text = "عميل عام"; cmbCustomerPhone.Text = "000000000"; txtCustomerAddress.Text = "عام"; } finally { customerApplying--; }
                        customerSelectionReady = true; RefreshCustomerSummary(); SetCustomerReadStatus("تم اختيار العميل العام.", true); return true;
                    }
                    SetCustomerReadStatus("العميل غير موجود. أعد اختياره أو أضفه من شاشة العملاء.");
                    return false;
                }
                var customer = result.Customer;
                // For ById lookups, a result whose trimmed id differs, ignoring case, is thrown
                // into the catch, which logs it and marks selection not ready.
                if (kind == CustomerReferenceKind.ById
                    && !string.Equals((customer.CustomerId ?? string.Empty).Trim(), (value ?? string.Empty).Trim(),
                        StringComparison.OrdinalIgnoreCase))
                { throw new InvalidOperationException("نتيجة العميل لا تطابق العميل المختار."); }
                customerApplying++;
                try
                {
                    _currentCustomerId = customer.CustomerId ?? string.Empty;
                    // The resolved name and phone are added to the lists when missing so that
                    // setting Text displays them.
                    if (!cmbCustomerName.Items.Contains(customer.CustomerName ?? string.Empty)) { cmbCustomerName.Items.Add(customer.CustomerName ?? string.Empty); }
                    if (!cmbCustomerPhone.Items.Contains(customer.PhoneNumber ?? string.Empty)) { cmbCustomerPhone.Items.Add(customer.PhoneNumber ?? string.Empty); }
                    cmbCustomerName.Text = customer.CustomerName ?? string.Empty; cmbCustomerPhone.Text = customer.PhoneNumber ?? string.Empty; txtCustomerAddress.Text = customer.Address ?? string.Empty;
                }
                finally { customerApplying--; }
                RefreshCustomerSummary();
                customerSelectionReady = true;
                // A blank id leaves no credit to read. CanUseCustomerSelection accepts a blank id,
                // so selection is complete here.
                if (string.IsNullOrWhiteSpace(_currentCustomerId)) { return true; }
                // Because this is awaited, customerSelectionLoading stays true until the credit
                // read ends, and only then does this call's finally run.
                return await LoadCustomerCreditAsync(session);
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception error)
            {
                if (version == customerSelectionVersion && !IsDisposed && !Disposing)
                {
                    customerSelectionReady = false; SetCustomerReadStatus("تعذر تحميل العميل. أعد اختياره.");
                    AppDiagnostics.Log("Billing.CustomerSelection", error);
                }
                return false;
            }
            finally
            {
                if (ReferenceEquals(customerSelectionCancellation, cancellation)) { customerSelectionCancellation = null; customerSelectionLoading = false; }
                cancellation.Dispose(); ApplyCustomerReadActions();
            }
        }

        /// <summary>
        /// Reads the balance for the current customer id using the given session. Sessions that are
        /// no longer current are refused.
        /// </summary>
        internal async System.Threading.Tasks.Task<bool> LoadCustomerCreditAsync(
            SalesCustomerReferenceReadSession session)
        {
            if (!CustomerDraftEditable || !CustomerContextCurrent(session)) { return false; }
            var id = (_currentCustomerId ?? string.Empty).Trim();
            // The previous credit read is cancelled, which increments the version, before this
            // call captures its own version.
            CancelCustomerCreditRead();
            // A blank id needs no read. The display has already been reset by the cancel, and the
            // call returns true.
            if (id.Length == 0) { return true; }
            var version = customerCreditVersion;
            var cancellation = new System.Threading.CancellationTokenSource();
            customerCreditCancellation = cancellation; customerCreditLoading = true;
            SetCustomerReadStatus("جارٍ قراءة رصيد العميل…");
            try
            {
                var credit = await session.ReadCreditAsync(new SalesCustomerCreditReadRequest(id), cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                // Also requires the customer to be unchanged, so a balance is never shown against
                // a customer selected during the await.
                if (version != customerCreditVersion || !CustomerDraftEditable
                    || !CustomerContextCurrent(session)
                    || !string.Equals(id, (_currentCustomerId ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                { return false; }
                // Records which customer this credit belongs to. CanUseCustomerSelection compares
                // against it.
                _creditCustomerId = id;
                _displayedCustomerCreditBalance = credit.Balance;
                lblCustomerCreditBalance.Text = Present("رصيد العميل المتاح: " + FormatMoney(credit.Balance));
                // The credit checkbox is enabled only for a positive balance and is always
                // unchecked after a load. A zero or negative balance leaves it disabled.
                chkUseCustomerCredit.Enabled = credit.Balance > 0; chkUseCustomerCredit.Checked = false;
                SetCustomerReadStatus("تم تحميل بيانات العميل ورصيده.", true);
                return true;
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception error)
            {
                // Marking selection not ready keeps printing disabled until the customer is
                // selected again.
                if (version == customerCreditVersion && !IsDisposed && !Disposing)
                { ResetCustomerCreditDisplay(); customerSelectionReady = false; SetCustomerReadStatus("تعذر قراءة رصيد العميل. أعد اختيار العميل."); AppDiagnostics.Log("Billing.CustomerCredit", error); }
                return false;
            }
            finally
            {
                if (ReferenceEquals(customerCreditCancellation, cancellation)) { customerCreditCancellation = null; customerCreditLoading = false; }
                cancellation.Dispose(); ApplyCustomerReadActions();
            }
        }
        /// <summary>
        /// BeginPrint handler. The selection guard can veto the print; otherwise any leftover job
        /// is disposed and a fresh snapshot is taken for the page handlers until EndPrint.
        /// </summary>
        private void BeginA4Print(object sender, System.Drawing.Printing.PrintEventArgs args)
        {
            if (invoicePrintSelection != null && !invoicePrintSelection.Guard(args)) { return; }
            EndA4Print(sender, args);
            a4PrintJob = CaptureA4PrintJob();
        }
        private void EndA4Print(object sender, System.Drawing.Printing.PrintEventArgs args)
        {
            a4PrintJob?.Dispose();
            a4PrintJob = null;
        }
        /// <summary>
        /// Builds the A4 job from the commercial invoice snapshot when present, otherwise from the
        /// grid rows and totals computed live.
        /// </summary>
        private A4InvoicePrintJob CaptureA4PrintJob()
        {
            GuardFrozenUnitPresentation();
            // The job keeps its own cloned culture, so every value in one print is formatted the
            // same way.
            var culture = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            var snapshot = _currentCommercialInvoiceSnapshot;
            var rows = new List<A4InvoicePrintRow>();
            if (snapshot != null)
            {
                foreach (var item in snapshot.Lines)
                {
                    // When the price applies to a base quantity above 1, left-to-right layouts use
                    // UnitPriceDisplay. Right-to-left layouts build the text with invariant
                    // digits: UnitPrice 12.5 with base 10 gives "12.5", the connecting literal,
                    // then "10". Otherwise the price uses N2 in the job culture.
                    rows.Add(new A4InvoicePrintRow("C-" + snapshot.InvoiceNumber, item.MedicineName,
                        item.PriceBaseQuantity > 1
                            ? (presentationLeftToRight
                                ? item.UnitPriceDisplay
                                : item.UnitPrice.ToString("0.##", CultureInfo.InvariantCulture)
                                  + " لكل " + item.PriceBaseQuantity.ToString(
                                      CultureInfo.InvariantCulture))
                            : item.UnitPrice.ToString("N2", culture),
                        item.Quantity.ToString("0.###", culture),
                        item.LineTotal.ToString("N2", culture), item.Unit));
                }
        }
            else foreach (DataGridViewRow row in BillingGV.Rows)
            {
                // The grid's uncommitted new row is not printed.
                if (row.IsNewRow) { continue; }
                // When PrintUnit returns a unit, the price and entered quantity come from that
                // unit. Otherwise the raw cell values are used and the unit name is null.
                var unit = PrintUnit(row);
                rows.Add(new A4InvoicePrintRow(
                    Convert.ToString(row.Cells["BillId"].Value, culture),
                    Convert.ToString(row.Cells["MedName"].Value, culture),
                    unit == null ? Convert.ToString(row.Cells["Sprice"].Value, culture) : unit.UnitPrice.ToString("N2", culture),
                    unit == null ? Convert.ToString(row.Cells["Quantity"].Value, culture) : unit.EnteredQuantity.ToString("0.###", culture),
                    Convert.ToString(row.Cells["TotalAmount"].Value, culture), unit == null ? null : unit.Name));
            }
            // Without a snapshot, discount is gross minus net and tax is 0. With a snapshot, every
            // total comes from it.
            var gross = snapshot == null ? CalculateGrossTotal() : snapshot.Totals.GrossTotal;
            var net = snapshot == null ? CalculateNetTotal(gross) : snapshot.Totals.NetTotal;
            // The job is marked commercial exactly when a snapshot exists, and tax-inclusive only
            // when that snapshot's PriceTaxMode is Inclusive.
            return new A4InvoicePrintJob(rows, CaptureInvoicePrintHeader(), GetSavedSalesReference(),
                PrintedCurrencyText,
                snapshot == null ? ((Control)txtInvoiceNotes).Text.Trim() : snapshot.Notes,
                gross, net, snapshot == null ? gross - net : snapshot.Totals.DiscountTotal,
                snapshot == null ? 0M : snapshot.Totals.TaxTotal, snapshot != null,
                snapshot != null && snapshot.PriceTaxMode
                    == CommercialPriceTaxMode.Inclusive, culture, invoicePrintSelection?.Identity,
                presentationLeftToRight);
        }
        /// <summary>
        /// Delegates directly to InvoiceNoteRenderer with the same arguments.
        /// </summary>
        private static bool A4NoteRightToLeft(string notes, int offset)
        {
            return InvoiceNoteRenderer.A4NoteRightToLeft(notes, offset);
        }
        private static float DrawA4Notes(Graphics g, A4InvoicePrintJob job,
            Font font, Brush text, Brush background, Pen border, float x, float y,
            float width, float available)
        {
            return InvoiceNoteRenderer.DrawA4Notes(g, job, font, text, background,
                border, x, y, width, available);
        }
        /// <summary>
        /// Records the resource in the owned list and returns it, so a caller can create and
        /// register a disposable in one expression.
        /// </summary>
        private static T KeepA4Resource<T>(List<IDisposable> owned, T resource)
            where T : IDisposable
        {
            owned.Add(resource);
            return resource;
        }
        /// <summary>
        /// Stamps the current page number, then requests another page from the PrintDocument.
        /// </summary>
        private static void ContinueA4Page(A4InvoicePrintJob job,
            System.Drawing.Printing.PrintPageEventArgs args)
        {
            DrawA4PageNumber(job, args);
            args.HasMorePages = true;
        }
        /// <summary>
        /// The label is drawn right-aligned in an 18-unit strip ending at the bottom margin. A
        /// bottom margin of 1069 gives a strip from 1051 to 1069. job.Flow.Text chooses between the
        /// two prefixes.
        /// </summary>
        private static void DrawA4PageNumber(A4InvoicePrintJob job,
            System.Drawing.Printing.PrintPageEventArgs args)
        {
            using (var font = AppFonts.Create(8))
            using (var format = new StringFormat { Alignment = StringAlignment.Far })
                args.Graphics.DrawString(job.Flow.Text("صفحة ", "Page ")
                    + job.PageNumber.ToString(CultureInfo.InvariantCulture), font,
                    Brushes.DimGray, new RectangleF(args.MarginBounds.Left,
                        args.MarginBounds.Bottom - 18, args.MarginBounds.Width, 18),
                    format);
        }

        /// <summary>
        /// The same guard, dispose and capture sequence as BeginA4Print, but for the thermal job
        /// field.
        /// </summary>
        private void BeginThermalPrint(object sender,
            System.Drawing.Printing.PrintEventArgs args)
        {
            if (invoicePrintSelection != null && !invoicePrintSelection.Guard(args))
            {
                return;
            }
            EndThermalPrint(sender, args);
            thermalPrintJob = CaptureThermalPrintJob();
        }

        private void EndThermalPrint(object sender,
            System.Drawing.Printing.PrintEventArgs args)
        {
            thermalPrintJob?.Dispose();
            thermalPrintJob = null;
        }

        /// <summary>
        /// Derives the thermal layout from a temporary A4 job, copying rows, header and totals. The
        /// A4 job is disposed when the using block ends.
        /// </summary>
        private ThermalInvoicePrintLayout CaptureThermalPrintJob()
        {
            var culture = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            using (var a4 = CaptureA4PrintJob())
            {
                // Notes taken from the textbox here are not trimmed, unlike the A4 job's notes.
                var notes = _currentCommercialInvoiceSnapshot == null
                    ? ((Control)txtInvoiceNotes).Text : _currentCommercialInvoiceSnapshot.Notes;
                var rows = new List<ThermalInvoicePrintRow>();
                foreach (var row in a4.Rows)
                {
                    rows.Add(new ThermalInvoicePrintRow(row.Name, row.Quantity,
                        row.Price, row.Total, null, row.Unit));
                }
                return new ThermalInvoicePrintLayout(rows, a4.Header, a4.Reference,
                    a4.Currency, notes, a4.Gross, a4.Discount, a4.Tax, a4.Net,
                    false, a4.IsCommercial, a4.TaxInclusive, _isInvoiceSaved, culture,
                    a4.Identity);
            }
        }

        /// <summary>
        /// Rows with a cart unit send that unit and its BaseQuantity with a price of 0. Plain rows
        /// send the price and quantity cells converted to Int32, with null treated as 0.
        /// </summary>
        private SalesInvoiceLineRequest CreateSalesInvoiceLineRequest(DataGridViewRow row)
        {
            return new SalesInvoiceLineRequest { MedicineName = Convert.ToString(
                row.Cells["MedName"].Value), Unit = CartUnit(row),
                DisplayedSellingPrice = CartUnit(row) == null
                    ? Convert.ToInt32(row.Cells["Sprice"].Value ?? 0) : 0,
                Quantity = CartUnit(row) == null
                    ? Convert.ToInt32(row.Cells["Quantity"].Value ?? 0)
                    : CartUnit(row).BaseQuantity };
        }
        /// <summary>
        /// Pairs display text with a value. ToString returns Text, so a ComboBox shows Text while
        /// Value carries the key.
        /// </summary>
        public class ComboBoxItem
        {
            public string Text { get; set; }
            public string Value { get; set; }
            public ComboBoxItem(string text, string value)
            {
                Text = text;
                Value = value;
            }
            public override string ToString() => Text;
        }
    }
}
