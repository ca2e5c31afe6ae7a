/*
 * Shows a grid of currencies beside an editor card, where the user can add, edit, delete and mark
 * one currency as the system currency. A footer holds the actions, and a status strip carries a
 * Refresh button. Five injected delegates do all reads and writes; the public and preview
 * constructors bind them to CurrencyWorkspaceService. On a live form, Load runs ReloadCurrencies,
 * which binds the table and then replays SelectionChanged so the editor fills and its dirty
 * baseline is taken. Save, Delete and Set System go through RunCurrencyMutation, which writes,
 * locks the editor and reloads. Shared flags gate every button through
 * UpdateCurrencyMutationActions and keep grid selection from overwriting typed input during
 * reloads and draft restores.
 */
using AntdUI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Panel = System.Windows.Forms.Panel;
using Label = System.Windows.Forms.Label;
using Button = System.Windows.Forms.Button;

namespace telvitia
{
    /// <summary>
    /// The editor holds one record at a time. When selectedCurrencyId is 0, no grid row is bound,
    /// as after Clear or when a refresh finds the edited row gone. Button state is never set ad
    /// hoc; each path that changes a flag calls UpdateCurrencyMutationActions afterwards.
    /// </summary>
    public class CurrencySettingsForm : Form
    {
        private Panel panelHeader;
        private Panel panelBody;
        private Label lblTitle;
        private Label lblSubtitle;
        private Label lblClose;
        private Label lblSystemCurrency;
        private AntdUI.Panel panelEditor;
        private Panel panelGrid;
        private Panel panelFooter;
        private DataGridView gridCurrencies;
        private Input txtCountry;
        private Input txtCurrencyName;
        private Input txtCurrencyCode;
        private Input txtCurrencySymbol;
        private CheckBox chkSystemCurrency;
        private AntdUI.Button btnSave;
        private AntdUI.Button btnDelete;
        private AntdUI.Button btnSetSystem;
        private AntdUI.Button btnClear;
        /// <summary>
        /// Created here rather than in InitializeComponent. ConfigureCurrencyRefresh later places
        /// it in the status strip, next to lblSystemCurrency.
        /// </summary>
        private readonly AntdUI.Button btnRefresh = DesktopComponents.Action("refreshCurrencies", "تحديث", AppIcon.Refresh, false);
        /// <summary>
        /// Owned by the form and disposed from the Disposed handler. SetCurrencyStatus keeps its
        /// text equal to the status label, so an ellipsized label can still be read in full.
        /// </summary>
        private readonly ToolTip currencyStatusTip = new ToolTip();
        /// <summary>
        /// Set to 0 by ClearEditor, by a refresh whose row disappeared, and by the Delete
        /// follow-up. Delete and Set System need a value above 0.
        /// </summary>
        private int selectedCurrencyId;
        /// <summary>
        /// True while grid data cannot be trusted. It is set before each read, before afterWrite
        /// runs and by MarkCurrenciesStale. Only a completed ReloadCurrencies clears it. While it
        /// is true, SelectionChanged leaves the editor alone and all mutations stay disabled.
        /// </summary>
        private bool requiresReload;
        /// <summary>
        /// True only for the duration of RefreshCurrencies. It stops F5 and the Refresh button from
        /// starting a second refresh.
        /// </summary>
        private bool reloadingCurrencies;
        /// <summary>
        /// Re-entrancy guard owned by ReloadCurrencies and reset in its finally block.
        /// </summary>
        private bool loadingCurrencies;
        /// <summary>
        /// Raised only inside RestoreCurrencyDraft, so selection events caused by restoring a draft
        /// do not copy row values into the fields.
        /// </summary>
        private bool restoringCurrencyDraft;
        /// <summary>
        /// Marks a draft whose record vanished during a refresh. It disables Save, Delete and Set
        /// System until the user selects a row or clears the editor.
        /// </summary>
        private bool orphanedCurrencyDraft;
        /// <summary>
        /// The system flag as stored on the selected row, kept apart from the checkbox so that
        /// Delete stays refused even after the user unticks the box.
        /// </summary>
        private bool selectedRecordIsSystemCurrency;
        /// <summary>
        /// The last value passed to RefreshSystemCurrencyLabel. UpdateCurrencyMutationActions uses
        /// it to redraw the status text. It stays null in preview mode.
        /// </summary>
        private CurrencyInfo displayedSystemCurrency;
        /// <summary>
        /// When true, no delegate is called: sample rows are shown and all writes stay disabled.
        /// </summary>
        private readonly bool previewOnly;
        /// <summary>
        /// True selects translated text through Present and left-to-right docking, alignment and
        /// flow direction. False keeps the Arabic source text and right-to-left layout.
        /// </summary>
        private readonly bool presentationLeftToRight;
        internal bool PresentationLeftToRight { get { return presentationLeftToRight; } }
        /// <summary>
        /// Optional replacement for UnsavedChangesDialog when closing with unsaved input; it
        /// returns true to allow the close.
        /// </summary>
        private readonly Func<bool> confirmDiscardUnsaved;
        /// <summary>
        /// Null until the first ResetEditorBaseline. HasUnsavedCurrencyDraft then compares against
        /// an empty draft.
        /// </summary>
        private CurrencyDraft editorBaseline;

        /// <summary>
        /// Returns the table bound to the grid. The code later reads its cells by the same column
        /// names that LoadPreviewData creates.
        /// </summary>
        private readonly Func<DataTable> readCurrencies;
        private readonly Func<CurrencyInfo> readSystemCurrency;
        private readonly Action<CurrencyInfo> saveCurrency;
        private readonly Action<int> deleteCurrency;
        private readonly Action<int> setSystemCurrency;

        /// <summary>
        /// Styles a field label to fill its cell in bold 9.5 pt, with bottom-right text so it sits
        /// just above the input below. A null label is ignored.
        /// </summary>
        public void ConfigureCurrencyFieldLabel(Label label, string text)
        {
            if (label == null) return;
            label.Dock = DockStyle.Fill;
            label.Font = AppFonts.Create(9.5F, FontStyle.Bold);
            label.Text = text;
            label.TextAlign = ContentAlignment.BottomRight;
        }

        /// <summary>
        /// Gives an Input the fill docking and 10 pt font used by the editor fields. Null is
        /// ignored.
        /// </summary>
        public void ConfigureCurrencyTextBox(Input textBox)
        {
            if (textBox == null) return;
            textBox.Dock = DockStyle.Fill;
            textBox.Font = AppFonts.Create(10F);
        }
        /// <summary>
        /// TextBox overload with the same styling as the Input version.
        /// </summary>
        public void ConfigureCurrencyTextBox(TextBox textBox)
        {
            if (textBox == null) return;
            textBox.Dock = DockStyle.Fill;
            textBox.Font = AppFonts.Create(10F);
        }

        /// <summary>
        /// Applies the footer button geometry: 40 px high with 6 px margins, at the given width and
        /// with a hand cursor. Null is ignored.
        /// </summary>
        public void ConfigureCurrencyButton(Button button, string text, int width)
        {
            if (button == null) return;
            button.Cursor = Cursors.Hand;
            button.Height = 40;
            button.Margin = new Padding(6);
            button.Text = text;
            button.Width = width;
        }

        /// <summary>
        /// Live form whose direction follows whichever language UiLanguageCatalog reports as
        /// active.
        /// </summary>
        public CurrencySettingsForm()
            : this(false, UiLanguageCatalog.IsEnglishActive)
        {
        }

        /// <summary>
        /// Binds the five data delegates to CurrencyWorkspaceService and leaves
        /// confirmDiscardUnsaved null, so closing uses the standard dialog.
        /// </summary>
        internal CurrencySettingsForm(bool previewOnly, bool presentationLeftToRight)
            : this(previewOnly, presentationLeftToRight,
                CurrencyWorkspaceService.GetCurrencies,
                CurrencyWorkspaceService.GetSystemCurrency,
                CurrencyWorkspaceService.SaveCurrency,
                CurrencyWorkspaceService.DeleteCurrency,
                CurrencyWorkspaceService.SetSystemCurrency)
        {
        }

