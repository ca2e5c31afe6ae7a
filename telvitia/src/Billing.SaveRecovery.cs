/*
 * Saves a sales invoice through a recovery object and prepares the saved state for display and
 * printing. SaveInvoiceToDatabaseAsync checks the form, builds a request, submits it off the UI
 * thread, records the pending attempt and passes the result to FinishSalesRecoveryDisplayAsync.
 * When the outcome is unknown, RecoverSalesAttemptAsync later observes or abandons that attempt
 * and reuses the same finishing path. Finishing loads either a commercial snapshot or a frozen
 * per-line unit map keyed by the BillId cell, which PrintUnit then requires. The map is tied to a
 * context built from the saved reference and a row identity string. Both entry points share
 * salesRecoveryBusy and salesPending and end in FinishSalesRecoveryActions; the remaining members
 * supply currency text, captions, layout direction and shortcut hints.
 */
using AntdUI;
using PharmacyManagement.Domain;
using PharmacyManagement.Application;
using PharmacyManagement.Infrastructure.SqlServer;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    public partial class Billing : Form, ICommerceShortcutHints
    {
        /// <summary>
        /// Turns a confirmed issue result into the displayed saved state. After each background
        /// read it checks SalesRecoveryCurrent again, because the session can change during an
        /// await, and it writes shared fields only inside the gate's using block. CompleteDisplayed
        /// is called only after GuardFrozenUnitPresentation passes, so the attempt is marked
        /// displayed only once the print data is in place.
        /// </summary>
        private async Task FinishSalesRecoveryDisplayAsync(SalesInvoiceIssueResult result, SalesWriteIntent intent)
        {
            // A null result means the outcome is unconfirmed. Throwing here leaves salesPending
            // set, so a later recovery check can still settle it.
            if (result == null) throw new InvalidOperationException("لم تتأكد نتيجة الفاتورة.");
            DisplaySalesPending(intent, result);
            CommercialInvoicePrintSnapshot commercialSnapshot = null;
            IDisposable gate;
            // Commercial invoices print from their stored snapshot, so the origin is rebuilt from
            // the current rows and the unit map is reset to an empty, non-null dictionary, which
            // SavedUnitPresentationCurrent accepts.
            if (result.IsCommercial)
            {
                // If IsCommercial is set but CommercialInvoiceId has no value, .Value throws, and
                // the caller's catch logs the exception and keeps the attempt.
                commercialSnapshot = await Task.Run(() =>
                    CommercialInvoiceSnapshotRepository.LoadIssued(result.CommercialInvoiceId.Value));
                if (!SalesRecoveryCurrent) throw new UnauthorizedAccessException("تغيرت جلسة الطباعة.");
                using (gate = SessionCommitGate.Commit(() => SalesRecoveryCurrent))
                {
                    _currentCommercialInvoiceSnapshot = commercialSnapshot;
                    acceptedUnitOrigin = new MedicineUnitPresentationContext(
                        GetSavedSalesReference(), SavedUnitRowIdentity());
                    savedUnitPresentation = new Dictionary<string, MedicineUnitSelection>();
                }
            }
            else
            {
            // Origin validation and the read of grid keys happen here on the UI thread, because
            // WinForms controls must not be read from the Task.Run worker. Only the plain string
            // array and the context go to the background read.
            MedicineUnitPresentationContext unitOrigin = RequireSavedUnitOrigin();
            string[] lineKeys = SavedUnitLineKeys();
            Dictionary<string, MedicineUnitSelection> frozen = await Task.Run(() =>
                MedicineUnitInvoiceBridge.ReadSavedPresentation("Sale", lineKeys, unitOrigin));
            if (!SalesRecoveryCurrent) throw new UnauthorizedAccessException("تغيرت جلسة الطباعة.");
            using (gate = SessionCommitGate.Commit(() => SalesRecoveryCurrent))
                FreezeSavedUnitPresentation(frozen);
            }
            // Checked again after the commit so that a frozen map that no longer matches the rows
            // stops the completion step.
            GuardFrozenUnitPresentation();
            // The recovery object records that the result was shown. The session check that
            // follows stops the form from unlocking if the session changed meanwhile.
            await Task.Run(() => salesRecovery.CompleteDisplayed(result));
            if (!SalesRecoveryCurrent) throw new UnauthorizedAccessException("تغيرت جلسة البيع.");
            // Clearing salesPending closes the attempt on the form side.
            // FinishSalesRecoveryActions then enables the print buttons if _isInvoiceSaved is set.
            salesPending = null;
            btnSaveOnly.Enabled = false;
            btnSaveOnly.AccessibleDescription = Present("تم حفظ الفاتورة؛ افتح فاتورة جديدة قبل الحفظ مرة أخرى.");
            // Cancelling a saved invoice from this screen is offered only for non-commercial
            // results.
            SetCancelSavedInvoiceEnabled(!result.IsCommercial);
            ApplyCommittedCustomerCredit(result.CustomerCreditApplied);
            RefreshApprovedInvoiceSummary();
        }

        /// <summary>
        /// With closeUnposted true it asks the recovery object to abandon the attempt; with false
        /// it only observes the attempt. Returns true only when the attempt ends abandoned or fully
        /// displayed; any other outcome keeps salesPending for another try.
        /// </summary>
        internal async Task<bool> RecoverSalesAttemptAsync(bool closeUnposted)
        {
            // Re-entry while busy, or a call with no pending attempt, returns false without
            // touching state.
            if (salesRecoveryBusy || !SalesRecoveryCurrent || salesRecovery == null || salesPending == null) return false;
            salesRecoveryBusy = true;
            ApplySalesRecoveryLock();
            SetSalesRecoveryStatus("جارٍ التحقق من نتيجة المحاولة المحفوظة…", "Checking the saved attempt result…");
            try
            {
                SalesReceiptObservation observation = await Task.Run(() =>
                    closeUnposted ? salesRecovery.ConfirmAbandon() : salesRecovery.Observe());
                if (!SalesRecoveryCurrent) return false;
                // A null observation means the store could not say what happened. Nothing is
                // resubmitted, so the same invoice cannot be posted twice by retrying.
                if (observation == null)
                {
                    SetSalesRecoveryStatus(
                        "لم تتأكد نتيجة الحفظ. تحقق مجدداً أو أغلق المحاولة غير المعتمدة؛ لن يُعاد إرسالها تلقائياً.",
                        "Save result is unconfirmed. Check again or close the unposted attempt; it will not be resent automatically.");
                    return false;
                }
                if (observation.IsAbandoned)
                {
                    salesPending = null;
                    salesRecoveryFault = false;
                    BillingGV.Rows.Clear();
                    cartUnits.Clear();
                    Clear();
                    SetSalesRecoveryStatus(
                        "أُغلقت المحاولة دون اعتماد؛ يمكنك إعداد فاتورة جديدة.",
                        "The attempt was closed without posting. You can start a new invoice.");
                    return true;
                }
                // A posted and then cancelled invoice keeps salesPending and returns false, so
                // saving stays blocked and printing is never prepared.
                if (observation.IsCancelled)
                {
                    SetSalesRecoveryStatus(
                        "اعتمدت الفاتورة ثم ألغيت. راجعها من سجل الفواتير؛ الطباعة محظورة.",
                        "This invoice was posted then cancelled. Check invoice history; printing is blocked.");
                    return false;
                }
                // The stored pending intent is passed on, so the display matches what was
                // originally submitted.
                await FinishSalesRecoveryDisplayAsync(observation.Result, salesPending);
                return true;
            }
            catch (Exception ex)
            {
                // This also catches failures from FinishSalesRecoveryDisplayAsync, such as a
                // snapshot mismatch. salesPending is not cleared, so the attempt can be checked
                // again later.
                AppDiagnostics.Log("SalesRecoveryCheck", ex);
                SetSalesRecoveryStatus(
                    "تعذر تأكيد النتيجة أو تجهيز لقطة الطباعة. احتُفظ بالمحاولة؛ تحقق بعد عودة الاتصال.",
                    "Cannot confirm the result or prepare its print snapshot. The attempt is retained; check after connection returns.");
                return false;
            }
            finally { salesRecoveryBusy = false; FinishSalesRecoveryActions(); }
        }

        /// <summary>
        /// Runs in the finally block of both entry points. If the form is closing or the recovery
        /// object is stale, the object is disposed and no control state is touched.
        /// </summary>
        private void FinishSalesRecoveryActions()
        {
            if (IsDisposed || Disposing || salesRecoveryStale)
            { salesRecovery?.Dispose(); salesRecovery = null; return; }
            ApplySalesRecoveryLock();
            ApplyMedicineReadActions();
            // A saved invoice with no pending attempt becomes read-only, with print and PDF
            // enabled and save disabled.
            if (_isInvoiceSaved && salesPending == null)
            {
                BillingGV.ReadOnly = true;
                btnSaveOnly.Enabled = false;
                btnPreviewPrint.Enabled = btnPrintA4.Enabled = true;
                // The PDF button is looked up by name in the footer; if it is missing, that step
                // is skipped.
                Control save = flowFooterButtons.Controls["btnSavePdf"];
                if (save != null) save.Enabled = true;
            }
            // The lock is applied again after the buttons above are enabled, so the lock is the
            // last thing to set control state.
            ApplySalesRecoveryLock();
        }

        /// <summary>
        /// Returns true when the invoice is saved or was already saved, and false when the save is
        /// blocked or unconfirmed. It throws when the screen cannot post sales or the invoice was
        /// cancelled. The order of checks matters: recovery state is settled before any new
        /// submission is built.
        /// </summary>
        internal async Task<bool> SaveInvoiceToDatabaseAsync()
        {
            if (!CanProceedWithSalesSave())
                return false;
            if (!SalesRecoveryEnabled)
                throw new InvalidOperationException("يتطلب الحفظ شاشة بيع فعلية.");

            // Recovery must be initialised before the flags below mean anything; a fault or a
            // stale session blocks saving.
            await InitializeSalesRecoveryAsync();
            if (salesRecoveryBusy || salesRecoveryFault || !SalesRecoveryCurrent)
                return false;
            // An attempt that is still pending is never submitted again. The call goes to the
            // observe path instead, to avoid a duplicate posting.
            if (salesPending != null)
                return await RecoverSalesAttemptAsync(false);
            if (_isInvoiceCancelled)
                throw new InvalidOperationException("تم إلغاء الفاتورة؛ افتح فاتورة جديدة.");
            // An already saved invoice only has its frozen unit map checked again; nothing is
            // written.
            if (_isInvoiceSaved)
            {
                GuardFrozenUnitPresentation();
                return true;
            }
            if (medicineCartPending || !CommitBillingCartEdit() || !CanUseCustomerSelection())
                return false;
            if (!PermissionService.EnsureAllowed(AppOperation.PostSalesInvoice, this))
                return false;

            // Default customer and cashier are applied before the request reads the combo and text
            // boxes. Blank fields fall back to fixed text, for example an empty phone box sends
            // "000000000".
            ApplyDefaultCustomer();
            ApplyCurrentCashier();
            // Local time is captured once, so the request carries a single issue time.
            DateTime issuedAt = DateTime.Now;
            var request = CreateSalesIssueRequest(
                _currentCustomerId,
                string.IsNullOrWhiteSpace(cmbCustomerName.Text) ? "عميل عام" : cmbCustomerName.Text.Trim(),
                string.IsNullOrWhiteSpace(cmbCustomerPhone.Text) ? "000000000" : cmbCustomerPhone.Text.Trim(),
                string.IsNullOrWhiteSpace(txtCustomerAddress.Text) ? "عام" : txtCustomerAddress.Text.Trim(),
                CalculateNetTotal(CalculateGrossTotal()),
                (SelectEmployee.SelectedValue as ComboBoxItem)?.Text ?? SessionContext.CurrentUser,
                issuedAt,
                txtInvoiceNotes.Text.Trim());
            salesRecoveryBusy = true;
            _isSavingInvoice = true;
            ApplySalesRecoveryLock();
            refreshInvoiceState?.Invoke();
            SetSalesRecoveryStatus("جارٍ حفظ الفاتورة. انتظر تأكيد النتيجة…", "Saving invoice. Wait for confirmation…");
            try
            {
                // Whether full commercial mode is requested is read on each submit over a
                // short-lived connection, which is closed before Submit runs.
                SalesInvoiceIssueResult result = await Task.Run(() =>
                {
                    bool fullCommercialMode;
                    using (var connection = new SqlConnection(salesRecoverySource))
                    {
                        connection.Open();
                        fullCommercialMode = CommercialSchemaInstaller.IsFullCommercialModeRequested(
                            connection, null);
                    }
                    return salesRecovery.Submit(request, fullCommercialMode);
                });
                if (!SalesRecoveryCurrent) return false;
                // The pending intent is read after a successful submit and passed on, so the
                // display path matches the recovery path.
                salesPending = salesRecovery.Pending();
                await FinishSalesRecoveryDisplayAsync(result, salesPending);
                return true;
            }
            catch (Exception ex)
            {
                AppDiagnostics.Log("SalesRecoverySubmit", ex);
                if (SalesRecoveryCurrent)
                {
                    try { salesPending = salesRecovery.Pending(); }
                    catch (Exception pendingException)
                    {
                        salesRecoveryFault = true;
                        AppDiagnostics.Log("SalesRecoveryPending", pendingException);
                    }
                }
                SetSalesRecoveryStatus(
                    "لم نتمكن من تأكيد اعتماد الفاتورة. تحقق من النتيجة قبل بدء فاتورة أخرى.",
                    "Invoice posting could not be confirmed. Check the result before starting another invoice.");
                return false;
            }
            finally
            {
                // Flags are cleared before FinishSalesRecoveryActions, so that method sees the
                // form as idle when it sets the buttons.
                _isSavingInvoice = false;
                salesRecoveryBusy = false;
                FinishSalesRecoveryActions();
                refreshInvoiceState?.Invoke();
            }
        }

        /// <summary>Identity of the accepted committed invoice rows only.</summary>
        private string SavedUnitRowIdentity()
        {
            // Builds a string from the printed currency and every cell of the committed rows, each
            // value prefixed with its length. For example, currency "USD" with one row holding "X"
            // and "2" gives "USD|1:X|1:2". The length prefix keeps a value that contains "|" from
            // looking like two values.
            return PrintedCurrencyText + "|" + string.Join("|", BillingGV.Rows.Cast<DataGridViewRow>()
                .Where(r => !r.IsNewRow)
                .SelectMany(r => r.Cells.Cast<DataGridViewCell>()
                    .Select(c => Convert.ToString(c.Value, CultureInfo.InvariantCulture) ?? string.Empty))
                .Select(v => v.Length + ":" + v));
        }

        /// <summary>
        /// Creates the origin on the first call. Later calls throw, and drop the frozen map, if the
        /// saved reference or any row cell has changed since.
        /// </summary>
        private MedicineUnitPresentationContext RequireSavedUnitOrigin()
        {
            if (acceptedUnitOrigin == null)
                acceptedUnitOrigin = new MedicineUnitPresentationContext(
                    GetSavedSalesReference(), SavedUnitRowIdentity());
            if (!acceptedUnitOrigin.Matches(GetSavedSalesReference(), SavedUnitRowIdentity()))
            {
                savedUnitPresentation = null;
                throw new InvalidOperationException(
                    "تغير سياق الفاتورة المحفوظة؛ أعد فتحها من السجل قبل الطباعة.");
            }
            return acceptedUnitOrigin;
        }

        /// <summary>
        /// Unsaved or preview invoices print from live cart data, so they always count as current.
        /// Otherwise the frozen map is discarded whenever the context no longer matches, so later
        /// PrintUnit calls fail instead of printing stale units.
        /// </summary>
        private bool SavedUnitPresentationCurrent()
        {
            if (previewMode || !_isInvoiceSaved) return true;
            bool current = !IsDisposed && !Disposing
                && acceptedUnitOrigin != null
                && acceptedUnitOrigin.Matches(GetSavedSalesReference(), SavedUnitRowIdentity())
                && savedUnitPresentation != null;
            if (!current) savedUnitPresentation = null;
            return current;
        }

        private void GuardFrozenUnitPresentation()
        {
            if (!SavedUnitPresentationCurrent())
                throw new InvalidOperationException(
                    "لقطة الفاتورة غير مكتملة أو تغيرت الجلسة؛ أعد فتحها من السجل قبل الطباعة.");
        }

        /// <summary>
        /// Unsaved or preview rows use the live cart unit. Saved rows must use the frozen map by
        /// BillId, and a missing key throws rather than falling back to live data.
        /// </summary>
        private MedicineUnitSelection PrintUnit(DataGridViewRow row)
        {
            if (!_isInvoiceSaved || previewMode) return CartUnit(row);
            GuardFrozenUnitPresentation();
            if (savedUnitPresentation == null
                || !savedUnitPresentation.TryGetValue(
                    Convert.ToString(row.Cells["BillId"].Value), out MedicineUnitSelection unit))
                throw new InvalidOperationException(
                    "لم تكتمل لقطة وحدات الفاتورة المحفوظة؛ أعد تحميلها قبل الطباعة.");
            return unit;
        }

        /// <summary>
        /// Validates a unit map against the visible rows and stores a private copy. The field is
        /// cleared first, so any failure leaves no map at all. A row may map to null only when the
        /// cart has no unit for it.
        /// </summary>
        internal void FreezeSavedUnitPresentation(
            IReadOnlyDictionary<string, MedicineUnitSelection> frozen)
        {
            savedUnitPresentation = null;
            RequireSavedUnitOrigin();
            if (frozen == null) throw new ArgumentNullException(nameof(frozen));
            var copy = new Dictionary<string, MedicineUnitSelection>(StringComparer.Ordinal);
            foreach (DataGridViewRow row in BillingGV.Rows)
            {
                if (row.IsNewRow) continue;
                string key = Convert.ToString(row.Cells["BillId"].Value);
                if (string.IsNullOrWhiteSpace(key) || !frozen.TryGetValue(key, out MedicineUnitSelection unit)
                    || CartUnit(row) != null && unit == null)
                    throw new InvalidOperationException(
                        "لقطة وحدات الفاتورة غير مكتملة؛ الطباعة محظورة.");
                // Price, quantity and total must equal the grid cells as decimals, so 12.50
                // matches 12.5. A null cell converts to 0.
                if (unit != null && (unit.UnitPrice != Convert.ToDecimal(row.Cells["Sprice"].Value)
                    || unit.EnteredQuantity != Convert.ToDecimal(row.Cells["Quantity"].Value)
                    || unit.GrossTotal != Convert.ToDecimal(row.Cells["TotalAmount"].Value)))
                    throw new InvalidOperationException(
                        "لقطة وحدة الفاتورة لا تطابق السطر المعروض؛ الطباعة محظورة.");
                // Duplicate BillId values make Dictionary.Add throw, which also blocks printing.
                copy.Add(key, unit);
            }
            // Every row was found in the incoming map, so a count difference means the map holds
            // extra keys for lines that are not shown.
            if (copy.Count != frozen.Count)
                throw new InvalidOperationException("لقطة وحدات الفاتورة لا تطابق عدد السطور المعروضة.");
            savedUnitPresentation = copy;
        }

        private string[] SavedUnitLineKeys()
        {
            return BillingGV.Rows.Cast<DataGridViewRow>()
                .Where(r => !r.IsNewRow)
                .Select(r => Convert.ToString(r.Cells["BillId"].Value)).ToArray();
        }

        /// <summary>
        /// Synchronous version of the non-commercial branch of FinishSalesRecoveryDisplayAsync: it
        /// validates the origin, reads the stored units and freezes them.
        /// </summary>
        private void LoadSavedUnitPresentation()
        {
            savedUnitPresentation = null;
            MedicineUnitPresentationContext origin = RequireSavedUnitOrigin();
            Dictionary<string, MedicineUnitSelection> frozen =
                MedicineUnitInvoiceBridge.ReadSavedPresentation(
                    "Sale", SavedUnitLineKeys(), origin);
            FreezeSavedUnitPresentation(frozen);
        }

        /// <summary>
        /// Units are keyed by the row object itself, so a row removed from the grid no longer finds
        /// its entry.
        /// </summary>
        internal MedicineUnitSelection CartUnit(DataGridViewRow row)
        {
            return cartUnits.TryGetValue(row, out MedicineUnitSelection selection) ? selection : null;
        }

        /// <summary>
        /// Sums the quantity in base units of every other row with the same medicine name, compared
        /// exactly. Rows with a unit use BaseQuantity, and the others use the Quantity cell. For
        /// example, rows with BaseQuantity 20 and Quantity 3 give 23.
        /// </summary>
        private long OtherCartBaseQuantity(string medicine, DataGridViewRow excluded = null)
        {
            return BillingGV.Rows.Cast<DataGridViewRow>()
                .Where(row => !ReferenceEquals(row, excluded)
                    && (!row.IsNewRow && string.Equals(Convert.ToString(row.Cells["MedName"].Value), medicine, StringComparison.Ordinal)))
                .Sum(row => CartUnit(row) == null ? Convert.ToInt64(row.Cells["Quantity"].Value)
                    : CartUnit(row).BaseQuantity);
        }

        /// <summary>
        /// The loaded currency counts only while the same user, role and employee are signed in and
        /// the connection check still passes. User name and role are compared without regard to
        /// case.
        /// </summary>
        private bool IsCurrencyContextCurrent
        {
            get
            {
                return currencyActor != null
                    && SessionContext.IsAuthenticated
                    && string.Equals(currencyActor.UserName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(currencyActor.UserRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                    && currencyEmployee == SessionContext.CurrentEmployeeId
                    && currencyConnectionIsCurrent != null && currencyConnectionIsCurrent();
            }
        }

        /// <summary>
        /// Falls back to the override text, then to a localized "unavailable" label, whenever the
        /// snapshot is missing or its context is stale.
        /// </summary>
        private string CurrencyText
        {
            get
            {
                return currencySnapshot != null && IsCurrencyContextCurrent
                    ? currencySnapshot.DisplayText
                    : currencyDisplayOverride ?? Present("عملة غير متاحة");
            }
        }

        /// <summary>
        /// Printed text never uses the live session currency. It uses the commercial snapshot's
        /// code, or else the saved legacy text or the override. It also feeds SavedUnitRowIdentity,
        /// so a change here invalidates the frozen map.
        /// </summary>
        internal string PrintedCurrencyText
        {
            get
            {
                return _currentCommercialInvoiceSnapshot != null
                    ? string.IsNullOrWhiteSpace(_currentCommercialInvoiceSnapshot.CurrencyCode)
                        ? Present("عملة غير محفوظة")
                        : _currentCommercialInvoiceSnapshot.CurrencyCode
                    : savedLegacyCurrencyText ?? currencyDisplayOverride ?? Present("عملة غير محفوظة");
            }
        }

        /// <summary>
        /// N2 uses the current thread culture, so 1234.5 shows as "1,234.50" in en-US, followed by
        /// the currency text.
        /// </summary>
        private string FormatMoney(decimal amount)
        {
            return string.Format("{0:N2} {1}", amount, CurrencyText);
        }

        internal bool PresentationLeftToRight => presentationLeftToRight;
        /// <summary>
        /// Does nothing until ApplyPresentation has run once and set billingPresentationReady.
        /// </summary>
        internal void RestoreBillingPresentation()
        {
            if (!billingPresentationReady || IsDisposed || Disposing) return;
            ApplyPresentation(); CommerceWorkspaceTheme.RefreshLayout(this);
        }
        SalesShortcutProfile ICommerceShortcutHints.ShortcutHints => salesShortcutProfile;
        /// <summary>
        /// Stores the profile and refreshes the hint display; a null profile throws.
        /// </summary>
        internal void ApplyShortcutProfile(SalesShortcutProfile profile)
        {
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            salesShortcutProfile = profile;
            CommerceWorkspaceTheme.ApplyCommerceShortcutHints(this);
        }
        /// <summary>
        /// Reloads only for the signed-in user. Load failures are logged and the previous profile
        /// stays active.
        /// </summary>
        private void OnShortcutProfileChanged(string userName)
        {
            if (IsDisposed || Disposing || previewMode
                || !string.Equals(userName, SessionContext.CurrentUser,
                    StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                ApplyShortcutProfile(new SalesShortcutProfileStore(
                    SalesShortcutProfileStore.DefaultDirectory).Load(SessionContext.CurrentUser));
            }
            catch (Exception ex) { AppDiagnostics.Log("BillingShortcutSettingsReload", ex); }
        }

        /// <summary>
        /// Name, quantity and total of the current row, separated by tabs; returns null when no
        /// real row is selected.
        /// </summary>
        private string SelectedCartRowText()
        {
            DataGridViewRow r = BillingGV.CurrentRow;
            if (r == null || r.IsNewRow) return null;
            return string.Join("\t", new[] {
                Convert.ToString(r.Cells["MedName"].Value),
                Convert.ToString(r.Cells["Quantity"].Value),
                Convert.ToString(r.Cells["TotalAmount"].Value)});
        }
        private void CartGridKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+C is marked handled even when nothing was copied, so the grid's own copy never
            // runs.
            if (e.Control && e.KeyCode == Keys.C)
            {
                string text = SelectedCartRowText();
                if (text != null) cartCopyWriter(text);
                e.Handled = e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// The default constructor opens a live sales screen, with the direction taken from the
        /// active UI language.
        /// </summary>
        public Billing() : this(false, UiLanguageCatalog.IsEnglishActive, null, null, null, null) { }

        /// <summary>
        /// Passes three further null dependencies on to the full constructor.
        /// </summary>
        internal Billing(bool previewMode, bool presentationLeftToRight,
            IMedicineService medicineService = null, Func<string> currencyDisplay = null,
            IMedicineSearchService medicineSearchService = null,
            ICurrencyReadService currencyReadService = null)
            : this(previewMode, presentationLeftToRight, medicineService, currencyDisplay,
                medicineSearchService, currencyReadService,
                null, null, null)
        {
        }

        /// <summary>
        /// Returns early when the labels have not been created.
        /// </summary>
        private void ApplySalesValueCaptions()
        {
            if (CustomerNameLabel == null) return;
            CustomerNameLabel.Text = Present("اسم العميل:");
            CustomerPhoneLabel.Text = Present("هاتف العميل:");
            CustomerAddressLabel.Text = Present("عنوان العميل:");
            EmployeeLabel.Text = Present("اسم الكاشير:");
            EmployeeIdLabel.Text = Present("رقم الكاشير:");
            CustomerIdLabel.Text = Present("رقم العميل:");
            TimingLabel.Text = Present("التوقيت:");
        }
        /// <summary>
        /// Arabic is the source text; it is translated only when the layout is left-to-right.
        /// </summary>
        private string Present(string arabicText)
        {
            return presentationLeftToRight ? UiLanguageCatalog.Translate(arabicText) : arabicText;
        }

        private string PresentFormat(string template, params object[] values)
        {
            return UiLanguageCatalog.Format(presentationLeftToRight, template, values);
        }

        /// <summary>
        /// The culture follows the layout direction, so day and month names match the on-screen
        /// language.
        /// </summary>
        private string FormatSalesTiming(DateTime value)
        {
            CultureInfo culture = CultureInfo.GetCultureInfo(presentationLeftToRight ? "en-US" : "ar-EG");
            return PresentFormat("التاريخ: {0}", value.ToString("dddd, dd MMMM yyyy hh:mm tt", culture));
        }

        /// <summary>
        /// Sets every caption, icon and alignment for the current direction. The history caption
        /// depends on which kind of history is loaded. billingPresentationReady is set last, so
        /// RestoreBillingPresentation runs only after a complete pass.
        /// </summary>
        private void ApplyPresentation()
        {
            Text = Present("نقطة البيع");
            lblBillingTitle.Text = Present("نقطة البيع");
            lblBillingSubtitle.Text = Present("مسح سريع للباركود، فاتورة واضحة، واعتماد آمن للطباعة");
            lblTabCart.Text = Present("الفاتورة الحالية");
            lblTabHistory.Text = Present(invoiceHistoryAllRows != null
                && (isCommercialInvoiceHistory || isLegacyMappedInvoiceHistory)
                ? "سجل الفواتير" : "سجل العملاء");
            lblHistoryTitle.Text = Present(invoiceHistoryAllRows == null
                ? "سجل فواتير البيع"
                : isCommercialInvoiceHistory ? "سجل فواتير البيع المعتمدة"
                : isLegacyMappedInvoiceHistory ? "الفواتير الجديدة القابلة للاستئناف"
                : "سجل العملاء");
            lblHistorySubtitle.Text = Present("انقر مرتين على أي فاتورة لعرض تفاصيلها");
            lblCartTitle.Text = Present("بنود الفاتورة");
            lblBarcode.Text = Present("الباركود");
            lblDiscountPercent.Text = Present("نسبة الخصم %");
            lblCashier.Text = Present("الكاشير");
            lblStockStatus.Text = Present("المخزون المتاح — اختر صنفاً أولاً");
            ConfigureBillingAction(btnAddToCart, "إضافة للسلة", "إضافة الصنف إلى الفاتورة", AppIcon.Add);
            ConfigureBillingAction(btnApplyDiscount, "تطبيق", "تطبيق الخصم", AppIcon.Confirm);
            // Save and sell captions are passed with translateText false, with the English text
            // chosen here directly.
            ConfigureBillingAction(btnSaveOnly, presentationLeftToRight ? "Save" : "حفظ فقط",
                "حفظ الفاتورة دون طباعة", AppIcon.Save, false);
            ConfigureBillingAction(btnPreviewPrint, presentationLeftToRight ? "Sell and print" : "بيع وطباعة",
                "إتمام البيع وطباعة الفاتورة", AppIcon.Print, false);
            ConfigureBillingAction(btnPrintA4, "طباعة A4", "طباعة الفاتورة A4", AppIcon.Print);
            ConfigureBillingAction(btnClearInvoice, "مسح الفاتورة", "مسح الفاتورة الحالية", AppIcon.Refresh);
            ConfigureBillingAction(btnBack, "رجوع", "إغلاق نقطة البيع", AppIcon.Back);
            ConfigureBillingAction(btnBackToCart, "العودة", "العودة إلى الفاتورة", AppIcon.Back);
            if (btnBillingCustomerType != null)
            {
                btnBillingCustomerType.Text = Present("نوع العميل: عميل عام");
                btnBillingCustomerType.AccessibleName = Present("نوع العميل: عميل عام");
                btnBillingCustomerType.AccessibleDescription = Present("يعرض نوع العميل فقط. اضغط لاختيار سجل محفوظ من شاشة العملاء والموردين.");
                btnBillingCustomerType.IconSvg = OutlinedIcons.Svg(AppIcon.User, !presentationLeftToRight);
            }
            SetPresentationText("lblCheckoutTitle", "ملخص الفاتورة", translateText: true);
            SetPresentationText("lblCheckoutPayment", "الدفع عند اعتماد الفاتورة", translateText: true);
            SetPresentationText("lblInvoiceNotes", "ملاحظة داخلية", translateText: true);
            SetPresentationText("btnSavePdf", presentationLeftToRight ? "Save PDF" : "حفظ PDF");
            ConfigureBillingAction(flowFooterButtons.Controls["btnSavePdf"] as AntdUI.Button,
                "حفظ PDF", "حفظ PDF", AppIcon.Save);
            ConfigureBillingAction(flowFooterButtons.Controls["btnCancelSavedInvoice"] as AntdUI.Button,
                "إلغاء", "إلغاء الفاتورة", AppIcon.Close);
            if (presentationLeftToRight) btnClearInvoice.Text = "Clear";
            SetPresentationText("btnCancelSavedInvoice", presentationLeftToRight ? "Cancel" : "إلغاء");
            UiDirection.Apply(this, presentationLeftToRight);
            RightToLeftLayout = !presentationLeftToRight;
            CommerceWorkspaceTheme.ApplyCommerceShortcutHints(this);

            foreach (Label label in new[] { lblBillingTitle, lblBillingSubtitle, lblHistoryTitle, lblHistorySubtitle,
                lblCartTitle, lblBarcode, lblProductSection, lblQuantity, lblDiscountPercent, lblCashier,
                lblStockStatus, PriceBDLabel, PriceADLabel, TimingLabel, CustomerNameLabel, CustomerPhoneLabel,
                CustomerAddressLabel, EmployeeLabel, EmployeeIdLabel, CustomerIdLabel })
                label.TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            MediComboCb.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            SelectEmployee.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            SelectEmployee.TextAlign = presentationLeftToRight ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            txtInvoiceNotes.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            txtInvoiceNotes.TextAlign = presentationLeftToRight ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            UiDirection.ApplyContentDirection(stableInvoiceNotesEditor, presentationLeftToRight);
            // Removing the handler before adding it keeps a single subscription when this method
            // runs more than once.
            MediComboCb.TextChanged -= BillingContent_TextChanged;
            MediComboCb.TextChanged += BillingContent_TextChanged;
            SelectEmployee.TextChanged -= BillingContent_TextChanged;
            SelectEmployee.TextChanged += BillingContent_TextChanged;
            RefreshContentDirections();
            ApplyBillingGridPresentation();
            UiTheme.ApplyStatusStripPresentation(this, presentationLeftToRight);
            billingPresentationReady = true;
        }

        private void ConfigureBillingAction(AntdUI.Button button, string text, string accessibleName,
            AppIcon icon, bool translateText = true)
        {
            if (button == null) return;
            button.Text = translateText ? Present(text) : text;
            button.AccessibleName = Present(accessibleName);
            button.IconSvg = OutlinedIcons.Svg(icon, !presentationLeftToRight);
            // Scales an 18-pixel icon by DPI, with a floor of 96; at 144 DPI that is 18 × 144 / 96
            // = 27.
            int iconSize = (int)Math.Round(18 * Math.Max(96, ControlDpi.Of(button)) / 96.0);
            button.IconSize = new Size(iconSize, iconSize);
            button.IconPosition = presentationLeftToRight ? AntdUI.TAlignMini.Left : AntdUI.TAlignMini.Right;
        }
    }
}
