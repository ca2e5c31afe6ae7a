/*
 * Implements the editor window for receipt and payment vouchers: a six-row field grid, a side
 * column with the account balance and cheque details, a grid of recent vouchers, and a toolbar for
 * saving, printing and moving through the history. In normal mode, loading the form starts
 * LoadReceiptInitialAsync, which fills the account, cost-centre and currency lists and the history
 * grid. It also stores a session predicate in receiptOptionsCurrent, and every later read, save
 * and print checks it first. Each async read (initial lookups, history, balance, print document)
 * keeps its own generation counter and CancellationTokenSource, so a newer read, a session change
 * or closing the form makes older results be dropped. Saving validates the inputs, prepares a
 * recovery record, then runs the write through RunReceiptWriteAsync. Preview mode fills local
 * sample data synchronously and refuses to save or print.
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
using PharmacyManagement.Domain;

namespace telvitia
{
    /// <summary>
    /// Form for one voucher type, fixed at construction; voucherType selects the receipt or payment
    /// captions and the scope captions.
    /// </summary>
    public class ReceiptVoucherForm : Form
    {
        /// <summary>
        /// Untranslated title parts, kept so ApplyReceiptCurrencyPresentation can rebuild the
        /// window title through ReceiptText whenever the presentation direction changes.
        /// </summary>
        private string receiptTitleBase;
        private string receiptScopeBase;
        /// <summary>
        /// Translates through the catalog only when the presentation direction is left-to-right,
        /// and returns the Arabic text unchanged otherwise. With no explicit direction the form's
        /// RightToLeft decides. The constructor sets it to Yes, so until
        /// ApplyReceiptCurrencyPresentation(true) is called, ReceiptText returns its argument as
        /// is.
        /// </summary>
        private string ReceiptText(string text)
        {
            bool? presentation = receiptPresentationDirection;
            return (presentation.HasValue ? presentation.GetValueOrDefault() : RightToLeft == RightToLeft.No) ? UiLanguageCatalog.Translate(text) : text;
        }

        /// <summary>
        /// Exposes the direction override stored by ApplyReceiptCurrencyPresentation; null means
        /// ReceiptText follows the form's RightToLeft setting.
        /// </summary>
        internal bool? ReceiptPresentationDirection
        {
            get { return receiptPresentationDirection; }
        }

        /// <summary>
        /// Detaches the field before cancelling, so the finally block of LoadReceiptInitialAsync
        /// sees a different instance and leaves a newer source alone.
        /// </summary>
        private void CancelReceiptInitialRead()
        {
            var previous = receiptInitialCancellation;
            receiptInitialCancellation = null;
            if (previous != null)
            {
                previous.Cancel();
                previous.Dispose();
            }
        }

        /// <summary>
        /// Returns a predicate that stays true while the session the lookups were read under is
        /// still current. Outside preview it asks a history read session created now. In preview it
        /// compares the global session revision with the value captured now. The predicate is later
        /// stored in receiptOptionsCurrent and tested before reads, saves and prints.
        /// </summary>
        private Func<bool> CaptureReceiptOptionsContext()
        {
            if (!previewMode)
            {
                VoucherHistoryReadSession session = ApplicationServices.CreateVoucherHistoryReadSession();
                return () => session.IsCurrent;
            }
            long revision = SessionContext.CurrentSessionRevision;
            return () => SessionContext.CurrentSessionRevision == revision;
        }

        /// <summary>
        /// Enabling also re-enables the history grid, side column and toolbar, while disabling
        /// touches only the editor, the four lookup lists and the two print actions. The print
        /// actions also stay off while a print read or a write is running.
        /// </summary>
        private void SetReceiptOptionsEnabled(bool enabled)
        {
            voucherEditor.Enabled = enabled;
            if (enabled)
            {
                history.Enabled = true;
                foreach (string name in new[] { "receiptVoucherSide", "receiptVoucherToolbar" })
                {
                    foreach (Control control in Controls.Find(name, true))
                    {
                        control.Enabled = true;
                    }
                }
            }
            foreach (var combo in new[] { partyAccount, settlementAccount, costCenter, currency })
            {
                combo.Enabled = enabled;
            }
            foreach (string name in new[] { "receiptVoucherAction_Print_طباعة كاشير", "receiptVoucherAction_Print_حفظ وطباعة" })
            {
                foreach (Control action in Controls.Find(name, true))
                {
                    action.Enabled = enabled && !voucherPrintLoading && !receiptWriteBusy;
                }
            }
            // Runs last so that a recovery record with a pending operation can switch the editor
            // back off right after it was enabled.
            ApplyReceiptRecoveryLock();
        }

        private void CancelReceiptBalanceRead()
        {
            var previous = receiptBalanceCancellation;
            receiptBalanceCancellation = null;
            if (previous != null)
            {
                previous.Cancel();
                previous.Dispose();
            }
        }

        /// <summary>
        /// Bumping the generation before cancelling makes a ReadVoucherPrintDocumentAsync call that
        /// is already awaiting throw OperationCanceledException when it resumes.
        /// </summary>
        private void CancelVoucherDocumentRead()
        {
            voucherDocumentGeneration++;
            var previous = voucherDocumentCancellation;
            voucherDocumentCancellation = null;
            if (previous != null)
            {
                previous.Cancel();
                previous.Dispose();
            }
        }

        /// <summary>
        /// Clears the loading flag here because the cancelled read's finally block clears it only
        /// when its generation still matches, and the increment above has just broken that match.
        /// </summary>
        private void CancelReceiptHistoryRead()
        {
            historyLoadGeneration++;
            receiptHistoryLoading = false;
            var previous = receiptHistoryCancellation;
            receiptHistoryCancellation = null;
            if (previous != null)
            {
                previous.Cancel();
                previous.Dispose();
            }
        }

        /// <summary>
        /// Backs the grid's Ctrl+C handler and returns the current row's cells joined by tabs,
        /// formatted with the invariant culture. It returns null while any load is running, when
        /// the row is not a DataRowView, or when the session check fails; a failed session check
        /// also clears the editor.
        /// </summary>
        internal string SelectedReceiptHistoryText()
        {
            if (IsDisposed || Disposing || receiptInitialLoading || receiptHistoryLoading || !EnsureReceiptHistoryContext() || history.CurrentRow == null)
            {
                return null;
            }
            DataRowView row = history.CurrentRow.DataBoundItem as DataRowView;
            return row == null ? null : string.Join("\t", row.Row.ItemArray.Select(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// A check with a side effect: a missing or stale predicate invalidates the whole editor
        /// before returning false, so callers only need to stop.
        /// </summary>
        private bool EnsureReceiptHistoryContext()
        {
            if (receiptOptionsCurrent != null && receiptOptionsCurrent())
            {
                return true;
            }
            InvalidateReceiptEditorContext();
            return false;
        }

        /// <summary>
        /// Clears every session-bound value once the session predicate fails. receiptInitialLoading
        /// is raised first so the date and selection events fired by the clearing return early in
        /// RefreshBalanceAsync and CaptureSelectedHistoryVoucher. Every read's generation is then
        /// bumped and its token cancelled, so results arriving later are discarded. The finally
        /// block always lowers the flag again.
        /// </summary>
        private void InvalidateReceiptEditorContext()
        {
            if (IsDisposed || Disposing)
            {
                return;
            }
            // Releases the recovery record first; it is reopened only by a later successful
            // initial load.
            ReleaseReceiptRecovery();
            receiptOptionsReady = false;
            receiptInitialLoading = true;
            CancelReceiptInitialRead();
            // A pending LoadReceiptInitialAsync now sees a generation mismatch after its await and
            // returns false without touching the cleared controls.
            lookupLoadGeneration++;
            CancelReceiptHistoryRead();
            CancelReceiptBalanceRead();
            balanceLoadGeneration++;
            CancelVoucherDocumentRead();
            try
            {
                // The grid is unbound before the old table is disposed, so it never renders from a
                // disposed source.
                DataTable previousHistory = history.DataSource as DataTable;
                history.DataSource = null;
                if (previousHistory != null)
                {
                    previousHistory.Dispose();
                }
                partyName.Clear();
                amount.Clear();
                notes.Clear();
                chequeNumber.Clear();
                chequeBank.Clear();
                voucherNo.Clear();
                exchangeRate.Text = "1";
                localValue.Text = "0";
                // Without a system currency, SaveVoucherAsync refuses to save until the options
                // are loaded again.
                receiptSystemCurrencyCode = null;
                ApplyReceiptCurrencyPresentation();
                foreach (var combo in new[] { partyAccount, settlementAccount, costCenter, currency, representative })
                {
                    combo.Items.Clear();
                    combo.SelectedIndex = -1;
                    combo.Text = string.Empty;
                }
                AntdDateInput.SetDate(voucherDate, DateTime.Today);
                AntdDateInput.SetDate(chequeDate, DateTime.Today);
                lastSavedVoucherSummary = string.Empty;
                // The editor stays disabled until LoadReceiptInitialAsync succeeds again with a
                // fresh session predicate.
                SetReceiptOptionsEnabled(false);
                SetBalanceState("—", UiTheme.MutedText, "تغيرت جلسة السند؛ أعد فتح الشاشة.");
                statusLabel.Text = ReceiptText("تغيرت جلسة السند؛ تم إخفاء المسودة القديمة. أعد تحميل السند قبل المتابعة.");
                statusLabel.AccessibleDescription = statusLabel.Text;
            }
            finally
            {
                receiptInitialLoading = false;
            }
        }

        /// <summary>
        /// Creates a borderless text box whose content direction is recomputed from
        /// UiDirection.IsLeftToRight on every text change, so mixed Arabic and Latin input lines up
        /// as typed.
        /// </summary>
        private static TextBox CreateVoucherTextInput(string name, string caption)
        {
            var editor = new TextBox
            {
                Name = name,
                AccessibleName = caption,
                BorderStyle = BorderStyle.None,
                Font = AppFonts.Create(10)
            };
            editor.TextChanged += delegate { UiDirection.ApplyContentDirection(editor, UiDirection.IsLeftToRight); };
            return editor;
        }

        /// <summary>
        /// Drop-down-list style, so Text can only take one of the item strings; SelectedAccount and
        /// SelectedCostCenterId parse those strings.
        /// </summary>
        private static ComboBox CreateVoucherMixedSelector(string name, string caption)
        {
            return new NativeThemedSelect
            {
                Name = name,
                AccessibleName = caption,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = AppFonts.Create(10)
            };
        }

        /// <summary>
        /// Wraps text boxes and combo boxes in a frame named after the input plus "Frame", and
        /// returns any other control unwrapped. Text boxes are set to auto-size first so the frame
        /// sets their height. The frame becomes the input's parent, which StyleVoucherMixedFields
        /// depends on.
        /// </summary>
        private Control VoucherInputSurface(Control input)
        {
            var text = input as TextBox;
            if (text != null)
            {
                text.Dock = DockStyle.None;
                text.MinimumSize = Size.Empty;
                text.AutoSize = true;
                return DesktopComponents.NativeTextFrame(text, input.Name + "Frame", false);
            }
            var combo = input as ComboBox;
            if (combo != null)
            {
                combo.MinimumSize = Size.Empty;
                return DesktopComponents.NativeSelectFrame(combo, input.Name + "Frame", input.AccessibleName, false, false);
            }
            return input;
        }

        /// <summary>
        /// Restyles the frames around the mixed-direction fields. It must run after
        /// InitializeComponent has wrapped each field through VoucherInputSurface, because it casts
        /// each field's Parent to the frame panel type.
        /// </summary>
        private void StyleVoucherMixedFields()
        {
            foreach (var text in new[] { voucherNo, partyName, notes, chequeBank })
            {
                DesktopComponents.StyleNativeTextFrame((AntdUI.Panel)text.Parent, text);
            }
            foreach (var combo in new[] { costCenter, partyAccount, currency, settlementAccount, representative })
            {
                DesktopComponents.StyleNativeSelectFrame((AntdUI.Panel)combo.Parent, combo, UiDirection.IsLeftToRight);
            }
        }

        /// <summary>
        /// Numeric inputs are forced left-to-right with right-aligned digits whatever the form
        /// direction; ApplyVoucherControlDirection skips AntdUI.Input so this setting survives.
        /// </summary>
        private static AntdUI.Input CreateVoucherNumberInput(string name, string accessibleName, string text = "")
        {
            AntdUI.Input input = DesktopComponents.Input(name, accessibleName, text);
            input.RightToLeft = RightToLeft.No;
            input.TextAlign = HorizontalAlignment.Right;
            return input;
        }

        /// <summary>
        /// The three flags below come from case-insensitive substring tests on voucherType in the
        /// constructor and choose captions and default accounts.
        /// </summary>
        private readonly bool isReceipt;
        private readonly bool isInternal;
        private readonly bool isMulti;
        private readonly string voucherType;
        /// <summary>
        /// A BusinessValueLabel, so TranslateReceiptCaptions never runs the formatted balance
        /// through the catalog.
        /// </summary>
        private readonly BusinessValueLabel balanceLabel = new BusinessValueLabel();

        // ── حقول الإدخال ──
        private readonly TextBox voucherNo = CreateVoucherTextInput("receiptVoucherNumber", "رقم السند");
        private readonly AntdUI.DatePicker voucherDate = DesktopComponents.DatePicker("receiptVoucherDate", "تاريخ السند", DateTime.Today);
        private readonly AntdUI.Select branch = DesktopComponents.Select("receiptVoucherBranch", "الفرع");
        private readonly ComboBox costCenter = CreateVoucherMixedSelector("receiptVoucherCostCenter", "مركز التكلفة");
        private readonly ComboBox partyAccount = CreateVoucherMixedSelector("receiptVoucherPartyAccount", "الحساب المقابل");
        private readonly TextBox partyName = CreateVoucherTextInput("receiptVoucherPartyName", "اسم الطرف");
        private readonly AntdUI.Input amount = CreateVoucherNumberInput("receiptVoucherAmount", "المبلغ");
        private readonly ComboBox currency = CreateVoucherMixedSelector("receiptVoucherCurrency", "العملة");
        /// <summary>
        /// Starts at "1" and "0", the same values that NewVoucher and
        /// InvalidateReceiptEditorContext restore.
        /// </summary>
        private readonly AntdUI.Input exchangeRate = CreateVoucherNumberInput("receiptVoucherExchangeRate", "سعر التحويل", "1");
        private readonly AntdUI.Input localValue = CreateVoucherNumberInput("receiptVoucherLocalValue", "القيمة محلي", "0");
        private readonly ComboBox settlementAccount = CreateVoucherMixedSelector("receiptVoucherSettlementAccount", "حساب الصندوق أو الإيداع");
        private readonly ComboBox representative = CreateVoucherMixedSelector("receiptVoucherRepresentative", "المندوب");
        private readonly TextBox notes = CreateVoucherTextInput("receiptVoucherNotes", "البيان");
        private readonly AntdUI.Input chequeNumber = DesktopComponents.Input("receiptVoucherChequeNumber", "رقم الشيك");
        private readonly AntdUI.DatePicker chequeDate = DesktopComponents.DatePicker("receiptVoucherChequeDate", "تاريخ استحقاق الشيك", DateTime.Today);
        private readonly AntdUI.Select chequeStatus = DesktopComponents.Select("receiptVoucherChequeStatus", "حالة الشيك");
        private readonly TextBox chequeBank = CreateVoucherTextInput("receiptVoucherChequeBank", "البنك المسحوب عليه");

        // ── عناصر أخرى ──
        private readonly DataGridView history = new DataGridView();
        /// <summary>
        /// Four equal columns by six rows; ApplyVoucherResponsiveLayout does nothing unless exactly
        /// six row styles exist.
        /// </summary>
        private readonly TableLayoutPanel voucherEditor = new TableLayoutPanel();
        private readonly ThemedDocumentViewport voucherContentViewport = new ThemedDocumentViewport();
        private readonly Panel voucherContentHost = new Panel();
        private readonly ThemedDocumentViewport voucherSideViewport = new ThemedDocumentViewport();
        private readonly Panel voucherSideContent = new Panel();
        private readonly Panel chequePanel = new Panel();
        /// <summary>
        /// The flow panel holding the cash, cheque and transfer buttons, passed to SetPaymentMethod
        /// so it can restyle the selected one.
        /// </summary>
        private Control paymentMethodsContainer;
        private readonly Label statusLabel = new Label();
        /// <summary>
        /// Holds the Tag of the chosen method button: "Cash", "Cheque" or "Transfer". Blank input
        /// to SetPaymentMethod falls back to "Cash".
        /// </summary>
        private string paymentMethod = "Cash";
        /// <summary>
        /// Id of the last saved voucher or of the history row last captured. Print requests without
        /// an explicit id use it, and it is 0 when nothing is chosen.
        /// </summary>
        private int lastSavedVoucherId;
        private string lastSavedVoucherSummary = string.Empty;
        private Control lastVoucherSideFocus;
        private string receiptSystemCurrencyCode;
        private bool? receiptPresentationDirection;
        /// <summary>
        /// Generation counters (lookup, balance, document, history): each async read records the
        /// current value, and any increment before it resumes marks its result stale.
        /// </summary>
        private int lookupLoadGeneration;
        private bool receiptInitialLoading;
        private bool receiptOptionsReady;
        private CancellationTokenSource receiptInitialCancellation;
        /// <summary>
        /// Replaced only after a successful initial load, so until then it belongs to the session
        /// captured in the constructor.
        /// </summary>
        private Func<bool> receiptOptionsCurrent;
        private int balanceLoadGeneration;
        private CancellationTokenSource receiptBalanceCancellation;
        /// <summary>
        /// Injected read services below; when null, RefreshBalanceAsync and
        /// ReadVoucherPrintDocumentAsync open their own sessions through ApplicationServices.
        /// </summary>
        private readonly bool previewMode;
        private readonly IAccountBalanceReadService accountBalances;
        private readonly bool usePreviewBalance;
        private readonly IVoucherDocumentReadService voucherDocuments;
        /// <summary>
        /// Together with receiptWriteBusy this makes printing, saving and reloading exclude one
        /// another; each entry point returns early while either is set.
        /// </summary>
        private bool voucherPrintLoading;
        private int voucherDocumentGeneration;
        private CancellationTokenSource voucherDocumentCancellation;
        private bool receiptWriteBusy;
        private int historyLoadGeneration;
        private CancellationTokenSource receiptHistoryCancellation;
        private bool receiptHistoryLoading;
        /// <summary>
        /// Per-editor recovery record for an unfinished save; while it has a pending operation,
        /// ApplyReceiptRecoveryLock keeps the editor locked.
        /// </summary>
        private VoucherEditorRecovery receiptRecovery;

        /// <summary>
        /// Public entry point: normal mode, with services resolved through ApplicationServices.
        /// </summary>
        public ReceiptVoucherForm(string voucherType) : this(voucherType, false)
        {
        }

        internal ReceiptVoucherForm(string voucherType, bool previewMode)
            : this(voucherType, previewMode, null, true)
        {
        }

        internal ReceiptVoucherForm(string voucherType, bool previewMode, IAccountBalanceReadService accountBalances, bool usePreviewBalance)
            : this(voucherType, previewMode, accountBalances, usePreviewBalance, null)
        {
        }

        /// <summary>
        /// Full constructor; the shorter overloads pass null services, and usePreviewBalance
        /// defaults to true.
        /// </summary>
        internal ReceiptVoucherForm(string voucherType, bool previewMode, IAccountBalanceReadService accountBalances, bool usePreviewBalance, IVoucherDocumentReadService voucherDocuments)
        {
            this.voucherDocuments = voucherDocuments;
            this.accountBalances = accountBalances;
            this.usePreviewBalance = usePreviewBalance;
            this.previewMode = previewMode;
            // Preview fills its sample lists synchronously below, so it starts ready; normal mode
            // becomes ready only after LoadReceiptInitialAsync succeeds.
            receiptOptionsReady = previewMode;
            // Captured before any load so the Activated and session handlers have something to
            // test until the initial load replaces it.
            receiptOptionsCurrent = CaptureReceiptOptionsContext();
            // A blank type falls back to "ReceiptExternal". Flags come from substring tests, so
            // "PaymentInternal" gives isReceipt false, isInternal true and isMulti false.
            this.voucherType = string.IsNullOrWhiteSpace(voucherType) ? "ReceiptExternal" : voucherType;
            isReceipt = this.voucherType.IndexOf("Receipt", StringComparison.OrdinalIgnoreCase) >= 0;
            isInternal = this.voucherType.IndexOf("Internal", StringComparison.OrdinalIgnoreCase) >= 0;
            isMulti = this.voucherType.IndexOf("Multi", StringComparison.OrdinalIgnoreCase) >= 0;
            voucherDate.MinDate = new DateTime(1753, 1, 1);
            chequeDate.MinDate = new DateTime(1753, 1, 1);

            // "Multi" wins over "Internal"; any type with neither gets the external scope caption.
            string scope = isMulti ? " متعدد" : (isInternal ? " داخلي" : " خارجي");
            receiptTitleBase = isReceipt ? "سند قبض" : "سند صرف";
            receiptScopeBase = scope;
            // The direction is read once here; later title rebuilds go through ReceiptText in
            // ApplyReceiptCurrencyPresentation.
            bool titleEnglish = UiDirection.IsLeftToRight;
            Func<string, string> title = value => titleEnglish ? UiLanguageCatalog.Translate(value) : value;
            Text = title(receiptTitleBase) + title(receiptScopeBase);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1280, 760);
            MinimumSize = new Size(960, 600);
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;

            // Builds the controls; it must run before the Find loop below, which indexes [0] and
            // so needs every cheque field to exist.
            InitializeComponent();
            // Records the last focused cheque field so ApplyVoucherResponsiveLayout can refocus it
            // or scroll it back into view after a relayout.
            foreach (string name in new[] { "receiptVoucherChequeNumber", "receiptVoucherChequeDate", "receiptVoucherChequeStatus", "receiptVoucherChequeBank" })
            {
                Control sideField = Controls.Find(name, true)[0];
                sideField.GotFocus += delegate { lastVoucherSideFocus = sideField; };
            }
            // The lookup lists stay disabled until options are loaded, and
            // SetReceiptOptionsEnabled(true) switches them on.
            partyAccount.Enabled = false;
            settlementAccount.Enabled = false;
            costCenter.Enabled = false;
            currency.Enabled = false;
            UiTheme.Apply(this);
            ApplyVoucherSurfacePalette(this);
            ApplyVoucherHeaderTheme();
            ApplyVoucherFooterTheme();
            StyleVoucherMixedFields();
            // Any change to the status text, size or font recomputes the label height through
            // FitVoucherStatusText.
            statusLabel.TextChanged += delegate { FitVoucherStatusText(); };
            statusLabel.SizeChanged += delegate { FitVoucherStatusText(); };
            statusLabel.FontChanged += delegate { FitVoucherStatusText(); };
            statusLabel.Text = ReceiptText("جار تحميل بيانات السند...");
            SizeChanged += delegate { ApplyVoucherResponsiveLayout(); };
            ApplyVoucherResponsiveLayout();
            // Rechecks the session each time the window is activated and clears the editor if it
            // changed while the window was in the background.
            Activated += delegate
            {
                if (receiptOptionsCurrent != null && !receiptOptionsCurrent())
                {
                    InvalidateReceiptEditorContext();
                }
            };
            // Built-in copying is disabled so Ctrl+C goes through SelectedReceiptHistoryText,
            // which checks the session and loading state before exposing row data.
            history.ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable;
            UiTheme.ApplyDataGridQuality(history, ReceiptText("لا توجد بيانات حالياً"));
            history.KeyDown += delegate(object sender, KeyEventArgs args)
            {
                if (args.Control && args.KeyCode == Keys.C)
                {
                    args.Handled = true;
                    args.SuppressKeyPress = true;
                    string text = SelectedReceiptHistoryText();
                    if (text != null)
                    {
                        Clipboard.SetText(text);
                    }
                }
            };
            // Preview gets a fixed system currency and sample data at once, while normal mode
            // defers the async load to the Load event so the handle exists first.
            if (previewMode)
            {
                receiptSystemCurrencyCode = "YER";
                PopulatePreviewData();
            }
            else
            {
                Load += async delegate { await LoadInitialDataAsync(); };
            }
            // Runs after either branch, so the base-amount caption includes the currency code when
            // preview has set one.
            ApplyReceiptCurrencyPresentation();
            // Cancels a user close while a write is running, unless a recovery record already
            // holds a pending or accepted operation.
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                if (receiptWriteBusy && e.CloseReason == CloseReason.UserClosing &&
                    (receiptRecovery == null || receiptRecovery.Operation.Pending == null && receiptRecovery.Operation.Accepted == null))
                {
                    e.Cancel = true;
                    statusLabel.Text = ReceiptText("انتظر اكتمال حفظ السند قبل إغلاق النافذة.");
                }
            };
            // The session subscription callback runs the same stale-session check as Activated.
            UiSessionSubscription.Attach(this, delegate
            {
                if (receiptOptionsCurrent != null && !receiptOptionsCurrent())
                {
                    InvalidateReceiptEditorContext();
                }
            });
            // Cancels every read and bumps every generation, so continuations still awaiting after
            // disposal drop their results.
            Disposed += delegate
            {
                ReleaseReceiptRecovery();
                CancelReceiptInitialRead();
                CancelReceiptBalanceRead(); CancelVoucherDocumentRead(); CancelReceiptHistoryRead(); lookupLoadGeneration++; balanceLoadGeneration++; historyLoadGeneration++;
            };
            // The same cancellation on FormClosed, which runs before disposal.
            FormClosed += delegate { CancelReceiptInitialRead(); CancelReceiptBalanceRead(); CancelVoucherDocumentRead(); CancelReceiptHistoryRead(); lookupLoadGeneration++; balanceLoadGeneration++; historyLoadGeneration++; };
        }

        /// <summary>
        /// Always the placeholder text; the number is assigned when the voucher is saved.
        /// </summary>
        private string GetNextVoucherNumberText()
        {
            return ReceiptText("تلقائي عند الحفظ");
        }

        /// <summary>
        /// Walks the tree recursively: panels tagged "UiSurface" get the surface colour, and labels
        /// directly inside such panels get the text colour, except the balance label, which keeps
        /// the primary colour.
        /// </summary>
        private static void ApplyVoucherSurfacePalette(Control root)
        {
            if (root == null) return;
            foreach (Control child in root.Controls)
            {
                if (child is Panel p && string.Equals(Convert.ToString(p.Tag), "UiSurface", StringComparison.Ordinal))
                {
                    p.BackColor = UiTheme.Surface;
                }

                if (child is Label lbl && lbl.Parent is Panel parent && string.Equals(Convert.ToString(parent.Tag), "UiSurface", StringComparison.Ordinal))
                {
                    lbl.ForeColor = string.Equals(lbl.Name, "receiptVoucherBalance", StringComparison.Ordinal) ? UiTheme.Primary : UiTheme.Text;
                }

                ApplyVoucherSurfacePalette(child);
            }
        }

        /// <summary>
        /// Resizes the status label to fit its wrapped text: height = measured height + 6, at least
        /// 20. A measured 34 px gives 40 px. Widths under 100 are skipped, since wrapping at that
        /// width would give a misleading height.
        /// </summary>
        private void FitVoucherStatusText()
        {
            if (statusLabel.IsDisposed || statusLabel.Width < 100) return;
            string value = statusLabel.Text; var font = statusLabel.Font;
            int textHeight; int lineCount;
            textHeight = TextRenderer.MeasureText(value, font, new Size(statusLabel.ClientSize.Width, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
            lineCount = textHeight;
            int requiredHeight = Math.Max(20, lineCount + 6);
            if (statusLabel.Height != requiredHeight) statusLabel.Height = requiredHeight;
        }
/// <summary>
/// Reapplies the palette, header, footer, framed fields, side gap colour and layout, for example
/// after a theme change. It does nothing once the form is disposed or disposing.
/// </summary>
internal void RestoreReceiptPresentation()
        {
            if (IsDisposed || Disposing) return;
            ApplyVoucherSurfacePalette(this);
            ApplyVoucherHeaderTheme();
            ApplyVoucherFooterTheme();
            StyleVoucherMixedFields();
            var gap = voucherSideContent.Controls.Find("receiptVoucherSideGap", false).FirstOrDefault();
            if (gap != null)
            {
                gap.BackColor = UiTheme.Background;
            }
            ApplyVoucherResponsiveLayout();
        }

        /// <summary>
        /// Colours the toolbar and restyles every AntdUI button in its flow rows as an outlined
        /// footer action.
        /// </summary>
        private void ApplyVoucherFooterTheme()
        {
            Panel footer = Controls.Find("receiptVoucherToolbar", true).OfType<Panel>().FirstOrDefault();
            if (footer == null) return;
            footer.BackColor = UiTheme.Background;
            foreach (FlowLayoutPanel row in footer.Controls.OfType<FlowLayoutPanel>())
            {
                row.BackColor = UiTheme.Background;
                foreach (AntdUI.Button action in row.Controls.OfType<AntdUI.Button>())
                    DesktopComponents.StyleOutlinedFooterAction(action, false);
            }
        }

        /// <summary>
        /// Requires both the header panel and the title label; if either is missing nothing is
        /// recoloured.
        /// </summary>
        private void ApplyVoucherHeaderTheme()
        {
            Panel header = Controls.Find("receiptVoucherHeader", true).OfType<Panel>().FirstOrDefault();
            Label title = Controls.Find("receiptVoucherScreenTitle", true).OfType<Label>().FirstOrDefault();
            if (header == null || title == null) return;
            header.BackColor = UiTheme.Background;
            title.BackColor = UiTheme.Background;
            title.ForeColor = UiTheme.Text;
        }

        /// <summary>
        /// Recomputes the side width, editor row heights and content heights. The side column is
        /// 260 px when the window is narrower than 1120 px and the method is not cheque, and 315 px
        /// otherwise. Row height = max(68, tallest wrapped caption + 44 input + largest margin and
        /// padding).
        /// </summary>
        private void ApplyVoucherResponsiveLayout()
        {
            if (voucherEditor.IsDisposed || voucherEditor.RowStyles.Count != 6) return;
            Panel side = Controls.Find("receiptVoucherSide", true).OfType<Panel>().FirstOrDefault();
            if (side != null)
            {
                int sideWidth = ClientSize.Width < 1120 && !string.Equals(paymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase) ? 260 : 315;
                if (side.Width != sideWidth) side.Width = sideWidth;
            }
            int minimumHeight = 16;
            foreach (Panel field in voucherEditor.Controls.OfType<Panel>())
            {
                foreach (Label caption in field.Controls.OfType<Label>())
                {
                    // Captions are measured at the field's inner width but never under 96 px, so
                    // very narrow fields do not produce huge heights.
                    int textWidth = Math.Max(96, field.ClientSize.Width - field.Padding.Horizontal);
                    int textHeight = TextRenderer.MeasureText(caption.Text, caption.Font, new Size(textWidth, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                    caption.Height = Math.Max(caption.Font.Height + 4, textHeight + 4);
                    minimumHeight = Math.Max(minimumHeight, caption.Height);
                }
            }
            int maximumMargins = voucherEditor.Controls.OfType<Panel>().Select(field => field.Margin.Vertical + field.Padding.Vertical).DefaultIfEmpty().Max();
            // Example: a 20 px caption and 2 px of margins give max(68, 20 + 44 + 2) = 68, so all
            // six rows are 68 px.
            float rowHeight = Math.Max(68, minimumHeight + 44 + maximumMargins);
            foreach (RowStyle row in voucherEditor.RowStyles) row.Height = rowHeight;
            foreach (Panel field in voucherEditor.Controls.OfType<Panel>())
            {
                Control input = field.Controls.Cast<Control>().FirstOrDefault(control => !(control is Label));
                if (input != null) input.MinimumSize = new Size(input.MinimumSize.Width, 44);
            }
            // Example: 68 × 6 rows + 28 of padding = 436 px editor height, which
            // UpdateVoucherContentHeight then uses.
            voucherEditor.Height = (int)(rowHeight * voucherEditor.RowStyles.Count) + voucherEditor.Padding.Vertical;
            voucherEditor.PerformLayout();
            UpdateVoucherContentHeight();
            UpdateVoucherSideContentHeight();
            // After relayout, a remembered cheque field gets focus back when nothing else has it,
            // or is scrolled into view if focus is inside it.
            if (lastVoucherSideFocus != null && !lastVoucherSideFocus.IsDisposed && lastVoucherSideFocus.Visible)
            {
                if (ActiveControl == null && lastVoucherSideFocus.CanFocus)
                {
                    lastVoucherSideFocus.Focus();
                    voucherSideViewport.ScrollControlIntoView(lastVoucherSideFocus);
                }
                else if (lastVoucherSideFocus.Contains(ActiveControl))
                {
                    voucherSideViewport.ScrollControlIntoView(lastVoucherSideFocus);
                }
            }
        }

        /// <summary>
        /// Reentrancy guard: resizing the cheque captions raises SizeChanged handlers that call
        /// UpdateVoucherSideContentHeight again.
        /// </summary>
        private bool arrangingVoucherSide;

        private void UpdateVoucherSideContentHeight()
        {
            if (arrangingVoucherSide || voucherSideViewport.IsDisposed || chequePanel.IsDisposed) return;
            arrangingVoucherSide = true;
            try
            {
                // Sizes the content to the 126 px balance-panel height first, so the cheque panel
                // lays out at the viewport's real width before its captions are measured.
                voucherSideViewport.SizeContent(voucherSideContent, 126);
                chequePanel.PerformLayout();
                foreach (Label caption in chequePanel.Controls.OfType<Label>())
                {
                    int textWidth = Math.Max(96, caption.ClientSize.Width);
                    int textHeight = TextRenderer.MeasureText(
                        caption.Text,
                        caption.Font,
                        new Size(textWidth, int.MaxValue),
                        TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                    // The cheque title keeps at least 42 px and the other captions at least 18 px,
                    // or the font height + 4, whichever is larger.
                    caption.Height = Math.Max(
                        caption.Name == "receiptVoucherChequeTitle" ? 42 : 18,
                        Math.Max(caption.Font.Height + 4, textHeight + 4));
                }
                // Example: 36 px vertical padding + 42 title + four fields of 44 + 18 = 326 px.
                chequePanel.Height = chequePanel.Padding.Vertical + chequePanel.Controls.Cast<Control>().Sum(control => control.Height);
                bool showing = string.Equals(paymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase);
                Control gap = voucherSideContent.Controls.Find("receiptVoucherSideGap", false).FirstOrDefault();
                if (gap != null)
                {
                    gap.Visible = showing;
                }
                var balance = voucherSideContent.Controls.Find("receiptVoucherBalancePanel", false).FirstOrDefault();
                int balanceHeight = balance == null ? 126 : balance.Height;
                // Only the balance panel counts unless the method is cheque, in which case the
                // cheque panel and the 16 px gap are added.
                int required = balanceHeight + (showing ? (chequePanel.Height + 16) : 0);
                voucherSideViewport.SizeContent(voucherSideContent, required);
            }
            finally
            {
                arrangingVoucherSide = false;
            }
        }

        private void UpdateVoucherContentHeight()
        {
            if (voucherContentViewport.IsDisposed || voucherContentHost.IsDisposed) return;
            // Editor height plus 26 px for the history title and a fixed 120 px for the history
            // grid area.
            int height = voucherEditor.Height + 26 + 120;
            voucherContentViewport.SizeContent(voucherContentHost, height);
        }

        // ── Preview ──

        private void PopulatePreviewData()
        {
            // Items are added only when the lists are empty, so calling this again does not
            // duplicate the sample entries.
            if (branch.Items.Count == 0) branch.Items.Add("الفرع الرئيسي");
            branch.SelectedIndex = 0;

            // Preselects codes "1100" and "1000" through SelectAccount, which matches the "code -
            // " prefix of each item.
            ApplyAccountOptions(partyAccount, new[] { "1100 - العملاء", "2100 - الموردون" }, "1100");
            ApplyAccountOptions(settlementAccount, new[] { "1000 - الصندوق", "1010 - البنك" }, "1000");
            if (costCenter.Items.Count == 0) costCenter.Items.Add("بدون");
            costCenter.SelectedIndex = 0;
            if (currency.Items.Count == 0) currency.Items.Add("YER - ر.ي");
            currency.SelectedIndex = 0;
            if (representative.Items.Count == 0) representative.Items.Add("مستخدم المعاينة");
            representative.SelectedIndex = 0;

            // Enables the lookups directly because preview never runs LoadReceiptInitialAsync.
            costCenter.Enabled = currency.Enabled = settlementAccount.Enabled = partyAccount.Enabled = true;
            partyName.Text = "عميل تجريبي";
            amount.Text = "1,250.50";
            exchangeRate.Text = "1";
            localValue.Text = "1,250.50";
            notes.Text = "بيانات توضيحية للمعاينة فقط";
            balanceLabel.Text = "2,500.00 ر.ي";
            statusLabel.Text = ReceiptText("وضع معاينة — البيانات محلية ولا يتم حفظها.");
            // The sample table's columns use the same captions as real history, so
            // CaptureSelectedHistoryVoucher can read it; "PREVIEW-01" does not parse as an int, so
            // no id is captured.
            DataTable previewHistory = new DataTable();
            previewHistory.Columns.Add("رقم السند");
            previewHistory.Columns.Add("التاريخ");
            previewHistory.Columns.Add("الطرف");
            previewHistory.Columns.Add("المبلغ");
            previewHistory.Columns.Add("البيان");
            previewHistory.Rows.Add("PREVIEW-01", DateTime.Today.ToString("yyyy/MM/dd"), "عميل تجريبي", "1,250.50", "سجل تجريبي غير محفوظ");
            history.DataSource = previewHistory;
        }

        // ── Labels ──

        private string GetPartyNameLabel()
        {
            // Internal vouchers name an account or employee, external ones a person; receipt or
            // payment picks the verb.
            if (isInternal) return isReceipt ? "استلمت من حساب/موظف" : "صرف إلى حساب/موظف";
            return isReceipt ? "استلمت من السيد" : "صرف إلى السيد";
        }

        // ── أزرار السفلي ──

        private Control BuildBottomToolbar()
        {
            // Toolbar button names follow "receiptVoucherAction_" + icon + "_" + text. The print
            // buttons are later found by those exact names, so renaming their text breaks
            // SetReceiptOptionsEnabled and the First() calls in OpenVoucherPrintAsync.
            Panel bottom = new Panel { Name = "receiptVoucherToolbar", Dock = DockStyle.Bottom, Height = 64, BackColor = UiTheme.PrimaryDark };

            // Actions on the visual right
            FlowLayoutPanel actionsPanel = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 440, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8), BackColor = Color.Transparent };
            // Print, save-and-print and save pass allowInPreview false, so they start disabled in
            // preview.
            actionsPanel.Controls.Add(CreateToolbarButton("طباعة كاشير", AppIcon.Print, () => PrintCashierVoucher(), 142, UiTheme.Secondary, allowInPreview: false));
            actionsPanel.Controls.Add(CreateToolbarButton("حفظ وطباعة", AppIcon.Print, () => SaveAndPrintVoucher(), 142, UiTheme.Secondary, allowInPreview: false));
            // The async lambda becomes an Action, so the save runs fire-and-forget from the click.
            actionsPanel.Controls.Add(CreateToolbarButton("حفظ", AppIcon.Save, async () => { await SaveVoucherAsync(); }, 112, UiTheme.Primary, allowInPreview: false));

            // Navigation on the visual left
            FlowLayoutPanel navPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8), BackColor = Color.Transparent };
            navPanel.Controls.Add(CreateToolbarButton("خروج", AppIcon.Close, () => Close(), 82, UiTheme.Danger));
            navPanel.Controls.Add(CreateToolbarButton("بحث", AppIcon.Search, () => FocusHistorySearch(), 82, UiTheme.Primary));
            navPanel.Controls.Add(CreateToolbarButton("جديد", AppIcon.Add, () => NewVoucher(), 82, UiTheme.Primary));
            // The first and previous buttons have no text, so their names use the accessible name.
            // The edge flag jumps to the ends and backwards picks the direction.
            navPanel.Controls.Add(CreateToolbarButton("", AppIcon.Back, () => MoveHistorySelection(true, true), 44, UiTheme.PrimaryDark, "السند الأول"));
            navPanel.Controls.Add(CreateToolbarButton("", AppIcon.Back, () => MoveHistorySelection(false, true), 44, UiTheme.PrimaryDark, "السند السابق"));
            navPanel.Controls.Add(CreateToolbarButton("", AppIcon.Forward, () => MoveHistorySelection(false, false), 44, UiTheme.PrimaryDark, "السند التالي"));
            navPanel.Controls.Add(CreateToolbarButton("", AppIcon.Forward, () => MoveHistorySelection(true, false), 44, UiTheme.PrimaryDark, "السند الأخير"));

            bottom.Controls.Add(navPanel);
            bottom.Controls.Add(actionsPanel);
            return bottom;
        }

        /// <summary>
        /// Builds a toolbar button: its name comes from icon and text, or the accessible name for
        /// icon-only buttons. Icons are 18 px on buttons up to 48 px wide and 20 px otherwise.
        /// Danger maps to the error type, Primary or Secondary to primary, and anything else to
        /// default.
        /// </summary>
        private AntdUI.Button CreateToolbarButton(string text, AppIcon icon, Action action, int width, Color backColor, string accessibleName = null, bool allowInPreview = true)
        {
            AccessibleAntdButton button = new AccessibleAntdButton
            {
                Name = "receiptVoucherAction_" + icon.ToString() + "_" + (string.IsNullOrWhiteSpace(text) ? accessibleName : text),
                Text = text,
                Width = width,
                Height = 44,
                Margin = new Padding(4, 2, 4, 2),
                Font = AppFonts.Create(9.5f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter,
                UseMnemonic = false,
                AccessibleName = string.IsNullOrWhiteSpace(accessibleName) ? text : accessibleName,
                AccessibleDescription = "إجراء سند القبض أو الصرف",
                Enabled = !previewMode || allowInPreview,
                RightToLeft = RightToLeft.Yes,
                IconSvg = OutlinedIcons.Svg(icon, true),
                IconSize = new Size(width <= 48 ? 18 : 20, width <= 48 ? 18 : 20),
                IconPosition = string.IsNullOrWhiteSpace(text) ? AntdUI.TAlignMini.Top : AntdUI.TAlignMini.Left,
                Type = backColor == UiTheme.Danger ? AntdUI.TTypeMini.Error : backColor == UiTheme.Primary || backColor == UiTheme.Secondary ? AntdUI.TTypeMini.Primary : AntdUI.TTypeMini.Default,
                BorderWidth = 1
            };
            AntdThemeAdapter.Apply(button);
            button.Click += delegate { action(); };
            return button;
        }

        // ── La right panel: balance + cheque ──

        private Control BuildBalancePanel()
        {
            // The fixed 126 px height is also the fallback UpdateVoucherSideContentHeight uses
            // when the panel cannot be found.
            Panel panel = new Panel { Name = "receiptVoucherBalancePanel", Tag = "UiSurface", Dock = DockStyle.Top, Height = 126, Margin = new Padding(0, 0, 0, 16), BackColor = UiTheme.Surface };
            WinFormsShapeAdapter.ApplyCard(panel);

            Label label = new Label
            {
                Text = "رصيد الحساب حتى تاريخ السند",
                Dock = DockStyle.Top,
                Height = 48,
                TextAlign = ContentAlignment.BottomCenter,
                Font = AppFonts.Create(10, FontStyle.Bold)
            };

            balanceLabel.Name = "receiptVoucherBalance";

            balanceLabel.Text = "—";
            balanceLabel.ForeColor = UiTheme.Primary;
            balanceLabel.Dock = DockStyle.Fill;
            balanceLabel.TextAlign = ContentAlignment.TopCenter;
            balanceLabel.Font = AppFonts.Create(16, FontStyle.Regular);

            // The fill-docked value label is added before the top-docked caption, so the caption
            // docks first and the value takes the remaining space.
            panel.Controls.Add(balanceLabel);
            panel.Controls.Add(label);
            return panel;
        }

        private Control BuildChequePanel()
        {
            // Reuses the chequePanel field instead of creating a new panel, because
            // SetChequeInputsEnabled and the layout code refer to that field.
            Panel panel = chequePanel;
            panel.Name = "receiptVoucherChequePanel";
            panel.Tag = "UiSurface";
            panel.Dock = DockStyle.Top;
            panel.Height = 330;
            panel.BackColor = UiTheme.Surface;
            panel.Padding = new Padding(26, 18, 26, 18);
            WinFormsShapeAdapter.ApplyCard(panel);

            Label title = new Label
            {
                Name = "receiptVoucherChequeTitle",
                Text = "بيانات الشيك",
                Dock = DockStyle.Top,
                Height = 42,
                TextAlign = ContentAlignment.MiddleRight,
                Font = AppFonts.Create(18, FontStyle.Regular)
            };

            // Three fixed statuses, with the first preselected; RefreshReceiptListCaptions later
            // translates these same indexes.
            chequeStatus.Items.Add("تحت التحصيل");
            chequeStatus.Items.Add("محصل");
            chequeStatus.Items.Add("مرتجع");
            chequeStatus.SelectedIndex = 0;

            // Fields are added in reverse of display order: with Dock Top, the control added last
            // is docked first and appears highest, so the cheque number shows first and the bank
            // last.
            AddStackField(panel, "الشيك مسحوب على بنك", chequeBank);
            AddStackField(panel, "حالة الشيك", chequeStatus);
            AddStackField(panel, "تاريخ استحقاق الشيك", chequeDate);
            AddStackField(panel, "رقم الشيك", chequeNumber);

            // Title font or size changes resize the side content so the cheque panel height stays
            // correct.
            title.FontChanged += delegate { UpdateVoucherSideContentHeight(); };
            title.SizeChanged += delegate { UpdateVoucherSideContentHeight(); };
            panel.Controls.Add(title);
            return panel;
        }

        // ── أزرار نمط الدفع (كاش/شيك/تحويل) ──

        private AntdUI.Button CreateMethodButton(string text, string value, bool selected)
        {
            AccessibleAntdButton button = new AccessibleAntdButton
            {
                Name = "receiptVoucherMethod_" + value,
                Text = text,
                Tag = value,
                Width = 96,
                Height = 44,
                Margin = new Padding(6),
                Cursor = Cursors.Hand,
                AccessibleName = text,
                AccessibleDescription = "اختيار طريقة دفع السند",
                RightToLeft = RightToLeft.Yes,
                Type = selected ? AntdUI.TTypeMini.Primary : AntdUI.TTypeMini.Default
            };
            AntdThemeAdapter.Apply(button);
            button.Click += delegate { SetPaymentMethod(Convert.ToString(button.Tag), button.Parent); };
            return button;
        }

        /// <summary>
        /// Stores the method, falling back to "Cash" for blank input, and restyles every button in
        /// the container. A button is selected when its Tag matches case-insensitively, or when the
        /// method is "Transfer" and the Tag is "Bank". Choosing cheque then shows the cheque panel.
        /// </summary>
        private void SetPaymentMethod(string methodName, Control methodsContainer)
        {
            paymentMethod = string.IsNullOrWhiteSpace(methodName) ? "Cash" : methodName;

            if (methodsContainer != null)
            {
                foreach (object obj in methodsContainer.Controls)
                {
                    if (obj is AntdUI.Button btn)
                    {
                        bool selected = string.Equals(Convert.ToString(btn.Tag), paymentMethod, StringComparison.OrdinalIgnoreCase) ||
                                        (paymentMethod == "Transfer" && Convert.ToString(btn.Tag) == "Bank");
                        btn.Type = selected ? AntdUI.TTypeMini.Primary : AntdUI.TTypeMini.Default;
                        // The description language follows each button's own RightToLeft rather
                        // than the form's direction.
                        btn.AccessibleDescription = btn.RightToLeft == RightToLeft.No
                            ? (selected ? "Selected payment method" : "Choose payment method")
                            : (selected ? "طريقة الدفع المختارة" : "اختيار طريقة دفع السند");
                        AntdThemeAdapter.Apply(btn);
                    }
                }
            }

            // Only "Cheque" (any case) shows the cheque inputs; every other method hides them.
            bool cheque = string.Equals(paymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase);
            SetChequeInputsEnabled(cheque);

            statusLabel.Text = cheque
                ? "طريقة الدفع شيك: رقم الشيك والبنك مطلوبان قبل الحفظ."
                : "طريقة الدفع الحالية: " + GetPaymentMethodDisplay(paymentMethod);
        }

        /// <summary>
        /// Shows or hides the cheque panel and switches its non-label controls, then relayouts,
        /// because the side width also depends on whether cheque is selected.
        /// </summary>
        private void SetChequeInputsEnabled(bool enabled)
        {
            chequePanel.Visible = enabled;
            chequePanel.Enabled = enabled;
            foreach (Control control in chequePanel.Controls)
            {
                if (!(control is Label))
                {
                    control.Enabled = enabled;
                }
            }
            chequePanel.BackColor = enabled ? UiTheme.Surface : UiTheme.SurfaceVariant;
            ApplyVoucherResponsiveLayout();
        }

        // ── العمليات ──

        private void NewVoucher()
        {
            if (receiptRecovery != null && (receiptRecovery.Operation.Pending != null || receiptRecovery.Mismatch)
                && (receiptRecovery.Operation.Accepted == null || receiptRecovery.Mismatch || !receiptRecovery.Operation.RetryAcceptedCleanup())) { ApplyReceiptRecoveryLock(); return; }
            partyName.Clear();
            amount.Clear();
            localValue.Text = "0";
            exchangeRate.Text = "1";
            notes.Clear();
            chequeNumber.Clear();
            chequeBank.Clear();
            AntdDateInput.SetDate(chequeDate, DateTime.Today);
            AntdDateInput.SetDate(voucherDate, DateTime.Today);
            voucherNo.Text = GetNextVoucherNumberText();
            // Switching back to cash also hides the cheque panel and shrinks the side column.
            SetPaymentMethod("Cash", paymentMethodsContainer);

            // Clearing the id means the cashier print has nothing to print until a history row is
            // selected again.
            lastSavedVoucherId = 0;
            lastSavedVoucherSummary = string.Empty;

            UpdateBalance();
            statusLabel.Text = ReceiptText("تم تجهيز سند جديد.");
        }

        /// <summary>
        /// Moves focus to the first history row and captures it as the print target. The hint is
        /// shown only when no voucher id has been captured.
        /// </summary>
        private void FocusHistorySearch()
        {
            if (history.Rows.Count > 0)
            {
                history.Focus();
                history.ClearSelection();
                history.Rows[0].Selected = true;
                history.CurrentCell = history.Rows[0].Cells[0];
                CaptureSelectedHistoryVoucher();
            }

            if (lastSavedVoucherId <= 0)
            {
                statusLabel.Text = ReceiptText("استخدم سجل آخر السندات للمراجعة والتنقل.");
            }
        }

        /// <summary>
        /// Edge moves jump to row 0 or the last row, and single steps are clamped. Example: with 5
        /// rows at index 4, "next" stays at 4 and "previous" moves to 3.
        /// </summary>
        private void MoveHistorySelection(bool edge, bool backwards)
        {
            if (history.Rows.Count == 0) { statusLabel.Text = ReceiptText("لا توجد سندات للتنقل."); return; }
            int target = history.CurrentCell == null ? 0 : history.CurrentCell.RowIndex;
            if (edge) target = backwards ? 0 : history.Rows.Count - 1;
            else { target += backwards ? -1 : 1; target = Math.Max(0, Math.Min(history.Rows.Count - 1, target)); }
            history.ClearSelection();
            history.CurrentCell = history.Rows[target].Cells[0];
            history.Rows[target].Selected = true;
            CaptureSelectedHistoryVoucher();
        }

        /// <summary>
        /// Prints only when the save returned a positive id and passes that id explicitly, so a
        /// history selection made meanwhile cannot change what is printed.
        /// </summary>
        private async void SaveAndPrintVoucher()
        {
            int savedVoucherId = await SaveVoucherAsync();
            if (savedVoucherId > 0) PrintCashierVoucherAsync(savedVoucherId);
        }

        /// <summary>
        /// Invalidates the editor and throws UnauthorizedAccessException on a stale session.
        /// Otherwise it uses the explicit id or the last captured one and throws when the result is
        /// not positive.
        /// </summary>
        internal int ResolveVoucherPrintId(int? documentId)
        {
            if (receiptOptionsCurrent == null || !receiptOptionsCurrent())
            {
                InvalidateReceiptEditorContext();
                throw new UnauthorizedAccessException("تغيرت جلسة طباعة السند.");
            }
            int voucherId = documentId ?? lastSavedVoucherId;
            if (voucherId <= 0) throw new InvalidOperationException("اختر سندًا محفوظًا صالحًا للطباعة.");
            return voucherId;
        }

        /// <summary>
        /// Builds the predicate handed to the print preview; the preview stays usable only while
        /// all its conditions hold. The options predicate is compared by reference, so a later
        /// successful reload, which stores a new predicate, ends it. For implicit ids the captured
        /// id must still equal lastSavedVoucherId.
        /// </summary>
        internal Func<bool> CreateVoucherPrintContext(Func<bool> optionsContext, int requestedId, bool explicitId)
        {
            VoucherDocumentReadSession documentSession = previewMode ? null : ApplicationServices.CreateVoucherDocumentReadSession();
            return () => !IsDisposed && !Disposing && receiptOptionsReady
                && optionsContext != null && optionsContext == receiptOptionsCurrent
                && ReportPreviewLifetime.ContextCurrent(optionsContext)
                && (documentSession == null || documentSession.IsCurrent)
                && (explicitId || lastSavedVoucherId == requestedId);
        }

        private void PrintCashierVoucher()
        {
            PrintCashierVoucherAsync(null);
        }

        private async void PrintCashierVoucherAsync(int? documentId)
        {
            await OpenVoucherPrintAsync(documentId);
        }

        /// <summary>
        /// Reads a saved voucher and opens a print preview, or hands the document to present when
        /// given. It refuses while printing, writing, disposed, not ready or on a stale session.
        /// Both print buttons are disabled during the read, and their earlier states are restored
        /// only if the session is still ready.
        /// </summary>
        internal async Task<bool> OpenVoucherPrintAsync(int? documentId, Func<VoucherDocumentSnapshot, bool> present = null)
        {
            if (previewMode && present == null)
            {
                statusLabel.Text = ReceiptText("المعاينة للعرض فقط؛ لا يمكن طباعة سند تجريبي.");
                return false;
            }
            if (voucherPrintLoading || receiptWriteBusy || IsDisposed || Disposing)
            {
                return false;
            }
            Func<bool> optionsContext = receiptOptionsCurrent;
            if (!receiptOptionsReady || optionsContext == null || !optionsContext())
            {
                statusLabel.Text = ReceiptText("أعد فتح السند لتحميل بيانات الجلسة الحالية.");
                return false;
            }
            // Without an explicit id the current history row is captured first, and that is
            // refused while history is loading or the session is stale.
            if (documentId == null)
            {
                if (receiptHistoryLoading || !EnsureReceiptHistoryContext())
                {
                    return false;
                }
                CaptureSelectedHistoryVoucher();
            }
            if (documentId == null && lastSavedVoucherId <= 0)
            {
                statusLabel.Text = ReceiptText("لم يتم اختيار سند للطباعة.");
                return false;
            }
            int requestedId = ResolveVoucherPrintId(documentId);
            // First() throws if no button carries these exact names, which come from
            // CreateToolbarButton.
            AntdUI.Button printButton = Controls.Find("receiptVoucherAction_Print_طباعة كاشير", true).OfType<AntdUI.Button>().First();
            AntdUI.Button savePrintButton = Controls.Find("receiptVoucherAction_Print_حفظ وطباعة", true).OfType<AntdUI.Button>().First();
            bool printEnabled = printButton.Enabled;
            bool savePrintEnabled = savePrintButton.Enabled;
            voucherPrintLoading = true;
            printButton.Enabled = savePrintButton.Enabled = false;
            statusLabel.Text = ReceiptText("جار قراءة السند المحفوظ للطباعة...");
            try
            {
                VoucherDocumentSnapshot document = await ReadVoucherPrintDocumentAsync(requestedId);
                if (IsDisposed || Disposing || !optionsContext())
                {
                    return false;
                }
                // The selection may change while the document is read; an implicit print is then
                // abandoned rather than printing a different voucher.
                if (documentId == null && lastSavedVoucherId != requestedId)
                {
                    statusLabel.Text = ReceiptText("تغير السند المحدد؛ اطلب طباعة السند المطلوب مجددًا.");
                    return false;
                }
                // Document reads are checked against requestedId inside
                // ReadVoucherPrintDocumentAsync, so the preview title and table always describe
                // the requested voucher.
                bool opened = present != null
                    ? present(document)
                    : DataTablePrintPreview.Show(this, GetVoucherTypeDisplay(document.Type) + " رقم " + document.VoucherId, VoucherTableProjection.PrintSubtitle(document, UiDirection.IsLeftToRight), CreateVoucherPrintTable(document), null, UiDirection.IsLeftToRight, null,
                        CreateVoucherPrintContext(optionsContext, requestedId, documentId != null));
                if (IsDisposed || Disposing || !optionsContext())
                {
                    return false;
                }
                if (opened)
                {
                    statusLabel.Text = ReceiptText("تم فتح معاينة طباعة السند رقم ") + requestedId.ToString() + ".";
                }
                return opened;
            }
            catch (OperationCanceledException)
            {
                if (!IsDisposed && !Disposing && optionsContext())
                {
                    statusLabel.Text = ReceiptText("أُلغيت قراءة السند للطباعة.");
                }
                return false;
            }
            catch (Exception ex)
            {
                if (IsDisposed || Disposing)
                {
                    return false;
                }
                // A stale session gets its own message, while other read failures append a
                // diagnostics reference to the accessible description outside preview.
                if (!optionsContext())
                {
                    statusLabel.Text = ReceiptText("تغيرت جلسة السند؛ أعد فتح الشاشة.");
                }
                else
                {
                    statusLabel.Text = ReceiptText("تعذر قراءة السند رقم ") + requestedId.ToString() + ReceiptText("؛ لم تُنشأ معاينة طباعة.");
                    if (!previewMode)
                    {
                        statusLabel.AccessibleDescription = statusLabel.Text + " " + AppDiagnostics.Log("VoucherPrintRead", ex);
                    }
                }
                return false;
            }
            finally
            {
                voucherPrintLoading = false;
                if (!IsDisposed && !Disposing)
                {
                    // The saved enabled states are combined with current readiness, so a session
                    // lost during the read leaves both buttons off.
                    bool currentReady = optionsContext() && receiptOptionsReady;
                    printButton.Enabled = printEnabled && currentReady;
                    savePrintButton.Enabled = savePrintEnabled && currentReady;
                }
            }
        }

        /// <summary>
        /// Places a framed field at one table cell; AddWideCell below also spans it over several
        /// columns.
        /// </summary>
        private void AddCell(TableLayoutPanel form, string label, Control control, int col, int row)
        {
            form.Controls.Add(CreateFieldBox(label, control), col, row);
        }

        private void AddWideCell(TableLayoutPanel form, string label, Control control, int col, int row, int span)
        {
            Panel box = CreateFieldBox(label, control);
            form.Controls.Add(box, col, row);
            form.SetColumnSpan(box, span);
        }

        /// <summary>
        /// Builds a field box: the caption is named after the control plus "Caption", which
        /// ApplyReceiptCurrencyPresentation relies on to find the local-value caption. The input
        /// surface is added before the top-docked caption, so the caption docks first and the input
        /// fills the rest at a minimum height of 44 px.
        /// </summary>
        private Panel CreateFieldBox(string label, Control control)
        {
            Panel box = new Panel { Tag = "UiSurface", Dock = DockStyle.Fill, Padding = new Padding(1) };
            Label caption = new Label
            {
                Name = control.Name + "Caption",
                AccessibleName = label, Text = label, Dock = DockStyle.Top, Height = 16,
                TextAlign = ContentAlignment.MiddleRight, ForeColor = UiTheme.PrimaryDark, Font = AppFonts.Create(9)
            };
            ApplyVoucherControlDirection(control);
            control.AutoSize = false;
            control.MinimumSize = new Size(control.MinimumSize.Width, 44);
            control.Dock = DockStyle.Fill;
            control.Margin = Padding.Empty;
            control.Font = AppFonts.Create(10);
            UiTheme.ApplyTo(control);
            Control inputSurface = VoucherInputSurface(control);
            inputSurface.Dock = DockStyle.Fill;
            inputSurface.MinimumSize = new Size(inputSurface.MinimumSize.Width, 44);
            box.Controls.Add(inputSurface);
            box.Controls.Add(caption);
            return box;
        }

        /// <summary>
        /// Forces right-to-left on everything except AntdUI inputs, whose left-to-right setting
        /// from CreateVoucherNumberInput must stay. Date-time pickers also mirror their layout.
        /// </summary>
        private void ApplyVoucherControlDirection(Control control)
        {
            if (control == null)
            {
                return;
            }

            if (control is AntdUI.Input)
            {
                return;
            }

            control.RightToLeft = RightToLeft.Yes;
            if (control is AntdUI.Select select)
            {
                select.RightToLeft = RightToLeft.Yes;
            }
            else if (control is DateTimePicker dateTimePicker)
            {
                dateTimePicker.RightToLeft = RightToLeft.Yes;
                dateTimePicker.RightToLeftLayout = true;
            }
        }

        /// <summary>
        /// Stacks a caption over a 44 px input in the cheque panel. Caption size changes resize the
        /// side content, and the tab order is fixed: number 0, date 1, status 2, any other field 3.
        /// </summary>
        private void AddStackField(Panel panel, string labelText, Control control)
        {
            ApplyVoucherControlDirection(control);
            control.Dock = DockStyle.Top;
            control.Height = 44;
            control.Font = AppFonts.Create(9.5f);

            Label label = new Label
            {
                Name = control.Name + "Caption",
                Text = labelText,
                Dock = DockStyle.Top,
                Height = 18,
                ForeColor = UiTheme.MutedText,
                TextAlign = ContentAlignment.MiddleRight
            };
            label.FontChanged += delegate { UpdateVoucherSideContentHeight(); };
            label.SizeChanged += delegate { UpdateVoucherSideContentHeight(); };

            Control inputSurface = VoucherInputSurface(control);
            inputSurface.Dock = DockStyle.Top;
            inputSurface.Height = 44;
            panel.Controls.Add(inputSurface);
            panel.Controls.Add(label);
            // Tab order follows the visual order even though AddStackField is called in reverse.
            control.TabIndex = control == chequeNumber ? 0 : control == chequeDate ? 1 : control == chequeStatus ? 2 : 3;
            inputSurface.TabIndex = control.TabIndex;
        }

        // ── شاشات الأولية ──

        private async Task LoadInitialDataAsync()
        {
            await LoadReceiptInitialAsync();
        }

        /// <summary>
        /// Reads the lookup snapshot and rebuilds the editor from it. The read parameter replaces
        /// the service call, and only the service path opens a recovery record. It returns true
        /// only when the snapshot was applied under a still-current session and generation.
        /// </summary>
        internal async Task<bool> LoadReceiptInitialAsync(Func<CancellationToken, Task<ReceiptVoucherInitialDataSnapshot>> read = null)
        {
            // A reload while saving or printing would clear lists the running operation still
            // relies on, so it is refused.
            if (receiptWriteBusy || voucherPrintLoading || IsDisposed || Disposing)
            {
                return false;
            }
            // The generation is bumped before the old read is cancelled, so the older read's
            // continuation sees the mismatch and leaves the UI to this call.
            int generation = ++lookupLoadGeneration;
            CancelReceiptInitialRead();
            CancellationTokenSource cancellation = receiptInitialCancellation = new CancellationTokenSource();
            CancellationToken token = cancellation.Token;
            // A fresh session predicate is captured now but stored in receiptOptionsCurrent only
            // after the snapshot is applied.
            Func<bool> optionsContext = CaptureReceiptOptionsContext();
            receiptOptionsReady = false;
            receiptInitialLoading = true;
            CancelReceiptHistoryRead();
            CancelReceiptBalanceRead();
            balanceLoadGeneration++;
            SetReceiptOptionsEnabled(false);
            // If the previous session is already stale the draft is reset; NewVoucher itself
            // declines while a recovery operation is pending.
            if (receiptOptionsCurrent != null && !receiptOptionsCurrent())
            {
                NewVoucher();
            }
            SetBalanceState("—", UiTheme.MutedText, "جار تحميل خيارات السند...");
            statusLabel.Text = ReceiptText("جار تحميل بيانات السند...");

            ReceiptVoucherInitialDataSnapshot snapshot = null;
            bool snapshotSelected = false;
            try
            {
                if (!optionsContext())
                {
                    throw new UnauthorizedAccessException("تغيرت جلسة خيارات السند.");
                }
                snapshot = await (read == null ? ReceiptVoucherWorkspaceService.LoadInitialAsync(voucherType, token) : read(token));
                if (IsDisposed || Disposing || generation != lookupLoadGeneration || token.IsCancellationRequested)
                {
                    return false;
                }
                if (!optionsContext())
                {
                    throw new UnauthorizedAccessException("تغيرت جلسة خيارات السند.");
                }
                // The snapshot is rejected unless its system currency code appears in its currency
                // list, compared case-insensitively.
                if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.SystemCurrencyCode) || !snapshot.Currencies.Any(code => string.Equals(code, snapshot.SystemCurrencyCode, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException("عملة النظام غير متاحة؛ تعذر تجهيز السند.");
                }
                // The preferred party account is "1100" for receipts and "2000" for payments; the
                // settlement account prefers "1000". SelectAccount falls back to the first item.
                ApplyAccountOptions(partyAccount, snapshot.Accounts, isReceipt ? "1100" : "2000");
                ApplyAccountOptions(settlementAccount, snapshot.Accounts, "1000");
                costCenter.Items.Clear();
                costCenter.Items.Add("بدون");
                foreach (string item in snapshot.CostCenters)
                {
                    costCenter.Items.Add(item);
                }
                costCenter.SelectedIndex = 0;
                currency.Items.Clear();
                // Duplicate currency strings are added only once; the system currency is then
                // selected, and the selection stays -1 if no item matches.
                foreach (string item in snapshot.Currencies)
                {
                    if (!currency.Items.Contains(item))
                    {
                        currency.Items.Add(item);
                    }
                }
                currency.SelectedIndex = -1;
                for (int index = 0; index < currency.Items.Count; index++)
                {
                    if (string.Equals(Convert.ToString(currency.Items[index]), snapshot.SystemCurrencyCode, StringComparison.OrdinalIgnoreCase))
                    {
                        currency.SelectedIndex = index;
                        break;
                    }
                }
                DataTable previousHistory = history.DataSource as DataTable;
                history.DataSource = snapshot.History;
                // From here the grid owns the snapshot's table, so the finally block no longer
                // disposes it.
                snapshotSelected = true;
                if (!ReferenceEquals(previousHistory, snapshot.History))
                {
                    previousHistory?.Dispose();
                }
                // Stored trimmed and upper-cased, so " yer " becomes "YER" in the caption and the
                // save request.
                receiptSystemCurrencyCode = snapshot.SystemCurrencyCode.Trim().ToUpperInvariant();
                ApplyReceiptCurrencyPresentation();
                receiptOptionsCurrent = optionsContext;
                receiptOptionsReady = true;
                SetReceiptOptionsEnabled(true);
                statusLabel.Text = ReceiptText("تم تجهيز سند جديد.");
                if (!previewMode && read == null)
                {
                    InitializeReceiptRecovery();
                }
                return true;
            }
            catch (Exception ex)
            {
                // A cancelled load belongs to an older generation and must not disable or
                // alter the successful generation that cancelled it.
                if (IsDisposed || Disposing || generation != lookupLoadGeneration || token.IsCancellationRequested) return false;
                // Keep a same-form reachable state; failure or cancellation is never
                // a shared session transition and never enables blank voucher data.
                foreach (var combo in new[] { partyAccount, settlementAccount, costCenter, currency })
                {
                    combo.Items.Clear();
                    combo.SelectedIndex = -1;
                    combo.Text = string.Empty;
                }
                DataTable previousHistory = history.DataSource as DataTable;
                history.DataSource = null;
                if (previousHistory != null) previousHistory.Dispose();
                SetReceiptOptionsEnabled(false);
                statusLabel.Text = ReceiptText("تعذر تحميل بيانات السند. تحقق من الاتصال ثم أعد فتح الشاشة.");
                if (!previewMode) statusLabel.AccessibleDescription = statusLabel.Text + " " + AppDiagnostics.Log("ReceiptVoucherInitialRead", ex);
                return false;
            }
            finally
            {
                if (!snapshotSelected) snapshot?.History.Dispose();
                // Only the latest generation clears the loading flag and disposes its source; an
                // older one finds its source already disposed by CancelReceiptInitialRead.
                if (generation == lookupLoadGeneration)
                {
                    receiptInitialLoading = false;
                    if (ReferenceEquals(receiptInitialCancellation, cancellation))
                    {
                        receiptInitialCancellation = null;
                    }
                    cancellation.Dispose();
                    // The balance read starts only after the loading flag is lowered, because
                    // RefreshBalanceAsync returns early while it is set.
                    if (receiptOptionsReady && !IsDisposed && !Disposing)
                    {
                        UpdateBalance();
                    }
                }
            }
        }

        /// <summary>
        /// Replaces all items, then preselects the preferred code or the first item.
        /// </summary>
        private void ApplyAccountOptions(ComboBox combo, IEnumerable<string> options, string preferredAccountCode)
        {
            combo.Items.Clear();
            foreach (string option in options)
            {
                combo.Items.Add(option);
            }
            SelectAccount(combo, preferredAccountCode);
        }

        /// <summary>
        /// Matches the ordinal prefix "code - ", so "1100" selects "1100 - …" but not "11000 - …".
        /// With no match the first item is chosen; an empty list keeps the selection unchanged.
        /// </summary>
        private void SelectAccount(ComboBox combo, string accountCode)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                string item = Convert.ToString(combo.Items[i]);
                if (item.StartsWith(accountCode + " - ", StringComparison.Ordinal))
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }

            if (combo.Items.Count > 0)
            {
                combo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Returns the trimmed text before the first " - ". "1010 - Bank" gives "1010", and text
        /// without a separator, or starting with one, is returned trimmed as a whole.
        /// </summary>
        private string SelectedAccount(ComboBox combo)
        {
            string value = combo.Text;
            int separator = value.IndexOf(" - ", StringComparison.Ordinal);
            return separator <= 0 ? value.Trim() : value.Substring(0, separator).Trim();
        }

        /// <summary>
        /// Returns the numeric prefix before " - ", or null when there is no separator or it does
        /// not parse, as with the plain "none" entry at index 0.
        /// </summary>
        private int? SelectedCostCenterId()
        {
            string value = costCenter.Text;
            int separator = value.IndexOf(" - ", StringComparison.Ordinal);
            int id;
            return separator > 0 && int.TryParse(value.Substring(0, separator), out id) ? id : (int?)null;
        }

        /// <summary>
        /// Retranslates the fixed default entries, touching an entry only while it still holds its
        /// original Arabic caption. The voucher-number placeholder is refreshed whether it shows
        /// the Arabic or the translated text.
        /// </summary>
        private void RefreshReceiptListCaptions()
        {
            ReplaceListItem(branch, 0, "الفرع الرئيسي");
            ReplaceListItem(costCenter, 0, "بدون");
            ReplaceListItem(representative, 0, "مستخدم المعاينة");
            ReplaceListItem(chequeStatus, 0, "تحت التحصيل");
            ReplaceListItem(chequeStatus, 1, "محصل");
            ReplaceListItem(chequeStatus, 2, "مرتجع");
            if (voucherNo != null)
            {
                if (string.Equals(voucherNo.Text, "تلقائي عند الحفظ", StringComparison.Ordinal) || string.Equals(voucherNo.Text, ReceiptText("تلقائي عند الحفظ"), StringComparison.Ordinal))
                {
                    voucherNo.Text = ReceiptText("تلقائي عند الحفظ");
                }
            }
        }

        /// <summary>
        /// Runs only in left-to-right presentation and walks every control, translating accessible
        /// names, label texts (except the business-value balance) and button texts. A value is
        /// written back only when the catalog returned something different.
        /// </summary>
        private void TranslateReceiptCaptions()
        {
            if (!(receiptPresentationDirection.HasValue ? receiptPresentationDirection.GetValueOrDefault() : RightToLeft == RightToLeft.No))
            {
                return;
            }
            if (string.IsNullOrEmpty(history.AccessibleName))
            {
                history.AccessibleName = ReceiptText("سجل السندات");
                history.AccessibleDescription = ReceiptText("السجل المحفوظ لسندات القبض والصرف");
            }
            foreach (Control control in AllControls(this))
            {
                if (!string.IsNullOrEmpty(control.AccessibleName))
                {
                    string accessibleTranslation = UiLanguageCatalog.Translate(control.AccessibleName);
                    if (!string.Equals(accessibleTranslation, control.AccessibleName, StringComparison.Ordinal))
                    {
                        control.AccessibleName = accessibleTranslation;
                    }
                }
                if (control is Label label && !(label is BusinessValueLabel) && !string.IsNullOrWhiteSpace(label.Text))
                {
                    string translation = UiLanguageCatalog.Translate(label.Text);
                    if (!string.Equals(translation, label.Text, StringComparison.Ordinal))
                    {
                        label.Text = translation;
                    }
                }
                else if (control is ButtonBase button && !string.IsNullOrWhiteSpace(button.Text))
                {
                    string translation = UiLanguageCatalog.Translate(button.Text);
                    if (!string.Equals(translation, button.Text, StringComparison.Ordinal))
                    {
                        button.Text = translation;
                    }
                }
                else if (control is AntdUI.Button modalButton && !string.IsNullOrWhiteSpace(modalButton.Text))
                {
                    string translation = UiLanguageCatalog.Translate(modalButton.Text);
                    if (!string.Equals(translation, modalButton.Text, StringComparison.Ordinal))
                    {
                        modalButton.Text = translation;
                    }
                }
            }
        }

        /// <summary>
        /// Lazy depth-first, pre-order walk over all descendants; the root itself is not yielded.
        /// </summary>
        private static IEnumerable<Control> AllControls(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control nested in AllControls(child))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// AntdUI.Select variant: the items are rebuilt in full with the one entry replaced, and
        /// the selected index is restored afterwards. Entries that differ from the Arabic original
        /// are left untouched.
        /// </summary>
        private void ReplaceListItem(AntdUI.Select list, int index, string arabic)
        {
            if (list == null || list.Items.Count <= index) return;
            string current = Convert.ToString(list.Items[index]);
            string target = ReceiptText(arabic);
            if (string.Equals(current, target, StringComparison.Ordinal)) return;
            if (!string.Equals(current, arabic, StringComparison.Ordinal)) return;
            List<string> values = new List<string>();
            foreach (object item in list.Items) values.Add(Convert.ToString(item));
            values[index] = target;
            int selected = list.SelectedIndex;
            list.Items.Clear();
            foreach (string value in values) list.Items.Add(value);
            list.SelectedIndex = selected;
        }

        /// <summary>
        /// Plain combo box variant: the item is replaced in place and the selected index is
        /// restored, since replacing an item can reset it.
        /// </summary>
        private void ReplaceListItem(ComboBox list, int index, string arabic)
        {
            if (list == null || list.Items.Count <= index) return;
            string current = Convert.ToString(list.Items[index]);
            string target = ReceiptText(arabic);
            if (string.Equals(current, target, StringComparison.Ordinal)) return;
            if (!string.Equals(current, arabic, StringComparison.Ordinal)) return;
            int selected = list.SelectedIndex;
            list.Items[index] = target;
            list.SelectedIndex = selected;
        }

        /// <summary>
        /// Applies an optional, persistent direction override, then rebuilds the title, header,
        /// empty-grid text, method button captions and fixed list entries. It finishes by rewriting
        /// the base-amount caption with the system currency code.
        /// </summary>
        internal void ApplyReceiptCurrencyPresentation(bool? leftToRight = null)
        {
            if (leftToRight.HasValue)
            {
                receiptPresentationDirection = leftToRight.Value;
            }

            if (!string.IsNullOrEmpty(receiptTitleBase))
            {
                Text = ReceiptText(receiptTitleBase) + ReceiptText(receiptScopeBase);
            }
            Panel header = Controls.Find("receiptVoucherHeader", true).OfType<Panel>().FirstOrDefault();
            if (header != null)
            {
                ScreenChrome.Relayout(header);
            }

            // An explicit override wins, and otherwise the global UiDirection setting decides the
            // caption language here.
            bool leftToRightNow = receiptPresentationDirection ?? UiDirection.IsLeftToRight;
            UiTheme.ApplyDataGridQuality(history, ReceiptText("لا توجد بيانات حالياً"));
            Label historyTitle = Controls.Find("receiptVoucherHistoryTitle", true).OfType<Label>().FirstOrDefault();
            if (historyTitle != null) historyTitle.Text = ReceiptText("آخر السندات");
            foreach (Control control in AllControls(this))
            {
                AntdUI.Button button = control as AntdUI.Button;
                if (button != null && button.Name != null && button.Name.StartsWith("receiptVoucherMethod_", StringComparison.Ordinal))
                {
                    // Method buttons translate from their AccessibleName and then store the result
                    // back into it.
                    button.Text = ReceiptText(button.AccessibleName);
                    button.AccessibleName = button.Text;
                }
            }
            RefreshReceiptListCaptions();
            TranslateReceiptCaptions();
            Label caption = Controls.Find("receiptVoucherLocalValueCaption", true).OfType<Label>().FirstOrDefault();
            if (caption == null) return;
            string systemText = leftToRightNow ? "Base amount" : "قيمة النظام";
            // Example: the left-to-right direction with code "YER" gives "Base amount (YER)", and
            // with no code the bracket part is omitted.
            caption.Text = systemText + (string.IsNullOrWhiteSpace(receiptSystemCurrencyCode) ? string.Empty : " (" + receiptSystemCurrencyCode + ")");
            caption.AccessibleName = caption.Text;
            caption.RightToLeft = RightToLeft.No;
            caption.TextAlign = leftToRightNow ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            localValue.AccessibleName = caption.Text;
            localValue.AccessibleDescription = string.IsNullOrWhiteSpace(receiptSystemCurrencyCode)
                ? (leftToRightNow ? "System currency unavailable" : "عملة النظام غير متاحة")
                : (caption.Text);
            ApplyVoucherResponsiveLayout();
        }

        /// <summary>
        /// Shows the calculated local amount in "0.##" format, for example 1250.5, or "—" when the
        /// amount or rate does not parse or the calculator rejects them.
        /// </summary>
        private void UpdateLocalValue()
        {
            decimal local;
            localValue.Text = TryReadLocalVoucherAmount(out local) ? local.ToString("0.##") : "—";
        }

        /// <summary>
        /// Fire-and-forget wrapper for event handlers; RefreshBalanceAsync handles its own errors.
        /// </summary>
        private async void UpdateBalance()
        {
            await RefreshBalanceAsync();
        }

        /// <summary>
        /// Sets the text and colour of the balance label. The hint is translated into its
        /// accessible description.
        /// </summary>
        private void SetBalanceState(string text, Color color, string hint)
        {
            balanceLabel.Text = text;
            balanceLabel.ForeColor = color;
            balanceLabel.AccessibleName = ReceiptText("رصيد الحساب");
            balanceLabel.AccessibleDescription = ReceiptText(hint);
        }

        /// <summary>
        /// Reads the party account's balance up to the voucher date. The generation is bumped
        /// before any early return, so a read already in flight is discarded even when this call
        /// shows nothing. Stale sessions disable the options, and preview with usePreviewBalance
        /// shows a fixed value.
        /// </summary>
        internal async Task RefreshBalanceAsync()
        {
            int generation = ++balanceLoadGeneration;
            CancelReceiptBalanceRead();
            // Returns while the initial load or an invalidation is running;
            // LoadReceiptInitialAsync calls it again once its loading flag is cleared.
            if (IsDisposed || Disposing || receiptInitialLoading) return;
            if (receiptOptionsCurrent == null || !receiptOptionsCurrent())
            {
                receiptOptionsReady = false;
                SetReceiptOptionsEnabled(false);
                SetBalanceState("—", UiTheme.MutedText, "تغيرت جلسة السند؛ أعد فتح الشاشة.");
                return;
            }
            if (previewMode && usePreviewBalance) { SetBalanceState("2,500.00 ر.ي", UiTheme.Primary, "رصيد الحساب"); return; }
            DateTime beforeDate;
            if (!AntdDateInput.TryRead(voucherDate, out beforeDate)) { SetBalanceState("—", UiTheme.MutedText, "تاريخ السند غير صحيح؛ الرصيد غير متاح."); return; }
            string accountCode = SelectedAccount(partyAccount);
            if (string.IsNullOrWhiteSpace(accountCode)) { SetBalanceState("—", UiTheme.MutedText, "اختر الحساب لعرض رصيده."); return; }

            // Each replacement marks the prior account read stale before creating its token.
            CancellationTokenSource cancellation = receiptBalanceCancellation = new CancellationTokenSource();
            CancellationToken token = cancellation.Token;
            Func<bool> optionsContext = receiptOptionsCurrent;
            SetBalanceState("...", UiTheme.MutedText, "جار تحميل الرصيد...");
            try
            {
                // An injected service is used with an actor built from the current session user;
                // otherwise a session supplies both, and its IsCurrent is checked after the await.
                AccountBalanceReadSession session = accountBalances == null ? ApplicationServices.CreateAccountBalanceReadSession() : null;
                IAccountBalanceReadService service = accountBalances ?? session.Service;
                OperationActor actor = session == null ? new OperationActor { UserName = SessionContext.CurrentUser, UserRole = SessionContext.CurrentRole } : session.Actor;
                decimal balance = await service.LoadAsync(new AccountBalanceReadRequest(accountCode, beforeDate), actor, token);
                // A result from a superseded generation, a cancelled token or a closed form is
                // dropped without any UI change.
                if (IsDisposed || Disposing || generation != balanceLoadGeneration || token.IsCancellationRequested) return;
                if (!optionsContext() || (session != null && !session.IsCurrent))
                {
                    throw new UnauthorizedAccessException("تغيرت جلسة رصيد السند.");
                }
                // "N2" uses the current culture's grouping, for example 2500 shows as "2,500.00"
                // under a culture that groups with commas.
                SetBalanceState(balance.ToString("N2"), UiTheme.Primary, "رصيد الحساب");
            }
            catch (Exception ex)
            {
                if (IsDisposed || Disposing || generation != balanceLoadGeneration || token.IsCancellationRequested) return;
                // Session loss is treated as unrecoverable in this window, while other errors keep
                // the editor usable and only mark the balance unavailable.
                if (!optionsContext() || ex is UnauthorizedAccessException)
                {
                    receiptOptionsReady = false;
                    SetReceiptOptionsEnabled(false);
                    SetBalanceState("—", UiTheme.MutedText, "تغيرت جلسة السند؛ أعد فتح الشاشة.");
                    return;
                }
                SetBalanceState("غير متاح", UiTheme.Danger, "تعذر تحميل الرصيد؛ أعد اختيار الحساب للمحاولة مجددًا.");
                if (!previewMode) balanceLabel.AccessibleDescription += " " + AppDiagnostics.Log("VoucherBalanceRead", ex);
            }
            finally
            {
                // Clears the field only if it still holds this read's source; the source itself is
                // always disposed.
                if (ReferenceEquals(receiptBalanceCancellation, cancellation)) receiptBalanceCancellation = null;
                cancellation.Dispose();
            }
        }

        // ── حفظ السند ──

        private async Task<int> SaveVoucherAsync()
        {
            if (receiptWriteBusy || voucherPrintLoading) return 0;
            if (!EnsureReceiptHistoryContext() || !receiptOptionsReady)
            {
                receiptOptionsReady = false;
                SetReceiptOptionsEnabled(false);
                statusLabel.Text = ReceiptText("أعد فتح الشاشة لتحميل بيانات السند الحالية.");
                return 0;
            }
            if (string.IsNullOrWhiteSpace(receiptSystemCurrencyCode))
            {
                statusLabel.Text = ReceiptText("عملة النظام غير متاحة؛ أعد تحميل السند قبل الحفظ.");
                return 0;
            }
            if (previewMode) { statusLabel.Text = ReceiptText("المعاينة للعرض فقط؛ لا يمكن حفظ سند تجريبي."); return 0; }
            if (!PermissionService.EnsureAllowed(AppOperation.PostCashVoucher, this)) return 0;
            // A failure to open the recovery record aborts the save, so nothing is posted without
            // a record to recover from.
            if (!InitializeReceiptRecovery()) return 0;
            if (receiptRecovery != null && receiptRecovery.Operation.Pending != null && !receiptRecovery.Operation.CanCorrectRejected)
                return await RunReceiptWriteAsync(() => receiptRecovery.ExecuteAsync(), receiptRecovery.Message);
            Func<Task<int>> write;
            string summary;
            try
            {
                DateTime voucherDateValue;
                if (!AntdDateInput.TryRead(voucherDate, out voucherDateValue)) { statusLabel.Text = ReceiptText("لم يتم الحفظ: تاريخ السند غير صحيح."); voucherDate.Focus(); return 0; }

                decimal localAmount;
                if (!TryReadLocalVoucherAmount(out localAmount))
                {
                    statusLabel.Text = ReceiptText("لم يتم الحفظ: أدخل مبلغًا صالحًا وسعر تحويل أكبر من صفر ضمن النطاق المسموح.");
                    // Focuses the exchange rate when it does not parse or is zero or negative, and
                    // the amount otherwise.
                    decimal parsedRate; if (!decimal.TryParse(exchangeRate.Text, out parsedRate) || parsedRate <= 0m) exchangeRate.Focus(); else amount.Focus();
                    return 0;
                }
                if (localAmount <= 0)
                {
                    statusLabel.Text = ReceiptText("لم يتم الحفظ: مبلغ السند غير صحيح.");
                    amount.Focus();
                    return 0;
                }
                // Shows the normalized local amount, for example 1250.5 rather than the typed
                // text.
                localValue.Text = localAmount.ToString("0.##");

                string partyAccountCode = SelectedAccount(partyAccount);
                string settlementAccountCode = SelectedAccount(settlementAccount);

                if (string.IsNullOrWhiteSpace(partyAccountCode) || string.IsNullOrWhiteSpace(settlementAccountCode))
                {
                    statusLabel.Text = ReceiptText("لم يتم الحفظ: الحسابات المطلوبة غير مكتملة.");
                    if (string.IsNullOrWhiteSpace(partyAccountCode)) partyAccount.Focus();
                    else settlementAccount.Focus();
                    return 0;
                }
                // Party and settlement accounts must differ, compared case-insensitively, because
                // a voucher needs two distinct accounts.
                if (string.Equals(partyAccountCode, settlementAccountCode, StringComparison.OrdinalIgnoreCase))
                {
                    statusLabel.Text = ReceiptText("لم يتم الحفظ: الحسابان متطابقان.");
                    partyAccount.Focus();
                    return 0;
                }
                if (paymentMethod == "Cheque" && (string.IsNullOrWhiteSpace(chequeNumber.Text) || string.IsNullOrWhiteSpace(chequeBank.Text)))
                {
                    statusLabel.Text = ReceiptText("لم يتم الحفظ: بيانات الشيك ناقصة.");
                    if (string.IsNullOrWhiteSpace(chequeNumber.Text)) chequeNumber.Focus();
                    else chequeBank.Focus();
                    return 0;
                }
                // The cheque due date is read only for cheque payments; other methods keep the
                // default value, and the draft passes null instead.
                DateTime chequeDueDate = default(DateTime); if (paymentMethod == "Cheque" && !AntdDateInput.TryRead(chequeDate, out chequeDueDate)) { statusLabel.Text = ReceiptText("لم يتم الحفظ: تاريخ استحقاق الشيك غير صحيح."); chequeDate.Focus(); return 0; }
                string finalNotes = notes.Text.Trim();
                if (paymentMethod == "Cheque")
                {
                    finalNotes += " | شيك رقم: " + chequeNumber.Text + " | البنك: " + chequeBank.Text + " | الاستحقاق: " + chequeDueDate.ToString("yyyy-MM-dd") + " | الحالة: " + chequeStatus.Text;
                }
                else
                {
                    finalNotes += " | طريقة الدفع: " + GetPaymentMethodDisplay(paymentMethod);
                }

                VoucherPostRequest request;
                decimal originalAmount;
                decimal originalRate;
                if (!decimal.TryParse(amount.Text, out originalAmount) || !decimal.TryParse(exchangeRate.Text, out originalRate))
                    throw new InvalidOperationException("مدخلات التحويل الأصلية غير صالحة.");
                VoucherDraftInputs draft = new VoucherDraftInputs(
                    originalAmount,
                    originalRate,
                    currency.Text,
                    paymentMethod,
                    notes.Text,
                    chequeNumber.Text,
                    chequeBank.Text,
                    paymentMethod == "Cheque" ? (DateTime?)chequeDueDate : null,
                    chequeStatus.Text,
                    representative.Text,
                    partyName.Text);
                finalNotes = draft.BuildNotes();
                // Example summary: window title + " - " + party + " - " + local amount, such as "…
                // - Client - 1,250.50".
                string confirmationSummary = Text + " - " + (string.IsNullOrWhiteSpace(partyName.Text) ? partyAccount.Text : partyName.Text.Trim()) + " - " + localAmount.ToString("N2");
                // The request carries the local amount in the system currency. The party name
                // falls back to the party account text when left blank.
                request = new VoucherPostRequest(voucherType, voucherDateValue, string.IsNullOrWhiteSpace(partyName.Text) ? partyAccount.Text : partyName.Text.Trim(), partyAccountCode, localAmount, finalNotes, settlementAccountCode, SelectedCostCenterId(), receiptSystemCurrencyCode);
                // A rejected request restored without draft inputs cannot be corrected while the
                // notes are still the restored text; the user must re-enter them first.
                if (receiptRecovery.Operation.CanCorrectRejected && receiptRecoveryRestoredNotes == notes.Text && receiptRecovery.Operation.Pending.DraftInputs == null) throw new InvalidOperationException("هذا سجل استعادة قديم؛ راجع بيان الدفع وأعد إدخاله قبل تصحيح الطلب. لم يرسل حفظ.");
                // The request and draft are recorded in the recovery record before the write, so
                // an interrupted save can be restored.
                receiptRecovery.Prepare(request, draft); write = () => receiptRecovery.ExecuteAsync(); summary = confirmationSummary;
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrWhiteSpace(receiptRecovery?.Message)) { statusLabel.Text = receiptRecovery.Message; AppDiagnostics.Log("ReceiptRecoveryStatus", ex); }
                else UiTheme.ShowOperationIssue(this, "حفظ السند", ex, statusLabel);
                return 0;
            }
            return await RunReceiptWriteAsync(write, summary);
        }

        /// <summary>
        /// Runs a save with the editor locked and returns the saved id or 0. It records the enabled
        /// state of the editor, history, side and toolbar, cancels history and balance reads, and
        /// treats a non-positive id as failure. The recorded states are restored afterwards only if
        /// the session is still current and ready.
        /// </summary>
        internal async Task<int> RunReceiptWriteAsync(Func<Task<int>> write, string summary, Action refreshHistory = null)
        {
            if (write == null) throw new ArgumentNullException("write");
            if (receiptWriteBusy || voucherPrintLoading) return 0;
            if (!receiptOptionsReady || !EnsureReceiptHistoryContext()) return 0;
            Func<bool> optionsContext = receiptOptionsCurrent;
            Control[] editorControls = new Control[] { voucherEditor, history, Controls.Find("receiptVoucherSide", true).FirstOrDefault(), Controls.Find("receiptVoucherToolbar", true).FirstOrDefault() };
            // Distinct and the null filter cover lookups that found nothing, so the dictionary
            // cannot get duplicate or null keys.
            Dictionary<Control, bool> states = editorControls
                .Where(control => control != null)
                .Distinct()
                .ToDictionary(control => control, control => control.Enabled);
            receiptWriteBusy = true;
            try
            {
                CancelReceiptHistoryRead();
                CancelReceiptBalanceRead();
                balanceLoadGeneration++;
                foreach (Control control in states.Keys)
                {
                    if (IsDisposed || Disposing) return 0;
                    control.Enabled = false;
                }
                if (IsDisposed || Disposing) return 0;
                statusLabel.Text = ReceiptText("جار حفظ السند؛ انتظر اكتمال العملية.");
                if (IsDisposed || Disposing) return 0;
                // The session is checked after locking and before writing, so no write is sent
                // under a stale session.
                if (!optionsContext()) { InvalidateReceiptEditorContext(); return 0; }
                int savedVoucherId;
                try
                {
                    savedVoucherId = await write();
                    if (savedVoucherId <= 0) throw new InvalidOperationException("لم ترجع عملية الحفظ رقم سند صالحًا.");
                }
                catch (Exception ex)
                {
                    if (!IsDisposed && !Disposing)
                    {
                        if (!optionsContext()) { InvalidateReceiptEditorContext(); return 0; }
                        // A recovery message takes precedence over the generic error, because it
                        // says whether the save may still be pending.
                        if (!string.IsNullOrWhiteSpace(receiptRecovery?.Message))
                        {
                            statusLabel.Text = receiptRecovery.Message;
                            if (!previewMode && !VoucherEditorsOwnedQaSelfTests.QuietNotifications)
                            {
                                AppDiagnostics.Log("ReceiptRecoveryStatus", ex);
                            }
                        }
                        else if (!previewMode && !VoucherEditorsOwnedQaSelfTests.QuietNotifications)
                        {
                            UiTheme.ShowOperationIssue(this, "حفظ السند", ex, statusLabel);
                        }
                        else
                        {
                            statusLabel.Text = "تعذر حفظ السند. راجع بيانات السند والحسابات.";
                        }
                    }
                    return 0;
                }
                lastSavedVoucherId = savedVoucherId;
                // The id is kept even if the session changed, since the voucher was saved, but the
                // summary is cleared in that case.
                lastSavedVoucherSummary = optionsContext() ? summary : string.Empty;
                if (!IsDisposed && !Disposing)
                {
                    if (!optionsContext())
                    {
                        InvalidateReceiptEditorContext();
                        return savedVoucherId;
                    }
                    // The return value reports whether the post-save refresh succeeded; a failed
                    // refresh switches the notification to a warning icon.
                    bool refreshedInTransaction = CompleteSavedVoucherPresentation(savedVoucherId, summary, refreshHistory);
                    if (!previewMode && !VoucherEditorsOwnedQaSelfTests.QuietNotifications)
                    {
                        AppNotifications.Show(
                            this,
                            statusLabel.AccessibleDescription,
                            Text,
                            MessageBoxButtons.OK,
                            refreshedInTransaction ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    }
                }
                return savedVoucherId;
            }
            finally
            {
                receiptWriteBusy = false;
                if (!IsDisposed && !Disposing)
                {
                    if (optionsContext() && receiptOptionsReady)
                    {
                        foreach (KeyValuePair<Control, bool> state in states)
                        {
                            if (!state.Key.IsDisposed) state.Key.Enabled = state.Value;
                            else InvalidateReceiptEditorContext();
                        }
                    }
                    ApplyReceiptRecoveryLock();
                }
            }
        }

        /// <summary>
        /// Clears the amount, notes and cheque fields but keeps the party, accounts, date and
        /// method for the next voucher, then refreshes the balance and history. It returns false if
        /// any step throws; the saved id stays valid either way.
        /// </summary>
        private bool CompleteSavedVoucherPresentation(int savedVoucherId, string savedVoucherSummary, Action refreshHistory = null)
        {
            lastSavedVoucherId = savedVoucherId;
            lastSavedVoucherSummary = savedVoucherSummary;
            try
            {
                amount.Clear();
                localValue.Text = "0";
                notes.Clear();
                chequeNumber.Clear();
                chequeBank.Clear();
                voucherNo.Text = GetNextVoucherNumberText();

                if (refreshHistory != null)
                {
                    refreshHistory();
                }

                UpdateBalance();
                statusLabel.Text = ReceiptText("تم حفظ السند رقم ") + savedVoucherId.ToString() + ReceiptText(" وتوليد القيد المحاسبي بنجاح.");
                statusLabel.AccessibleDescription = statusLabel.Text;
                if (refreshHistory == null)
                {
                    // LoadHistory is fire-and-forget, so its failures are reported by
                    // RefreshVoucherHistoryAsync rather than caught here.
                    LoadHistory();
                }
                return true;
            }
            catch (Exception ex)
            {
                statusLabel.Text = ReceiptText("تم حفظ السند رقم ") + savedVoucherId.ToString() + ReceiptText("؛ تعذر تحديث السجل. لا تعِد الحفظ.");
                statusLabel.AccessibleDescription = statusLabel.Text + " أعد فتح الشاشة لتحديث السجل.";
                if (!previewMode) statusLabel.AccessibleDescription += " رمز الدعم: " + AppDiagnostics.Log("ReceiptVoucherPostCommitRefresh", ex);
                return false;
            }
            finally
            {
                // Reasserted in finally because the refreshes can rebind the grid, whose selection
                // events overwrite the captured id and summary.
                lastSavedVoucherId = savedVoucherId;
                lastSavedVoucherSummary = savedVoucherSummary;
            }
        }

        /// <summary>
        /// Parses the amount and rate with the current culture, then leaves the result and range
        /// checks to VoucherAmountCalculator. The output is 0 whenever any step fails.
        /// </summary>
        private bool TryReadLocalVoucherAmount(out decimal localAmount)
        {
            localAmount = 0; decimal amountValue, exchangeRateValue;
            return decimal.TryParse(amount.Text, out amountValue) &&
                decimal.TryParse(exchangeRate.Text, out exchangeRateValue) &&
                VoucherAmountCalculator.TryCalculate(amountValue, exchangeRateValue, out localAmount);
        }

        // ── دوال مساعدة ──

        private string GetPaymentMethodDisplay(string methodName)
        {
            if (string.Equals(methodName, "Cheque", StringComparison.OrdinalIgnoreCase)) return "شيك";
            if (string.Equals(methodName, "Bank", StringComparison.OrdinalIgnoreCase) || string.Equals(methodName, "Transfer", StringComparison.OrdinalIgnoreCase)) return "تحويل";
            return "نقدي";
        }

        /// <summary>
        /// Reads one voucher for printing under a new generation and cancellation source. It throws
        /// OperationCanceledException if cancelled, superseded or the form closed,
        /// UnauthorizedAccessException on session loss, and InvalidOperationException when the
        /// returned document is missing or has another id.
        /// </summary>
        private async Task<VoucherDocumentSnapshot> ReadVoucherPrintDocumentAsync(int voucherId)
        {
            CancelVoucherDocumentRead();
            // Read after CancelVoucherDocumentRead has incremented it, so only a later
            // cancellation can make it mismatch.
            int generation = voucherDocumentGeneration;
            CancellationTokenSource cancellation = voucherDocumentCancellation = new CancellationTokenSource();
            CancellationToken token = cancellation.Token;
            Func<bool> optionsContext = receiptOptionsCurrent;
            try
            {
                if (IsDisposed || Disposing || optionsContext == null || !optionsContext())
                    throw new UnauthorizedAccessException("تغيرت جلسة طباعة السند.");
                VoucherDocumentReadSession session = voucherDocuments == null ? ApplicationServices.CreateVoucherDocumentReadSession() : null;
                IVoucherDocumentReadService readService = voucherDocuments ?? session.Service;
                OperationActor actor = session == null
                    ? new OperationActor { UserName = SessionContext.CurrentUser, UserRole = SessionContext.CurrentRole }
                    : session.Actor;
                VoucherDocumentSnapshot document = await readService.LoadAsync(new VoucherDocumentReadRequest(voucherId), actor, token);
                token.ThrowIfCancellationRequested();
                if (IsDisposed || Disposing || generation != voucherDocumentGeneration)
                    throw new OperationCanceledException("أُغلقت نافذة قراءة السند.", token);
                if (!optionsContext() || (session != null && !session.IsCurrent))
                    throw new UnauthorizedAccessException("تغيرت جلسة طباعة السند.");
                if (document == null || document.VoucherId != voucherId)
                    throw new InvalidOperationException("السند المقروء غير موجود أو لا يطابق طلب الطباعة.");
                return document;
            }
            finally
            {
                if (ReferenceEquals(voucherDocumentCancellation, cancellation)) voucherDocumentCancellation = null;
                cancellation.Dispose();
            }
        }

        private static DataTable CreateVoucherPrintTable(VoucherDocumentSnapshot document)
        {
            if (document == null) throw new ArgumentNullException("document");
            return VoucherTableProjection.Create(new[] { document });
        }

        private static string GetVoucherTypeDisplay(string type)
        {
            return VoucherTableProjection.TypeDisplay(type);
        }

        /// <summary>
        /// Turns the current history row into the print target by parsing the voucher-number column
        /// as an int. Rows with an empty or non-numeric number leave the previous target unchanged.
        /// </summary>
        private void CaptureSelectedHistoryVoucher()
        {
            // Never let a grid selection publish the new account's voucher id to
            // print/save while the previous account's read is still pending.
            if (receiptInitialLoading || receiptHistoryLoading || !EnsureReceiptHistoryContext()) return;
            if (history.CurrentRow == null || history.CurrentRow.IsNewRow) return;
            object value = GetSelectedHistoryValue("رقم السند");
            int voucherId;
            if (value == null || value == DBNull.Value || !int.TryParse(Convert.ToString(value), out voucherId)) return;

            lastSavedVoucherId = voucherId;
            string partyName = Convert.ToString(GetSelectedHistoryValue("الطرف"));
            string amount = Convert.ToString(GetSelectedHistoryValue("المبلغ"));
            // The summary uses the party column, falling back to the window title, plus the raw
            // amount text from the row.
            lastSavedVoucherSummary = (string.IsNullOrWhiteSpace(partyName) ? this.Text : partyName) + " - " + amount;
            statusLabel.Text = ReceiptText("تم تحديد السند رقم ") + lastSavedVoucherId.ToString() + ReceiptText(" من السجل.");
        }

        /// <summary>
        /// Returns null while history loads, on a stale session, with no bound row, or when the
        /// column is absent; a present but empty cell returns DBNull.
        /// </summary>
        private object GetSelectedHistoryValue(string columnName)
        {
            if (receiptHistoryLoading || !EnsureReceiptHistoryContext()) return null;
            if (history.CurrentRow == null || history.CurrentRow.DataBoundItem == null) return null;
            DataRowView rowView = history.CurrentRow.DataBoundItem as DataRowView;
            return rowView != null && rowView.Row.Table.Columns.Contains(columnName) ? rowView[columnName] : null;
        }

        /// <summary>
        /// Passes the last saved id as acceptedId, so a failed refresh tells the user that voucher
        /// was already saved.
        /// </summary>
        private async void LoadHistory()
        {
            if (previewMode) return;
            await RefreshVoucherHistoryAsync(null, lastSavedVoucherId);
        }

        /// <summary>
        /// Reloads the history grid from cancellableRead, then read, then the workspace service, in
        /// that order of preference. Results are dropped if superseded, cancelled or the form
        /// closed, and a stale session clears the editor. The table is bound only when the read
        /// succeeds.
        /// </summary>
        internal async Task RefreshVoucherHistoryAsync(Func<Task<DataTable>> read = null, int acceptedId = 0, Func<CancellationToken, Task<DataTable>> cancellableRead = null)
        {
            CancelReceiptHistoryRead();
            int generation = historyLoadGeneration;
            if (IsDisposed || Disposing || !EnsureReceiptHistoryContext()) return;
            CancellationTokenSource cancellation = receiptHistoryCancellation = new CancellationTokenSource();
            CancellationToken token = cancellation.Token;
            Func<bool> optionsContext = receiptOptionsCurrent;
            receiptHistoryLoading = true;
            DataTable rows = null;
            bool bound = false;
            try
            {
                rows = await (cancellableRead != null ? cancellableRead(token) : read != null ? read() : ReceiptVoucherWorkspaceService.LoadHistoryAsync(voucherType, token));
                if (IsDisposed || Disposing || generation != historyLoadGeneration || token.IsCancellationRequested) return;
                // A stale session here means the rows belong to an old session, so the editor is
                // invalidated instead of binding them.
                if (!optionsContext()) { EnsureReceiptHistoryContext(); return; }
                if (rows == null) throw new InvalidOperationException("Voucher history source returned no table.");
                int preservedId = lastSavedVoucherId;
                string preservedSummary = lastSavedVoucherSummary;
                DataTable previous = history.DataSource as DataTable;
                // Rebinding raises selection events that recapture the print target, so the id and
                // summary are restored afterwards.
                try { history.DataSource = rows; bound = true; }
                finally { lastSavedVoucherId = preservedId; lastSavedVoucherSummary = preservedSummary; }
                if (!ReferenceEquals(previous, rows)) previous?.Dispose();
            }
            catch (Exception ex)
            {
                if (IsDisposed || Disposing || generation != historyLoadGeneration || token.IsCancellationRequested) return;
                if (!optionsContext()) { EnsureReceiptHistoryContext(); return; }
                // With an accepted id the message says the voucher was saved and must not be saved
                // again; otherwise it says the shown rows are unchanged.
                statusLabel.Text = acceptedId > 0 ? "تم حفظ السند رقم " + acceptedId + "؛ تعذر تحديث السجل. لا تعِد الحفظ." : "تعذر تحديث سجل السندات؛ البيانات المعروضة لم تتغير.";
                statusLabel.AccessibleDescription = statusLabel.Text;
                if (!previewMode) statusLabel.AccessibleDescription += " " + AppDiagnostics.Log("VoucherHistoryRead", ex);
            }
            finally
            {
                // A table that never reached the grid is disposed here, so it is not left
                // undisposed.
                if (!bound) rows?.Dispose();
                if (ReferenceEquals(receiptHistoryCancellation, cancellation)) receiptHistoryCancellation = null;
                // Only the current generation lowers the loading flag; a newer read has already
                // taken it over.
                if (generation == historyLoadGeneration) receiptHistoryLoading = false;
                cancellation.Dispose();
            }
        }

        // ── تخطيط الواجهة ──

        private void InitializeComponent()
        {
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;

            Panel header = new Panel { Name = "receiptVoucherHeader", Dock = DockStyle.Top, Height = 80, BackColor = ScreenChrome.HeaderBackground, RightToLeft = RightToLeft.Yes };
            Label title = new Label
            {
                Name = "receiptVoucherScreenTitle",
                Text = Text,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = UiTheme.Background,
                ForeColor = UiTheme.Text,
                Font = AppFonts.Create(16, FontStyle.Bold)
            };
            header.Controls.Add(title);

            Panel side = new Panel { Name = "receiptVoucherSide", Tag = "UiSurface", Dock = DockStyle.Right, Width = 315, Padding = new Padding(14), BackColor = UiTheme.Background, RightToLeft = RightToLeft.Yes };
            side.AutoScroll = false;

            voucherSideContent.Name = "receiptVoucherSideContent";
            voucherSideContent.Tag = "UiSurface";
            voucherSideContent.BackColor = UiTheme.Surface;
            voucherSideContent.Controls.Add(this.BuildChequePanel());
            voucherSideContent.Controls.Add(new Panel { Name = "receiptVoucherSideGap", Dock = DockStyle.Top, Height = 16, BackColor = UiTheme.Background, Visible = false });
            voucherSideContent.Controls.Add(BuildBalancePanel());
            voucherSideViewport.Name = "receiptVoucherSideViewport";
            voucherSideViewport.Dock = DockStyle.Fill;
            voucherSideViewport.AttachContent(voucherSideContent);
            voucherSideViewport.Resize += delegate { UpdateVoucherSideContentHeight(); };
            side.Controls.Add(voucherSideViewport);

            Panel main = new Panel { Name = "receiptVoucherMain", Tag = "UiSurface", Dock = DockStyle.Fill, Padding = new Padding(10), BackColor = UiTheme.Background, RightToLeft = RightToLeft.Yes };

            voucherEditor.SuspendLayout();
            voucherEditor.Name = "receiptVoucherForm";
            voucherEditor.TabIndex = 0;
            voucherEditor.Tag = "UiSurface";
            voucherEditor.Dock = DockStyle.Top;
            voucherEditor.Height = 328;
            voucherEditor.ColumnCount = 4;
            voucherEditor.RowCount = 6;
            voucherEditor.BackColor = UiTheme.Surface;
            voucherEditor.Padding = new Padding(14);
            voucherEditor.RightToLeft = RightToLeft.Yes;
            for (int i = 0; i < 4; i++) voucherEditor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            for (int r = 0; r < 6; r++) voucherEditor.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
            WinFormsShapeAdapter.ApplyCard(voucherEditor);

            // عبّئ القوائم
            branch.Items.Add("الفرع الرئيسي");
            branch.SelectedIndex = 0;

            exchangeRate.Text = "1";
            localValue.Text = "0";
            localValue.ReadOnly = true;
            voucherNo.Text = "جديد";
            voucherNo.Text = GetNextVoucherNumberText();
            voucherNo.ReadOnly = true;
            representative.Items.Add(SessionContext.CurrentUser);
            representative.SelectedIndex = 0;

            // ── ترتيب الحقول في الاتجاه العربي ──
            // البطاقة الأولى (يمين الشاشة في العربية):
            AddCell(voucherEditor, "الفرع", branch, 0, 0);
            AddCell(voucherEditor, "رقم السند", voucherNo, 1, 0);
            AddCell(voucherEditor, "التاريخ", voucherDate, 2, 0);
            AddCell(voucherEditor, "مركز التكلفة", costCenter, 3, 0);

            // البطاقة الثانية:
            AddWideCell(voucherEditor, GetPartyNameLabel(), partyName, 0, 1, 2);
            AddWideCell(voucherEditor, "الحساب المقابل", partyAccount, 2, 1, 2);

            // البطاقة الثالثة:
            AddWideCell(voucherEditor, "المبلغ", amount, 0, 2, 2);
            AddCell(voucherEditor, "القيمة محلي", localValue, 2, 2);
            AddCell(voucherEditor, "سعر التحويل", exchangeRate, 3, 2);

            // البطاقة الرابعة:
            AddCell(voucherEditor, "العملة", currency, 0, 3);
            AddWideCell(voucherEditor, isReceipt ? "يودع في حساب" : "يصرف من حساب", settlementAccount, 1, 3, 2);
            AddCell(voucherEditor, "المندوب", representative, 3, 3);

            // البطاقة الخامسة:
            AddWideCell(voucherEditor, "البيان", notes, 0, 4, 4);

            // بطاقة كاش / شيك / تحويل في الصف السادس
            FlowLayoutPanel methodsBox = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 8, 0, 0) };
            methodsBox.Controls.Add(CreateMethodButton("حوالة", "Transfer", false));
            methodsBox.Controls.Add(CreateMethodButton("شيك", "Cheque", false));
            methodsBox.Controls.Add(CreateMethodButton("كاش", "Cash", true));
            paymentMethodsContainer = methodsBox;
            voucherEditor.Controls.Add(methodsBox, 0, 5);
            voucherEditor.SetColumnSpan(methodsBox, 4);

            voucherEditor.ResumeLayout(true);

            // ── سجل السندات في أسفل الجدول ──
            history.Dock = DockStyle.Fill;
            history.ReadOnly = true;
            history.AllowUserToAddRows = false;
            history.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            history.Name = "receiptVoucherHistory";
            history.TabIndex = 1;
            history.BackgroundColor = UiTheme.Surface;
            history.BorderStyle = BorderStyle.None;
            history.SelectionChanged += delegate { CaptureSelectedHistoryVoucher(); };
            history.CellDoubleClick += delegate { CaptureSelectedHistoryVoucher(); };
            UiTheme.ApplyDataGridQuality(history, "لا توجد بيانات حالياً");

            Label historyTitle = new Label
            {
                Name = "receiptVoucherHistoryTitle",
                Text = "آخر السندات",
                Dock = DockStyle.Top,
                Height = 26,
                TextAlign = ContentAlignment.MiddleRight,
                Font = AppFonts.Create(10, FontStyle.Bold),
                ForeColor = UiTheme.PrimaryDark,
                BackColor = UiTheme.Background
            };

            statusLabel.Name = "receiptVoucherStatus";
            statusLabel.Dock = DockStyle.Bottom;
            statusLabel.Height = 20;
            statusLabel.TextAlign = ContentAlignment.MiddleRight;
            statusLabel.ForeColor = UiTheme.MutedText;
            statusLabel.BackColor = UiTheme.Background;

            voucherContentHost.Name = "receiptVoucherContentHost";
            voucherContentHost.Tag = "UiSurface";
            voucherContentHost.Dock = DockStyle.Top;
            voucherContentHost.Controls.Add(history);
            voucherContentHost.Controls.Add(historyTitle);
            voucherContentHost.Controls.Add(voucherEditor);
            voucherContentViewport.Name = "receiptVoucherContentViewport";
            voucherContentViewport.Tag = "UiSurface";
            voucherContentViewport.Dock = DockStyle.Fill;
            voucherContentViewport.AutoScroll = true;
            voucherContentViewport.AttachContent(voucherContentHost);
            voucherContentViewport.Resize += delegate { UpdateVoucherContentHeight(); };
            main.Controls.Add(voucherContentViewport);
            main.Controls.Add(statusLabel);

            Controls.Add(main);
            Controls.Add(side);
            Controls.Add(header);
            Controls.Add(BuildBottomToolbar());

            // تفاعل التحديث الحي
            amount.TextChanged += delegate { UpdateLocalValue(); };
            exchangeRate.TextChanged += delegate { UpdateLocalValue(); };
            partyAccount.SelectedIndexChanged += delegate { UpdateBalance(); };
            voucherDate.ValueChanged += delegate { UpdateBalance(); };
            voucherDate.TextChanged += delegate { UpdateBalance(); };

            SetPaymentMethod("Cash", methodsBox);
        }

        /// <summary>
        /// Opens the recovery record once per editor and restores any pending draft into the
        /// fields. It returns true without opening one in preview, without posting permission, or
        /// when already open. It returns false after reporting a failure, which SaveVoucherAsync
        /// treats as a refusal.
        /// </summary>
        private bool InitializeReceiptRecovery()
        {
            if (previewMode || !PermissionService.CanExecute(AppOperation.PostCashVoucher) || receiptRecovery != null) return true;
            try
            {
                receiptRecovery = VoucherEditorRecovery.OpenForEditor(voucherType, () => !IsDisposed && !Disposing);
                RestoreReceiptRecovery();
                return true;
            }
            catch (Exception ex) { statusLabel.Text = ReceiptText("تعذر فتح سجل استعادة السند؛ لم يرسل حفظ. أغلق الشاشة الأخرى للسند ثم أعد المحاولة."); UiTheme.ShowOperationIssue(this, "استعادة السند", ex); return false; }
        }
        /// <summary>
        /// Disposes the record and clears the restored-notes marker, so a later record starts
        /// without it.
        /// </summary>
        private void ReleaseReceiptRecovery() { if (receiptRecovery != null) receiptRecovery.Dispose(); receiptRecovery = null; receiptRecoveryRestoredNotes = null; }
        /// <summary>
        /// Notes text restored from a pending request that had no draft inputs; SaveVoucherAsync
        /// compares it to detect unchanged notes.
        /// </summary>
        private string receiptRecoveryRestoredNotes;
        /// <summary>
        /// Refills the editor from a pending request: its date, party and local amount at rate 1 in
        /// the system currency. When draft inputs exist they replace these with the original
        /// amount, rate, currency, notes, method, cheque data and representative. Missing combo
        /// entries are added so they can be selected.
        /// </summary>
        internal void RestoreReceiptRecovery() {
            VoucherPostRequest request = receiptRecovery == null ? null : receiptRecovery.Operation.Pending == null ? null : receiptRecovery.Operation.Pending.Request;
            if (request != null) {
                AntdDateInput.SetDate(voucherDate, request.Date);
                partyName.Text = request.PartyName ?? "";
                // The request amount is already in the system currency, so the rate is set to 1
                // and the amount copied into both fields.
                exchangeRate.Text = "1"; amount.Text = localValue.Text = request.Amount.ToString("0.##");
                amount.AccessibleDescription = localValue.AccessibleDescription = "مبلغ الطلب المحفوظ بعملته: " + request.ExpectedSystemCurrencyCode;
                VoucherDraftInputs d = receiptRecovery.Operation.Pending.DraftInputs;
                if (d != null) {
                    partyName.Text = d.PartyName ?? "";
                    amount.Text = d.OriginalAmount.ToString();
                    exchangeRate.Text = d.ExchangeRate.ToString();
                    amount.AccessibleDescription = "المبلغ الأصلي بعملة: " + d.CurrencyCode;
                    localValue.AccessibleDescription = "المبلغ المحلي الثابت بعملة: " + request.ExpectedSystemCurrencyCode;
                    if (!currency.Items.Contains(d.CurrencyCode)) currency.Items.Add(d.CurrencyCode);
                    currency.SelectedItem = d.CurrencyCode;
                    notes.Text = d.Notes ?? "";
                    SetPaymentMethod(d.PaymentMethod, paymentMethodsContainer);
                    chequeNumber.Text = d.ChequeNumber ?? ""; chequeBank.Text = d.ChequeBank ?? "";
                    if (d.ChequeDate.HasValue) AntdDateInput.SetDate(chequeDate, d.ChequeDate.Value);
                    chequeStatus.Text = d.ChequeStatus ?? "";
                    if (d.Representative != null) { if (!representative.Items.Contains(d.Representative)) representative.Items.Add(d.Representative); representative.SelectedItem = d.Representative; }
                    receiptRecoveryRestoredNotes = null;
                } else { notes.Text = request.Notes ?? ""; receiptRecoveryRestoredNotes = notes.Text; }
                VoucherEditorRecovery.SelectAccount(partyAccount, request.AccountCode); VoucherEditorRecovery.SelectAccount(settlementAccount, request.CashAccountCode);
                if (request.CostCenterId.HasValue) {
                    // The cost centre is matched by its "id - " prefix; when no item matches, a
                    // placeholder entry with that id is added so the selection survives.
                    object found = costCenter.Items.Cast<object>().FirstOrDefault(item => Convert.ToString(item).StartsWith(request.CostCenterId.Value + " - ", StringComparison.Ordinal));
                    if (found == null) { found = request.CostCenterId.Value + " - مركز مستعاد"; costCenter.Items.Add(found); }
                    costCenter.SelectedItem = found;
                } else if (costCenter.Items.Count > 0) costCenter.SelectedIndex = 0;
            }
            ApplyReceiptRecoveryLock();
        }
        /// <summary>
        /// Without a recovery record it does nothing. Otherwise the editor and side column are
        /// enabled only when the session is current, options are ready, no write runs and the
        /// record is editable. History also stays enabled on a mismatch. Cashier print is allowed
        /// only without a pending operation, and the record's message is shown only while the
        /// session is current.
        /// </summary>
        internal void ApplyReceiptRecoveryLock() { if (receiptRecovery == null) return; bool current = receiptOptionsCurrent != null && receiptOptionsCurrent(), editable = current && receiptOptionsReady && !receiptWriteBusy && receiptRecovery.Editable; voucherEditor.Enabled = editable; history.Enabled = current && receiptOptionsReady && !receiptWriteBusy && (receiptRecovery.Editable || receiptRecovery.Mismatch); foreach (Control c in Controls.Find("receiptVoucherSide", true)) c.Enabled = editable; if (current) { foreach (Control c in Controls.Find("receiptVoucherAction_Print_طباعة كاشير", true)) c.Enabled = receiptOptionsReady && !receiptWriteBusy && receiptRecovery.Operation.Pending == null; if (receiptRecovery.Message != null) { statusLabel.Text = receiptRecovery.Message; statusLabel.AccessibleDescription = statusLabel.Text; } } }
        /// <summary>
        /// Swaps in a different recovery record, releasing the current one, and restores its
        /// pending draft into the editor.
        /// </summary>
        internal void AttachReceiptRecovery(VoucherEditorRecovery recovery) { ReleaseReceiptRecovery(); receiptRecovery = recovery; RestoreReceiptRecovery(); }
    }
}