        /// <summary>
        /// All five data delegates are required and throw when null. confirmDiscardUnsaved is
        /// optional. Passing the delegates in lets the form run against something other than
        /// CurrencyWorkspaceService.
        /// </summary>
        internal CurrencySettingsForm(
            bool previewOnly,
            bool presentationLeftToRight,
            Func<DataTable> readCurrencies,
            Func<CurrencyInfo> readSystemCurrency,
            Action<CurrencyInfo> saveCurrency,
            Action<int> deleteCurrency,
            Action<int> setSystemCurrency,
            Func<bool> confirmDiscardUnsaved = null)
        {
            this.readCurrencies = readCurrencies ?? throw new ArgumentNullException("readCurrencies");
            this.readSystemCurrency = readSystemCurrency ?? throw new ArgumentNullException("readSystemCurrency");
            this.saveCurrency = saveCurrency ?? throw new ArgumentNullException("saveCurrency");
            this.deleteCurrency = deleteCurrency ?? throw new ArgumentNullException("deleteCurrency");
            this.setSystemCurrency = setSystemCurrency ?? throw new ArgumentNullException("setSystemCurrency");
            this.confirmDiscardUnsaved = confirmDiscardUnsaved;
            this.previewOnly = previewOnly;
            this.presentationLeftToRight = presentationLeftToRight;
            // The layout is built in the designer first and then changed in code. ConfigureFooter
            // and ConfigureCurrencyRefresh move controls that already exist, so they must run
            // after InitializeComponent and before UpdateResponsiveLayout.
            InitializeComponent();
            // Declares 96 DPI as the design baseline, so WinForms scales sizes by the ratio of the
            // monitor DPI to 96.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            gridCurrencies.Tag = UiTheme.PreserveLocalizedCustomGridColumns;
            Font = AppFonts.Create(9.5F);
            // These settings replace the designer's fixed dialog and minimum size so the
            // responsive layout can handle narrow widths.
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            // The minimum width of 520 is below the 640 and 700 breakpoints in
            // UpdateResponsiveLayout, so the narrowest layouts can actually be reached.
            MinimumSize = new Size(520, 680);
            // Close raises FormClosing, so the close label also passes through the unsaved-input
            // check.
            lblClose.Click += (sender, args) => Close();
            btnSave.Click += btnSave_Click;
            btnDelete.Click += btnDelete_Click;
            btnSetSystem.Click += btnSetSystem_Click;
            // Clear resets the editor to a blank new-record state with no confirmation.
            btnClear.Click += (sender, args) => ClearEditor();
            // SelectionChanged is wired before the layout and theme calls, so any selection event
            // raised during setup already respects the guard flags.
            gridCurrencies.SelectionChanged += gridCurrencies_SelectionChanged;
            ConfigureFooter();
            ConfigureCurrencyRefresh();
            // KeyPreview lets the form's KeyDown see F5 before the focused control does.
            KeyPreview = true;
            KeyDown += (sender, args) =>
            {
                // Only F5 with no modifier key triggers a refresh. The key is marked handled so no
                // focused control also reacts to it.
                if (args.KeyCode != Keys.F5 || args.Modifiers != Keys.None) return;
                args.Handled = args.SuppressKeyPress = true;
                RefreshCurrencies();
            };
            Disposed += (sender, args) => currencyStatusTip.Dispose();
            // Cancelling FormClosing keeps the form open when the user refuses to discard unsaved
            // edits.
            FormClosing += (sender, args) => { if (!ConfirmDiscardUnsavedCurrencyDraft()) args.Cancel = true; };

            UiTheme.ApplyDialogShell(this, panelBody);
            UiTheme.Apply(this);
            UiDirection.Apply(this, presentationLeftToRight);
            // Needs panelFooter and the footer's actions panel, which ConfigureFooter has just
            // created. Moving this call above ConfigureFooter would dereference a null footer.
            ApplyDisplayLanguage();
            ApplyNeutralHeader();
            lblClose.Visible = false;
            ApplyCurrencyTheme();
            ApplyCurrencyInputDirection();
            // Delete and Set System start disabled, since no row is selected yet.
            // UpdateCurrencyMutationActions then recomputes every button from the flags.
            btnDelete.Enabled = false;
            btnSetSystem.Enabled = false;
            // A live form starts locked until the first load on Load succeeds. Preview mode never
            // loads data.
            requiresReload = !previewOnly;
            UpdateCurrencyMutationActions();
            // Applies the breakpoint layout for the initial size. The Resize handler repeats it on
            // every size change.
            UpdateResponsiveLayout();
            Resize += (sender, args) => UpdateResponsiveLayout();
            if (previewOnly)
            {
                WindowState = FormWindowState.Normal;
                // Preview uses a fixed 980 by 680 client area in the normal window state.
                ClientSize = new Size(980, 680);
                // The preview removes the shared status strip, found by name, if one was added.
                var statusStrip = Controls["__UiStatusStrip"]; if (statusStrip != null) statusStrip.Dispose();
                // Fills the grid with sample rows instead of calling readCurrencies. No Load
                // handler is attached in this branch.
                LoadPreviewData();
            }
            else
            {
                // The first read is deferred to Load, so constructing the form performs no data
                // access.
                Load += (sender, args) => LoadCurrencies();
            }
        }

        /// <summary>
        /// Rebuilds the editor's table layout and the footer sizing for the current client width.
        /// It finds the table, footer actions and labels by the Name values set in
        /// InitializeComponent. Both branches clear and re-add every column and row style and
        /// reposition every control, so switching between layouts never leaves stale styles behind.
        /// </summary>
        private void UpdateResponsiveLayout()
        {
            var fields = panelEditor.Controls["currencyFields"] as TableLayoutPanel;
            var actions = panelFooter == null ? null : panelFooter.Controls["currencyActions"] as FlowLayoutPanel;
            var lblCountry = fields == null ? null : fields.Controls["currencyCountryLabel"] as Label;
            var lblName = fields == null ? null : fields.Controls["currencyNameLabel"] as Label;
            var lblCode = fields == null ? null : fields.Controls["currencyCodeLabel"] as Label;
            var lblSymbol = fields == null ? null : fields.Controls["currencySymbolLabel"] as Label;
            // This also runs from FontChanged, possibly before ConfigureFooter has created the
            // footer, so it exits when any named control is missing.
            if (fields == null || actions == null || lblCountry == null || lblName == null ||
                lblCode == null || lblSymbol == null) return;

            // Width breakpoints: under 920 the editor stacks below the grid in two columns. Under
            // 700 the footer buttons wrap two per row. Under 640 the side padding shrinks to 10.
            bool narrow = ClientSize.Width < 920;
            bool extraNarrow = ClientSize.Width < 700;
            panelBody.Padding = narrow ? new Padding(ClientSize.Width < 640 ? 10 : 22, 10, ClientSize.Width < 640 ? 10 : 22, 10)
                : new Padding(22);
            // The width follows the translated caption. For example, a 60 px caption gives 60 + 42
            // = 102, which is raised to the 112 floor.
            btnRefresh.Width = Math.Max(112, TextRenderer.MeasureText(btnRefresh.Text, btnRefresh.Font).Width + 42);
            // At 116 px the footer has room for two wrapped rows of buttons. At 72 px it holds one
            // row.
            panelFooter.Height = extraNarrow ? 116 : 72;
            panelFooter.BackColor = UiTheme.Background;
            actions.WrapContents = extraNarrow;
            actions.Padding = extraNarrow ? new Padding(18, 8, 18, 6) : new Padding(22, 10, 22, 0);
            // Four buttons share one row in the normal layout. Below 700 px the row holds two
            // buttons, so the four buttons wrap into two rows.
            int perRow = extraNarrow ? 2 : 4;
            // Example: at width 800 with padding 22+22, the calculation is (800-44)/4-14 = 175 per
            // button. The floor of 112 applies on very narrow windows.
            int buttonWidth = Math.Max(112, (Math.Max(0, ClientSize.Width - actions.Padding.Horizontal) / perRow) - 14);
            foreach (var button in new[] { btnSave, btnSetSystem, btnDelete, btnClear })
            {
                button.Width = buttonWidth;
                // The style is reapplied after resizing, with Delete passed as the destructive
                // action.
                DesktopComponents.StyleOutlinedFooterAction(button, button == btnDelete);
            }

            // Suspending both panels avoids intermediate layout passes while the styles are empty
            // and the cells are being moved.
            panelEditor.SuspendLayout();
            fields.SuspendLayout();
            fields.ColumnStyles.Clear();
            fields.RowStyles.Clear();
            // The narrow layout is a 2 by 5 grid. Row 0 holds the country and name labels, row 1
            // their inputs, row 2 the code and symbol labels, row 3 their inputs, and row 4 the
            // checkbox across both columns. The rows add up to 32+50+32+50+34 = 198, plus 8 of top
            // padding is 206, which fits the height of 212.
            if (narrow)
            {
                panelEditor.Dock = DockStyle.Bottom;
                panelEditor.Height = 268;
                panelEditor.Padding = new Padding(16, 12, 16, 8);
                panelGrid.Padding = new Padding(0, 4, 0, 4);
                fields.ColumnCount = 2;
                fields.RowCount = 5;
                fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
                fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
                fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
                fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
                fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
                fields.Height = 212;
                fields.SetCellPosition(lblCountry, new TableLayoutPanelCellPosition(0, 0));
                fields.SetCellPosition(txtCountry, new TableLayoutPanelCellPosition(0, 1));
                fields.SetCellPosition(lblName, new TableLayoutPanelCellPosition(1, 0));
                fields.SetCellPosition(txtCurrencyName, new TableLayoutPanelCellPosition(1, 1));
                fields.SetCellPosition(lblCode, new TableLayoutPanelCellPosition(0, 2));
                fields.SetCellPosition(txtCurrencyCode, new TableLayoutPanelCellPosition(0, 3));
                fields.SetCellPosition(lblSymbol, new TableLayoutPanelCellPosition(1, 2));
                fields.SetCellPosition(txtCurrencySymbol, new TableLayoutPanelCellPosition(1, 3));
                fields.SetCellPosition(chkSystemCurrency, new TableLayoutPanelCellPosition(0, 4));
                fields.SetColumnSpan(chkSystemCurrency, 2);
            }
            else
            {
                // In the wide layout the editor docks on the side where reading starts: left for
                // left-to-right, right for right-to-left.
                panelEditor.Dock = presentationLeftToRight ? DockStyle.Left : DockStyle.Right;
                panelEditor.Width = 330;
                panelEditor.Padding = new Padding(16);
                // The 18 px gap sits on the grid's edge that faces the editor.
                panelGrid.Padding = presentationLeftToRight
                    ? new Padding(18, 12, 0, 0) : new Padding(0, 12, 18, 0);
                fields.ColumnCount = 1;
                fields.RowCount = 10;
                fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                // Rows 0 to 7 hold four label and input pairs, row 8 is the 40 px checkbox row,
                // and row 9 takes the remaining space. Total: 4×(32+50)+40 = 368, plus 8 of
                // padding is 376, within the height of 380.
                for (int i = 0; i < 4; i++)
                {
                    fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
                    fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
                }
                fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
                fields.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                fields.Height = 380;
                fields.SetCellPosition(lblCountry, new TableLayoutPanelCellPosition(0, 0));
                fields.SetCellPosition(txtCountry, new TableLayoutPanelCellPosition(0, 1));
                fields.SetCellPosition(lblName, new TableLayoutPanelCellPosition(0, 2));
                fields.SetCellPosition(txtCurrencyName, new TableLayoutPanelCellPosition(0, 3));
                fields.SetCellPosition(lblCode, new TableLayoutPanelCellPosition(0, 4));
                fields.SetCellPosition(txtCurrencyCode, new TableLayoutPanelCellPosition(0, 5));
                fields.SetCellPosition(lblSymbol, new TableLayoutPanelCellPosition(0, 6));
                fields.SetCellPosition(txtCurrencySymbol, new TableLayoutPanelCellPosition(0, 7));
                fields.SetCellPosition(chkSystemCurrency, new TableLayoutPanelCellPosition(0, 8));
                // Resets the two-column span left by the narrow layout. Otherwise the checkbox
                // would keep the span of 2 in a one-column table.
                fields.SetColumnSpan(chkSystemCurrency, 1);
            }

            fields.BackColor = UiTheme.Surface;
            foreach (var label in new[] { lblCountry, lblName, lblCode, lblSymbol })
            {
                label.BackColor = UiTheme.Surface;
                label.ForeColor = UiTheme.Text;
                // Bottom alignment keeps each caption against the input below it, on the side
                // where reading starts.
                label.TextAlign = presentationLeftToRight ? ContentAlignment.BottomLeft : ContentAlignment.BottomRight;
            }
            chkSystemCurrency.BackColor = UiTheme.Surface;
            chkSystemCurrency.ForeColor = UiTheme.Text;
            // With RightToLeft set to Yes, WinForms mirrors the box to the right side in Arabic
            // layout, even though CheckAlign is set to MiddleLeft.
            chkSystemCurrency.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            chkSystemCurrency.CheckAlign = ContentAlignment.MiddleLeft;
            chkSystemCurrency.TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            actions.BackColor = UiTheme.Background;
            // The panel's own RightToLeft is off and the flow direction sets button order. This
            // avoids mirroring twice, which would reverse the order again.
            actions.RightToLeft = RightToLeft.No;
            actions.FlowDirection = presentationLeftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            // Resuming with true forces one layout pass using the new styles and cell positions.
            fields.ResumeLayout(true);
            panelEditor.ResumeLayout(true);
        }

