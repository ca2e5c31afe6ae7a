/*
 * Builds a dialog that lets the operator return lots from one completed sales invoice and issue a
 * commercial return through CommercialSalesReturnService. Each submission is saved as a pending
 * attempt first, so an unconfirmed outcome can be retried with the same request. On Load,
 * InitializeReturnRecovery records the connection string, user, role and session revision and
 * opens a pending store for the invoice. LoadLots then binds the returnable lots and, if a saved
 * attempt exists, projects it back into the grid in retry mode. ReturnRecoveryCurrent is rechecked
 * around store and service calls, and a mismatch or a session change disables the form. Preview
 * mode skips all of this and shows sample rows instead.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using AntdUI;
using Button = AntdUI.Button;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;

namespace telvitia
{
    /// <summary>Dedicated UI for an immutable commercial sales return from completed sales. It never edits the original invoice or a fiscal document.</summary>
    internal sealed class CommercialSalesReturnForm : Form
    {
        /// <summary>
        /// Invoice whose lots are listed. It is also handed to the history dialog and to the
        /// pending store, so saved attempts are kept per invoice.
        /// </summary>
        private readonly Guid invoiceId;
        /// <summary>
        /// Wraps the reason text box. It is created in the constructor because it needs the reason
        /// field, which the field initializers have already built by then.
        /// </summary>
        private readonly AntdUI.Panel reasonFrame;
        /// <summary>
        /// When true, no store, read service or issue call is made; the grid holds sample rows and
        /// Issue only writes a status message.
        /// </summary>
        private readonly bool previewMode;
        /// <summary>
        /// Decides whether Present translates text and whether labels, grid, actions and the refund
        /// selector align left-to-right; otherwise the Arabic strings are shown unchanged in
        /// right-to-left layout.
        /// </summary>
        private readonly bool presentationLeftToRight;
        /// <summary>
        /// Non-null means retry mode: grid, reason and refund method are locked, and Issue resends
        /// this request unchanged instead of building a new one.
        /// </summary>
        private CommercialSalesReturnRequest pendingRequest;
        /// <summary>
        /// Business date of the pending attempt, copied when an attempt is loaded from the store or
        /// saved.
        /// </summary>
        private DateTime pendingBusinessDateUtc;
        /// <summary>
        /// Invoice payment origin, used only for the refund split hint. It is null when reading it
        /// failed, and UpdateRefundSplitHint then does nothing.
        /// </summary>
        private AccountingService.CommercialReturnPaymentOrigin refundSplitOrigin;
        /// <summary>
        /// Pending store for this invoice and context. It is disposed and nulled on invalidation,
        /// on failed initialization and when the form is disposed.
        /// </summary>
        private CommercialReturnPendingStore returnPendingStore;
        private CommercialReturnPendingAttempt returnPendingAttempt;
        /// <summary>
        /// Connection string, user and role captured at initialization; ReturnRecoveryCurrent
        /// compares the live session against these values.
        /// </summary>
        private string returnSource, returnOwner, returnRole;
        /// <summary>
        /// Session revision captured with them; it is also passed to
        /// CommercialSalesReturnService.Issue.
        /// </summary>
        private long returnSessionRevision;

        /// <summary>
        /// Opens in live mode, taking the presentation direction from the active UI language.
        /// </summary>
        internal CommercialSalesReturnForm(Guid originalInvoiceId) : this(originalInvoiceId, false, UiLanguageCatalog.IsEnglishActive)
        {
        }
        internal CommercialSalesReturnForm(Guid originalInvoiceId, bool previewMode) : this(originalInvoiceId, previewMode, UiLanguageCatalog.IsEnglishActive)
        {
        }
        /// <summary>
        /// Layout is built before the theme and presentation are applied, because both restyle
        /// controls that BuildLayout creates. The grid and header handlers reapply direction and
        /// header layout after rebinding or resizing, since the theme and the data binding can
        /// reset them. Recovery is wired before Load, so the session subscription exists before any
        /// lots are read.
        /// </summary>
        internal CommercialSalesReturnForm(Guid originalInvoiceId, bool previewMode, bool presentationLeftToRight)
        {
            invoiceId = originalInvoiceId;
            this.previewMode = previewMode;
            this.presentationLeftToRight = presentationLeftToRight;
            reasonFrame = DesktopComponents.NativeTextFrame(reason, "commercialReturnReasonFrame");
            Text = Present("إشعار مرتجع تجاري");
            Name = "CommercialSalesReturnForm";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(760, 560);
            Size = new Size(1050, 670);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            Font = AppFonts.Create(9.5f);
            BuildLayout();
            UiTheme.Apply(this);
            ApplyVisualTheme();
            ApplyPresentation();
            grid.DataBindingComplete += (sender, args) => ApplyGridDirection();
            grid.SizeChanged += (sender, args) => ApplyGridDirection();
            titlePanel.Resize += (sender, args) => LayoutHeader();
            LayoutHeader();
            ConfigureReturnRecovery();
            if (!previewMode)
            {
                // Lots load only when InitializeReturnRecovery succeeded, so the grid is never
                // editable without a working pending store.
                Load += (sender, args) => { if (InitializeReturnRecovery()) LoadLots(); };
            }
            else
            {
                // Preview fills the grid at once and never opens the store or reads the invoice.
                PopulatePreviewData();
            }
        }

        /// <summary>
        /// Returns the Arabic text unchanged for right-to-left presentation, or its
        /// UiLanguageCatalog translation for left-to-right. This form's user-facing strings go
        /// through here before display.
        /// </summary>
        private string Present(string arabicText) { return presentationLeftToRight ? UiLanguageCatalog.Translate(arabicText) : arabicText; }
        private readonly DataGridView grid = new DataGridView();
        private readonly TextBox reason = new TextBox();
        /// <summary>
        /// Items follow the order of CommercialReturnPresentation.RefundMethods. The selected index
        /// is used directly as an index into that list, so the two must stay aligned.
        /// </summary>
        private readonly Select refund = DesktopComponents.Select("commercialReturnRefund", "طريقة الاسترداد");
        /// <summary>
        /// Disabled until LoadLots finds rows and the user holds the IssueCommercialSalesReturn
        /// permission. In retry mode its text changes to a resend label.
        /// </summary>
        private readonly Button issue = DesktopComponents.Action("issueCommercialReturn", "اعتماد الإشعار", AppIcon.Confirm);
        private readonly Button history = DesktopComponents.Action("commercialReturnHistory", "سجل الإشعارات", AppIcon.Report);
        private readonly Button quarantine = DesktopComponents.Action("commercialReturnQuarantine", "إدارة الحجر", AppIcon.Compliance);
        private readonly Button cancel = DesktopComponents.Action("cancelCommercialReturn", "إلغاء", AppIcon.Close);
        private readonly Label status = new Label();
        private readonly Panel titlePanel = new Panel { Name = "commercialReturnHeader" };
        private readonly TableLayoutPanel editor = new TableLayoutPanel { Name = "commercialReturnEditor" };
        private readonly AntdUI.Panel gridCard = DesktopComponents.Card("commercialReturnGridCard");
        private readonly Label gridHeading = new Label { Name = "commercialReturnGridHeading", Text = "دفعات الفاتورة المتاحة للإرجاع" };
        private readonly Label title = new Label { Name = "commercialReturnTitle" };
        private readonly Label help = new Label { Name = "commercialReturnHelp" };
        private readonly Label reasonLabel = new Label { Name = "commercialReturnReasonLabel" };
        private readonly Label refundLabel = new Label { Name = "commercialReturnRefundLabel" };
        private readonly Panel footer = new Panel { Name = "commercialReturnFooter" };
        private readonly FlowLayoutPanel actions = new FlowLayoutPanel { Name = "commercialReturnActions" };
        /// <summary>
        /// Guards Issue. When TryEnter reports false the click is ignored, and Exit in the finally
        /// block releases the gate on every path out of Issue.
        /// </summary>
        private readonly CommercialReturnSubmissionGate submissionGate = new CommercialReturnSubmissionGate();
        /// <summary>
        /// Starts true, so ReturnRecoveryCurrent is false until InitializeReturnRecovery succeeds.
        /// Invalidation and a failed initialization set it back to true.
        /// </summary>
        private bool returnRecoveryBlocked = true;

        private void BuildLayout()
        {
            titlePanel.Dock = DockStyle.Top;
            titlePanel.Height = 96;
            titlePanel.Padding = new Padding(22, 12, 22, 10);
            title.Dock = DockStyle.Top;
            title.Height = 34;
            title.Text = Present("إشعار مرتجع تجاري");
            title.TextAlign = ContentAlignment.MiddleRight;
            title.Font = AppFonts.Create(16f, FontStyle.Bold);
            help.Dock = DockStyle.Fill;
            help.Text = Present("أدخل كمية كل دفعة وحدد طريقة الاسترداد، ثم راجع الإشعار قبل الاعتماد.");
            help.TextAlign = ContentAlignment.MiddleRight;
            // help (Fill) is added before title (Top). Docking places later-added controls first,
            // so title takes the top strip and help fills the rest.
            titlePanel.Controls.Add(help);
            titlePanel.Controls.Add(title);

            editor.Dock = DockStyle.Top;
            editor.Height = 112;
            editor.ColumnCount = 2;
            editor.RowCount = 2;
            editor.Padding = new Padding(18, 8, 18, 8);
            editor.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            editor.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            editor.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            ConfigureFieldLabel(reasonLabel, "سبب المرتجع");
            editor.Controls.Add(reasonLabel, 0, 0);
            reason.Name = "commercialReturnReason";
            reason.AccessibleName = "سبب المرتجع";
            reason.Dock = DockStyle.None;
            // Caps the reason at 500 characters; BuildRequest trims it and rejects blank or
            // whitespace-only text.
            reason.MaxLength = 500;
            reasonFrame.Dock = DockStyle.None;
            reasonFrame.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            reasonFrame.Height = 44;
            reasonFrame.Margin = new Padding(4, 0, 4, 0);
            // Recomputes content direction as the text changes, so mixed Arabic and Latin input is
            // aligned by the current presentation.
            reason.TextChanged += (sender, args) => UiDirection.ApplyContentDirection(reason, presentationLeftToRight);
            editor.Controls.Add(reasonFrame, 1, 0);
            ConfigureFieldLabel(refundLabel, "طريقة الاسترداد");
            editor.Controls.Add(refundLabel, 0, 1);
            foreach (var choice in CommercialReturnPresentation.RefundMethods) refund.Items.Add(Present(choice.Label));
            // Starts on the first refund method. ApplyPresentation keeps the index, and
            // RestorePendingReturnView may replace it with the saved method.
            refund.SelectedIndex = 0;
            refund.Dock = DockStyle.None;
            refund.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            refund.Margin = new Padding(4);
            refund.Size = new Size(260, 44);
            editor.Controls.Add(refund, 1, 1);
            // Changing the method rewrites the status line with the matching split hint; see
            // UpdateRefundSplitHint for when this is skipped.
            refund.SelectedIndexChanged += (sender, args) => UpdateRefundSplitHint();

            grid.Name = "commercialReturnLotsGrid";
            grid.AccessibleName = "دفعات المرتجع المتاحة";
            // Tag marks the grid so the shared theme keeps the direction this form sets in
            // ApplyGridDirection.
            grid.Tag = UiTheme.PreserveLocalizedGridDirection;
            grid.Dock = DockStyle.Fill;
            // Rows come only from the bound lots table; the operator edits quantities and
            // dispositions but cannot add or remove lots.
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.RowHeadersVisible = false;
            grid.RightToLeft = RightToLeft.Yes;
            gridCard.Dock = DockStyle.Fill;
            gridCard.Padding = new Padding(14);
            gridCard.Controls.Add(grid);
            gridHeading.Dock = DockStyle.Top;
            gridHeading.Height = 34;
            gridHeading.TextAlign = ContentAlignment.MiddleRight;
            gridHeading.Font = AppFonts.Create(10.5f, FontStyle.Bold);
            gridHeading.AccessibleName = "قسم دفعات الفاتورة المتاحة للإرجاع";
            gridCard.Controls.Add(gridHeading);

            footer.Dock = DockStyle.Bottom;
            footer.Height = 64;
            footer.Controls.Add(actions);
            actions.Dock = DockStyle.Fill;
            actions.Padding = new Padding(12, 10, 12, 0);
            actions.WrapContents = false;
            actions.AutoScroll = false;
            issue.AccessibleName = "اعتماد إشعار المرتجع";
            issue.Size = new Size(164, 44);
            issue.Enabled = false;
            issue.Click += (sender, args) => Issue();
            actions.Controls.Add(issue);
            history.AccessibleName = "سجل إشعارات المرتجع";
            history.Size = new Size(148, 44);
            history.AccessibleDescription = "يعرض ويطبع الإشعارات الدائنة السابقة لهذه الفاتورة.";
            history.Click += (sender, args) =>
            {
                // History opens for the same invoice and inherits preview mode. It is available
                // even in retry mode, where the operator is told to check it before resending.
                using (var form = new CommercialSalesReturnHistoryForm(invoiceId, previewMode)) form.ShowDialog(this);
            };
            actions.Controls.Add(history);
            quarantine.AccessibleName = "إدارة مخزون الحجر";
            quarantine.Size = new Size(140, 44);
            quarantine.AccessibleDescription = "يعرض الكميات المحجورة المعلقة لاعتماد الإفراج أو الإتلاف.";
            // Quarantine resolution is always clickable in preview; in live mode it needs the
            // ResolveCommercialReturnQuarantine permission.
            quarantine.Enabled = previewMode || PermissionService.CanExecute(AppOperation.ResolveCommercialReturnQuarantine);
            quarantine.Click += (sender, args) =>
            {
                using (var form = new QuarantineResolutionForm(previewMode)) form.ShowDialog(this);
            };
            actions.Controls.Add(quarantine);
            cancel.AccessibleName = "إلغاء إشعار المرتجع";
            cancel.Size = new Size(104, 44);
            // Cancel only closes the form; a saved pending attempt stays in the store and is
            // restored next time.
            cancel.Click += (sender, args) => Close();
            actions.Controls.Add(cancel);

            status.Name = "commercialReturnStatus";
            status.AccessibleRole = AccessibleRole.StatusBar;
            status.Dock = DockStyle.Bottom;
            status.Height = 42;
            status.Padding = new Padding(20, 4, 20, 4);
            status.TextAlign = ContentAlignment.MiddleRight;
            // Controls are added from innermost to outermost. gridCard (Fill) goes first, so the
            // header, editor, footer and status are docked around it, and it takes the remaining
            // space.
            Controls.Add(gridCard);
            Controls.Add(status);
            Controls.Add(footer);
            Controls.Add(editor);
            Controls.Add(titlePanel);
        }
        /// <summary>
        /// Sets a bold, surface-coloured field label whose alignment follows the presentation
        /// direction; ApplyPresentation calls it again to relabel.
        /// </summary>
        private void ConfigureFieldLabel(Label label, string text)
        {
            label.Text = Present(text);
            label.Dock = DockStyle.Fill;
            label.BackColor = UiTheme.Surface;
            label.ForeColor = UiTheme.Text;
            label.TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            label.Font = AppFonts.Create(9.5f, FontStyle.Bold);
        }
        /// <summary>
        /// Re-translates every caption and accessible name for the current direction and then
        /// realigns the controls. Rebuilding the refund items clears the selection, so the old
        /// index is saved first and clamped back. For example, a prior index of -1 becomes 0. An
        /// index of 3 with only two methods becomes 1.
        /// </summary>
        private void ApplyPresentation()
        {
            Text = Present("إشعار مرتجع تجاري");
            title.Text = Text;
            help.Text = Present("أدخل كمية كل دفعة وحدد طريقة الاسترداد، ثم راجع الإشعار قبل الاعتماد.");
            gridHeading.Text = Present("دفعات الفاتورة المتاحة للإرجاع");
            ConfigureFieldLabel(reasonLabel, "سبب المرتجع");
            ConfigureFieldLabel(refundLabel, "طريقة الاسترداد");
            reason.AccessibleName = Present("سبب المرتجع");
            refund.AccessibleName = Present("طريقة الاسترداد");
            issue.Text = Present("اعتماد الإشعار");
            issue.AccessibleName = Present("اعتماد إشعار المرتجع");
            history.Text = Present("سجل الإشعارات");
            history.AccessibleName = Present("سجل إشعارات المرتجع");
            quarantine.Text = Present("إدارة الحجر");
            quarantine.AccessibleName = Present("إدارة مخزون الحجر");
            cancel.Text = Present("إلغاء");
            cancel.AccessibleName = Present("إلغاء إشعار المرتجع");
            // Cleared here; SetReturnRecoveryStatus later sets the accessible name to the status
            // text.
            status.AccessibleName = null;
            grid.AccessibleName = Present("دفعات المرتجع المتاحة");
            gridHeading.AccessibleName = Present("قسم دفعات الفاتورة المتاحة للإرجاع");
            int index = Math.Max(0, refund.SelectedIndex);
            refund.Items.Clear();
            foreach (var choice in CommercialReturnPresentation.RefundMethods) refund.Items.Add(Present(choice.Label));
            refund.SelectedIndex = Math.Min(index, refund.Items.Count - 1);
            UiDirection.Apply(this, presentationLeftToRight);
            UiTheme.ApplyStatusStripPresentation(this, presentationLeftToRight);
            UiDirection.ApplyContentDirection(reason, presentationLeftToRight);
            refund.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            refund.TextAlign = presentationLeftToRight ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            ApplyGridDirection();
            // The action row itself stays left-to-right, and the order of the buttons is set by
            // FlowDirection instead, so the two settings do not reverse each other.
            actions.RightToLeft = RightToLeft.No;
            actions.FlowDirection = presentationLeftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            title.TextAlign = help.TextAlign = gridHeading.TextAlign = status.TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
        }
        /// <summary>
        /// Builds an in-memory table with English column names, which ApplyGridDirection maps to
        /// localized headers. Every column is read-only, and issue stays disabled.
        /// </summary>
        private void PopulatePreviewData()
        {
            var table = new DataTable();
            table.Columns.Add("Medicine", typeof(string));
            table.Columns.Add("Batch", typeof(string));
            table.Columns.Add("Available", typeof(string));
            table.Columns.Add("ReturnQuantity", typeof(string));
            table.Columns.Add("Disposition", typeof(string));
            table.Rows.Add("باراسيتامول 500 mg", "B-2026-17", "12.500", "1.000", Present("إعادة للمخزون"));
            table.Rows.Add("Amoxicillin 250 mg", "A-250-09", "6.000", "0.000", Present("حجر مؤقت"));
            grid.DataSource = table;
            var headers = new[] { "الصنف", "الدفعة", "المتاح", "كمية المرتجع", "الحالة" };
            for (int i = 0; i < Math.Min(grid.Columns.Count, headers.Length); i++) grid.Columns[i].HeaderText = Present(headers[i]);
            foreach (DataGridViewColumn column in grid.Columns) column.ReadOnly = true;
            reason.Text = "عبوة غير مفتوحة — Batch 500 mg";
            issue.Enabled = false;
            status.Text = Present("معاينة واجهة المرتجع؛ لم تُقرأ فاتورة ولم يُعتمد إشعار.");
            ApplyGridDirection();
        }
        /// <summary>
        /// Reapplied after each data binding and resize because the grid can reset its headers and
        /// alignment. Known column names, both the English preview names and the disposition combo
        /// column, get localized headers. Other names pass through Present unchanged.
        /// </summary>
        private void ApplyGridDirection()
        {
            grid.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            grid.ColumnHeadersDefaultCellStyle.Alignment            = presentationLeftToRight ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight;
            grid.DefaultCellStyle.Alignment                         = presentationLeftToRight ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight;
            foreach (DataGridViewColumn column in grid.Columns)
            {
                string text = column.Name;
                switch (column.Name)
                {
                    case "Medicine": text = "الصنف"; break;
                    case "Batch": text = "الدفعة"; break;
                    case "Available": text = "المتاح"; break;
                    case "ReturnQuantity": text = "كمية المرتجع"; break;
                    case "Disposition":
                    case "الحالة_اختيار": text = "الحالة"; break;
                }
                column.HeaderText = Present(text);
                // Keys stay in the data for BuildRequest and RestorePendingReturnView but are
                // hidden from the operator.
                if (column.Name == "LineId" || column.Name == "AllocationId") column.Visible = false;
            }
        }
        /// <summary>
        /// Sets form colours and footer styling. A status strip added by the shared theme under the
        /// name __UiStatusStrip is moved to the last child index, so it docks before everything
        /// else at the outermost edge.
        /// </summary>
        private void ApplyVisualTheme()
        {
            var statusStrip = Controls["__UiStatusStrip"];
            if (statusStrip != null) Controls.SetChildIndex(statusStrip, Controls.Count - 1);
            titlePanel.BackColor = UiTheme.Background;
            // Within the header, only the title label gets the main text colour; the help text is
            // muted.
            foreach (Control control in titlePanel.Controls) { control.BackColor = UiTheme.Background; control.ForeColor = control.Name == "commercialReturnTitle" ? UiTheme.Text : UiTheme.MutedText; }
            editor.BackColor = UiTheme.Surface;
            foreach (Control control in editor.Controls) { if (control is Label) { control.BackColor = UiTheme.Surface; control.ForeColor = UiTheme.Text; } }
            gridCard.BackColor = UiTheme.Surface;
            gridHeading.BackColor = UiTheme.Surface; gridHeading.ForeColor = UiTheme.Text;
            status.BackColor = UiTheme.Background; status.ForeColor = UiTheme.MutedText;
            footer.BackColor = UiTheme.Background; actions.BackColor = UiTheme.Background;
            // Also sets the text the shared grid styling shows when the invoice has no returnable
            // lots.
            UiTheme.ApplyDataGridQuality(grid, "لا توجد دفعات متاحة للإرجاع من هذه الفاتورة");
            DesktopComponents.StyleNativeTextFrame(reasonFrame, reason);
            AntdThemeAdapter.Apply(refund); AntdThemeAdapter.Apply(gridCard);
            UiDirection.Apply(actions);
            actions.RightToLeft = RightToLeft.No;
            actions.FlowDirection = UiDirection.IsLeftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            foreach (Button button in new[] { issue, history, quarantine, cancel }) DesktopComponents.StyleOutlinedFooterAction(button);
        }
        private void LayoutHeader() => ScreenChrome.Relayout(titlePanel);
        /// <summary>
        /// Reads the lots through ReturnLotsLoader when set, otherwise through
        /// CommercialSalesReturnReadService. Recovery is checked before and after the read, so a
        /// session change during the call discards the result. Afterwards it hides the key columns,
        /// makes only the quantity column editable, and replaces the text disposition column with a
        /// combo. Each row defaults to Restock, and any saved pending attempt is then applied.
        /// </summary>
        private void LoadLots()
        {
            if (previewMode) { status.Text = Present("المعاينة للعرض فقط؛ لم تُقرأ دفعات الفاتورة."); return; }
            try
            {
                EnsureReturnRecoveryCurrent();
                grid.DataSource = ReturnLotsLoader == null ? CommercialSalesReturnReadService.LoadReturnableLots(invoiceId) : ReturnLotsLoader(invoiceId);
                EnsureReturnRecoveryCurrent();
                // Indexing by name throws if the loaded table lacks one of these columns; the
                // catch below then disables issuing.
                foreach (string column in new[] { "LineId", "AllocationId", "BaseUnitsPerUnit" }) grid.Columns[column].Visible = false;
                foreach (DataGridViewColumn column in grid.Columns) column.ReadOnly = true;
                grid.Columns["كمية المرتجع"].ReadOnly = false;
                // Quantities are displayed with three decimals, although the status text asks for
                // whole numbers.
                grid.Columns["كمية المرتجع"].DefaultCellStyle.Format = "N3";
                grid.Columns.Remove("الحالة");
                // The combo stores the disposition Code as its value, which BuildRequest parses
                // into CommercialReturnDisposition; Label is only what the operator sees.
                var disposition = new DataGridViewComboBoxColumn
                {
                    Name = "الحالة_اختيار",
                    HeaderText = Present("الحالة"),
                    DataSource = CreateDispositionChoices(),
                    DisplayMember = "Label",
                    ValueMember = "Code"
                };
                grid.Columns.Add(disposition);
                foreach (DataGridViewRow row in grid.Rows) row.Cells["الحالة_اختيار"].Value = nameof(CommercialReturnDisposition.Restock);
                ApplyGridDirection();
                // A failed payment-origin read is tolerated: the hint is left out and the lots
                // stay usable.
                try { refundSplitOrigin = CommercialSalesReturnRepository.ReadPaymentOriginForDisplay(invoiceId); }
                catch { refundSplitOrigin = null; }
                status.Text = Present("كميات الدفعات بوحدة المخزون الأساسية؛ الوحدة الأصلية للفاتورة موضحة. أدخل أعدادًا صحيحة، وصفر لاستبعاد الدفعة.") + " " + RefundSplitHintText();
                issue.Enabled = grid.Rows.Count > 0 && PermissionService.CanExecute(AppOperation.IssueCommercialSalesReturn);
                // Runs last so a saved attempt overrides the defaults just set. If it throws, the
                // catch below disables issuing.
                RestorePendingReturnView();
            }
            catch (Exception exception)
            { issue.Enabled = false; status.Text = Present("تعذر تحميل دفعات الفاتورة. تحقق من الاتصال ثم أعد فتح الشاشة."); UiTheme.ShowOperationIssue(this, Present("تحميل دفعات المرتجع"), exception, presentationLeftToRight); }
        }
        /// <summary>
        /// Rebuilt for each load so labels follow the current presentation while codes stay fixed.
        /// </summary>
        private CommercialReturnChoice[] CreateDispositionChoices() => CommercialReturnPresentation.Dispositions.Select(choice => new CommercialReturnChoice(choice.Code, Present(choice.Label))).ToArray();
        /// <summary>
        /// Maps the selected refund method to its hint for the current payment origin. It returns
        /// an empty string when nothing valid is selected, for example index -1.
        /// </summary>
        private string RefundSplitHintText()
        {
            var method = refund.SelectedIndex >= 0 && refund.SelectedIndex < CommercialReturnPresentation.RefundMethods.Count ? CommercialReturnPresentation.RefundMethods[refund.SelectedIndex] : null;
            return method == null ? string.Empty : Present(CommercialReturnPresentation.RefundSplitHint(method.Code, refundSplitOrigin));
        }
        private void UpdateRefundSplitHint()
        {
            // Skipped in preview, when the payment origin is unknown, or while the form is being
            // torn down, so a late selection change never touches a disposed label.
            if (previewMode || refundSplitOrigin == null || IsDisposed || Disposing) return;
            string hint = RefundSplitHintText();
            if (hint.Length > 0) status.Text = hint;
        }
        /// <summary>
        /// Runs one submission. With no pending attempt it builds a request, asks for confirmation
        /// and saves the attempt before any service call. With a pending attempt it resends the
        /// saved one as is. The flags record whether controls were locked, whether the service
        /// answered, and whether this call created the attempt; the catch and finally blocks depend
        /// on them.
        /// </summary>
        private void Issue()
        {
            if (previewMode) { status.Text = Present("المعاينة للعرض فقط؛ لم يُعتمد إشعار مرتجع."); return; }
            if (!submissionGate.TryEnter()) return;
            bool submissionActive = false, networkResultKnown = false, createdThisAttempt = false;
            try
            {
                // Returns early (permission refused, or the operator declines below) still pass
                // through finally, so the gate is released and no controls are left locked.
                if (!PermissionService.EnsureAllowed(AppOperation.IssueCommercialSalesReturn, this)) return;
                EnsureReturnRecoveryCurrent();
                if (pendingRequest == null)
                {
                    // Validation errors from BuildRequest escape before anything is saved; the
                    // catch then shows them through BuildSubmissionFailureMessage with
                    // pendingRequest still null.
                    CommercialSalesReturnRequest draft = BuildRequest();
                    if (AppNotifications.Show(this, Present("سيُنشأ إشعار دائن وقيد ومتابعة دفعات. هل تريد الاعتماد؟"), Text,
                            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2, presentationLeftToRight) != DialogResult.Yes) return;
                    // The attempt is persisted before the service call, so if the call fails or
                    // its result is lost, reopening the form retries with the same RequestId and
                    // business date.
                    SaveReturnAttempt(draft);
                    createdThisAttempt = true;
                }
                submissionActive = true;
                SetSubmissionInProgress(true);
                // The local copy is taken so the call and the later cleanup use the same attempt
                // even if invalidation clears the field.
                var attempt = returnPendingAttempt;
                EnsureReturnRecoveryCurrent();
                // ReturnIssuerOverride, when set, replaces the service and receives only the
                // request and business date.
                var result = ReturnIssuerOverride == null
                    ? CommercialSalesReturnService.Issue(attempt.Snapshot(), attempt.BusinessDateUtc, returnSource, returnSessionRevision)
                    : ReturnIssuerOverride(attempt.Snapshot(), attempt.BusinessDateUtc);
                EnsureReturnRecoveryCurrent();
                // From here on the outcome is known, so finally leaves the controls locked while
                // the success message is handled.
                networkResultKnown = true;
                string message = result.IsDuplicate ? string.Format(Present("استُرجع إشعار المرتجع المعتمد مسبقاً رقم {0}."), result.ReturnInvoiceNumber) : string.Format(Present("تم اعتماد إشعار المرتجع رقم {0}."), result.ReturnInvoiceNumber);
                if (result.ElectronicDocumentBlocked) message += "\n" + result.ElectronicDocumentBlockReason;
                string split = CommercialReturnPresentation.SplitSummaryText(
                    result.CashRefunded, result.CustomerBalanceRestored);
                if (split.Length > 0) message += "\n" + Present(split);
                // The pending attempt is removed only after the operator acknowledges the result
                // with OK and the form is still alive; until then a reopen would resend the same
                // request.
                if (AppNotifications.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, presentationLeftToRight) == DialogResult.OK && !IsDisposed && !Disposing)
                {
                    // Removal runs under SessionCommitGate with ReturnRecoveryCurrent as its
                    // check. A cleanup failure is logged, and the warning is shown only while the
                    // context is current; the return itself has already been issued either way.
                    try { using (var commitGuard = SessionCommitGate.Commit(() => ReturnRecoveryCurrent)) returnPendingStore.RemoveVerified(attempt, result); }
                    catch (Exception cleanupException)
                    { AppDiagnostics.Log("CommercialReturnRecoveryResolve", cleanupException); if (ReturnRecoveryCurrent) AppNotifications.Show(this, Present("اعتمد المرتجع، لكن تعذر تحديث ملف الاستعادة. عند فتحه مجددًا استخدم الطلب نفسه."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, presentationLeftToRight); }
                }
                // DialogResult is set even when cleanup failed, because the return was issued.
                if (!IsDisposed && !Disposing) DialogResult = DialogResult.OK;
            }
            catch (Exception exception)
            {
                // Every failure is logged first so the support code can be shown in whichever
                // message follows.
                string supportCode = AppDiagnostics.Log("CommercialReturnSubmit", exception);
                bool rejectedDraft = false;
                // The attempt is discarded only if this call created it and the service reported,
                // through CommercialReturnNotCommittedException, that nothing was committed. A
                // resent attempt that fails is kept for another retry.
                if (createdThisAttempt && exception is CommercialReturnNotCommittedException rejected && ReturnRecoveryCurrent)
                {
                    try
                    {
                        using (var commitGuard = SessionCommitGate.Commit(() => ReturnRecoveryCurrent))
                        returnPendingStore.RemoveConfirmedNotCommitted(returnPendingAttempt, rejected);
                        // Clearing pendingRequest before SetSubmissionInProgress puts the form
                        // back into editable new-request mode, and clearing submissionActive keeps
                        // finally from repeating the reset.
                        returnPendingAttempt = null; pendingRequest = null; submissionActive = false;
                        SetSubmissionInProgress(false);
                        SetReturnRecoveryStatus("لم يُعتمد المرتجع. صحح البيانات أو الفترة ثم أعد المحاولة.", false);
                        rejectedDraft = true;
                    }
                    catch (Exception cleanupException) { AppDiagnostics.Log("CommercialReturnRejectedRecovery", cleanupException); }
                }
                // A rejected draft gets a plain retry message. Otherwise the message depends on
                // whether recovery is still current: with a current context
                // BuildSubmissionFailureMessage chooses the text, without one the operator is told
                // to reopen the form.
                AppNotifications.Show(this, rejectedDraft
                    ? Present("لم يُعتمد المرتجع. صحح البيانات أو الفترة ثم أعد المحاولة.") + "\n\n" + Present("رمز الدعم: ") + supportCode
                    : ReturnRecoveryCurrent ? BuildSubmissionFailureMessage(exception, supportCode) : Present("تغير سياق المرتجع أو تعذر فتح الاستعادة؛ أغلق الشاشة وافتحها مجددًا."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, presentationLeftToRight);
            }
            finally
            {
                // Unlocks only when controls were locked, no result arrived and the context is
                // still current. With a pending request this leaves the form in resend mode.
                if (submissionActive && !networkResultKnown && ReturnRecoveryCurrent) SetSubmissionInProgress(false);
                submissionGate.Exit();
            }
        }

        /// <summary>
        /// With no pending request, submission never started. Exact validation messages from
        /// BuildRequest are shown as they are; anything else gets a generic text plus the support
        /// code. With a pending request, the outcome is uncertain, so the message gives the
        /// RequestId and tells the operator to check the history before resending.
        /// </summary>
        internal string BuildSubmissionFailureMessage(Exception exception, string supportCode)
        {
            if (pendingRequest == null)
            {
                string message = exception == null ? string.Empty : exception.Message;
                string[] guidance = { "صحح قيمة الخلية الحالية قبل الاعتماد.", "سبب المرتجع مطلوب.", "اختر طريقة استرداد صالحة.", "أدخل كمية مرتجع واحدة على الأقل.", "كمية المرتجع يجب أن تكون عدداً صحيحاً غير سالب. أدخل صفراً لاستبعاد الدفعة.", "كمية المرتجع تتجاوز المتاح للدفعة." };
                // Only an InvalidOperationException whose message exactly matches a guidance
                // string is shown directly. For example, a blank reason gives its own message,
                // while a database error gets the generic text.
                return exception is InvalidOperationException && guidance.Contains(message)
                    ? Present("لم يبدأ اعتماد المرتجع.") + "\n\n" + Present(message)
                    : Present("لم يبدأ اعتماد المرتجع. تعذر إكمال العملية؛ تحقق من الإدخال ثم أعد المحاولة.") + "\n\n" + Present("رمز الدعم: ") + supportCode;
            }
            return string.Format(Present("تعذر تأكيد نتيجة الاعتماد. راجع سجل الإشعارات؛ إعادة المحاولة هنا تستخدم الطلب نفسه. لا تنشئ طلباً جديداً قبل التحقق.\nرقم الطلب: {0}\n\nرمز الدعم: {1}"), pendingRequest.RequestId, supportCode);
        }

        /// <summary>
        /// Collects the non-zero grid rows into one request line per original invoice line, each
        /// holding its lots. Every lot of a line must share the same positive base-unit factor.
        /// Each line total is then converted from base units into the invoice's original unit. When
        /// that conversion is not exact to three decimals, the total is kept in BaseQuantity
        /// instead. A fresh RequestId is generated on each call, so only a saved attempt can be
        /// resent with the same id.
        /// </summary>
        private CommercialSalesReturnRequest BuildRequest()
        {
            // Commits any cell still being edited; if the value cannot be committed, the request
            // is refused before anything is read.
            if (!grid.EndEdit()) throw new InvalidOperationException("صحح قيمة الخلية الحالية قبل الاعتماد.");
            if (string.IsNullOrWhiteSpace(reason.Text)) throw new InvalidOperationException("سبب المرتجع مطلوب.");
            var method = refund.SelectedIndex >= 0 && refund.SelectedIndex < CommercialReturnPresentation.RefundMethods.Count
                ? CommercialReturnPresentation.RefundMethods[refund.SelectedIndex] : null;
            if (method == null) throw new InvalidOperationException("اختر طريقة استرداد صالحة.");
            var lines = new Dictionary<Guid, CommercialSalesReturnRequestLine>();
            var baseFactors = new Dictionary<Guid, int>();
            foreach (DataGridViewRow row in grid.Rows)
            {
                // Reads a column supplied by the loaded lots table; this column is not used in
                // preview data.
                decimal available = Convert.ToDecimal(row.Cells["المتاح للإرجاع"].Value);
                // Parses the cell text using the row's available amount; a zero result means the
                // lot is excluded and skipped.
                decimal quantity = CommercialReturnPresentation.ParseQuantity(
                    Convert.ToString(row.Cells["كمية المرتجع"].Value), available);
                if (quantity == 0) continue;
                Guid lineId = (Guid)row.Cells["LineId"].Value;
                int factor = Convert.ToInt32(row.Cells["BaseUnitsPerUnit"].Value);
                // Factor is base units per original unit; zero or negative would make the
                // conversion below divide by zero or flip the sign.
                if (factor <= 0) throw new InvalidOperationException(Present("معامل الوحدة الأصلية غير صالح."));
                // Lots of one invoice line must agree on the factor, because the line total is
                // divided by a single factor.
                if (baseFactors.TryGetValue(lineId, out int existing) && existing != factor)
                    throw new InvalidOperationException(Present("معامل الوحدة الأصلية غير متسق بين الدفعات."));
                baseFactors[lineId] = factor;
                if (!lines.TryGetValue(lineId, out var line)) { line = new CommercialSalesReturnRequestLine { OriginalLineId = lineId, Lots = new List<CommercialReturnLotRequest>() }; lines.Add(lineId, line); }
                line.Quantity += quantity;
                // The new lot is appended to a fresh list built from line.Lots, which is then
                // assigned back.
                var lots = line.Lots.ToList();
                lots.Add(new CommercialReturnLotRequest { OriginalSaleAllocationId = (Guid)row.Cells["AllocationId"].Value, Quantity = quantity,
                    Disposition = (CommercialReturnDisposition)Enum.Parse(typeof(CommercialReturnDisposition), Convert.ToString(row.Cells["الحالة_اختيار"].Value)) });
                line.Lots = lots;
            }
            // All rows zero means nothing would be returned, so the request is refused.
            if (lines.Count == 0) throw new InvalidOperationException("أدخل كمية مرتجع واحدة على الأقل.");
            foreach (var line in lines)
            {
                // Example: 12 base units with factor 4 gives 3, which rounds to itself and
                // multiplies back to 12, so Quantity becomes 3. 10 base units with factor 3 gives
                // 3.333..., which differs from its three-decimal rounding, so BaseQuantity becomes
                // 10 and Quantity 0.
                decimal converted = line.Value.Quantity / baseFactors[line.Key];
                if (decimal.Round(converted, 3) != converted ||
                    converted * baseFactors[line.Key] != line.Value.Quantity)
                {
                    // Preserve the operator's exact base-unit total.
                    line.Value.BaseQuantity = (int)line.Value.Quantity;
                    line.Value.Quantity = 0;
                    continue;
                }
                line.Value.Quantity = converted;
            }
            return new CommercialSalesReturnRequest
            {
                OriginalInvoiceId = invoiceId, RequestId = Guid.NewGuid().ToString("N"), ReturnReason = reason.Text.Trim(), RefundMethod = method.Code,
                IssuedBy = SessionContext.CurrentUser, Lines = lines.Values.ToList()
            };
        }
        /// <summary>
        /// Applies both the busy state and retry mode. While busy, everything is disabled. Outside
        /// retry mode, only the quantity and disposition columns are editable. In retry mode, the
        /// grid, reason and refund method stay locked, and the button reads as a resend of the same
        /// request.
        /// </summary>
        private void SetSubmissionInProgress(bool inProgress)
        {
            issue.Enabled = !inProgress;
            grid.Enabled = !inProgress;
            grid.ReadOnly = pendingRequest != null;
            if (pendingRequest == null) foreach (DataGridViewColumn column in grid.Columns) column.ReadOnly = column.Name != "كمية المرتجع" && column.Name != "الحالة_اختيار";
            reason.Enabled = !inProgress;
            reason.ReadOnly = pendingRequest != null;
            refund.Enabled = !inProgress && pendingRequest == null;
            issue.Text = pendingRequest == null ? Present("اعتماد الإشعار") : Present("إعادة نفس الطلب");
            issue.AccessibleName = pendingRequest == null ? Present("اعتماد إشعار المرتجع") : Present("إعادة نفس الطلب");
            // Passing null as success sets the status text without marking it as a success or a
            // failure.
            SetReturnRecoveryStatus(inProgress ? "جارٍ اعتماد إشعار المرتجع..." : "راجع السجل أو أعد نفس الطلب دون تعديل.", null);
        }
        /// <summary>
        /// When set, pending attempts are stored in this directory instead of the default folder
        /// under local application data.
        /// </summary>
        internal string ReturnPendingDirectoryOverride { get; set; }
        /// <summary>
        /// When set, replaces the read service for loading the invoice's returnable lots.
        /// </summary>
        internal Func<Guid, DataTable> ReturnLotsLoader { get; set; }
        /// <summary>
        /// When set, replaces CommercialSalesReturnService.Issue; it receives the saved request and
        /// business date only.
        /// </summary>
        internal Func<CommercialSalesReturnRequest, DateTime, CommercialSalesReturnResult> ReturnIssuerOverride { get; set; }
        /// <summary>
        /// Live mode only: the store is disposed with the form, and session changes call
        /// InvalidateReturnRecovery.
        /// </summary>
        private void ConfigureReturnRecovery()
        {
            if (previewMode) return;
            Disposed += (sender, args) => { returnPendingStore?.Dispose(); returnPendingStore = null; };
            UiSessionSubscription.Attach(this, InvalidateReturnRecovery);
        }
        /// <summary>
        /// Drops all recovery state and disables the form, including history and quarantine, until
        /// it is reopened. The store is only disposed here, not cleared, so a saved attempt stays
        /// on disk for its original context.
        /// </summary>
        private void InvalidateReturnRecovery()
        {
            returnRecoveryBlocked = true;
            returnPendingStore?.Dispose(); returnPendingStore = null;
            returnPendingAttempt = null; pendingRequest = null; grid.DataSource = null; reason.Clear();
            grid.Enabled = reason.Enabled = refund.Enabled = issue.Enabled = history.Enabled = quarantine.Enabled = false;
            help.Text = Present("تغيرت جلسة المستخدم أو قاعدة التشغيل. أغلق الشاشة وافتحها مجددًا.");
            LayoutHeader();
            SetReturnRecoveryStatus("تغير سياق المرتجع؛ احتُفظ بأي طلب معلق في سياقه الأصلي.", false);
        }
        /// <summary>
        /// True only while initialization succeeded, the store is open, and the live session still
        /// matches the captured revision, connection string, user and role. The user name is
        /// compared case-insensitively; the role must match exactly.
        /// </summary>
        private bool ReturnRecoveryCurrent => !returnRecoveryBlocked && returnPendingStore != null
            && SessionContext.IsAuthenticated && SessionContext.CurrentSessionRevision == returnSessionRevision
            && Database.ConnectionString == returnSource && string.Equals(SessionContext.CurrentUser, returnOwner, StringComparison.OrdinalIgnoreCase)
            && SessionContext.CurrentRole == returnRole;
        /// <summary>
        /// Invalidates before throwing, so callers only need to catch; the form is already disabled
        /// when the exception arrives.
        /// </summary>
        private void EnsureReturnRecoveryCurrent() { if (!ReturnRecoveryCurrent) { InvalidateReturnRecovery(); throw new InvalidOperationException("تغير سياق المرتجع؛ أعد فتح الشاشة."); } }
        /// <summary>
        /// Returns at once if the context is still current. Otherwise it records the session
        /// context, opens a store keyed by a fingerprint of the connection string, the user, the
        /// role and the invoice, and loads any saved attempt into retry mode. On failure it leaves
        /// the store closed and the controls disabled, logs a support code and returns false, so
        /// the Load handler skips LoadLots.
        /// </summary>
        internal bool InitializeReturnRecovery()
        {
            if (ReturnRecoveryCurrent) return true;
            returnPendingStore?.Dispose(); returnPendingStore = null; returnRecoveryBlocked = true;
            try
            {
                // An unauthenticated session fails here and goes through the same cleanup as any
                // other store error.
                if (!SessionContext.IsAuthenticated) throw new UnauthorizedAccessException();
                returnSource = Database.ConnectionString; returnOwner = SessionContext.CurrentUser; returnRole = SessionContext.CurrentRole;
                returnSessionRevision = SessionContext.CurrentSessionRevision;
                // Default location is PharmacyManagement\PendingCommercialReturns under the user's
                // local application data folder.
                string directory = ReturnPendingDirectoryOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PharmacyManagement", "PendingCommercialReturns");
                returnPendingStore = new CommercialReturnPendingStore(directory, SalesWriteSourceFingerprint.Compute(returnSource), returnOwner, returnRole, invoiceId);
                returnPendingAttempt = returnPendingStore.Load();
                pendingRequest = returnPendingAttempt?.Snapshot();
                // Without a saved attempt, pendingRequest stays null and the form starts in
                // new-request mode.
                if (returnPendingAttempt != null) pendingBusinessDateUtc = returnPendingAttempt.BusinessDateUtc;
                returnRecoveryBlocked = false;
                // Checks the context again after the file work, in case the session changed while
                // the store was opening.
                EnsureReturnRecoveryCurrent();
                return true;
            }
            catch (Exception exception)
            {
                returnPendingStore?.Dispose(); returnPendingStore = null; returnRecoveryBlocked = true;
                pendingRequest = null; returnPendingAttempt = null;
                grid.Enabled = reason.Enabled = issue.Enabled = refund.Enabled = false;
                string supportCode = AppDiagnostics.Log("CommercialReturnRecoveryLoad", exception);
                SetReturnRecoveryStatus("تعذر فتح استعادة المرتجع. قد تكون الشاشة مفتوحة في نافذة أخرى أو ملف الاستعادة غير متاح. أغلقها ثم أعد المحاولة.", false);
                // The support code goes into the status accessible description, because the
                // visible status shows only the message.
                status.AccessibleDescription = Present("رمز الدعم: ") + supportCode;
                return false;
            }
        }
        /// <summary>
        /// Creates the attempt with the current UTC time as its business date and saves it before
        /// Issue calls the service. Only after the save succeeds and the context is rechecked does
        /// the form switch to retry mode.
        /// </summary>
        private void SaveReturnAttempt(CommercialSalesReturnRequest draft)
        {
            EnsureReturnRecoveryCurrent();
            var attempt = new CommercialReturnPendingAttempt(SalesWriteSourceFingerprint.Compute(returnSource), returnOwner, returnRole, DateTime.UtcNow, draft);
            returnPendingStore.Save(attempt); EnsureReturnRecoveryCurrent();
            returnPendingAttempt = attempt; pendingRequest = attempt.Snapshot(); pendingBusinessDateUtc = attempt.BusinessDateUtc;
        }
        private void RestorePendingReturnView()
        {
            if (returnPendingAttempt == null) return;
            EnsureReturnRecoveryCurrent();
            var request = returnPendingAttempt.Snapshot();
            // ToDictionary throws if two saved lots share an allocation id; keys are allocation
            // ids, which are matched against the hidden AllocationId column.
            var lotMap = request.Lines.SelectMany(x => x.Lots).ToDictionary(x => x.OriginalSaleAllocationId);
            int projected = 0;
            // Only rows named by the saved attempt are overwritten; other rows keep their defaults
            // of zero quantity and Restock.
            foreach (DataGridViewRow row in grid.Rows)
                if (lotMap.TryGetValue((Guid)row.Cells["AllocationId"].Value, out var lot))
                { row.Cells["كمية المرتجع"].Value = lot.Quantity; row.Cells["الحالة_اختيار"].Value = lot.Disposition.ToString(); projected++; }
            // Every saved lot must match a displayed row. For example, three saved lots with only
            // two matching rows throw, and LoadLots disables issuing.
            if (projected != lotMap.Count) throw new InvalidDataException("دفعات الطلب المستعاد لا تطابق الفاتورة المعروضة.");
            reason.Text = request.ReturnReason;
            // FindIndex gives -1 when the saved method code is not in the current list, which
            // leaves no method selected.
            refund.SelectedIndex = CommercialReturnPresentation.RefundMethods.ToList().FindIndex(x => x.Code == request.RefundMethod);
            help.Text = string.Format(Present("طلب مرتجع معلق: {0}. راجع السجل أو أعد الطلب نفسه دون تعديل."), request.RequestId);
            // Switches to locked retry mode without the busy state, then re-enables issue based
            // only on the permission, so the saved request can be resent.
            LayoutHeader(); SetSubmissionInProgress(false);
            issue.Enabled = PermissionService.CanExecute(AppOperation.IssueCommercialSalesReturn);
        }
        /// <summary>
        /// Translates and shows the message, and mirrors the result into the accessible name so
        /// screen readers announce the latest status.
        /// </summary>
        private void SetReturnRecoveryStatus(string message, bool? success) { UiTheme.SetStatus(status, Present(message), success); status.AccessibleName = status.Text; }
    }
}
