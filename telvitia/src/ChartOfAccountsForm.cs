/*
 * Shows a chart of accounts as a tree built from a DataTable of account rows, next to an editor
 * card for code, name, parent, nature and type, with a footer of actions. Rows arrive through
 * RefreshChartAsync, which installs the loaded table only if its read generation and its captured
 * session predicate are still current, then rebuilds the tree and the parent list. Selecting a
 * node fills the editor and ties it to the same context. Save and Delete re-check both contexts,
 * lock the screen with SetChartBusy, call the writing services, then hand off to
 * CompleteSavedAccountPresentationAsync, which records the result and refreshes. Any stale context
 * found along the way goes through InvalidateChartContext, which empties the tree, the editor and
 * the table.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PharmacyManagement.Application;

namespace telvitia
{
    public class ChartOfAccountsForm : Form
    {
        private readonly TreeView accountsTree = new TreeView();
        private readonly AntdUI.Input txtCode = DesktopComponents.Input("chartAccountCode", "رقم الحساب");
        private readonly TextBox txtName = new TextBox { Name = "chartAccountName", AccessibleName = "اسم الحساب" };
        private readonly ComboBox parentAccount = new ComboBox { Name = "chartParentAccount", AccessibleName = "الحساب الأب", DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly AntdUI.Select accountNature = DesktopComponents.Select("chartAccountNature", "طبيعة الحساب");
        private readonly RadioButton mainAccount = new RadioButton { Text = "رئيسي", Checked = true };
        private readonly RadioButton childAccount = new RadioButton { Text = "فرعي" };
        private readonly CheckBox chkActive = new CheckBox { Text = "نشط", Checked = true };
        private readonly Label statusLabel = new Label();
        /// <summary>
        /// Fixed at construction: true picks the English strings from ChartText and left-to-right
        /// placement, false keeps Arabic and right-to-left.
        /// </summary>
        private readonly bool presentationLeftToRight;
        /// <summary>
        /// Owned by the form: it is disposed when a newer load replaces it or on invalidation. Tree
        /// nodes carry its rows in Tag, so SelectAccountFromNode rejects rows whose Table is any
        /// other instance.
        /// </summary>
        private DataTable accountsTable;
        private readonly bool previewMode;
        /// <summary>
        /// chartWriteBusy is set for the whole of a save or delete. chartDataReady means a table is
        /// installed. chartStatusIssue picks the danger colour when the theme is reapplied.
        /// chartStatusSizing stops LayoutChartStatus from re-entering itself.
        /// </summary>
        private bool chartWriteBusy, chartDataReady, chartStatusIssue, chartStatusSizing;
        /// <summary>
        /// Every increment orphans any read still awaiting, and that read then disposes its result
        /// instead of installing it. chartHierarchyIssues counts the accounts that the last
        /// BuildTree put at the root because their parent link failed validation.
        /// </summary>
        private int chartReadGeneration, chartHierarchyIssues;
        /// <summary>
        /// Set once a write succeeds and cleared only by InvalidateChartContext. While set, refresh
        /// status text repeats this message instead of generic loading text, and presentation
        /// failures tell the user not to repeat the operation.
        /// </summary>
        private string acceptedAccountCode, acceptedAccountMessage;
        /// <summary>
        /// When supplied, it replaces both the preview shortcut and the real session capture in
        /// CaptureChartContext.
        /// </summary>
        private readonly Func<Func<bool>> chartContextFactory;
        /// <summary>
        /// chartContextCurrent is the context the installed table was loaded under.
        /// chartEditorCurrent is the context the editor contents came from. Writes require both to
        /// still answer true.
        /// </summary>
        private Func<bool> chartContextCurrent, chartEditorCurrent;
        /// <summary>
        /// Returns a predicate that can later report whether the context captured now is still
        /// current. The order is the injected factory first, then an always-true predicate in
        /// preview mode, otherwise a new accounting read session whose IsLookupCurrent is polled.
        /// </summary>
        private Func<bool> CaptureChartContext()
        {
            if (chartContextFactory != null) return chartContextFactory();
            if (previewMode) return () => true;
            var session = ApplicationServices.CreateAccountingReadSession();
            return () => session.IsLookupCurrent;
        }
        private bool IsChartContextCurrent(Func<bool> context)
        {
            // A null context counts as current only in preview mode with no injected factory.
            // Otherwise null means no context was ever established, so it is treated as stale.
            return context == null ? previewMode && chartContextFactory == null : context();
        }
        /// <summary>
        /// Source of the read in flight. RefreshChartAsync clears it in its finally only when it
        /// still points at that read's own source, so a newer read's source is never dropped.
        /// </summary>
        CancellationTokenSource chartReadCancellation;
        /// <summary>
        /// Re-entrancy guard: clearing the combo box and editor raises change events whose handlers
        /// call EnsureChartContext, which would otherwise invalidate again mid-way.
        /// </summary>
        bool chartInvalidating;
        /// <summary>
        /// Optional replacement for the delete confirmation dialog. When set, its return value
        /// decides whether DeleteAccount proceeds.
        /// </summary>
        internal Func<bool> ChartDeleteConfirmation;
        /// <summary>
        /// Only signals the token. The read itself also checks the generation after its await, so a
        /// read that ignores the token is still discarded.
        /// </summary>
        private void CancelChartRead()
        {
            var cancellation = chartReadCancellation;
            if (cancellation != null && !cancellation.IsCancellationRequested) cancellation.Cancel();
        }
        private void InvalidateChartContext()
        {
            if (chartInvalidating || IsDisposed) return;
            chartInvalidating = true;
            try
            {
                // The generation is bumped before anything is cleared, so a read that completes
                // during or after this reset sees a mismatch and disposes its table.
                chartReadGeneration++; CancelChartRead(); chartDataReady = false;
                chartContextCurrent = chartEditorCurrent = null;
                acceptedAccountCode = acceptedAccountMessage = null;
                accountsTree.Nodes.Clear(); parentAccount.Items.Clear(); parentAccount.Text = string.Empty; parentAccount.SelectedIndex = -1;
                txtCode.Clear(); txtName.Clear(); chkActive.Checked = true; mainAccount.Checked = true;
                if (accountNature.Items.Count > 0) accountNature.SelectedIndex = 0;
                // The field is nulled before the old table is disposed, so any handler running in
                // between finds no table rather than a disposed one.
                var old = accountsTable; accountsTable = null; old?.Dispose();
                SetChartStatus(ChartText("تغيرت جلسة الحسابات أو صلاحيتها. حدّث الشجرة قبل المتابعة.", "The accounts session or permission changed. Refresh the tree before continuing."), true);
                // Reapplies enablement now that chartDataReady is false: Save, Delete, the tree
                // and the editor go disabled. An in-flight write keeps its busy flag.
                SetChartBusy(chartWriteBusy);
            }
            finally { chartInvalidating = false; }
        }
        /// <summary>
        /// Fast path returns true when data is installed and the table context, plus the editor
        /// context when editor is true, are still current. Any other case, including no data loaded
        /// yet, resets the whole screen and returns false, so callers just abort.
        /// </summary>
        private bool EnsureChartContext(bool editor = false)
        {
            if (chartInvalidating || IsDisposed) return false;
            if (chartDataReady && IsChartContextCurrent(chartContextCurrent) && (!editor || IsChartContextCurrent(chartEditorCurrent))) return true;
            InvalidateChartContext();
            return false;
        }

        public ChartOfAccountsForm() : this(false) { }
        internal ChartOfAccountsForm(bool previewMode) : this(previewMode, UiDirection.IsLeftToRight) { }
        /// <summary>
        /// Full constructor. contextFactory lets a caller supply the context predicate in place of
        /// the real accounting read session.
        /// </summary>
        internal ChartOfAccountsForm(bool previewMode, bool presentationLeftToRight, Func<Func<bool>> contextFactory = null)
        {
            this.previewMode = previewMode;
            this.presentationLeftToRight = presentationLeftToRight;
            chartContextFactory = contextFactory;
            Text = ChartText("شجرة الحسابات", "Chart of accounts");
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1100, 680);
            MinimumSize = new Size(760, 560);
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            KeyPreview = true;
            // Builds every named panel first, because theming, layout and SetChartBusy below find
            // them through Controls.Find by name.
            InitializeComponent();
            statusLabel.UseMnemonic = false;
            // Any change to the status text, width or font re-measures the label height, which can
            // grow the scrollable editor area in the stacked layout.
            statusLabel.TextChanged += (_, _) => LayoutChartStatus();
            statusLabel.SizeChanged += (_, _) => LayoutChartStatus();
            statusLabel.FontChanged += (_, _) => LayoutChartStatus();
            UiTheme.Apply(this);
            UiDirection.Apply(this, presentationLeftToRight);
            txtCode.AccessibleName = ChartFieldLabel("رقم الحساب");
            txtName.AccessibleName = ChartFieldLabel("اسم الحساب");
            txtName.TextChanged += (_, _) => UiDirection.ApplyContentDirection(txtName, presentationLeftToRight);
            parentAccount.TextChanged += (_, _) => UiDirection.ApplyContentDirection(parentAccount, presentationLeftToRight);
            parentAccount.AccessibleName = ChartFieldLabel("الحساب الأب");
            accountNature.AccessibleName = ChartFieldLabel("طبيعة الحساب");
            mainAccount.Text = ChartText("رئيسي", "Main"); childAccount.Text = ChartText("فرعي", "Subaccount"); chkActive.Text = ChartText("نشط", "Active");
            foreach (Control option in new Control[] { mainAccount, childAccount, chkActive })
            {
                // The subaccount radio gets 130 pixels against 100 for the others, to fit its
                // longer label.
                option.Size = new Size(ReferenceEquals(option, childAccount) ? 130 : 100, 44);
                option.Margin = new Padding(3, 0, 3, 0);
                option.AccessibleName = option.Text;
            }
            AutoScroll = false;
            ApplyChartVisualTheme();
            FitToWorkingArea();
            // Preview fills sample rows synchronously and marks data ready. Otherwise the first
            // read starts on Shown, so the window appears before the asynchronous load.
            if (previewMode) { PopulatePreviewData(); chartDataReady = true; } else Shown += (_, _) => LoadInitialDataAsync();
            // Initial enablement: outside preview, Save and Delete stay disabled until a table is
            // installed.
            SetChartBusy(false);
            FormClosing += (_, e) =>
            {
                // Only a user close is blocked while a write is running. Closes for other reasons
                // proceed.
                if (chartWriteBusy && e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    SetChartStatus(ChartText("انتظر اكتمال عملية الحساب قبل الإغلاق.", "Wait for the account operation before closing."));
                }
            };
            // Runs after the guard above. If the close was not cancelled, it orphans and cancels
            // any read so a late result is not applied to a closing form.
            FormClosing += (_, e) => { if (!e.Cancel) { chartReadGeneration++; CancelChartRead(); } };
            Disposed += (_, _) => { chartReadGeneration++; CancelChartRead(); };
            Resize += (_, _) => ApplyResponsiveLayout();
            Activated += (_, _) =>
            {
                ApplyChartVisualTheme();
                // The session can change while another window is active, so activation re-checks
                // the table context and resets the screen if it went stale.
                if (chartDataReady && !IsChartContextCurrent(chartContextCurrent)) InvalidateChartContext();
            };
            // On a session notification, invalidate if either recorded context has gone stale.
            // Contexts that are still null are ignored here.
            UiSessionSubscription.Attach(this, () =>
            {
                if ((chartContextCurrent != null && !IsChartContextCurrent(chartContextCurrent))
                    || (chartEditorCurrent != null && !IsChartContextCurrent(chartEditorCurrent))) InvalidateChartContext();
            });
            Load += (_, _) => FitToWorkingArea();
            Load += (_, _) => ApplyResponsiveLayout();
            // KeyPreview lets the form see Escape before the focused control. Close still passes
            // through the write-busy guard above.
            KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        }

        /// <summary>
        /// Sample nodes carry no DataRow in Tag, so selecting them never fills the editor. Parent
        /// items follow the same "code - name" shape that SelectedParentCode parses.
        /// </summary>
        private void PopulatePreviewData()
        {
            statusLabel.Text = ChartText("بيانات توضيحية للمعاينة فقط — لا اتصال بقاعدة البيانات.", "Preview data only; no database connection.");
            parentAccount.Items.Add(ChartText("بدون", "None"));
            parentAccount.Items.Add("1000 - الأصول");
            parentAccount.Items.Add("2000 - الخصوم");
            parentAccount.SelectedIndex = 0;
            var assets = accountsTree.Nodes.Add("1000  الأصول");
            assets.Nodes.Add("1100  النقدية والبنوك");
            assets.Nodes.Add("1200  المخزون");
            accountsTree.Nodes.Add("2000  الخصوم").Nodes.Add("2100  الموردون");
            accountsTree.ExpandAll();
        }

        /// <summary>
        /// Switches between a stacked, scrollable layout and a side-by-side layout. It does nothing
        /// if any of the six named panels cannot be found.
        /// </summary>
        internal void ApplyResponsiveLayout()
        {
            var treeHost = Controls.Find("chartOfAccountsTreeHost", true).OfType<Panel>().FirstOrDefault();
            var editorHost = Controls.Find("chartOfAccountsEditorHost", true).OfType<Panel>().FirstOrDefault();
            var toolbar = Controls.Find("chartOfAccountsToolbar", true).OfType<Panel>().FirstOrDefault();
            var contentHost = Controls.Find("chartOfAccountsContentHost", true).OfType<Panel>().FirstOrDefault();
            var editorCard = Controls.Find("chartOfAccountsEditorCard", true).OfType<AntdUI.Panel>().FirstOrDefault();
            var editorFields = Controls.Find("chartOfAccountsFields", true).OfType<TableLayoutPanel>().FirstOrDefault();
            if (treeHost == null || editorHost == null || toolbar == null || contentHost == null || editorCard == null || editorFields == null) return;
            // For example, a 900-pixel-wide client is compact. A 1100-wide client with 560 pixels
            // of content height is side-by-side.
            var compact = ClientSize.Width < 980 || contentHost.ClientSize.Height < 500;
            treeHost.SuspendLayout(); editorHost.SuspendLayout(); toolbar.SuspendLayout();
            if (compact)
            {
                contentHost.AutoScroll = true;
                // Subtracts the vertical scrollbar width so the stacked panels do not force a
                // horizontal scrollbar. Math.Max keeps the width at least 1.
                var width = Math.Max(1, contentHost.ClientSize.Width - SystemInformation.VerticalScrollBarWidth);
                treeHost.Dock = DockStyle.None; treeHost.Location = Point.Empty; treeHost.Size = new Size(width, 260);
                // The tree takes 260 pixels at the top and the editor 480 below it. The minimum
                // scroll height then becomes editorHost.Bottom, which is 740.
                editorHost.Dock = DockStyle.None; editorHost.Location = new Point(0, treeHost.Bottom); editorHost.Size = new Size(width, 480);
                editorHost.Padding = new Padding(10, 10, 10, 8);
                editorCard.Padding = new Padding(22);
                editorFields.RowStyles[0].Height = 48f;
                editorFields.RowStyles[1].Height = 80f;
                editorFields.RowStyles[2].Height = 80f;
                editorFields.RowStyles[3].SizeType = SizeType.Absolute;
                editorFields.RowStyles[3].Height = 132f;
                editorCard.Height = 392;
                contentHost.AutoScrollMinSize = new Size(0, editorHost.Bottom);
            }
            else
            {
                contentHost.AutoScroll = false;
                contentHost.AutoScrollMinSize = Size.Empty;
                // The tree docks to the leading side for the chosen direction, and the editor
                // fills the rest.
                treeHost.Dock = presentationLeftToRight ? DockStyle.Left : DockStyle.Right;
                // Half the client width, clamped to 440..560. For example, 1100 gives 550, 1300
                // gives 560 and 800 gives 440.
                treeHost.Width = Math.Min(560, Math.Max(440, ClientSize.Width / 2));
                treeHost.Height = contentHost.ClientSize.Height;
                editorHost.Dock = DockStyle.Fill;
                editorHost.Padding = new Padding(18, 14, 12, 14);
                editorCard.Padding = new Padding(26);
                editorFields.RowStyles[0].Height = 48f;
                editorFields.RowStyles[1].Height = 80f;
                editorFields.RowStyles[2].Height = 80f;
                editorFields.RowStyles[3].SizeType = SizeType.Absolute;
                editorFields.RowStyles[3].Height = 132f;
                editorCard.Height = 400;
                treeHost.Size = new Size(treeHost.Width, contentHost.ClientSize.Height); editorHost.Size = contentHost.ClientSize;
            }
            var right = toolbar.Controls.OfType<FlowLayoutPanel>().FirstOrDefault(x => x.Dock == DockStyle.Right);
            var left = toolbar.Controls.OfType<FlowLayoutPanel>().FirstOrDefault(x => x.Dock == DockStyle.Left);
            if (right != null) right.Width = compact ? 455 : 560;
            if (left != null) left.Width = compact ? 160 : 170;
            toolbar.ResumeLayout(true); contentHost.ResumeLayout(true); editorHost.ResumeLayout(true); treeHost.ResumeLayout(true);
            PerformLayout();
        }

        /// <summary>
        /// Reapplied on every activation, so it must be repeatable. It recolours panels and
        /// relabels buttons by their fixed Name, which gives the same result each time.
        /// </summary>
        private void ApplyChartVisualTheme()
        {
            var contentHost = Controls.Find("chartOfAccountsContentHost", true).OfType<Panel>().FirstOrDefault();
            var treeHost = Controls.Find("chartOfAccountsTreeHost", true).OfType<Panel>().FirstOrDefault();
            var editorHost = Controls.Find("chartOfAccountsEditorHost", true).OfType<Panel>().FirstOrDefault();
            var editorCard = Controls.Find("chartOfAccountsEditorCard", true).OfType<AntdUI.Panel>().FirstOrDefault();
            var toolbar = Controls.Find("chartOfAccountsToolbar", true).OfType<Panel>().FirstOrDefault();
            var treeTools = Controls.Find("chartOfAccountsTreeTools", true).OfType<FlowLayoutPanel>().FirstOrDefault();
            var typeOptions = Controls.Find("chartAccountTypeOptions", true).OfType<FlowLayoutPanel>().FirstOrDefault();

            if (contentHost != null) contentHost.BackColor = UiTheme.Background;
            if (treeHost != null) treeHost.BackColor = UiTheme.Background;
            if (editorHost != null) editorHost.BackColor = UiTheme.Background;
            if (editorCard != null) AntdThemeAdapter.Apply(editorCard);
            var treeCard = Controls.Find("chartOfAccountsTreeCard", true).OfType<AntdUI.Panel>().FirstOrDefault();
            if (treeCard != null) AntdThemeAdapter.Apply(treeCard);
            LayoutChartHeader();

            accountsTree.BackColor = UiTheme.Surface;
            accountsTree.ForeColor = UiTheme.Text;
            accountsTree.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            accountsTree.RightToLeftLayout = !presentationLeftToRight;
            statusLabel.BackColor = UiTheme.Background;
            // Keeps the danger colour for an active issue message across theme reapplication.
            statusLabel.ForeColor = chartStatusIssue ? UiTheme.Danger : UiTheme.MutedText;
            if (toolbar != null)
            {
                toolbar.BackColor = UiTheme.Background;
                foreach (var holder in toolbar.Controls.OfType<FlowLayoutPanel>())
                {
                    holder.BackColor = UiTheme.Background;
                    holder.RightToLeft = RightToLeft.No;
                    holder.FlowDirection = presentationLeftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
                    foreach (AntdUI.Button button in holder.Controls.OfType<AntdUI.Button>())
                    {
                        switch (button.Name)
                        {
                            case "chartNewAccount": button.Text = ChartText("جديد", "New"); break;
                            case "chartSaveAccount": button.Text = ChartText("حفظ التعديلات", "Save changes"); break;
                            case "chartDeleteAccount": button.Text = ChartText("حذف", "Delete"); break;
                            case "chartRefreshAccount": button.Text = ChartText("تحديث", "Refresh"); break;
                            case "chartExit": button.Text = ChartText("خروج", "Close"); break;
                        }
                        button.AccessibleName = button.Text;
                        DesktopComponents.StyleOutlinedFooterAction(button, button.Name == "chartDeleteAccount");
                        button.IconPosition = presentationLeftToRight ? AntdUI.TAlignMini.Right : AntdUI.TAlignMini.Bottom;
                    }
                }
            }
            if (typeOptions != null) typeOptions.BackColor = UiTheme.Surface;
            if (treeTools != null)
            {
                treeTools.BackColor = UiTheme.Surface;
                treeTools.RightToLeft = RightToLeft.No;
                treeTools.FlowDirection = presentationLeftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
                foreach (AntdUI.Button button in treeTools.Controls.OfType<AntdUI.Button>())
                {
                    // Tree tool buttons are created with Arabic text. In left-to-right mode they
                    // are matched by that text and renamed. Later passes no longer match, so the
                    // switch leaves them unchanged, while Collapse and Expand get widened to 90.
                    if (presentationLeftToRight)
                    {
                        switch (button.Text)
                        {
                            case "أعلى": button.Text = "Up"; break;
                            case "أسفل": button.Text = "Down"; break;
                            case "طي": button.Text = "Collapse"; button.Width = 90; break;
                            case "فتح": button.Text = "Expand"; button.Width = 90; break;
                        }
                        button.AccessibleName = button.Text;
                    }
                    DesktopComponents.StyleOutlinedFooterAction(button, false);
                }
            }
            // CreateFieldBox wrapped txtName in a frame panel, so styling goes to that parent
            // frame.
            if (txtName.Parent is AntdUI.Panel nameFrame) DesktopComponents.StyleNativeTextFrame(nameFrame, txtName);
            UiDirection.ApplyContentDirection(txtName, presentationLeftToRight);
            var parentFrame = Controls.Find("chartParentAccountFrame", true).OfType<AntdUI.Panel>().FirstOrDefault();
            if (parentFrame != null) DesktopComponents.StyleNativeSelectFrame(parentFrame, parentAccount, presentationLeftToRight);
        }

        /// <summary>
        /// Caps the form at the working area of its current screen. For example, 1100x680 on a
        /// 1024x700 working area becomes 1024x680, with the minimum still 760x560.
        /// </summary>
        private void FitToWorkingArea()
        {
            var working = Screen.FromControl(this).WorkingArea;
            MaximumSize = working.Size;
            MinimumSize = new Size(Math.Min(760, working.Width), Math.Min(560, working.Height));
            var fitted = new Size(Math.Min(Size.Width, working.Width), Math.Min(Size.Height, working.Height));
            if (fitted != Size) Size = fitted;
        }

        private string ChartText(string arabic, string english) => presentationLeftToRight ? english : arabic;
        /// <summary>
        /// Single-string variant: in left-to-right mode it defers to UiLanguageCatalog for the
        /// translation.
        /// </summary>
        private string ChartText(string text) => presentationLeftToRight ? UiLanguageCatalog.Translate(text) : text;
        /// <summary>
        /// Maps the Arabic field keys used by CreateFieldBox and the constructor to English labels.
        /// Unknown keys pass through unchanged.
        /// </summary>
        private string ChartFieldLabel(string text)
        {
            switch (text)
            {
                case "رقم الحساب": return ChartText(text, "Account code");
                case "اسم الحساب": return ChartText(text, "Account name");
                case "الحساب الأب": return ChartText(text, "Parent account");
                case "طبيعة الحساب": return ChartText(text, "Account nature");
                case "نوع الحساب": return ChartText(text, "Account type");
                default: return text;
            }
        }

        private void LayoutChartHeader()
        {
            var header = Controls.Find("chartOfAccountsHeader", true).OfType<Panel>().FirstOrDefault();
            if (header != null) ScreenChrome.Relayout(header);
        }
        /// <summary>
        /// The Fill hint is added before the Top title, so the title is docked first and takes the
        /// top strip, and the hint fills what remains.
        /// </summary>
        private System.Windows.Forms.Panel BuildHeaderPanel()
        {
            var panel = new Panel { Name = "chartOfAccountsHeader", Dock = DockStyle.Top, Height = 80, BackColor = ScreenChrome.HeaderBackground, Padding = Padding.Empty };
            var title = new Label { Name = "chartHeaderTitle", Text = ChartText("شجرة الحسابات", "Chart of accounts"), Dock = DockStyle.Top, TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight, Font = AppFonts.Create(16f, FontStyle.Bold), ForeColor = UiTheme.Text };
            var hint = new Label { Name = "chartHeaderHint", Text = ChartText("رتب الحسابات الرئيسية والفرعية من هنا", "Manage main accounts and subaccounts here"), Dock = DockStyle.Fill, TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight, Font = AppFonts.Create(9.5f), ForeColor = UiTheme.MutedText };
            panel.Controls.Add(hint);
            panel.Controls.Add(title);
            panel.Resize += (_, _) => LayoutChartHeader();
            return panel;
        }

        private System.Windows.Forms.Panel BuildTreePanel()
        {
            var panel = new System.Windows.Forms.Panel { Dock = DockStyle.Right, Width = 560, Padding = new System.Windows.Forms.Padding(12, 14, 14, 14), Name = "chartOfAccountsTreeHost", BackColor = UiTheme.SurfaceVariant };
            var card = DesktopComponents.Card("chartOfAccountsTreeCard");
            card.Dock = System.Windows.Forms.DockStyle.Fill;
            var header = new System.Windows.Forms.Label { Text = ChartText("الحسابات", "Accounts"), Dock = System.Windows.Forms.DockStyle.Top, Height = 58, TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight, Padding = new System.Windows.Forms.Padding(0, 0, 6, 0), Font = AppFonts.Create(16f, FontStyle.Bold), ForeColor = UiTheme.Text };
            // Up and Down step through visible nodes. Collapse and Expand act on the whole tree.
            var tools = new FlowLayoutPanel { Name = "chartOfAccountsTreeTools", Dock = DockStyle.Top, Height = 50, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 3, 0, 6), BackColor = UiTheme.Surface };
            tools.Controls.Add(CreateTinyButton("أعلى", () => MoveTreeSelection(true), 58));
            tools.Controls.Add(CreateTinyButton("أسفل", () => MoveTreeSelection(false), 58));
            tools.Controls.Add(CreateTinyButton("طي", () => accountsTree.CollapseAll(), 58));
            tools.Controls.Add(CreateTinyButton("فتح", () => accountsTree.ExpandAll(), 58));
            accountsTree.Dock = DockStyle.Fill;
            accountsTree.Name = "accountsTree";
            accountsTree.BorderStyle = BorderStyle.None;
            accountsTree.BackColor = UiTheme.Surface;
            accountsTree.ForeColor = UiTheme.Text;
            accountsTree.Font = AppFonts.Create(10.5f);
            accountsTree.RightToLeft = RightToLeft.Yes;
            accountsTree.RightToLeftLayout = true;
            accountsTree.HideSelection = false;
            accountsTree.ItemHeight = 28;
            accountsTree.ShowLines = true;
            accountsTree.ShowPlusMinus = true;
            accountsTree.ShowRootLines = true;
            // Every selection change, including programmatic ones from SelectNodeByCode or
            // MoveTreeSelection, refills the editor.
            accountsTree.AfterSelect += (s, e) => SelectAccountFromNode(e.Node);
            // The tree is added first so it docks last and fills the space left by the tools and
            // header strips docked at the top.
            card.Controls.Add(accountsTree);
            card.Controls.Add(tools);
            card.Controls.Add(header);
            panel.Controls.Add(card);
            return panel;
        }

        private System.Windows.Forms.Panel BuildEditorPanel()
        {
            var panel = new System.Windows.Forms.Panel { Name = "chartOfAccountsEditorHost", Dock = System.Windows.Forms.DockStyle.Fill, Padding = new System.Windows.Forms.Padding(18, 14, 12, 14), BackColor = UiTheme.SurfaceVariant };
            var card = DesktopComponents.Card("chartOfAccountsEditorCard");
            card.Dock = System.Windows.Forms.DockStyle.Top;
            card.Height = 400;
            card.Padding = new System.Windows.Forms.Padding(26);
            txtCode.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            txtName.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // Built from stored type names through ToDisplayType, so index 0 is the Assets entry
            // that ClearChartEditor and InvalidateChartContext reset to.
            foreach (var item in new[] { "Asset", "Liability", "Equity", "Revenue", "Expense" })
                accountNature.Items.Add(ToDisplayType(item));
            accountNature.SelectedIndex = 0;
            // Choosing a real parent forces subaccount and copies the parent's nature. The handler
            // is ignored during invalidation, before data loads, or when the context check resets
            // the screen.
            parentAccount.SelectedIndexChanged += (_, _) =>
            {
                if (chartInvalidating || !chartDataReady) return;
                if (!EnsureChartContext()) return;
                if (parentAccount.SelectedIndex > 0)
                {
                    childAccount.Checked = true;
                    accountNature.Text = FindAccountType(SelectedParentCode());
                }
            };
            var fieldPanel = new TableLayoutPanel { Dock = System.Windows.Forms.DockStyle.Fill, ColumnCount = 2, RowCount = 4, Name = "chartOfAccountsFields", BackColor = UiTheme.Surface };
            fieldPanel.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Percent, 50f));
            fieldPanel.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Percent, 50f));
            fieldPanel.RowStyles.Add(new RowStyle(System.Windows.Forms.SizeType.Absolute, 48f));
            fieldPanel.RowStyles.Add(new RowStyle(System.Windows.Forms.SizeType.Absolute, 80f));
            fieldPanel.RowStyles.Add(new RowStyle(System.Windows.Forms.SizeType.Absolute, 80f));
            fieldPanel.RowStyles.Add(new RowStyle(System.Windows.Forms.SizeType.Absolute, 132f));
            var title = new Label { Text = ChartText("بيانات الحساب", "Account details"), Dock = DockStyle.Fill, TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight, Font = AppFonts.Create(15f, FontStyle.Bold), ForeColor = UiTheme.Text };
            fieldPanel.Controls.Add(title, 0, 0);
            fieldPanel.SetColumnSpan(title, 2);
            fieldPanel.Controls.Add(CreateFieldBox("رقم الحساب", txtCode), 0, 1);
            fieldPanel.Controls.Add(CreateFieldBox("اسم الحساب", txtName), 1, 1);
            fieldPanel.Controls.Add(CreateFieldBox("الحساب الأب", parentAccount), 0, 2);
            fieldPanel.Controls.Add(CreateFieldBox("طبيعة الحساب", accountNature), 1, 2);
            var typePanel = new FlowLayoutPanel { Dock = DockStyle.Fill, Name = "chartAccountTypeOptions", FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 0, 8, 0), BackColor = UiTheme.Surface };
            typePanel.Controls.Add(mainAccount);
            typePanel.Controls.Add(childAccount);
            typePanel.Controls.Add(chkActive);
            mainAccount.Font = childAccount.Font = chkActive.Font = AppFonts.Create(10f);
            fieldPanel.Controls.Add(CreateFieldBox("نوع الحساب", typePanel), 0, 3);
            // Fetches the type-options box added just above, so it can span both columns.
            fieldPanel.SetColumnSpan(fieldPanel.GetControlFromPosition(0, 3), 2);
            card.Controls.Add(fieldPanel);
            statusLabel.Dock = DockStyle.Top;
            statusLabel.Height = 34;
            statusLabel.TextAlign = ContentAlignment.MiddleRight;
            statusLabel.Font = AppFonts.Create(9.5f);
            statusLabel.Name = "chartOfAccountsStatus";
            statusLabel.BackColor = UiTheme.SurfaceVariant;
            statusLabel.ForeColor = chartStatusIssue ? UiTheme.Danger : UiTheme.MutedText;
            statusLabel.Text = ChartText("اختر حسابا من الشجرة أو أنشئ حسابا جديدا.");
            // The status label is added last, so it docks first and sits above the Top-docked
            // card.
            panel.Controls.Add(card);
            panel.Controls.Add(statusLabel);
            return panel;
        }

        private System.Windows.Forms.Panel BuildBottomToolbar()
        {
            var wrapper = new System.Windows.Forms.Panel { Name = "chartOfAccountsToolbar", Dock = DockStyle.Bottom, Height = 64, BackColor = UiTheme.Background };
            var holder = new FlowLayoutPanel { Name = "chartFooterActions", Dock = DockStyle.Fill, RightToLeft = RightToLeft.No, WrapContents = false, FlowDirection = presentationLeftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft, Padding = new Padding(16, 4, 16, 0) };
            holder.Controls.Add(CreateToolbarButton("chartNewAccount", ChartText("جديد", "New"), AppIcon.Add, NewAccount, 106, UiTheme.Primary));
            holder.Controls.Add(CreateToolbarButton("chartSaveAccount", ChartText("حفظ التعديلات", "Save changes"), AppIcon.Save, SaveAccount, 186, UiTheme.Primary));
            holder.Controls.Add(CreateToolbarButton("chartDeleteAccount", ChartText("حذف", "Delete"), AppIcon.Delete, DeleteAccount, 110, UiTheme.Danger));
            // Refresh reuses the same entry point as the first load.
            holder.Controls.Add(CreateToolbarButton("chartRefreshAccount", ChartText("تحديث", "Refresh"), AppIcon.Refresh, LoadInitialDataAsync, 104, UiTheme.Primary));
            holder.Controls.Add(CreateToolbarButton("chartExit", ChartText("خروج", "Close"), AppIcon.Close, Close, 104, UiTheme.Danger));
            wrapper.Controls.Add(holder);
            return wrapper;
        }

        /// <summary>
        /// Fire-and-forget wrapper for event handlers. RefreshChartAsync catches its own failures
        /// and reports through the status label, returning false.
        /// </summary>
        private async void LoadInitialDataAsync()
        {
            await RefreshChartAsync();
        }

        /// <summary>
        /// Save and Delete need a non-preview form, installed data and no write in progress. New
        /// and Refresh are disabled only during a write. The tree and editor follow data readiness
        /// and the write flag.
        /// </summary>
        private void SetChartBusy(bool writing)
        {
            if (IsDisposed) return;
            chartWriteBusy = writing;
            foreach (string name in new[] { "chartSaveAccount", "chartDeleteAccount" })
                if (Controls.Find(name, true).OfType<AntdUI.Button>().FirstOrDefault() is AntdUI.Button button)
                    button.Enabled = !previewMode && chartDataReady && !writing;
            foreach (string name in new[] { "chartNewAccount", "chartRefreshAccount" })
                if (Controls.Find(name, true).OfType<AntdUI.Button>().FirstOrDefault() is AntdUI.Button button) button.Enabled = !writing;
            accountsTree.Enabled = chartDataReady && !writing;
            var editor = Controls.Find("chartOfAccountsEditorCard", true).FirstOrDefault();
            if (editor != null) editor.Enabled = chartDataReady && !writing;
        }

        /// <summary>
        /// Records the issue flag as well as the colour, so ApplyChartVisualTheme can restore the
        /// right colour later.
        /// </summary>
        private void SetChartStatus(string text, bool issue = false)
        {
            if (IsDisposed) return;
            statusLabel.Text = text;
            statusLabel.AccessibleDescription = text;
            chartStatusIssue = issue;
            statusLabel.ForeColor = issue ? UiTheme.Danger : UiTheme.MutedText;
        }

        private void LayoutChartStatus()
        {
            // Changing Height raises SizeChanged, which calls back here, so the flag stops
            // recursion. A label that is not yet parented or has zero width is skipped.
            if (chartStatusSizing || IsDisposed || statusLabel.Parent == null || statusLabel.ClientSize.Width <= 0) return;
            chartStatusSizing = true;
            try
            {
                statusLabel.TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
                var flags = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
                if (!presentationLeftToRight) flags |= TextFormatFlags.RightToLeft;
                var renderedHeight = TextRenderer.MeasureText(statusLabel.Text, statusLabel.Font,
                    new Size(statusLabel.ClientSize.Width, int.MaxValue), flags).Height;
                // The height is at least 34 pixels, otherwise the measured wrapped text plus 8.
                // For example, 40 pixels of text gives 48.
                int height = Math.Max(34, renderedHeight + 8);
                if (statusLabel.Height != height) statusLabel.Height = height;
                var editor = Controls.Find("chartOfAccountsEditorHost", true).FirstOrDefault();
                var editorCard = Controls.Find("chartOfAccountsEditorCard", true).FirstOrDefault();
                var tree = Controls.Find("chartOfAccountsTreeHost", true).FirstOrDefault();
                var contentHost = Controls.Find("chartOfAccountsContentHost", true).OfType<Panel>().FirstOrDefault();
                if (editor != null && editorCard != null && tree != null && contentHost != null
                    && editor.Dock == DockStyle.None && contentHost.AutoScroll)
                {
                    // Only in the stacked layout does the editor host grow to fit a taller status.
                    // For example, card 392 plus padding 18 plus status 48 gives 458, which stays
                    // at the 480 floor.
                    editor.Height = Math.Max(480, editorCard.Height + editor.Padding.Vertical + statusLabel.Height);
                    contentHost.AutoScrollMinSize = new Size(0, tree.Height + editor.Height);
                }
            }
            finally { chartStatusSizing = false; }
        }

        /// <summary>
        /// When a write was already accepted, the message warns against repeating it, since only
        /// the view failed to refresh. Outside preview, a support code returned by
        /// AppDiagnostics.Log is appended.
        /// </summary>
        private void ChartPresentationIssue(Exception error)
        {
            if (IsDisposed) return;
            string message = string.IsNullOrEmpty(acceptedAccountCode)
                ? ChartText("تعذر تحديث الشجرة. بقي العرض السابق؛ أعد محاولة التحديث.", "Could not refresh the tree. The previous view remains; retry refresh.")
                : acceptedAccountMessage + ChartText(" تعذر تحديث العرض. لا تعد تنفيذ العملية نفسها؛ أعد التحديث.",
                    " Could not refresh the view. Do not repeat the operation; retry refresh.");
            if (!previewMode) message += ChartText(" رمز الدعم: ", " Support code: ") + AppDiagnostics.Log("ChartPresentation", error);
            SetChartStatus(message, true);
        }

        /// <summary>
        /// Read sources in priority order are cancellableRead, then read, then the accounting
        /// service. Returns true only when a new table was installed and the tree rebuilt. Any
        /// failure returns false after reporting or invalidating, rather than throwing.
        /// </summary>
        internal async System.Threading.Tasks.Task<bool> RefreshChartAsync(
            Func<System.Threading.Tasks.Task<DataTable>> read = null,
            Func<CancellationToken, System.Threading.Tasks.Task<DataTable>> cancellableRead = null)
        {
            CancelChartRead();
            // A table loaded under a stale context is cleared before the new generation is taken.
            if (chartDataReady && !IsChartContextCurrent(chartContextCurrent)) InvalidateChartContext();
            int generation = ++chartReadGeneration;
            using var cancellation = new CancellationTokenSource();
            chartReadCancellation = cancellation;
            Func<bool> requestCurrent = null;
            DataTable loaded = null;
            try
            {
                requestCurrent = CaptureChartContext();
                // The context is captured before the read. If it is already stale, the screen is
                // reset and no read starts.
                if (!IsChartContextCurrent(requestCurrent)) { InvalidateChartContext(); return false; }
                SetChartStatus(string.IsNullOrEmpty(acceptedAccountCode) ? ChartText("جار تحميل شجرة الحسابات...", "Loading chart of accounts...") : acceptedAccountMessage);
                loaded = await (cancellableRead != null ? cancellableRead(cancellation.Token)
                    : read != null ? read()
                    : AccountingLookupDesktopService.LoadAccountsAsync(false, cancellation.Token));
                // After the await, the result is discarded and disposed if the form closed, a
                // newer generation began or the read was cancelled.
                if (IsDisposed || generation != chartReadGeneration || cancellation.IsCancellationRequested)
                {
                    loaded?.Dispose();
                    return false;
                }
                // The session changed while the read was running, so the fresh table is not
                // trusted either.
                if (!IsChartContextCurrent(requestCurrent)) { loaded?.Dispose(); InvalidateChartContext(); return false; }
                if (loaded == null) throw new InvalidOperationException("لم تُرجع قراءة الحسابات بيانات صالحة.");
                // Swap with rollback: if BuildTree or LoadParentAccounts throws, the previous
                // table, context and ready flag are restored, and the catch below disposes the
                // unused new table.
                var previousTable = accountsTable;
                var previousContext = chartContextCurrent;
                bool previousReady = chartDataReady;
                accountsTable = loaded;
                chartContextCurrent = requestCurrent;
                chartDataReady = true;
                try { BuildTree(); LoadParentAccounts(); }
                catch
                {
                    accountsTable = previousTable; chartContextCurrent = previousContext; chartDataReady = previousReady;
                    throw;
                }
                // Editor contents from an older context are cleared. The editor then adopts the
                // refreshed context, which makes writes from it allowed again.
                if (chartEditorCurrent != null && !IsChartContextCurrent(chartEditorCurrent)) ClearChartEditor();
                chartEditorCurrent = requestCurrent;
                // The replaced table is disposed only after the swap succeeded.
                if (!ReferenceEquals(previousTable, loaded)) previousTable?.Dispose();
                SetChartBusy(chartWriteBusy);
                SetChartStatus(string.IsNullOrEmpty(acceptedAccountCode) ? ChartText("تم تحديث شجرة الحسابات.", "Chart of accounts refreshed.") : acceptedAccountMessage);
                // The hierarchy warning is appended to the normal success text and flagged as an
                // issue.
                if (chartHierarchyIssues > 0)
                    SetChartStatus(statusLabel.Text + ChartText(" توجد روابط حسابات غير سليمة؛ عُرضت الحسابات في الجذر للمراجعة.",
                        " Invalid account links were shown at the root for review."), true);
                return true;
            }
            catch (OperationCanceledException)
            {
                // Only the latest generation reports cancellation. Older reads return quietly.
                if (!IsDisposed && generation == chartReadGeneration)
                {
                    if (!IsChartContextCurrent(requestCurrent)) InvalidateChartContext();
                    else { SetChartStatus(ChartText("أُلغي تحميل شجرة الحسابات. يمكنك إعادة التحديث.", "Loading the chart was cancelled. You can refresh again.")); SetChartBusy(chartWriteBusy); }
                }
                return false;
            }
            catch (Exception error)
            {
                if (IsDisposed || generation != chartReadGeneration) return false;
                // Disposes the new table unless the rollback left it installed.
                if (loaded != null && !ReferenceEquals(loaded, accountsTable)) loaded.Dispose();
                // A stale context at failure time resets the screen. Otherwise the error is shown
                // and the previous view stays.
                if (!IsChartContextCurrent(requestCurrent) || (chartDataReady && !IsChartContextCurrent(chartContextCurrent))) InvalidateChartContext();
                else { ChartPresentationIssue(error); SetChartBusy(chartWriteBusy); }
                return false;
            }
            finally { if (ReferenceEquals(chartReadCancellation, cancellation)) chartReadCancellation = null; }
        }

        /// <summary>
        /// Rebuilds the "code - name" list after a None entry and keeps the previous choice by
        /// code. The account currently in txtCode, compared trimmed and case-insensitively, is left
        /// out so it cannot be its own parent.
        /// </summary>
        private void LoadParentAccounts()
        {
            var selected = SelectedParentCode();
            parentAccount.Items.Clear();
            parentAccount.Items.Add(ChartText("بدون", "None"));
            foreach (DataRow row in accountsTable.Rows)
            {
                var code = Convert.ToString(row["AccountCode"]);
                var name = Convert.ToString(row["AccountName"]);
                if (!string.Equals(code, txtCode.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                    parentAccount.Items.Add(code + " - " + name);
            }
            SelectParent(selected);
        }

        /// <summary>
        /// Two case-insensitive dictionaries map code to node and code to parent code. A duplicate
        /// code makes Dictionary.Add throw, and RefreshChartAsync's rollback then keeps the old
        /// view.
        /// </summary>
        private void BuildTree()
        {
            var rows = new System.Collections.Generic.Dictionary<string, TreeNode>(StringComparer.OrdinalIgnoreCase);
            var parents = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in accountsTable.Rows)
            {
                var code = Convert.ToString(row["AccountCode"]);
                rows.Add(code, new TreeNode(code + " - " + Convert.ToString(row["AccountName"])) { Tag = row });
                parents.Add(code, Convert.ToString(row["ParentAccountCode"]));
            }
            var roots = new System.Collections.Generic.List<TreeNode>();
            int invalidLinks = 0;
            foreach (var account in parents)
            {
                bool hierarchyValid = true;
                try
                {
                    // Any InvalidOperationException from the hierarchy check marks the link as
                    // invalid. That account is then placed at the root and counted.
                    PharmacyManagement.Domain.AccountHierarchy.ValidateParent(account.Key, account.Value, parents);
                }
                catch (InvalidOperationException)
                {
                    hierarchyValid = false;
                    invalidLinks++;
                }
                // A valid non-blank parent attaches the node under the parent's node, looked up by
                // the trimmed code. A blank parent makes the account a root.
                if (hierarchyValid && !string.IsNullOrWhiteSpace(account.Value))
                    rows[account.Value.Trim()].Nodes.Add(rows[account.Key]);
                else
                    roots.Add(rows[account.Key]);
            }
            // BeginUpdate suppresses repainting while the tree is replaced, and the finally always
            // re-enables it.
            accountsTree.BeginUpdate();
            try
            {
                accountsTree.Nodes.Clear();
                accountsTree.Nodes.AddRange(roots.ToArray());
                accountsTree.ExpandAll();
                chartHierarchyIssues = invalidLinks;
            }
            finally { accountsTree.EndUpdate(); }
        }

        /// <summary>
        /// Accepts only nodes of this tree whose DataRow belongs to the installed table. Preview
        /// nodes and nodes from a replaced table are ignored.
        /// </summary>
        private void SelectAccountFromNode(TreeNode node)
        {
            if (!EnsureChartContext()) return;
            if (node == null || node.TreeView != accountsTree || !(node.Tag is DataRow row)) return;
            if (row.Table != accountsTable) return;
            // The editor now holds data from the table's context, which Save and Delete later
            // require to still be current.
            chartEditorCurrent = chartContextCurrent;
            txtCode.Text = Convert.ToString(row["AccountCode"]);
            txtName.Text = Convert.ToString(row["AccountName"]);
            accountNature.Text = ToDisplayType(Convert.ToString(row["AccountType"]));
            chkActive.Checked = Convert.ToBoolean(row["IsActive"]);
            // Called after txtCode is set, so the selected account is excluded from its own parent
            // list.
            LoadParentAccounts();
            SelectParent(Convert.ToString(row["ParentAccountCode"]));
            // The radio buttons follow whether a parent was actually found in the list, not the
            // raw ParentAccountCode value.
            childAccount.Checked = !string.IsNullOrWhiteSpace(SelectedParentCode());
            mainAccount.Checked = !childAccount.Checked;
        }

        private void NewAccount()
        {
            if (!EnsureChartContext()) return;
            ClearChartEditor();
            // A blank editor is bound to the current context so a new account can be saved.
            chartEditorCurrent = chartContextCurrent;
            SetChartStatus(ChartText("جاهز لإضافة حساب جديد.", "Ready to add a new account."));
            txtCode.Focus();
        }

        private void ClearChartEditor()
        {
            txtCode.Clear(); txtName.Clear(); chkActive.Checked = true; mainAccount.Checked = true;
            if (parentAccount.Items.Count > 0) parentAccount.SelectedIndex = 0;
            if (accountNature.Items.Count > 0) accountNature.SelectedIndex = 0;
        }

        /// <summary>
        /// Order matters: context check, then the permission prompt, then a second context check
        /// because the prompt can take time. The read is cancelled and the generation bumped so no
        /// pending read overwrites the screen during the write.
        /// </summary>
        private async void SaveAccount()
        {
            if (!EnsureChartContext(true) || previewMode || chartWriteBusy) return;
            if (!PermissionService.EnsureAllowed(AppOperation.ManageChartOfAccounts, this) || !EnsureChartContext(true)) return;
            var writeContext = chartEditorCurrent;
            CancelChartRead();
            SetChartBusy(true);
            chartReadGeneration++;
            AccountWriteResult result;
            try
            {
                var parentCode = childAccount.Checked ? SelectedParentCode() : string.Empty;
                // A subaccount with a parent takes the parent's nature, otherwise the selected
                // one. For example, a parent stored as Asset gives the Assets display text, which
                // ToStoredType turns back into Asset.
                var nature = childAccount.Checked && !string.IsNullOrWhiteSpace(parentCode) ? FindAccountType(parentCode) : accountNature.Text;
                var request = new AccountSaveRequest(txtCode.Text, txtName.Text, ToStoredType(nature), parentCode, chkActive.Checked);
                SetChartStatus(ChartText("جار حفظ الحساب...", "Saving account..."));
                result = await AccountWritingDesktopService.SaveAsync(request);
            }
            catch (Exception error)
            {
                // If the session changed, the failure is not reported as a data problem; the
                // screen is reset instead.
                if (!IsChartContextCurrent(writeContext)) { InvalidateChartContext(); SetChartBusy(false); return; }
                if (!IsDisposed)
                {
                    SetChartStatus(ChartText("لم يُحفظ الحساب. راجع البيانات وأعد المحاولة.", "Account was not saved. Check the data and retry."), true);
                    UiTheme.ShowOperationIssue(this, "حفظ الحساب", error);
                }
                SetChartBusy(false);
                return;
            }
            // A write that succeeded under a context that has since changed is not presented. The
            // screen is reset instead.
            if (!IsChartContextCurrent(writeContext)) { InvalidateChartContext(); SetChartBusy(false); return; }
            try { await CompleteSavedAccountPresentationAsync(result, false); }
            finally { SetChartBusy(false); }
        }

        /// <summary>
        /// Needs a code in the editor and a confirmation. The context is re-checked after the
        /// dialog, since the session can change while it is open. The code is trimmed before
        /// deleting.
        /// </summary>
        private async void DeleteAccount()
        {
            if (!EnsureChartContext(true) || previewMode || chartWriteBusy) return;
            if (!PermissionService.EnsureAllowed(AppOperation.ManageChartOfAccounts, this) || string.IsNullOrWhiteSpace(txtCode.Text) || !EnsureChartContext(true)) return;
            var writeContext = chartEditorCurrent;
            var confirmed = ChartDeleteConfirmation != null ? ChartDeleteConfirmation()
                : AppNotifications.ConfirmDelete(this, ChartText("هل تريد حذف الحساب المحدد؟", "Delete the selected account?"), Text);
            if (!confirmed || !EnsureChartContext(true)) return;
            var code = txtCode.Text.Trim();
            CancelChartRead();
            SetChartBusy(true);
            chartReadGeneration++;
            AccountWriteResult result;
            try
            {
                SetChartStatus(ChartText("جار حذف الحساب...", "Deleting account..."));
                result = await AccountWritingDesktopService.DeleteAsync(code);
            }
            catch (Exception error)
            {
                if (!IsChartContextCurrent(writeContext)) { InvalidateChartContext(); SetChartBusy(false); return; }
                if (!IsDisposed)
                {
                    SetChartStatus(ChartText("لم يُحذف الحساب. راجع السبب وأعد المحاولة.", "Account was not deleted. Check the issue and retry."), true);
                    UiTheme.ShowOperationIssue(this, "حذف الحساب", error);
                }
                SetChartBusy(false);
                return;
            }
            if (!IsChartContextCurrent(writeContext)) { InvalidateChartContext(); SetChartBusy(false); return; }
            // NewAccount clears the editor before the refresh, because the deleted account no
            // longer exists to show.
            try { await CompleteSavedAccountPresentationAsync(result, true, clearEditor: NewAccount); }
            finally { SetChartBusy(false); }
        }

        /// <summary>
        /// Throws ArgumentException for a null result or a blank code. Otherwise it records the
        /// accepted message, bumps the generation and refreshes. A deletion that changed nothing is
        /// reported as the account not existing. Only a successful save reselects the node.
        /// </summary>
        internal async System.Threading.Tasks.Task<bool> CompleteSavedAccountPresentationAsync(
            AccountWriteResult result, bool deletion, Func<System.Threading.Tasks.Task<DataTable>> read = null, Action clearEditor = null)
        {
            if (result == null || string.IsNullOrWhiteSpace(result.Code)) throw new ArgumentException("نتيجة الحساب غير صالحة.");
            acceptedAccountCode = result.Code;
            acceptedAccountMessage = deletion
                ? (result.Changed ? ChartText("تم حذف الحساب ", "Account deleted: ") : ChartText("الحساب غير موجود: ", "Account does not exist: ")) + result.Code + "."
                : ChartText("تم حفظ الحساب ", "Account saved: ") + result.Code + ".";
            chartReadGeneration++;
            if (IsDisposed) return false;
            SetChartStatus(acceptedAccountMessage);
            try
            {
                clearEditor?.Invoke();
                bool refreshed = await RefreshChartAsync(read);
                if (refreshed && !deletion && !IsDisposed) SelectNodeByCode(result.Code);
                return refreshed;
            }
            catch (Exception error)
            {
                ChartPresentationIssue(error);
                return false;
            }
        }

        /// <summary>
        /// TextBoxes and ComboBoxes are wrapped in frames. Other non-flow controls are kept 44
        /// pixels high and centred below the 24-pixel label. For example, a panel 80 high with 8
        /// pixels of vertical padding puts the control at y = 24 + 2 = 26.
        /// </summary>
        private System.Windows.Forms.Panel CreateFieldBox(string label, Control control)
        {
            var panel = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, Padding = new System.Windows.Forms.Padding(8, 0, 8, 8), BackColor = UiTheme.Surface };
            var lbl = new System.Windows.Forms.Label { Text = ChartFieldLabel(label), Dock = System.Windows.Forms.DockStyle.Top, Height = 24, TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight, ForeColor = UiTheme.MutedText, Font = AppFonts.Create(9f) };
            if (control is TextBox textBox) control = DesktopComponents.NativeTextFrame(textBox, control.Name + "Frame", false);
            else if (control is ComboBox comboBox) control = DesktopComponents.NativeSelectFrame(comboBox, control.Name + "Frame", control.AccessibleName, true, false);
            control.Dock = control is FlowLayoutPanel ? DockStyle.Fill : DockStyle.Top;
            if (!(control is FlowLayoutPanel))
            {
                control.Height = 44;
                panel.Resize += (_, _) => control.SetBounds(panel.Padding.Left, 24 + Math.Max(0, (panel.ClientSize.Height - panel.Padding.Vertical - 24 - 44) / 2),
                    Math.Max(1, panel.ClientSize.Width - panel.Padding.Horizontal), 44);
            }
            control.Font = AppFonts.Create(10f);
            panel.Controls.Add(control);
            // The label is added after the control, so it docks first and stays at the top.
            panel.Controls.Add(lbl);
            return panel;
        }

        private AntdUI.Button CreateToolbarButton(string name, string text, AppIcon icon, Action action, int width, Color backColor)
        {
            // Primary styling is inferred from the back colour: only UiTheme.Primary counts as
            // primary.
            bool primary = backColor == UiTheme.Primary;
            var button = DesktopComponents.Action(name, text, icon, primary);
            button.Width = width;
            button.Height = 44;
            button.Margin = new Padding(4);
            button.Font = AppFonts.Create(10.5f, FontStyle.Bold);
            button.AccessibleDescription = "إجراء شجرة الحسابات";
            if (name == "chartSaveAccount" || name == "chartDeleteAccount") button.Enabled = !previewMode;
            AntdThemeAdapter.Apply(button);
            button.Click += (s, e) => action();
            return button;
        }

        private AntdUI.Button CreateTinyButton(string text, Action action, int width)
        {
            var button = new AccessibleAntdButton();
            button.Text = text;
            // The width has a 64-pixel floor, so the 58 used by the tree tools becomes 64.
            button.Width = Math.Max(64, width);
            button.Height = 44;
            button.Margin = new Padding(4, 3, 0, 3);
            button.Font = AppFonts.Create(9f, FontStyle.Bold);
            button.Cursor = Cursors.Hand;
            button.AccessibleName = text;
            button.AccessibleDescription = "أداة شجرة الحسابات";
            DesktopComponents.StyleOutlinedFooterAction(button, false);
            button.Click += (s, e) => action();
            return button;
        }

        /// <summary>
        /// Uses visible order, so it moves across levels and skips the children of collapsed nodes.
        /// It does nothing at either end or with no selection.
        /// </summary>
        private void MoveTreeSelection(bool up)
        {
            if (accountsTree.SelectedNode == null) return;
            var sibling = up ? accountsTree.SelectedNode.PrevVisibleNode : accountsTree.SelectedNode.NextVisibleNode;
            if (sibling != null) accountsTree.SelectedNode = sibling;
        }

        /// <summary>
        /// Index 0 is the None entry. Otherwise it returns the text before the first " - ", so
        /// "1000 - الأصول" gives "1000". An item without the separator returns its whole trimmed
        /// text.
        /// </summary>
        private string SelectedParentCode()
        {
            if (parentAccount.SelectedIndex <= 0 || parentAccount.SelectedIndex >= parentAccount.Items.Count) return string.Empty;
            var value = Convert.ToString(parentAccount.Items[parentAccount.SelectedIndex]);
            if (string.IsNullOrWhiteSpace(value) || value == "بدون") return string.Empty;
            var dashIndex = value.IndexOf(" - ", StringComparison.Ordinal);
            return dashIndex <= 0 ? value.Trim() : value.Substring(0, dashIndex).Trim();
        }

        /// <summary>
        /// Matches by the ordinal prefix code + " - ", so the match is case-sensitive. A blank or
        /// unmatched code selects None.
        /// </summary>
        private void SelectParent(string code)
        {
            if (parentAccount.Items.Count == 0) return;
            if (string.IsNullOrWhiteSpace(code)) { parentAccount.SelectedIndex = 0; return; }
            for (int i = 0; i < parentAccount.Items.Count; i++)
            {
                if (Convert.ToString(parentAccount.Items[i]).StartsWith(code + " - ", StringComparison.Ordinal))
                {
                    parentAccount.SelectedIndex = i;
                    return;
                }
            }
            parentAccount.SelectedIndex = 0;
        }

        /// <summary>
        /// Looks up the account's stored type case-insensitively. When there is no table, no code
        /// or no matching row, it returns the nature currently shown.
        /// </summary>
        private string FindAccountType(string code)
        {
            if (accountsTable == null || string.IsNullOrWhiteSpace(code)) return accountNature.Text;
            foreach (DataRow row in accountsTable.Rows)
                if (string.Equals(Convert.ToString(row["AccountCode"]), code, StringComparison.OrdinalIgnoreCase))
                    return ToDisplayType(Convert.ToString(row["AccountType"]));
            return accountNature.Text;
        }

        /// <summary>
        /// Trims the stored value before matching. Unknown non-blank values are shown unchanged.
        /// </summary>
        private string ToDisplayType(string storedType)
        {
            switch ((storedType ?? string.Empty).Trim())
            {
                case "Asset": return ChartText("الأصول", "Assets");
                case "Liability": return ChartText("الخصوم", "Liabilities");
                case "Equity": return ChartText("حقوق الملكية", "Equity");
                case "Revenue": return ChartText("الإيرادات", "Revenue");
                case "Expense": return ChartText("المصروفات", "Expenses");
                default: return string.IsNullOrWhiteSpace(storedType) ? "الأصول" : storedType;
            }
        }

        /// <summary>
        /// Accepts display text from either language, so values produced in either mode map back to
        /// stored names. Blank gives Asset, and unknown text passes through.
        /// </summary>
        private string ToStoredType(string displayType)
        {
            switch ((displayType ?? string.Empty).Trim())
            {
                case "Assets":
                case "الأصول": return "Asset";
                case "Liabilities":
                case "الخصوم": return "Liability";
                case "Equity":
                case "حقوق الملكية": return "Equity";
                case "Revenue":
                case "الإيرادات": return "Revenue";
                case "Expenses":
                case "المصروفات": return "Expense";
                default: return string.IsNullOrWhiteSpace(displayType) ? "Asset" : displayType;
            }
        }

        /// <summary>
        /// Takes the first depth-first match by code, ignoring case. Setting SelectedNode raises
        /// AfterSelect, which fills the editor, and EnsureVisible expands its ancestors.
        /// </summary>
        private void SelectNodeByCode(string code)
        {
            foreach (TreeNode node in EnumerateNodes(accountsTree.Nodes))
            {
                if (node.Tag is DataRow row && string.Equals(Convert.ToString(row["AccountCode"]), code, StringComparison.OrdinalIgnoreCase))
                {
                    accountsTree.SelectedNode = node;
                    node.EnsureVisible();
                    return;
                }
            }
        }

        /// <summary>
        /// Lazy pre-order walk: each node is yielded before its descendants.
        /// </summary>
        private System.Collections.Generic.IEnumerable<TreeNode> EnumerateNodes(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                yield return node;
                foreach (TreeNode child in EnumerateNodes(node.Nodes))
                    yield return child;
            }
        }

        /// <summary>
        /// Docking follows reverse add order: the header docks top first, then the toolbar at the
        /// bottom, and the content host fills the rest. Inside it, the tree docks to its side and
        /// the editor fills what remains.
        /// </summary>
        private void InitializeComponent()
        {
            var header = BuildHeaderPanel();
            var toolbar = BuildBottomToolbar();
            var treePanel = BuildTreePanel();
            var editorPanel = BuildEditorPanel();

            var contentHost = new System.Windows.Forms.Panel { Name = "chartOfAccountsContentHost", Dock = System.Windows.Forms.DockStyle.Fill, BackColor = UiTheme.SurfaceVariant };
            contentHost.Controls.Add(editorPanel);
            contentHost.Controls.Add(treePanel);
            Controls.Add(contentHost);
            Controls.Add(toolbar);
            Controls.Add(header);
        }
    }
}