        /// <summary>
        /// Moves the status label into a new strip together with the Refresh button. The strip
        /// keeps the label's original z-order index so docking order stays the same.
        /// </summary>
        private void ConfigureCurrencyRefresh()
        {
            // The label's z-order index is taken before removal, because Remove shifts the indexes
            // of the remaining children.
            int statusIndex = panelBody.Controls.GetChildIndex(lblSystemCurrency);
            panelBody.Controls.Remove(lblSystemCurrency);
            Panel readActions = new Panel
            {
                Name = "currencyReadActions",
                Dock = DockStyle.Top,
                Height = 44,
                BackColor = UiTheme.SurfaceVariant,
                RightToLeft = RightToLeft.No,
                AccessibleName = Present("إعدادات العملات")
            };
            // The label is added first and fills whatever space the Refresh button leaves. The
            // button is added after it, so it gets the higher index and docks first.
            lblSystemCurrency.Dock = DockStyle.Fill;
            lblSystemCurrency.AutoEllipsis = true;
            readActions.Controls.Add(lblSystemCurrency);
            btnRefresh.Dock = presentationLeftToRight ? DockStyle.Right : DockStyle.Left;
            btnRefresh.Width = 112;
            btnRefresh.Margin = Padding.Empty;
            btnRefresh.Click += (sender, args) => RefreshCurrencies();
            // The width in UpdateResponsiveLayout is measured from the button's font, so any font
            // change needs a relayout.
            btnRefresh.FontChanged += (sender, args) => UpdateResponsiveLayout();
            readActions.Controls.Add(btnRefresh);
            panelBody.Controls.Add(readActions);
            panelBody.Controls.SetChildIndex(readActions, statusIndex);
        }

        /// <summary>
        /// Moves the designer's action buttons out of the editor card into a footer docked to the
        /// bottom of the form, so they stay visible when the editor is collapsed.
        /// </summary>
        private void ConfigureFooter()
        {
            var actions = panelEditor.Controls["currencyActions"] as FlowLayoutPanel;
            if (actions == null) return;
            // The actions panel must leave the editor before it can be parented to the footer.
            panelEditor.Controls.Remove(actions);
            panelFooter = new Panel { Name = "currencyFooter", Dock = DockStyle.Bottom, Height = 72, BackColor = UiTheme.Background };
            actions.Dock = DockStyle.Fill;
            actions.Padding = new Padding(22, 10, 22, 0);
            actions.WrapContents = false;
            actions.RightToLeft = RightToLeft.No;
            actions.FlowDirection = presentationLeftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            foreach (var button in new[] { btnSave, btnSetSystem, btnDelete, btnClear })
            {
                // These are starting sizes only. UpdateResponsiveLayout overwrites the width on
                // every resize.
                button.Width = 144;
                button.Height = 44;
                button.Margin = new Padding(6);
            }
            panelFooter.Controls.Add(actions);
            // The footer is added last, so it has the highest child index and is docked first. It
            // therefore spans the full bottom edge, and the filled body gets the remaining space.
            Controls.Add(panelFooter);
        }

        /// <summary>
        /// Builds an editor card in code with a title, a one-column field table and a wrapping
        /// action panel. It assigns the form's input, checkbox and button fields, stores the card
        /// in panelEditor and returns it.
        /// </summary>
        private AntdUI.Panel BuildEditorPanel()
        {
            panelEditor = new AntdUI.Panel();
            panelEditor.Dock = DockStyle.Right;
            panelEditor.Width = 330;
            panelEditor.Padding = new Padding(16);
            panelEditor.BackColor = UiTheme.Surface;

            var title = new Label { Text = "بيانات العملة", Dock = DockStyle.Top, Height = 34, Font = AppFonts.Create(12F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleRight };
            var fields = new TableLayoutPanel { Dock = DockStyle.Top, Height = 250, ColumnCount = 1, RowCount = 10, Padding = new Padding(0, 8, 0, 0) };
            txtCountry = CreateTextBox();
            txtCurrencyName = CreateTextBox();
            txtCurrencyCode = CreateTextBox();
            txtCurrencySymbol = CreateTextBox();
            chkSystemCurrency = new CheckBox { Text = "اجعلها عملة النظام", Height = 34, Dock = DockStyle.Top, TextAlign = ContentAlignment.MiddleRight };

            fields.Controls.Add(CreateFieldLabel("الدولة"), 0, 0);
            fields.Controls.Add(txtCountry, 0, 1);
            fields.Controls.Add(CreateFieldLabel("اسم العملة"), 0, 2);
            fields.Controls.Add(txtCurrencyName, 0, 3);
            fields.Controls.Add(CreateFieldLabel("رمز العملة"), 0, 4);
            fields.Controls.Add(txtCurrencyCode, 0, 5);
            fields.Controls.Add(CreateFieldLabel("اختصار/علامة العملة"), 0, 6);
            fields.Controls.Add(txtCurrencySymbol, 0, 7);
            fields.Controls.Add(chkSystemCurrency, 0, 8);

            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 150, FlowDirection = FlowDirection.RightToLeft, WrapContents = true, Padding = new Padding(0, 8, 0, 0) };
            btnSave = CreateButton("حفظ", 135);
            btnSetSystem = CreateButton("عملة النظام", 135);
            btnDelete = CreateButton("حذف", 135);
            btnClear = CreateButton("جديد", 135);
            actions.Controls.Add(btnSave);
            actions.Controls.Add(btnSetSystem);
            actions.Controls.Add(btnDelete);
            actions.Controls.Add(btnClear);
            // With every child docked to the top, the last one added docks first. The title
            // therefore ends up at the top, the fields below it and the actions last.
            panelEditor.Controls.Add(actions);
            panelEditor.Controls.Add(fields);
            panelEditor.Controls.Add(title);
            return panelEditor;
        }

        /// <summary>
        /// Builds the grid host. Full-row selection with MultiSelect off means SelectedRows holds
        /// at most one row, which GetSelectedRow relies on.
        /// </summary>
        private Panel BuildGridPanel()
        {
            panelGrid = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 12, 18, 0), BackColor = UiTheme.Background };
            gridCurrencies = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ReadOnly = true,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                BorderStyle = BorderStyle.None,
                ColumnHeadersHeight = 38
            };
            panelGrid.Controls.Add(gridCurrencies);
            return panelGrid;
        }

        /// <summary>
        /// Creates a bold field caption aligned bottom-right, matching ConfigureCurrencyFieldLabel.
        /// </summary>
        private Label CreateFieldLabel(string text)
        {
            return new Label { Text = text, Dock = DockStyle.Fill, Height = 24, TextAlign = ContentAlignment.BottomRight, Font = AppFonts.Create(9.5F, FontStyle.Bold) };
        }

        /// <summary>
        /// Creates a 36 px filled Input with the 10 pt editor font.
        /// </summary>
        private Input CreateTextBox()
        {
            Input textBox = new Input();
            textBox.Dock = DockStyle.Fill;
            textBox.Height = 36;
            textBox.Font = AppFonts.Create(10F);
            return textBox;
        }

        /// <summary>
        /// Creates an action button 44 px high with a 6 px margin and a hand cursor.
        /// </summary>
        private AntdUI.Button CreateButton(string text, int width)
        {
            AntdUI.Button button = new AntdUI.Button();
            button.Text = text;
            button.Width = width;
            button.Height = 44;
            button.Margin = new Padding(6);
            button.Cursor = Cursors.Hand;
            return button;
        }

        /// <summary>
        /// The Arabic source text acts as the key. In left-to-right mode it goes through
        /// UiLanguageCatalog.Translate, and otherwise it is returned unchanged.
        /// </summary>
        private string Present(string arabic)
        {
            return presentationLeftToRight ? UiLanguageCatalog.Translate(arabic) : arabic;
        }

        /// <summary>
        /// Sets window, accessibility and caption texts through Present. The editor title and field
        /// labels are found by Name and skipped when the lookup returns null. The fields panel and
        /// footer actions are dereferenced without a check, so they must exist.
        /// </summary>
        private void ApplyDisplayLanguage()
        {
            Text = Present("إعدادات العملات");
            panelHeader.AccessibleName = Present("العملات والدول");
            panelBody.AccessibleName = Text;
            panelGrid.AccessibleName = gridCurrencies.AccessibleName = Present("قائمة العملات");
            panelEditor.AccessibleName = Present("بيانات العملة");
            panelEditor.Controls["currencyFields"].AccessibleName = Present("بيانات العملة");
            panelFooter.AccessibleName = panelFooter.Controls["currencyActions"].AccessibleName = Present("إجراءات العملات");
            btnRefresh.Text = Present("تحديث");
            btnRefresh.AccessibleName = Present("تحديث قائمة العملات");
            btnRefresh.AccessibleDescription = Present("يحدث القائمة دون حفظ أو تغيير المدخلات غير المحفوظة.");
            // The tooltip is the button's accessible description followed by the F5 shortcut hint.
            currencyStatusTip.SetToolTip(btnRefresh, btnRefresh.AccessibleDescription + " " + Present("اختصار: F5"));
            lblTitle.Text = Present("العملات والدول");
            lblSubtitle.Text = Present("إدارة العملات المتاحة وتحديد عملة النظام الأساسية");
            var editorTitle = panelEditor.Controls["currencyEditorTitle"] as Label;
            if (editorTitle != null) editorTitle.Text = Present("بيانات العملة");
            var fields = panelEditor.Controls["currencyFields"] as TableLayoutPanel;
            if (fields != null)
            {
                var lblCountry = fields.Controls["currencyCountryLabel"] as Label;
                var lblName = fields.Controls["currencyNameLabel"] as Label;
                var lblCode = fields.Controls["currencyCodeLabel"] as Label;
                var lblSymbol = fields.Controls["currencySymbolLabel"] as Label;
                if (lblCountry != null) lblCountry.Text = Present("الدولة");
                if (lblName != null) lblName.Text = Present("اسم العملة");
                if (lblCode != null) lblCode.Text = Present("رمز العملة");
                if (lblSymbol != null) lblSymbol.Text = Present("اختصار/علامة العملة");
            }
            chkSystemCurrency.Text = Present("اجعلها عملة النظام");
            btnSave.Text = Present("حفظ");
            btnSetSystem.Text = Present("عملة النظام");
            btnDelete.Text = Present("حذف");
            btnClear.Text = Present("جديد");
            lblTitle.TextAlign = lblSubtitle.TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            // The editor title takes the same alignment just chosen for the header title.
            if (editorTitle != null) editorTitle.TextAlign = lblTitle.TextAlign;
        }

        /// <summary>
        /// Relays out the header and paints the body and footer with the background color. The
        /// footer is skipped when it was never created.
        /// </summary>
        private void ApplyNeutralHeader()
        {
            ScreenChrome.Relayout(panelHeader);
            panelBody.BackColor = UiTheme.Background;
            if (panelFooter != null) panelFooter.BackColor = UiTheme.Background;
        }

        /// <summary>
        /// Builds a table whose column names and types match what the grid code reads from
        /// readCurrencies. ConfigureGridColumns and the SelectionChanged handler therefore work on
        /// it unchanged. The first of the two rows carries the system flag.
        /// </summary>
        private void LoadPreviewData()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("الرقم", typeof(int));
            dt.Columns.Add("الدولة", typeof(string));
            dt.Columns.Add("العملة", typeof(string));
            dt.Columns.Add("الرمز", typeof(string));
            dt.Columns.Add("الاختصار", typeof(string));
            dt.Columns.Add("عملة النظام", typeof(bool));
            dt.Rows.Add(1, "اليمن", "الريال اليمني", "YER", "ر.ي", true);
            dt.Rows.Add(2, "السعودية", "الريال السعودي", "SAR", "ر.س", false);

            gridCurrencies.DataSource = dt;
            ConfigureGridColumns();
            // The status text is fixed here instead of coming from readSystemCurrency, so
            // displayedSystemCurrency stays null in preview.
            lblSystemCurrency.Text = Present("معاينة فقط") + " — " + Present("عملة النظام") + ": " +
                (presentationLeftToRight ? "Yemeni rial - YER (ر.ي)" : "الريال اليمني - YER (ر.ي)");
            lblSystemCurrency.AccessibleName = Present("معاينة فقط: لن تُحفظ تغييرات العملات.");
            // Disables the write buttons directly. UpdateCurrencyMutationActions would keep them
            // disabled anyway, because previewOnly makes editable false.
            btnSave.Enabled = false;
            btnDelete.Enabled = false;
            btnSetSystem.Enabled = false;
        }

        /// <summary>
        /// Applies theme colors, fonts, icons and accessible names to the status label, close
        /// label, editor card, inputs, checkbox, grid and every action button.
        /// </summary>
        private void ApplyCurrencyTheme()
        {
            panelBody.BackColor = UiTheme.Background;
            lblSystemCurrency.BackColor = UiTheme.SurfaceVariant;
            lblSystemCurrency.ForeColor = UiTheme.Text;
            lblSystemCurrency.Font = AppFonts.Create(10.25F, FontStyle.Bold);
            UiTheme.ApplyInfoLabels(lblSystemCurrency);
            lblSystemCurrency.AccessibleName = Present("عملة النظام الحالية");

            // The text is emptied so that only the rendered icon shows on the close label.
            lblClose.Text = string.Empty;
            lblClose.AccessibleName = Present("إغلاق إعدادات العملات"); lblClose.AccessibleRole = AccessibleRole.PushButton;
            Image closeIcon = lblClose.Image;
            lblClose.Image = OutlinedIcons.RenderBitmap(AppIcon.Close, 20, Color.White, true);
            lblClose.ImageAlign = ContentAlignment.MiddleCenter;
            // The old image is disposed only when the new one is a different object. The new image
            // is disposed together with the label.
            if (closeIcon != null && !ReferenceEquals(closeIcon, lblClose.Image)) closeIcon.Dispose();
            lblClose.Disposed += (sender, args) => { if (lblClose.Image != null) lblClose.Image.Dispose(); };

            if (panelEditor != null)
            {
                AntdThemeAdapter.Apply(panelEditor);
                // The card gets a 12 px corner radius and no shadow.
                panelEditor.Radius = 12;
                panelEditor.Shadow = 0;
            }
            if (panelGrid != null)
            {
                panelGrid.BackColor = UiTheme.Background;
            }
            foreach (Input textBox in new[] { txtCountry, txtCurrencyName, txtCurrencyCode, txtCurrencySymbol })
            {
                if (textBox != null)
                {
                    textBox.BackColor = UiTheme.Surface;
                    textBox.ForeColor = UiTheme.Text;
                    // The accessible name is picked by comparing the control reference against
                    // each field, with the symbol field as the final fallback.
                    textBox.AccessibleName = Present(textBox == txtCountry ? "الدولة" : textBox == txtCurrencyName ? "اسم العملة" : textBox == txtCurrencyCode ? "رمز العملة" : "اختصار أو علامة العملة");
                    AntdThemeAdapter.Apply(textBox);
                }
            }
            chkSystemCurrency.ForeColor = UiTheme.Text;
            chkSystemCurrency.BackColor = Color.Transparent;
            chkSystemCurrency.AccessibleName = Present("اجعلها عملة النظام");
            // The text passed here is the grid's empty-state message.
            UiTheme.ApplyDataGridQuality(gridCurrencies, Present("لا توجد عملات معرفة بعد"));
            ApplyCurrencyAction(btnSave, AppIcon.Save, false, Present("حفظ العملة"));
            ApplyCurrencyAction(btnSetSystem, AppIcon.Currency, false, Present("تعيين العملة كعملة للنظام"));
            ApplyCurrencyAction(btnDelete, AppIcon.Delete, true, Present("حذف العملة المحددة"));
            ApplyCurrencyAction(btnClear, AppIcon.Add, false, Present("إضافة عملة جديدة"));
            ApplyCurrencyAction(btnRefresh, AppIcon.Refresh, false, Present("تحديث قائمة العملات"));
        }

        /// <summary>
        /// Attaches live direction detection to the country, name and symbol fields and fixes the
        /// code field as left-to-right.
        /// </summary>
        private void ApplyCurrencyInputDirection()
        {
            foreach (Input textBox in new[] { txtCountry, txtCurrencyName, txtCurrencySymbol })
            {
                // Removing the handler before adding it means repeated calls leave exactly one
                // subscription.
                textBox.TextChanged -= CurrencyTextField_TextChanged;
                textBox.TextChanged += CurrencyTextField_TextChanged;
                ApplyContentDirection(textBox);
            }
            // An ASCII code never has to become leading punctuation inside an Arabic-first sentence.
            txtCurrencyCode.RightToLeft = RightToLeft.No;
            txtCurrencyCode.TextAlign = HorizontalAlignment.Left;
        }

        private void CurrencyTextField_TextChanged(object sender, EventArgs e)
        {
            ApplyContentDirection(sender as Input);
        }

        /// <summary>
        /// Arabic text anywhere makes the field right-to-left. An empty field follows the
        /// presentation language, so Arabic layout starts right-to-left.
        /// </summary>
        private void ApplyContentDirection(Input field)
        {
            if (field == null) return;
            // For example, in Arabic layout an empty field is right-to-left and "USD" turns it
            // left-to-right. In English layout an empty field is left-to-right, and a single
            // Arabic letter turns it right-to-left.
            bool arabic = ContainsArabicText(field.Text) || (!presentationLeftToRight && string.IsNullOrWhiteSpace(field.Text));
            field.RightToLeft = arabic ? RightToLeft.Yes : RightToLeft.No;
            field.TextAlign = arabic ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        }

        /// <summary>
        /// Covers the main Arabic block, the Supplement and Extended-A blocks, and presentation
        /// forms A and B.
        /// </summary>
        private static bool ContainsArabicText(string value)
        {
            // Null or empty input returns false. Otherwise the scan stops at the first character
            // inside any listed range, so "YER" returns false.
            if (string.IsNullOrEmpty(value)) return false;
            foreach (char character in value)
            {
                if ((character >= '\u0600' && character <= '\u06FF') ||
                    (character >= '\u0750' && character <= '\u077F') ||
                    (character >= '\u08A0' && character <= '\u08FF') ||
                    (character >= '\uFB50' && character <= '\uFDFF') ||
                    (character >= '\uFE70' && character <= '\uFEFF')) return true;
            }
            return false;
        }

        /// <summary>
        /// Styles a footer or refresh button with a bold 9.25 pt font and an 18 px SVG icon placed
        /// on the side where reading starts. The destructive flag decides the outlined style.
        /// </summary>
        private void ApplyCurrencyAction(AntdUI.Button button, AppIcon icon, bool destructive, string accessibleName)
        {
            button.Font = AppFonts.Create(9.25F, FontStyle.Bold);
            button.IconSvg = OutlinedIcons.Svg(icon, true); button.IconSize = new Size(18, 18);
            button.IconPosition = presentationLeftToRight ? AntdUI.TAlignMini.Left : AntdUI.TAlignMini.Right;
            DesktopComponents.StyleOutlinedFooterAction(button, destructive);
            button.AccessibleName = accessibleName;
        }

        /// <summary>
        /// Draws a 1 px rounded border in UiTheme.Border. The rectangle is shrunk by 1 px on each
        /// side so the stroke stays inside the client area.
        /// </summary>
        private void CardPanel_Paint(object sender, PaintEventArgs e)
        {
            Panel panel = sender as Panel;
            if (panel == null) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle rect = panel.ClientRectangle;
            rect.Inflate(-1, -1);
            using (GraphicsPath path = CreateRoundedRectangle(rect, 8))
            using (Pen pen = new Pen(UiTheme.Border, 1F))
            {
                e.Graphics.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Builds the path clockwise with one quarter-arc per corner: top-left from 180°, top-right
        /// from 270°, bottom-right from 0° and bottom-left from 90°. CloseFigure joins them with
        /// straight edges. A radius of 8 gives 16 px corner squares. The caller owns and disposes
        /// the path.
        /// </summary>
        private GraphicsPath CreateRoundedRectangle(Rectangle bounds, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            int diameter = radius * 2;
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180F, 90F);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270F, 90F);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0F, 90F);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90F, 90F);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Handles the first load on Load. A failure leaves requiresReload set and shows the status
        /// message, so only Clear and Refresh stay usable.
        /// </summary>
        private void LoadCurrencies()
        {
            try { ReloadCurrencies(); }
            catch (Exception error) { MarkCurrenciesStale(); ShowCurrencyLoadFailure(error); }
        }

        /// <summary>
        /// SQL error 208 (invalid object name) is reported as an unsupported database rather than a
        /// connection problem. The logged support code is added to the message either way.
        /// </summary>
        private void ShowCurrencyLoadFailure(Exception error)
        {
            string code = AppDiagnostics.Log("CurrencyLoad", error);
            SqlException sql = error as SqlException;
            // Only a SqlException thrown directly is checked. A wrapped one falls through to the
            // connection message.
            bool unsupported = sql != null && sql.Number == 208;
            string message = presentationLeftToRight
                ? (unsupported
                    ? "Currency settings are unavailable in the connected database. Contact your administrator to check database compatibility."
                    : "Currencies could not be loaded. Check the connection and select Refresh to try again.")
                : (unsupported
                    ? "إعدادات العملات غير متاحة في قاعدة البيانات المتصلة. تواصل مع مسؤول النظام للتحقق من توافق قاعدة البيانات."
                    : "تعذر تحميل العملات. تحقق من الاتصال ثم اضغط تحديث لإعادة المحاولة.");
            message += Environment.NewLine + Environment.NewLine + (presentationLeftToRight ? "Support code: " : "رمز الدعم: ") + code;
            // Shown as a warning with the localized caption, and with the support code on its own
            // line after a blank line.
            AppNotifications.Show(this, message, Present("تحميل العملات"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Guarded by loadingCurrencies so a reload started from inside another (for example
        /// through SelectionChanged or Load) returns false instead of nesting. A false result tells
        /// callers that nothing was loaded, so they must not restore drafts or report success.
        /// </summary>
        private bool ReloadCurrencies()
        {
            if (loadingCurrencies) return false;
            loadingCurrencies = true;
            try
            {
                if (IsDisposed || Disposing) return false;
                // Losing permission closes the form instead of showing data the user can no longer
                // manage.
                if (!CurrencyWorkspaceService.CanManageCurrencies) { Close(); return false; }
                // Mutations stay disabled while the read is in progress. If either read throws,
                // requiresReload is left true, so the editor stays locked until a later reload
                // succeeds.
                requiresReload = true; UpdateCurrencyMutationActions();
                DataTable table = readCurrencies();
                CurrencyInfo systemCurrency = readSystemCurrency();
                // The reads can pump messages or take long enough for the form to close or
                // permissions to change. The disposal and permission checks are repeated before
                // the grid is touched.
                if (IsDisposed || Disposing) return false;
                if (!CurrencyWorkspaceService.CanManageCurrencies) { Close(); return false; }
                gridCurrencies.DataSource = table;
                // Must follow the binding, because the grid generates its columns from the new
                // table.
                ConfigureGridColumns();
                RefreshSystemCurrencyLabel(systemCurrency);
                // This flag has to be cleared before the selection is replayed.
                // gridCurrencies_SelectionChanged ignores rows while requiresReload is set.
                requiresReload = false;
                // An empty table clears the editor. Otherwise the handler is called directly
                // because binding a new DataSource does not always raise SelectionChanged for the
                // first row.
                if (gridCurrencies.Rows.Count == 0) ClearEditor();
                else gridCurrencies_SelectionChanged(gridCurrencies, EventArgs.Empty);
                // loadingCurrencies is still true at this point, so this call refreshes the status
                // label but keeps the mutations disabled. They are re-enabled by the call in the
                // finally block.
                UpdateCurrencyMutationActions();
                return true;
            }
            finally { loadingCurrencies = false; if (!IsDisposed && !Disposing) UpdateCurrencyMutationActions(); }
        }

        /// <summary>
        /// Keeps the visible text, the accessible name and the tooltip identical.
        /// </summary>
        private void SetCurrencyStatus(string text)
        {
            lblSystemCurrency.Text = text;
            lblSystemCurrency.AccessibleName = text;
            currencyStatusTip.SetToolTip(lblSystemCurrency, text);
        }

        /// <summary>
        /// Captures the editor fields together with the current Id, orphan state and stored system
        /// flag. A refresh can then put them back unchanged.
        /// </summary>
        private CurrencyDraft CaptureCurrencyDraft()
        {
            return new CurrencyDraft
            {
                Id = selectedCurrencyId,
                Country = txtCountry.Text,
                Name = txtCurrencyName.Text,
                Code = txtCurrencyCode.Text,
                Symbol = txtCurrencySymbol.Text,
                System = chkSystemCurrency.Checked,
                Orphaned = orphanedCurrencyDraft,
                ServerSystem = selectedRecordIsSystemCurrency
            };
        }

        /// <summary>
        /// When refreshed is true, a missing row resets the selection to 0 and orphans the draft.
        /// When it is false, the Id is kept as it was. Text and checkbox values are always written
        /// back exactly as captured.
        /// </summary>
        private void RestoreCurrencyDraft(CurrencyDraft draft, bool refreshed)
        {
            // A closed or closing form is left untouched.
            if (IsDisposed || Disposing) return;
            // This flag stops the SelectionChanged raised by ClearSelection and CurrentCell from
            // overwriting the fields with the row's values.
            restoringCurrencyDraft = true;
            try
            {
                gridCurrencies.ClearSelection();
                // Draft.Id of 0 or below skips the search. Otherwise the first row whose hidden Id
                // cell converts to draft.Id is used.
                DataGridViewRow row = draft.Id <= 0 ? null : gridCurrencies.Rows.Cast<DataGridViewRow>()
                    .FirstOrDefault(item => Convert.ToInt32(item.Cells["الرقم"].Value) == draft.Id);
                // Example: the draft has Id 5. After a successful refresh without row 5,
                // selectedCurrencyId becomes 0 and the draft is orphaned. In the failure path
                // (refreshed false), Id 5 is kept and the orphan flag only carries over from the
                // draft.
                selectedCurrencyId = refreshed ? (row == null ? 0 : draft.Id) : draft.Id;
                orphanedCurrencyDraft = draft.Orphaned || (refreshed && draft.Id > 0 && row == null);
                // Without a row, the system flag recorded on the server at capture time is kept.
                // It still decides whether Delete is allowed.
                selectedRecordIsSystemCurrency = row == null ? draft.ServerSystem : Convert.ToBoolean(row.Cells["عملة النظام"].Value);
                if (row != null)
                {
                    gridCurrencies.CurrentCell = row.Cells["الدولة"];
                    row.Selected = true;
                }
                // The texts are written after the row is selected. A selection event therefore
                // cannot overwrite them, and each TextChanged handler re-evaluates the field's
                // direction.
                txtCountry.Text = draft.Country; txtCurrencyName.Text = draft.Name;
                txtCurrencyCode.Text = draft.Code; txtCurrencySymbol.Text = draft.Symbol;
                chkSystemCurrency.Checked = draft.System;
            }
            finally { restoringCurrencyDraft = false; }
        }

        /// <summary>
        /// A manual refresh keeps whatever the user typed. The draft is captured first, the grid is
        /// reloaded, and the draft is written back. If the record being edited has disappeared, the
        /// draft is marked orphaned and saving stays blocked.
        /// </summary>
        private void RefreshCurrencies()
        {
            // Both flags are checked so that F5 and the refresh button cannot re-enter while a
            // load or refresh is already running.
            if (IsDisposed || Disposing || reloadingCurrencies || loadingCurrencies) return;
            if (previewOnly) { SetCurrencyStatus(Present("معاينة فقط: لن تُحفظ تغييرات العملات.")); return; }
            if (!CurrencyWorkspaceService.CanManageCurrencies) { Close(); return; }
            CurrencyDraft draft = CaptureCurrencyDraft();
            // The baseline is saved first because ReloadCurrencies replays SelectionChanged, which
            // resets the baseline to the row's values. Restoring it afterwards keeps the user's
            // typing counted as unsaved.
            CurrencyDraft baseline = editorBaseline;
            reloadingCurrencies = true; UpdateCurrencyMutationActions();
            try
            {
                // A false result means the form closed or another load was active. The draft is
                // then deliberately left unrestored.
                if (!ReloadCurrencies()) return;
                RestoreCurrencyDraft(draft, true);
                editorBaseline = baseline;
                UpdateCurrencyMutationActions();
                // The warning appears only the first time the draft becomes orphaned, not on every
                // later refresh of a draft that was already orphaned.
                if (orphanedCurrencyDraft && !draft.Orphaned)
                    AppNotifications.Show(this, Present("لم تعد العملة المحددة موجودة. بقيت المدخلات؛ اختر عملة أو اضغط إضافة جديدة قبل الحفظ."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception error) { RestoreCurrencyDraft(draft, false); MarkCurrenciesStale(); ShowCurrencyLoadFailure(error); }
            finally { reloadingCurrencies = false; if (!IsDisposed && !Disposing) UpdateCurrencyMutationActions(); }
        }

        /// <summary>
        /// The flag is set before the disposal check so a closed or closing form still records that
        /// its data is stale.
        /// </summary>
        private void MarkCurrenciesStale()
        {
            // Cleared only by a successful ReloadCurrencies.
            requiresReload = true;
            if (IsDisposed || Disposing) return;
            // Replaces the system-currency text with the stale notice.
            // UpdateCurrencyMutationActions leaves that notice in place while requiresReload is
            // true.
            SetCurrencyStatus(Present("تعذر تحديث العملات. اضغط «تحديث» للمراجعة."));
            UpdateCurrencyMutationActions();
        }

        /// <summary>
        /// This is the single place that enables or disables the buttons. Every mutation needs a
        /// fresh, non-orphaned, idle state and CanManageCurrencies. Delete is also refused for the
        /// system currency, whether it is ticked in the editor or marked on the server. Example:
        /// requiresReload=true disables Save, Delete and Set System, but Clear stays enabled.
        /// </summary>
        private void UpdateCurrencyMutationActions()
        {
            if (IsDisposed || Disposing) return;
            bool editable = !previewOnly && !requiresReload && !orphanedCurrencyDraft && !reloadingCurrencies && !loadingCurrencies && CurrencyWorkspaceService.CanManageCurrencies;
            btnSave.Enabled = editable;
            btnDelete.Enabled = editable && selectedCurrencyId > 0 && !chkSystemCurrency.Checked && !selectedRecordIsSystemCurrency;
            btnSetSystem.Enabled = editable && selectedCurrencyId > 0;
            // Preview mode keeps Refresh available so it can show the preview-only notice, even
            // without permission to manage currencies.
            btnRefresh.Enabled = !reloadingCurrencies && !loadingCurrencies && (previewOnly || CurrencyWorkspaceService.CanManageCurrencies);
            btnClear.Enabled = !reloadingCurrencies && !loadingCurrencies;
            // The status label is rewritten only when the data is fresh, so the stale-data message
            // set by MarkCurrenciesStale stays visible until a reload succeeds.
            if (!requiresReload)
            {
                // An orphaned draft gets a prompt to pick or add a currency. Otherwise the last
                // known system currency is redrawn.
                if (orphanedCurrencyDraft) SetCurrencyStatus(Present("اختر عملة أو أضف جديدة."));
                else if (displayedSystemCurrency != null) RefreshSystemCurrencyLabel(displayedSystemCurrency);
            }
            // On the write buttons, the accessible description gives the reason they are disabled.
            // When nothing blocks them, it falls back to the button's accessible name.
            foreach (var button in new[] { btnSave, btnDelete, btnSetSystem })
                button.AccessibleDescription = requiresReload ? Present("تعذر تحديث العملات. اضغط «تحديث» للمراجعة.")
                    : (orphanedCurrencyDraft ? Present("لم تعد العملة المحددة موجودة. بقيت المدخلات؛ اختر عملة أو اضغط إضافة جديدة قبل الحفظ.") : button.AccessibleName);
        }

        /// <summary>
        /// This runs in two phases. If the write itself fails, a plain error is shown and nothing
        /// changes. If the write succeeded but the follow-up fails, the data is marked stale and
        /// the user is told not to repeat the operation, because it has already been applied.
        /// </summary>
        private void RunCurrencyMutation(string operation, string reference, Action mutation, Action afterWrite, string success)
        {
            // If the write throws, the flags, fields and baseline are left exactly as they were,
            // so the user can correct the input and retry.
            try { mutation(); }
            catch (Exception error) { UiTheme.ShowOperationIssue(this, Present(operation), error); return; }
            try
            {
                if (IsDisposed || Disposing) return;
                if (!CurrencyWorkspaceService.CanManageCurrencies) { Close(); return; }
                // The editor is locked before afterWrite runs, so no button can act on data that
                // is now stale.
                requiresReload = true; UpdateCurrencyMutationActions();
                // Delete passes ClearEditor here. Save and Set System pass null and keep the
                // editor contents until the reload replays the selection.
                if (afterWrite != null) afterWrite();
                // The baseline is reset before reloading so the values just saved do not count as
                // unsaved edits when the form closes.
                ResetEditorBaseline();
                // The success message is shown only after a reload that completed.
                if (!ReloadCurrencies()) return;
                AppNotifications.Show(this, Present(success), Present("العملات"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception error)
            {
                // The write has already happened at this point, so the form only marks the data
                // stale and asks for a Refresh rather than offering a retry.
                MarkCurrenciesStale();
                UiTheme.ShowCompletedOperationFollowUpFailure(this, operation, reference, error, "لا تكرر العملية؛ اضغط «تحديث» لمراجعة النتيجة.");
            }
        }

        /// <summary>
        /// Each column is looked up by name and skipped when it is absent. The Id column is hidden
        /// but stays in the row cells that the lookups read.
        /// </summary>
        private void ConfigureGridColumns()
        {
            if (gridCurrencies.Columns["الرقم"] != null) gridCurrencies.Columns["الرقم"].Visible = false;
            if (gridCurrencies.Columns["عملة النظام"] != null) { gridCurrencies.Columns["عملة النظام"].Width = 95; gridCurrencies.Columns["عملة النظام"].HeaderText = Present("عملة النظام"); }
            if (gridCurrencies.Columns["الرمز"] != null) { gridCurrencies.Columns["الرمز"].Width = 75; gridCurrencies.Columns["الرمز"].HeaderText = Present("الرمز"); }
            if (gridCurrencies.Columns["الاختصار"] != null) { gridCurrencies.Columns["الاختصار"].Width = 85; gridCurrencies.Columns["الاختصار"].HeaderText = Present("الاختصار"); }
            if (gridCurrencies.Columns["الدولة"] != null) gridCurrencies.Columns["الدولة"].HeaderText = Present("الدولة");
            if (gridCurrencies.Columns["العملة"] != null) gridCurrencies.Columns["العملة"].HeaderText = Present("العملة");
            // The grid's direction and header alignment follow the presentation direction,
            // independent of the form's own RightToLeft.
            gridCurrencies.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            gridCurrencies.ColumnHeadersDefaultCellStyle.Alignment = presentationLeftToRight ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight;
        }

        /// <summary>
        /// Stores the value for later redraws and writes the status line. Example: code "YER" shows
        /// the translated label, then the Arabic name, " - YER " and the symbol in parentheses.
        /// </summary>
        private void RefreshSystemCurrencyLabel(CurrencyInfo systemCurrency)
        {
            displayedSystemCurrency = systemCurrency;
            // An empty or blank code means no system currency is set.
            SetCurrencyStatus(string.IsNullOrWhiteSpace(systemCurrency.CurrencyCode) ? Present("عملة النظام") + ": " + Present("غير محددة") : Present("عملة النظام") + ": " + systemCurrency.CurrencyNameAr + " - " + systemCurrency.CurrencyCode + " (" + systemCurrency.CurrencySymbol + ")");
        }

        /// <summary>
        /// SelectionChanged is ignored while data is stale or a draft is being restored. Otherwise
        /// an unreliable row would replace what the user typed.
        /// </summary>
        private void gridCurrencies_SelectionChanged(object sender, EventArgs e)
        {
            if (IsDisposed || Disposing) return;
            if (requiresReload || restoringCurrencyDraft) { UpdateCurrencyMutationActions(); return; }
            DataGridViewRow row = GetSelectedRow();
            // When nothing is selected the fields are left as they are, for example after
            // ClearSelection.
            if (row == null) return;
            // The hidden Id cell becomes selectedCurrencyId. Choosing a real row also clears any
            // orphan state.
            selectedCurrencyId = Convert.ToInt32(row.Cells["الرقم"].Value);
            orphanedCurrencyDraft = false;
            selectedRecordIsSystemCurrency = Convert.ToBoolean(row.Cells["عملة النظام"].Value);
            txtCountry.Text = Convert.ToString(row.Cells["الدولة"].Value);
            txtCurrencyName.Text = Convert.ToString(row.Cells["العملة"].Value);
            txtCurrencyCode.Text = Convert.ToString(row.Cells["الرمز"].Value);
            txtCurrencySymbol.Text = Convert.ToString(row.Cells["الاختصار"].Value);
            // The checkbox starts from the stored flag, so it equals
            // selectedRecordIsSystemCurrency until the user changes it.
            chkSystemCurrency.Checked = Convert.ToBoolean(row.Cells["عملة النظام"].Value);
            UpdateCurrencyMutationActions();
            // The baseline is taken after the row is loaded, so selecting a row by itself never
            // counts as an unsaved change.
            ResetEditorBaseline();
        }

        /// <summary>
        /// Validates the editor, builds a CurrencyInfo from the raw field texts and hands it to
        /// saveCurrency inside RunCurrencyMutation.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            // This repeats the button-enabled rules, because the handler can still be reached
            // while the buttons are disabled.
            if (previewOnly || requiresReload || orphanedCurrencyDraft || loadingCurrencies || reloadingCurrencies) return;
            if (!ValidateEditor())
            {
                return;
            }

            // CurrencyId is selectedCurrencyId, which is 0 after Clear and the bound row's Id
            // after a selection. The texts are passed without trimming.
            CurrencyInfo currency = new CurrencyInfo
            {
                CurrencyId = selectedCurrencyId,
                CountryNameAr = txtCountry.Text,
                CurrencyNameAr = txtCurrencyName.Text,
                CurrencyCode = txtCurrencyCode.Text,
                CurrencySymbol = txtCurrencySymbol.Text,
                IsSystemCurrency = chkSystemCurrency.Checked
            };
            // The currency code is the reference. Nothing runs after the write beyond the reload.
            RunCurrencyMutation("حفظ العملة", currency.CurrencyCode, () => saveCurrency(currency), null, "تم حفظ العملة بنجاح.");
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            if (previewOnly || requiresReload || orphanedCurrencyDraft || loadingCurrencies || reloadingCurrencies) return;
            if (selectedCurrencyId <= 0)
            {
                AppNotifications.Show(this, Present("حدد العملة التي تريد حذفها."), Present("العملات"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Both the checkbox and the stored flag are checked. Unticking the box on the current
            // system currency still blocks deletion.
            if (chkSystemCurrency.Checked || selectedRecordIsSystemCurrency)
            {
                AppNotifications.Show(this, Present("لا يمكن حذف عملة النظام الحالية. عيّن عملة أخرى كعملة النظام أولاً."), Present("العملات"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The name in the prompt comes from the editor text, not from the grid row.
            if (AppNotifications.Show(this, UiLanguageCatalog.Format(presentationLeftToRight, "هل تريد حذف العملة «{0}»؟", txtCurrencyName.Text), Present("تأكيد الحذف"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // The Id is copied into a local first, because ClearEditor runs as afterWrite and sets
            // selectedCurrencyId to 0.
            int id = selectedCurrencyId;
            RunCurrencyMutation("حذف العملة", id.ToString(CultureInfo.InvariantCulture), () => deleteCurrency(id), ClearEditor, "تم حذف العملة.");
        }

        /// <summary>
        /// Sets the selected row as the system currency without a confirmation prompt. It uses the
        /// bound Id, not the checkbox state.
        /// </summary>
        private void btnSetSystem_Click(object sender, EventArgs e)
        {
            if (previewOnly || requiresReload || orphanedCurrencyDraft || loadingCurrencies || reloadingCurrencies) return;
            if (selectedCurrencyId <= 0)
            {
                AppNotifications.Show(this, Present("حدد العملة التي تريد جعلها عملة النظام."), Present("العملات"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The Id is copied so the lambda deletes the record chosen at click time even if the
            // field changes before the write runs.
            int id = selectedCurrencyId;
            RunCurrencyMutation("تعيين عملة النظام", id.ToString(CultureInfo.InvariantCulture), () => setSystemCurrency(id), null, "تم تعيين عملة النظام.");
        }

        /// <summary>
        /// Country, name and code must contain a non-whitespace character; the symbol may be empty.
        /// For example, a country of "  " fails with the required-fields message.
        /// </summary>
        private bool ValidateEditor()
        {
            if (string.IsNullOrWhiteSpace(txtCountry.Text) || string.IsNullOrWhiteSpace(txtCurrencyName.Text) || string.IsNullOrWhiteSpace(txtCurrencyCode.Text))
            {
                AppNotifications.Show(this, Present("الدولة واسم العملة ورمز العملة حقول مطلوبة."), Present("العملات"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the single selected row, or null when nothing is selected.
        /// </summary>
        private DataGridViewRow GetSelectedRow()
        {
            if (gridCurrencies.SelectedRows.Count <= 0) return null;
            return gridCurrencies.SelectedRows[0];
        }

        /// <summary>
        /// Puts the editor into a blank new-record state and marks that state as clean.
        /// </summary>
        private void ClearEditor()
        {
            selectedCurrencyId = 0;
            orphanedCurrencyDraft = false;
            selectedRecordIsSystemCurrency = false;
            txtCountry.Clear();
            txtCurrencyName.Clear();
            txtCurrencyCode.Clear();
            txtCurrencySymbol.Clear();
            chkSystemCurrency.Checked = false;
            // These buttons are disabled immediately, and UpdateCurrencyMutationActions then
            // recomputes them from the reset flags.
            btnDelete.Enabled = false;
            btnSetSystem.Enabled = false;
            // ClearSelection raises SelectionChanged, but with no selected row the handler returns
            // early, so the fields stay empty.
            gridCurrencies.ClearSelection();
            UpdateCurrencyMutationActions();
            // The baseline is taken after clearing, so the blank editor starts clean.
            ResetEditorBaseline();
            txtCountry.Focus();
        }

        // Tracks the editable fields as a dirty-tracking baseline.
        private CurrencyDraft ReadEditorDraft()
        {
            return CaptureCurrencyDraft();
        }

        /// <summary>
        /// The baseline is reset after a row is loaded, after clearing and after a successful
        /// write. Only later typing then counts as unsaved.
        /// </summary>
        private void ResetEditorBaseline()
        {
            editorBaseline = ReadEditorDraft();
        }

        // True when the editor holds unsaved additions or edits to a currency.
        internal bool HasUnsavedCurrencyDraft()
        {
            // With no baseline yet, any non-empty field or a ticked box counts as unsaved.
            CurrencyDraft baseline = editorBaseline ?? new CurrencyDraft();
            CurrencyDraft current = ReadEditorDraft();
            // The comparison uses string.Equals, which is ordinal, so a case change or a trailing
            // space counts as an edit. Null and empty are treated as equal. Id, Orphaned and
            // ServerSystem are ignored, so an orphaned draft whose text is unchanged counts as
            // clean.
            return !string.Equals(baseline.Country ?? string.Empty, current.Country ?? string.Empty)
                || !string.Equals(baseline.Name ?? string.Empty, current.Name ?? string.Empty)
                || !string.Equals(baseline.Code ?? string.Empty, current.Code ?? string.Empty)
                || !string.Equals(baseline.Symbol ?? string.Empty, current.Symbol ?? string.Empty)
                || baseline.System != current.System;
        }

        /// <summary>
        /// Preview mode, a clean editor, or a session that is no longer authenticated all close
        /// without asking. The injected callback, when present, replaces the standard dialog.
        /// </summary>
        private bool ConfirmDiscardUnsavedCurrencyDraft()
        {
            if (previewOnly || !HasUnsavedCurrencyDraft()) return true;
            // When the session is no longer authenticated, the form closes without asking about
            // unsaved input.
            if (!SessionContext.IsAuthenticated) return true;
            if (confirmDiscardUnsaved == null)
            {
                return UnsavedChangesDialog.ConfirmDiscard(this, presentationLeftToRight);
            }
            // The injected callback's result decides whether the close goes ahead.
            return confirmDiscardUnsaved();
        }
        /// <summary>
        /// Creates the base layout: the header, the body with status label, grid and editor card,
        /// the field table and the action flow. It assigns the Name values that later code looks
        /// up, among them currencyFields, currencyActions, currencyEditorTitle and the four label
        /// names. The form starts right-to-left with RightToLeftLayout on. The constructor then
        /// replaces the fixed border and the minimum size.
        /// </summary>
        private void InitializeComponent()
        {
            panelHeader = new Panel();
            lblClose = new Label();
            lblTitle = new Label();
            lblSubtitle = new Label();
            panelBody = new Panel();
            lblSystemCurrency = new Label();
            panelEditor = DesktopComponents.Card("panelEditor");
            panelGrid = new Panel();
            gridCurrencies = new DataGridView();
            txtCountry = new Input();
            txtCurrencyName = new Input();
            txtCurrencyCode = new Input();
            txtCurrencySymbol = new Input();
            chkSystemCurrency = new CheckBox();
            btnSave = new AntdUI.Button();
            btnDelete = new AntdUI.Button();
            btnSetSystem = new AntdUI.Button();
            btnClear = new AntdUI.Button();
            Label lblEditorTitleLabel = new Label();
            Label lblCountryLabel = new Label();
            Label lblCurrencyNameLabel = new Label();
            Label lblCurrencyCodeLabel = new Label();
            Label labelCurrencySymbol = new Label();
            TableLayoutPanel fields = new TableLayoutPanel();
            FlowLayoutPanel actions = new FlowLayoutPanel();
            panelHeader.SuspendLayout();
            panelBody.SuspendLayout();
            panelEditor.SuspendLayout();
            panelGrid.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridCurrencies).BeginInit();
            fields.SuspendLayout();
            actions.SuspendLayout();
            SuspendLayout();
            // 
            // panelHeader
            // 
            panelHeader.Controls.Add(lblClose);
            panelHeader.Controls.Add(lblTitle);
            panelHeader.Controls.Add(lblSubtitle);
            panelHeader.Dock = DockStyle.Top;
            panelHeader.Location = new Point(0, 0);
            panelHeader.Name = "panelHeader";
            panelHeader.Size = new Size(980, 100);
            panelHeader.TabIndex = 0;
            // 
            // lblClose
            // 
            lblClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblClose.Cursor = Cursors.Hand;
            lblClose.Location = new Point(922, 14);
            lblClose.Name = "lblClose";
            lblClose.Size = new Size(44, 44);
            lblClose.TabIndex = 2;
            lblClose.Text = "X";
            lblClose.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // lblTitle
            // 
            lblTitle.Dock = DockStyle.Top;
            lblTitle.Location = new Point(0, 0);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new Size(980, 36);
            lblTitle.TabIndex = 0;
            lblTitle.Text = "العملات والدول";
            lblTitle.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // lblSubtitle
            // 
            lblSubtitle.Dock = DockStyle.Bottom;
            lblSubtitle.Location = new Point(0, 46);
            lblSubtitle.Name = "lblSubtitle";
            lblSubtitle.Size = new Size(980, 30);
            lblSubtitle.TabIndex = 1;
            lblSubtitle.Text = "إدارة العملات المتاحة وتحديد عملة النظام الأساسية";
            lblSubtitle.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // panelBody
            // 
            panelBody.Controls.Add(panelGrid);
            panelBody.Controls.Add(panelEditor);
            panelBody.Controls.Add(lblSystemCurrency);
            panelBody.Dock = DockStyle.Fill;
            panelBody.Location = new Point(0, 76);
            panelBody.Name = "panelBody";
            panelBody.Padding = new Padding(22);
            panelBody.Size = new Size(980, 604);
            panelBody.TabIndex = 1;
            // 
            // lblSystemCurrency
            // 
            lblSystemCurrency.Dock = DockStyle.Top;
            lblSystemCurrency.Location = new Point(22, 22);
            lblSystemCurrency.Name = "lblSystemCurrency";
            lblSystemCurrency.Padding = new Padding(14, 0, 14, 0);
            lblSystemCurrency.Size = new Size(936, 42);
            lblSystemCurrency.TabIndex = 0;
            lblSystemCurrency.TextAlign = ContentAlignment.MiddleRight;
            // 
            // panelGrid
            // 
            panelGrid.Controls.Add(gridCurrencies);
            panelGrid.Dock = DockStyle.Fill;
            panelGrid.Location = new Point(22, 64);
            panelGrid.Name = "panelGrid";
            panelGrid.Padding = new Padding(0, 12, 18, 0);
            panelGrid.Size = new Size(606, 518);
            panelGrid.TabIndex = 2;
            // 
            // gridCurrencies
            // 
            gridCurrencies.AllowUserToAddRows = false;
            gridCurrencies.AllowUserToDeleteRows = false;
            gridCurrencies.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            gridCurrencies.ColumnHeadersHeight = 38;
            gridCurrencies.Dock = DockStyle.Fill;
            gridCurrencies.Location = new Point(0, 12);
            gridCurrencies.MultiSelect = false;
            gridCurrencies.Name = "gridCurrencies";
            gridCurrencies.ReadOnly = true;
            gridCurrencies.RowHeadersVisible = false;
            gridCurrencies.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            gridCurrencies.Size = new Size(588, 506);
            gridCurrencies.TabIndex = 0;
            // 
            // panelEditor
            // 
            panelEditor.Controls.Add(actions);
            panelEditor.Controls.Add(fields);
            panelEditor.Controls.Add(lblEditorTitleLabel);
            panelEditor.Dock = DockStyle.Right;
            panelEditor.Location = new Point(628, 64);
            panelEditor.Name = "panelEditor";
            panelEditor.Padding = new Padding(16);
            panelEditor.Size = new Size(330, 518);
            panelEditor.TabIndex = 1;
            // 
            // lblEditorTitleLabel
            // 
            lblEditorTitleLabel.Dock = DockStyle.Top;
            lblEditorTitleLabel.Font = AppFonts.Create(12F, FontStyle.Bold);
            lblEditorTitleLabel.Location = new Point(16, 16);
            lblEditorTitleLabel.Name = "currencyEditorTitle";
            lblEditorTitleLabel.Size = new Size(298, 34);
            lblEditorTitleLabel.TabIndex = 0;
            lblEditorTitleLabel.Text = "بيانات العملة";
            lblEditorTitleLabel.TextAlign = ContentAlignment.MiddleRight;
            // 
            // fields
            // 
            fields.ColumnCount = 1;
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            fields.Controls.Add(lblCountryLabel, 0, 0);
            fields.Controls.Add(txtCountry, 0, 1);
            fields.Controls.Add(lblCurrencyNameLabel, 0, 2);
            fields.Controls.Add(txtCurrencyName, 0, 3);
            fields.Controls.Add(lblCurrencyCodeLabel, 0, 4);
            fields.Controls.Add(txtCurrencyCode, 0, 5);
            fields.Controls.Add(labelCurrencySymbol, 0, 6);
            fields.Controls.Add(txtCurrencySymbol, 0, 7);
            fields.Controls.Add(chkSystemCurrency, 0, 8);
            fields.Dock = DockStyle.Top;
            fields.Location = new Point(16, 50);
            fields.Name = "currencyFields";
            fields.Padding = new Padding(0, 8, 0, 0);
            fields.RowCount = 10;
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            fields.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            fields.Size = new Size(298, 250);
            fields.TabIndex = 1;
            // 
            // lblCountryLabel
            // 
            lblCountryLabel.Dock = DockStyle.Fill;
            lblCountryLabel.Font = AppFonts.Create(9.5F, FontStyle.Bold);
            lblCountryLabel.Name = "currencyCountryLabel";
            lblCountryLabel.Text = "الدولة";
            lblCountryLabel.TextAlign = ContentAlignment.BottomRight;
            // 
            // lblCurrencyNameLabel
            // 
            lblCurrencyNameLabel.Dock = DockStyle.Fill;
            lblCurrencyNameLabel.Font = AppFonts.Create(9.5F, FontStyle.Bold);
            lblCurrencyNameLabel.Name = "currencyNameLabel";
            lblCurrencyNameLabel.Text = "اسم العملة";
            lblCurrencyNameLabel.TextAlign = ContentAlignment.BottomRight;
            // 
            // lblCurrencyCodeLabel
            // 
            lblCurrencyCodeLabel.Dock = DockStyle.Fill;
            lblCurrencyCodeLabel.Font = AppFonts.Create(9.5F, FontStyle.Bold);
            lblCurrencyCodeLabel.Name = "currencyCodeLabel";
            lblCurrencyCodeLabel.Text = "رمز العملة";
            lblCurrencyCodeLabel.TextAlign = ContentAlignment.BottomRight;
            // 
            // labelCurrencySymbol
            // 
            labelCurrencySymbol.Dock = DockStyle.Fill;
            labelCurrencySymbol.Font = AppFonts.Create(9.5F, FontStyle.Bold);
            labelCurrencySymbol.Name = "currencySymbolLabel";
            labelCurrencySymbol.Text = "اختصار/علامة العملة";
            labelCurrencySymbol.TextAlign = ContentAlignment.BottomRight;
            // 
            // txtCountry
            // 
            txtCountry.Dock = DockStyle.Fill;
            txtCountry.Name = "txtCountry";
            txtCountry.Font = AppFonts.Create(10F);
            // 
            // txtCurrencyName
            // 
            txtCurrencyName.Dock = DockStyle.Fill;
            txtCurrencyName.Name = "txtCurrencyName";
            txtCurrencyName.Font = AppFonts.Create(10F);
            // 
            // txtCurrencyCode
            // 
            txtCurrencyCode.Dock = DockStyle.Fill;
            txtCurrencyCode.Name = "txtCurrencyCode";
            txtCurrencyCode.Font = AppFonts.Create(10F);
            // 
            // txtCurrencySymbol
            // 
            txtCurrencySymbol.Dock = DockStyle.Fill;
            txtCurrencySymbol.Name = "txtCurrencySymbol";
            txtCurrencySymbol.Font = AppFonts.Create(10F);
            // 
            // chkSystemCurrency
            // 
            chkSystemCurrency.Dock = DockStyle.Top;
            chkSystemCurrency.Height = 34;
            chkSystemCurrency.Name = "chkSystemCurrency";
            chkSystemCurrency.Text = "اجعلها عملة النظام";
            chkSystemCurrency.TextAlign = ContentAlignment.MiddleRight;
            // 
            // actions
            // 
            actions.Controls.Add(btnSave);
            actions.Controls.Add(btnSetSystem);
            actions.Controls.Add(btnDelete);
            actions.Controls.Add(btnClear);
            actions.Dock = DockStyle.Top;
            actions.FlowDirection = FlowDirection.RightToLeft;
            actions.Location = new Point(16, 300);
            actions.Name = "currencyActions";
            actions.Padding = new Padding(0, 8, 0, 0);
            actions.Size = new Size(298, 150);
            actions.TabIndex = 2;
            actions.WrapContents = true;
            // 
            // btnSave
            // 
            btnSave.Cursor = Cursors.Hand;
            btnSave.Height = 40;
            btnSave.Margin = new Padding(6);
            btnSave.Name = "btnSave";
            btnSave.Text = "حفظ";
            btnSave.Width = 135;
            // 
            // btnDelete
            // 
            btnDelete.Cursor = Cursors.Hand;
            btnDelete.Height = 40;
            btnDelete.Margin = new Padding(6);
            btnDelete.Name = "btnDelete";
            btnDelete.Text = "حذف";
            btnDelete.Width = 135;
            // 
            // btnSetSystem
            // 
            btnSetSystem.Cursor = Cursors.Hand;
            btnSetSystem.Height = 40;
            btnSetSystem.Margin = new Padding(6);
            btnSetSystem.Name = "btnSetSystem";
            btnSetSystem.Text = "عملة النظام";
            btnSetSystem.Width = 135;
            // 
            // btnClear
            // 
            btnClear.Cursor = Cursors.Hand;
            btnClear.Height = 40;
            btnClear.Margin = new Padding(6);
            btnClear.Name = "btnClear";
            btnClear.Text = "جديد";
            btnClear.Width = 135;
            // 
            // CurrencySettingsForm
            // 
            ClientSize = new Size(980, 680);
            Controls.Add(panelBody);
            Controls.Add(panelHeader);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new Size(760, 600);
            Name = "CurrencySettingsForm";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterParent;
            Text = "إعدادات العملات";
            panelHeader.ResumeLayout(false);
            panelBody.ResumeLayout(false);
            panelEditor.ResumeLayout(false);
            panelGrid.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridCurrencies).EndInit();
            fields.ResumeLayout(false);
            fields.PerformLayout();
            actions.ResumeLayout(false);
            ResumeLayout(false);

        }

        /// <summary>
        /// A snapshot of the editor. It is used as the dirty-tracking baseline and for restoring
        /// input across a refresh. ServerSystem is the row's stored system flag; System is the
        /// checkbox.
        /// </summary>
        private sealed class CurrencyDraft
        {
            /// <summary>
            /// The record Id at capture time. 0 or below means no row is bound.
            /// </summary>
            internal int Id;
            internal string Country;
            internal string Name;
            internal string Code;
            internal string Symbol;
            /// <summary>
            /// Checkbox state, as opposed to ServerSystem.
            /// </summary>
            internal bool System;
            /// <summary>
            /// Carried into RestoreCurrencyDraft so that an already orphaned draft stays orphaned
            /// and its warning is not shown again.
            /// </summary>
            internal bool Orphaned;
            internal bool ServerSystem;
        }

    }
}
