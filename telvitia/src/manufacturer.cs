/*
 * Shows a list of manufacturer records beside an editor, and lets the user add, edit and delete
 * them through an injected service or a per-operation session from ApplicationServices. The
 * constructor builds the designer controls and moves them into a scrollable content host (list
 * plus editor card) and a footer action bar, which are laid out again on every resize and show.
 * ReloadGridAsync is the only read path: it supersedes earlier reads through readVersion and
 * readCancellation, and after a successful read it stores its captured session check in both
 * listContextIsCurrent and editorContextIsCurrent. The add, edit and delete handlers need that
 * editor check to pass; each runs its mutation and then reloads. The shared loading and saving
 * flags gate buttons, inputs and selection handlers through ApplyBusyState. In preview mode no
 * read happens, two sample rows are bound and the writing actions stay disabled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// Holds two interchangeable list controls, an AntdUI table and a DataGridView; useAntdTable
    /// decides which one ActiveCompanyGrid returns and which one is placed in the content host,
    /// while the DataGridView stays on the form hidden when the table is used.
    /// </summary>
    public class Manufacturer : Form
    {
        /// <summary>
        /// Used directly when a service was injected; otherwise each read and mutation opens its
        /// own session from ApplicationServices and uses that session's service.
        /// </summary>
        private readonly IManufacturerService Service;
        /// <summary>
        /// True only when no service was passed to the constructor, which switches reads and
        /// mutations to fresh ApplicationServices sessions.
        /// </summary>
        private readonly bool useDefaultRead;
        /// <summary>
        /// Null until a read succeeds, then that read's captured session check; selection, Enter
        /// and Ctrl+C go through EnsureListContext, which invalidates everything when this is null
        /// or returns false.
        /// </summary>
        private Func<bool> listContextIsCurrent;
        /// <summary>
        /// Captured at construction and on every ClearFields, then replaced by the read's check
        /// after a successful load; add, edit and delete require it to exist and return true.
        /// </summary>
        private Func<bool> editorContextIsCurrent;
        /// <summary>
        /// Re-entrancy guard, because clearing rows and fields inside InvalidateCachedContext can
        /// raise control events while it runs.
        /// </summary>
        private bool invalidatingContext;
        private readonly bool useAntdTable;
        /// <summary>
        /// Receives the tab-separated row text produced by SelectedCompanyText on Ctrl+C.
        /// </summary>
        private readonly Action<string> copyRow;
        /// <summary>
        /// Asked before every delete; a false result abandons the delete with no service call.
        /// </summary>
        private readonly Func<bool> confirmDelete;
        /// <summary>
        /// Token source of the newest read, or null when none is pending; CancelRead cancels it but
        /// leaves disposal to the read's own finally block.
        /// </summary>
        private CancellationTokenSource readCancellation;
        /// <summary>
        /// Bumped by every CancelRead; a read whose captured version no longer matches is treated
        /// as superseded and leaves the UI alone.
        /// </summary>
        private long readVersion;
        /// <summary>
        /// True while a read is pending; blocks mutations and selection handling and disables the
        /// grid.
        /// </summary>
        private bool loading;
        /// <summary>
        /// True while a mutation runs, including the reload it triggers; blocks the refresh button
        /// as well as editing.
        /// </summary>
        private bool saving;
        private AntdUI.Button refreshButton;
        private Panel contentHost, actionBar;
        private AntdUI.Panel editorCard;
        private AntdUI.Panel nameFrame;
        /// <summary>
        /// Preview flag kept for methods that run after construction; in preview the form never
        /// reads or writes data.
        /// </summary>
        private readonly bool previewMode_;
        private readonly bool presentationLeftToRight;
        /// <summary>
        /// Set as the last layout step of the constructor, so RestoreManufacturerPresentation does
        /// nothing while construction is still under way.
        /// </summary>
        private bool manufacturerPresentationReady;
        /// <summary>
        /// The list control that is actually shown and laid out, picked by useAntdTable.
        /// </summary>
        internal Control ActiveCompanyGrid { get { return useAntdTable ? (Control)companyTable : CompanyGV; } }

        /// <summary>
        /// Public entry point: non-preview, default service, direction taken from the active UI
        /// language.
        /// </summary>
        public Manufacturer()
            : this(false, UiLanguageCatalog.IsEnglishActive)
        {
        }

        internal Manufacturer(bool previewMode)
            : this(previewMode, UiLanguageCatalog.IsEnglishActive)
        {
        }

        /// <summary>
        /// Built in a field initializer, so the table exists before the constructor body sets its
        /// ReadContextIsCurrent gate and before ApplyResponsiveLayout places it.
        /// </summary>
        private readonly ManufacturerAccessibleTable companyTable = (ManufacturerAccessibleTable)DesktopComponents.Table(
            "manufacturerTable",
            "جدول الشركات المصنعة",
            new ManufacturerAccessibleTable());
        /// <summary>
        /// Records behind the current list, in display order; both list controls index into it, and
        /// the AntdUI table's SelectedIndex is one higher than the matching position here.
        /// </summary>
        private readonly List<ManufacturerRecord> companyRows = new List<ManufacturerRecord>();

        /// <summary>
        /// The optional arguments let callers supply the service, the list control, the copy action
        /// and the delete confirmation; with none given the form uses application services, the
        /// clipboard and a Yes/No dialog.
        /// </summary>
        internal Manufacturer(bool previewMode, bool presentationLeftToRight, IManufacturerService service = null,
            bool useAntdTable = true, Action<string> copyRow = null, Func<bool> confirmDelete = null)
        {
            Service = service ?? ApplicationServices.Manufacturers;
            // Null service means the live application path, so later reads and writes open their
            // own sessions instead of reusing Service.
            useDefaultRead = service == null;
            // Ties the editor to the session that exists when the form is built; ApplyBusyState
            // relies on this check to enable editing before the first read finishes.
            editorContextIsCurrent = CaptureSessionContext();
            this.useAntdTable = useAntdTable;
            this.copyRow = copyRow ?? (text => Clipboard.SetText(text));
            // The default confirmation reads tb2.Text when it is invoked, so the prompt names
            // whatever is in the editor at the moment delete is clicked.
            this.confirmDelete = confirmDelete ?? (() => AppNotifications.Show(this,
                UiLanguageCatalog.Format(presentationLeftToRight,
                    "هل تريد حذف الشركة «{0}»؟", tb2.Text), Present("تأكيد الحذف"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes);
            previewMode_ = previewMode;
            this.presentationLeftToRight = presentationLeftToRight;
            // Must run before any control field is touched, since every designer control is
            // created here.
            InitializeComponent();
            // The table may read rows only while the form is alive and idle, and, outside preview,
            // only while a successful read's session check still holds.
            companyTable.ReadContextIsCurrent = () => !IsDisposed && !Disposing && !loading && !saving
                && (previewMode || (listContextIsCurrent != null && listContextIsCurrent()));
            // Switches the designer's font-based scaling to DPI scaling at 96 DPI, matching the
            // Scale helper.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            CompanyGV.Tag = UiTheme.PreserveLocalizedCustomGridColumns;
            CompanyGV.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            CompanyGV.DataBindingComplete += CompanyGV_DataBindingComplete;
            CompanyGV.CellPainting += CompanyGV_CellPainting;
            // Built-in grid copy is turned off on both lists so Ctrl+C goes only through
            // ModernTableKeyDown, which first checks the list context.
            CompanyGV.ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable;
            CompanyGV.KeyDown += ModernTableKeyDown;
            companyTable.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            companyTable.AutoSizeColumnsMode = AntdUI.ColumnsMode.Fill;
            companyTable.EditMode = AntdUI.TEditMode.None;
            companyTable.ClipboardCopy = false;
            companyTable.ClipboardCopyFocusedCell = false;
            // Selecting a table row fills the editor, subject to the checks in
            // LoadModernSelection.
            companyTable.SelectIndexChanged += (sender, args) => LoadModernSelection();
            companyTable.KeyDown += ModernTableKeyDown;
            CompanyGV.Visible = !useAntdTable;
            // Removing the Load handler is what keeps preview mode from starting a database read.
            if (previewMode) Load -= Company_Load;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true; MinimizeBox = true;
            label8.Visible = false;
            MinimumSize = new Size(760, 620);
            // Order matters: ApplyResponsiveLayout creates contentHost, actionBar, editorCard,
            // nameFrame and refreshButton, and ApplyPresentation writes to several of them, so
            // swapping these calls would fail on null fields.
            UiTheme.Apply(this);
            ApplyResponsiveLayout();
            ApplyPresentation();
            LayoutResponsiveScreen();
            manufacturerPresentationReady = true;
            if (previewMode)
            {
                PopulatePreviewGrid();
                UiTheme.SetFormStatus(this, Present("معاينة تخطيطية فقط؛ لم تُقرأ قاعدة البيانات ولن تُحفظ بيانات."));
            }
            // Closing or disposing the form cancels any pending read, so no late result touches
            // the disposed controls.
            FormClosed += (sender, args) => CancelRead();
            Disposed += (sender, args) => CancelRead();
            // On a session change, the pending read is cancelled and loading is reset here,
            // because CancelRead bumps readVersion and the read's finally block then skips its own
            // reset; the cached rows, fields and context are cleared afterwards.
            UiSessionSubscription.Attach(this, () =>
            {
                if (previewMode)
                    return;

                CancelRead();
                loading = false;
                InvalidateCachedContext();
            });
        }

        /// <summary>
        /// Arabic is the source text; it is translated only for left-to-right presentation and
        /// returned unchanged otherwise.
        /// </summary>
        private string Present(string arabicText)
        {
            return presentationLeftToRight ? UiLanguageCatalog.Translate(arabicText) : arabicText;
        }

        /// <summary>
        /// Reapplies the responsive presentation after the form has been hosted elsewhere.
        /// Scrolling of the form itself stays disabled.
        /// </summary>
        internal void RestoreManufacturerPresentation()
        {
            // Skips work before the constructor has finished layout, or once the form is being
            // disposed.
            if (!manufacturerPresentationReady || IsDisposed || Disposing)
                return;

            // Only contentHost scrolls; form-level scrolling would also move the header and
            // footer.
            AutoScroll = false;
            ApplyPresentation();
            LayoutResponsiveScreen();
        }

        /// <summary>
        /// Converts 96-DPI logical pixels to device pixels, e.g. at 144 DPI Scale(12) = round(12 ×
        /// 144 / 96) = 18.
        /// </summary>
        private int Scale(int logical) { return (int)Math.Round(logical * ControlDpi.Of(this) / 96F); }

        /// <summary>
        /// Sets every visible and accessible text through Present, then direction, alignment,
        /// themes and preview restrictions; it is safe to call again because each step overwrites
        /// earlier values.
        /// </summary>
        private void ApplyPresentation()
        {
            Text = Present("الشركات المصنعة");
            label2.Text = Present("الشركات المصنعة");
            label7.Text = Present("قائمة الشركات");
            label6.Text = Present("رقم الشركة");
            label5.Text = Present("اسم الشركة");
            label4.Text = Present("رقم الهاتف");
            label3.Text = Present("العنوان");
            ConfigureManufacturerAction(button4, "إضافة", "إضافة شركة مصنعة", AppIcon.Add);
            ConfigureManufacturerAction(button3, "تعديل", "تعديل شركة مصنعة", AppIcon.Settings);
            ConfigureManufacturerAction(button1, "حذف", "حذف شركة مصنعة", AppIcon.Delete);
            ConfigureManufacturerAction(button5, "مسح", "مسح حقول الشركة المصنعة", AppIcon.Refresh);
            ConfigureManufacturerAction(refreshButton, "تحديث", "تحديث قائمة الشركات", AppIcon.Refresh);
            ConfigureManufacturerAction(button2, "رجوع", "إغلاق شاشة الشركات المصنعة", AppIcon.Back);
            UiDirection.Apply(this, presentationLeftToRight);
            foreach (Label caption in new[] { label2, label7, label6, label5, label4, label3 })
                caption.TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            ApplyInputDirection();
            ApplyCompanyGridDirection();
            CompanyGV.AccessibleName = Present("جدول الشركات المصنعة");
            contentHost.AccessibleName = Present("بيانات الشركات المصنعة ومحرر الشركة");
            actionBar.AccessibleName = Present("إجراءات الشركات المصنعة");
            panel1.BackColor = UiTheme.Background;
            label2.BackColor = UiTheme.Background;
            label2.ForeColor = UiTheme.Text;
            UiTheme.ApplyStatusStripPresentation(this, presentationLeftToRight);
            // In preview, add, edit, delete and refresh stay disabled and explain why through
            // their accessible description.
            if (previewMode_)
            {
                button4.Enabled = button3.Enabled = button1.Enabled = refreshButton.Enabled = false;
                button4.AccessibleDescription = button3.AccessibleDescription = button1.AccessibleDescription =
                    Present("معاينة فقط؛ لا تُحفظ بيانات شركات مصنعة.");
            }
        }

        /// <summary>
        /// Applies translated text, a direction-aware icon and DPI-scaled icon size; the style call
        /// passes true only for button1, the delete button.
        /// </summary>
        private void ConfigureManufacturerAction(AntdUI.Button button, string text, string accessibleName, AppIcon icon)
        {
            button.Text = Present(text);
            button.AccessibleName = Present(accessibleName);
            button.IconSvg = OutlinedIcons.Svg(icon, !presentationLeftToRight);
            button.IconSize = new Size(Scale(18), Scale(18));
            button.IconPosition = presentationLeftToRight ? AntdUI.TAlignMini.Left : AntdUI.TAlignMini.Right;
            DesktopComponents.StyleOutlinedFooterAction(button, button == button1);
        }

        /// <summary>
        /// Fixes direction, accessible names and tab order 0 to 8 for the editor fields and footer
        /// buttons. tb2 is a native TextBox and is handled here rather than by SetInputDirection.
        /// </summary>
        private void ApplyInputDirection()
        {
            SetInputDirection(tb1, "رقم الشركة", false, 0);
            tb2.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            tb2.TextAlign = presentationLeftToRight ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            tb2.AccessibleName = Present("اسم الشركة");
            tb2.AccessibleRole = AccessibleRole.Text;
            tb2.TabIndex = 1;
            tb2.Font = AppFonts.Create(10F);
            // nameFrame exists only after ApplyResponsiveLayout; the guard keeps this method
            // callable before then.
            if (nameFrame != null)
                DesktopComponents.StyleNativeTextFrame(nameFrame, tb2);
            SetInputDirection(tb3, "رقم الهاتف", false, 2);
            SetInputDirection(tb4, "العنوان", true, 3);
            button4.TabIndex = 4;
            button3.TabIndex = 5;
            button1.TabIndex = 6;
            button5.TabIndex = 7;
            button2.TabIndex = 8;
            CompanyGV.AccessibleName = Present("جدول الشركات المصنعة");
        }

        /// <summary>
        /// Text is right-aligned only for natural-language input under right-to-left presentation;
        /// identifiers and phone numbers (naturalLanguage false) always stay left-to-right.
        /// </summary>
        private void SetInputDirection(AntdUI.Input input, string label, bool naturalLanguage, int tabIndex)
        {
            bool rightAlign = naturalLanguage && !presentationLeftToRight;
            input.RightToLeft = rightAlign ? RightToLeft.Yes : RightToLeft.No;
            input.TextAlign = rightAlign ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            input.AccessibleName = Present(label);
            input.AccessibleRole = AccessibleRole.Text;
            input.TabIndex = tabIndex;
            input.Font = AppFonts.Create(9.5F);
            AntdThemeAdapter.Apply(input);
        }

        /// <summary>
        /// Moves the designer controls into a scrollable content host with an editor card
        /// and a separate footer action bar.
        /// </summary>
        private void ApplyResponsiveLayout()
        {
            AutoScroll = false;
            panel1.Dock = DockStyle.None;
            panel2.Dock = DockStyle.None;
            panel2.Visible = false;
            label2.Text = Present("الشركات المصنعة");
            label2.Font = AppFonts.Create(18F, FontStyle.Bold);
            contentHost = new Panel { Name = "manufacturerContentHost", AutoScroll = true, BackColor = UiTheme.Background };
            actionBar = new Panel { Name = "manufacturerActionBar", BackColor = UiTheme.Background };
            editorCard = DesktopComponents.Card("manufacturerEditorCard");
            // tb2 is wrapped in a frame, and the frame, not tb2, is added to the editor card and
            // sized by the layout.
            WinFormsShapeAdapter.RemoveInputShape(tb2);
            nameFrame = DesktopComponents.NativeTextFrame(tb2, "manufacturerNameFrame", false);
            tb2.Dock = DockStyle.None;
            foreach (Control child in new Control[] { label6, label5, label4, label3, tb1, nameFrame, tb3, tb4 })
                editorCard.Controls.Add(child);
            contentHost.Controls.Add(editorCard);
            foreach (Control child in new Control[] { label7, ActiveCompanyGrid })
                contentHost.Controls.Add(child);
            foreach (AntdUI.Button action in new[] { button4, button3, button1, button5, button2 })
            {
                actionBar.Controls.Add(action);
                DesktopComponents.StyleOutlinedFooterAction(action, action == button1);
            }
            refreshButton = DesktopComponents.Action("refreshManufacturers", "تحديث", AppIcon.Refresh);
            // Refresh runs the same superseding read as the initial load.
            refreshButton.Click += async (sender, args) => await ReloadGridAsync();
            actionBar.Controls.Add(refreshButton);
            Controls.Add(contentHost);
            Controls.Add(actionBar);
            // Layout runs on resize and again on first show, when the final client size and status
            // strip are known.
            Resize += Manufacturer_Resize;
            Shown += Manufacturer_Shown;
            LayoutResponsiveScreen();
        }

        private void Manufacturer_Resize(object sender, EventArgs e)
        {
            LayoutResponsiveScreen();
        }

        private void Manufacturer_Shown(object sender, EventArgs e)
        {
            LayoutResponsiveScreen();
        }

        /// <summary>
        /// Production manager layout: the list owns most of the work area, a compact side
        /// editor stays visible for CRUD work, and footer actions remain outside scrollable
        /// canvas. Narrow windows fall back to a vertical stack without losing access to any
        /// command or field.
        /// </summary>
        private void LayoutResponsiveScreen()
        {
            // Nothing to lay out while the form is minimized or before ApplyResponsiveLayout has
            // created the hosts.
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0
                || contentHost == null || actionBar == null || editorCard == null)
                return;

            SuspendLayout();
            try
            {
                // A control named __UiStatusStrip, when present, is subtracted from the height
                // available to the body.
                var statusBar = Controls["__UiStatusStrip"];
                int statusHeight = statusBar == null ? 0 : statusBar.Height;
                // Despite its name, bodyRight is the y coordinate just above the status strip,
                // where the footer must end.
                int bodyRight = ClientSize.Height - statusHeight;
                panel1.SetBounds(0, 0, ClientSize.Width, 80);
                actionBar.Width = ClientSize.Width;
                // actionBar.Width must be set first because LayoutFooterActions wraps buttons
                // against the bar's client width.
                int actionHeight = LayoutFooterActions();
                // The footer sits at the bottom of the body but never overlaps the 80-pixel
                // header.
                actionBar.SetBounds(0, Math.Max(panel1.Bottom, bodyRight - actionHeight),
                    ClientSize.Width, actionHeight);
                // The content host fills the space between header and footer, keeping at least
                // Scale(120) pixels of height.
                contentHost.SetBounds(0, panel1.Bottom, ClientSize.Width,
                    Math.Max(Scale(120), actionBar.Top - panel1.Bottom));

                ScreenChrome.Apply(this, panel1, label2, null, 0, false, AppIcon.Medicine,
                    "إدارة الشركات والموردين", "Manage companies and suppliers");

                int usable = contentHost.ClientSize.Width;
                ActiveCompanyGrid.Dock = DockStyle.None;
                int margin = Scale(12);
                int listBottom = contentHost.ClientSize.Height - Scale(12);
                int gap = Scale(34);
                int edgeMargin = Scale(32);
                int rowGap = Scale(28);
                // Stacks the editor below the list when the host is narrower than Scale(1000). At
                // 96 DPI, usable 900 stacks both at x 34 with width 834; usable 1200 right-to-left
                // puts a 400-wide editor at x 768 and a 706-wide list at x 34, leaving a 28-pixel
                // gap.
                bool stacked = usable < Scale(1000);
                int editorWidth = stacked
                    ? Math.Max(Scale(320), usable - gap - edgeMargin)
                    : Math.Min(Scale(420), Math.Max(Scale(320), usable / 3));
                int editorLeft = stacked || presentationLeftToRight ? gap : usable - edgeMargin - editorWidth;
                int gridLeft = stacked || !presentationLeftToRight ? gap : editorLeft + editorWidth + rowGap;
                int gridWidth = stacked
                    ? Math.Max(Scale(360), usable - gap - edgeMargin)
                    : Math.Max(Scale(360), usable - gap - edgeMargin - editorWidth - rowGap);
                int labelHeight = CaptionHeight(label7, gridWidth);
                int gridTop = margin + labelHeight + Scale(8);
                // A stacked list takes a third of the host height, clamped to 180–240 scaled
                // pixels; e.g. listBottom 588 gives (588 − 12) / 3 = 192. Side by side it runs to
                // the bottom, at least 220.
                int gridHeight = stacked
                    ? Math.Max(Scale(180), Math.Min(Scale(240), Math.Max(1, (listBottom - margin) / 3)))
                    : Math.Max(Scale(220), listBottom - gridTop);
                label2.AccessibleName = label2.Text;
                label7.SetBounds(gridLeft, margin, gridWidth, labelHeight);
                ActiveCompanyGrid.SetBounds(gridLeft, gridTop, gridWidth, gridHeight);
                int editorTop = stacked ? ActiveCompanyGrid.Bottom + Scale(18) : margin;
                // The height passed here is provisional; after the fields are placed it is
                // replaced by the sum of their heights plus the padding.
                editorCard.SetBounds(editorLeft, editorTop, editorWidth, Scale(336));
                int fieldWidth = Math.Max(Scale(100), editorCard.ClientSize.Width - editorCard.Padding.Horizontal);
                int innerX = editorCard.Padding.Left;
                int y = editorCard.Padding.Top;
                y += SetEditorField(label6, tb1, innerX, y, fieldWidth);
                y += SetEditorField(label5, nameFrame, innerX, y, fieldWidth);
                y += SetEditorField(label4, tb3, innerX, y, fieldWidth);
                y += SetEditorField(label3, tb4, innerX, y, fieldWidth);
                editorCard.Height = y + editorCard.Padding.Bottom;
                // Width 0 disables horizontal scrolling; the vertical extent reaches whichever of
                // list and editor ends lower, plus a margin.
                contentHost.AutoScrollMinSize = new Size(0,
                    Math.Max(ActiveCompanyGrid.Bottom, editorCard.Bottom) + Scale(18));
            }
            finally
            {
                // Direction, theme and frame styling are reapplied even if the layout throws,
                // since SetBounds and control moves can disturb them.
                UiDirection.Apply(this, presentationLeftToRight);
                if (editorCard != null)
                {
                    AntdThemeAdapter.Apply(editorCard);
                    foreach (var caption in new[] { label6, label5, label4, label3 })
                    {
                        caption.BackColor = UiTheme.Surface;
                        caption.ForeColor = UiTheme.MutedText;
                    }
                    DesktopComponents.StyleNativeTextFrame(nameFrame, tb2);
                }
                ApplyCompanyGridDirection();
                ResumeLayout(false);
            }
        }

        /// <summary>
        /// Height of a caption wrapped to the given width: at least Scale(26), and at least the
        /// font height or measured text height plus Scale(6).
        /// </summary>
        private int CaptionHeight(Label label, int width)
        {
            if (label == null) return Scale(26);
            int measured = TextRenderer.MeasureText(
                label.Text ?? string.Empty,
                label.Font,
                new Size(Math.Max(1, width), int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
            return Math.Max(Scale(26), Math.Max(label.Font.Height, measured) + Scale(6));
        }

        /// <summary>
        /// A TextBox is sized from its PreferredHeight plus 16 scaled pixels; any other control
        /// from its font height plus 24; never below Scale(44). At 96 DPI, a font height of 20
        /// gives max(44, 44) = 44.
        /// </summary>
        private int EditorInputHeight(Control field)
        {
            if (field == null) return Scale(44);
            bool multiLine = field is TextBox;
            int innerHeight = multiLine
                ? ((TextBox)field).PreferredHeight
                : field.Font.Height;
            return Math.Max(Scale(44), innerHeight + Scale(multiLine ? 16 : 24));
        }

        /// <summary>
        /// Places a caption above its field and returns the vertical space used: caption, a 4-pixel
        /// gap, field, and 8 pixels before the next pair.
        /// </summary>
        private int SetEditorField(Label label, Control field, int x, int y, int width)
        {
            int captionHeight = CaptionHeight(label, width);
            int fieldHeight = EditorInputHeight(field);
            if (label != null) label.SetBounds(x, y, width, captionHeight);
            if (field != null) field.SetBounds(x, y + captionHeight + Scale(4), width, fieldHeight);
            return captionHeight + Scale(4) + fieldHeight + Scale(8);
        }

        /// <summary>
        /// Sizes each footer button from its text and icon, widens all of them when they fit on one
        /// row, wraps them into rows against the bar width, and returns the bar height needed.
        /// </summary>
        private int LayoutFooterActions()
        {
            AntdUI.Button[] actions = { button4, button3, button1, button5, refreshButton, button2 };
            int gap = Scale(12);
            int rowGap = Scale(8);
            int edge = Scale(24);
            int top = Scale(12);
            int usable = Math.Max(1, actionBar.ClientSize.Width - edge * 2);
            int[] widths = new int[actions.Length];
            int height = Scale(44);

            for (int i = 0; i < actions.Length; i++)
            {
                AntdUI.Button action = actions[i];
                // Clears the designer's 104-pixel minimum so the computed width is the one that
                // takes effect.
                action.MinimumSize = Size.Empty;
                Size text = TextRenderer.MeasureText(action.Text ?? string.Empty, action.Font,
                    Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                widths[i] = Math.Max(Scale(96), text.Width + action.IconSize.Width + Scale(32));
                height = Math.Max(height, Math.Max(action.Font.Height, text.Height) + Scale(16));
                height = Math.Max(height, action.IconSize.Height + Scale(16));
            }

            int required = gap * (actions.Length - 1);
            foreach (int width in widths) required += width;
            // Extra width is added only when every button fits on one line; e.g. usable 1000 and
            // required 6 × 100 + 5 × 12 = 660 gives min(26, 340 / 6 = 56) = 26 more per button.
            if (required <= usable)
            {
                int extra = Math.Min(Scale(26), (usable - required) / actions.Length);
                for (int i = 0; i < widths.Length; i++) widths[i] += extra;
            }

            var rows = new List<List<int>>();
            var currentRow = new List<int>();
            int currentWidth = 0;
            for (int i = 0; i < actions.Length; i++)
            {
                // A button wider than the bar is capped to the bar width, and the first button of
                // a row is always placed even if it fills the row.
                int width = Math.Min(widths[i], usable);
                if (currentRow.Count > 0 && currentWidth + gap + width > usable)
                {
                    rows.Add(currentRow);
                    currentRow = new List<int>();
                    currentWidth = 0;
                }
                currentRow.Add(i);
                currentWidth += width + (currentRow.Count > 1 ? gap : 0);
            }
            if (currentRow.Count > 0) rows.Add(currentRow);

            int y = top;
            foreach (var row in rows)
            {
                // Right-to-left rows start at the right edge and advance leftwards, so the first
                // action is rightmost.
                int left = presentationLeftToRight ? edge : actionBar.ClientSize.Width - edge;
                foreach (int index in row)
                {
                    int width = Math.Min(widths[index], usable);
                    actions[index].SetBounds(presentationLeftToRight ? left : left - width,
                        y, width, height);
                    DesktopComponents.StyleOutlinedFooterAction(actions[index],
                        actions[index] == button1);
                    left += (presentationLeftToRight ? 1 : -1) * (width + gap);
                }
                y += height + rowGap;
            }
            // E.g. two rows of 44-pixel buttons at 96 DPI need 12 × 2 + 2 × 44 + 8 = 120 pixels.
            return top * 2 + rows.Count * height + Math.Max(0, rows.Count - 1) * rowGap;
        }

        private void label8_Click(object sender, EventArgs e) { Close(); }
        /// <summary>
        /// Clearing before closing leaves the editor empty if the form instance is shown again.
        /// </summary>
        private void button2_Click(object sender, EventArgs e) { ClearFields(); Close(); }

        /// <summary>
        /// ClearFields recaptures the editor session check, so after an invalidation this can
        /// re-enable editing; ApplyBusyState applies that right away.
        /// </summary>
        private void button5_Click(object sender, EventArgs e)
        {
            ClearFields();
            ApplyBusyState();
        }

        /// <summary>
        /// Adds the editor's record. The session check is captured before the first await; if the
        /// session changed by the time the reload finishes, the result is left unreported. Fields
        /// are cleared only when the reload succeeded, so a failed reload keeps the entered data on
        /// screen.
        /// </summary>
        private async void button4_Click(object sender, EventArgs e)
        {
            if (previewMode_ || loading || saving || !EnsureEditorContext()) return;
            var operationContextIsCurrent = CaptureSessionContext();
            // Each click opens its own session on the default path; an injected service is used as
            // is.
            var readSession = useDefaultRead ? ApplicationServices.CreateManufacturerSession() : null;
            var mutationService = readSession == null ? Service : readSession.Service;
            var actor = CurrentActor();
            string employeeId = SessionContext.CurrentEmployeeId;
            saving = true;
            ApplyBusyState();
            try
            {
                // The create call is synchronous on the UI thread; only the reload after it is
                // awaited.
                mutationService.Create(ReadEditor(), actor);
                bool reloaded = await ReloadGridAsync();
                if (!operationContextIsCurrent())
                    return;
                if (reloaded) ClearFields();
                UiTheme.SetFormStatus(this,
                    Present(reloaded ? "تمت إضافة الشركة بنجاح." : "تم حفظ التغيير، لكن تعذر تحديث القائمة. اضغط تحديث."),
                    reloaded);
            }
            catch (Exception error)
            {
                // Failures from the service or the reload are shown unless the form is already
                // going away.
                if (!IsDisposed && !Disposing)
                    UiTheme.ShowOperationIssue(this, Present("إضافة الشركة المصنعة"), error);
            }
            finally
            {
                // The finally block always resets saving, so the buttons come back even after an
                // exception or an early return.
                saving = false;
                if (!IsDisposed && !Disposing) ApplyBusyState();
            }
        }

        /// <summary>
        /// Updates the record whose id is in the editor. A false result from Update means no
        /// matching record; the user is told and no reload happens.
        /// </summary>
        private async void button3_Click(object sender, EventArgs e)
        {
            if (previewMode_ || loading || saving || !EnsureEditorContext()) return;
            var operationContextIsCurrent = CaptureSessionContext();
            var readSession = useDefaultRead ? ApplicationServices.CreateManufacturerSession() : null;
            var mutationService = readSession == null ? Service : readSession.Service;
            var actor = CurrentActor();
            string employeeId = SessionContext.CurrentEmployeeId;
            saving = true;
            ApplyBusyState();
            try
            {
                bool updated = mutationService.Update(ReadEditor(), actor);
                if (!updated)
                {
                    AppNotifications.Show(this, Present("لم يتم العثور على الشركة."), Present("الشركات المصنعة"),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                bool reloaded = await ReloadGridAsync();
                if (!operationContextIsCurrent())
                    return;
                if (reloaded) ClearFields();
                UiTheme.SetFormStatus(this,
                    Present(reloaded ? "تم تعديل بيانات الشركة بنجاح." : "تم حفظ التغيير، لكن تعذر تحديث القائمة. اضغط تحديث."),
                    reloaded);
            }
            catch (Exception error)
            {
                if (!IsDisposed && !Disposing)
                    UiTheme.ShowOperationIssue(this, Present("تعديل الشركة المصنعة"), error);
            }
            finally
            {
                saving = false;
                if (!IsDisposed && !Disposing) ApplyBusyState();
            }
        }

        /// <summary>
        /// Deletes by trimmed id after confirmation. The session is checked again after the dialog,
        /// since it can change while the modal prompt is open.
        /// </summary>
        private async void button1_Click(object sender, EventArgs e)
        {
            if (previewMode_ || loading || saving || !EnsureEditorContext()) return;
            var operationContextIsCurrent = CaptureSessionContext();
            var readSession = useDefaultRead ? ApplicationServices.CreateManufacturerSession() : null;
            var mutationService = readSession == null ? Service : readSession.Service;
            // Only surrounding whitespace is removed, e.g. "  C1 " becomes "C1"; an empty result
            // stops before the confirmation.
            string manufacturerId = (tb1.Text ?? string.Empty).Trim();
            if (manufacturerId.Length == 0)
            {
                AppNotifications.Show(this, Present("الرجاء إدخال رقم الشركة المراد حذفها."), Present("الشركات المصنعة"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!confirmDelete())
                return;
            if (!operationContextIsCurrent())
            {
                // A session that changed during the dialog clears the cached rows and fields
                // rather than deleting.
                InvalidateCachedContext();
                return;
            }
            var actor = CurrentActor();
            string employeeId = SessionContext.CurrentEmployeeId;
            saving = true;
            ApplyBusyState();
            try
            {
                bool deleted = mutationService.Delete(manufacturerId, actor);
                if (!deleted)
                {
                    AppNotifications.Show(this, Present("لم يتم العثور على الشركة."), Present("الشركات المصنعة"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                bool reloaded = await ReloadGridAsync();
                if (!operationContextIsCurrent())
                    return;
                if (reloaded) ClearFields();
                UiTheme.SetFormStatus(this,
                    Present(reloaded ? "تم حذف الشركة بنجاح." : "تم حفظ التغيير، لكن تعذر تحديث القائمة. اضغط تحديث."),
                    reloaded);
            }
            catch (Exception error)
            {
                if (!IsDisposed && !Disposing)
                    UiTheme.ShowOperationIssue(this, Present("حذف الشركة المصنعة"), error);
            }
            finally
            {
                saving = false;
                if (!IsDisposed && !Disposing) ApplyBusyState();
            }
        }

        /// <summary>
        /// Checks that the captured actor and employee still match the signed-in session.
        /// </summary>
        private bool IsCurrentSession(OperationActor actor, string employeeId)
        {
            return !IsDisposed && !Disposing
                && SessionContext.IsAuthenticated
                && string.Equals(actor.UserName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actor.UserRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && employeeId == SessionContext.CurrentEmployeeId;
        }

        /// <summary>
        /// Captures the login, session revision and connection context. The returned check
        /// also requires the manufacturer management permission.
        /// </summary>
        private Func<bool> CaptureSessionContext()
        {
            long revision = SessionContext.CurrentSessionRevision;
            var actor = CurrentActor();
            string employee = SessionContext.CurrentEmployeeId;
            var profileIsCurrent = ApplicationServices.CaptureRuntimeConnectionContext();
            return () => SessionContext.CurrentSessionRevision == revision
                && profileIsCurrent() && IsCurrentSession(actor, employee)
                && PermissionService.CanOpen(AppPermission.ManageManufacturers);
        }

        /// <summary>
        /// Preview always passes; a failed check clears all cached state so stale rows cannot be
        /// edited.
        /// </summary>
        private bool EnsureEditorContext()
        {
            if (previewMode_)
                return true;
            if (editorContextIsCurrent != null && editorContextIsCurrent())
                return true;

            InvalidateCachedContext();
            return false;
        }

        /// <summary>
        /// Same rule as EnsureEditorContext, applied to the list context that comes from the last
        /// successful read.
        /// </summary>
        private bool EnsureListContext()
        {
            if (previewMode_)
                return true;
            if (listContextIsCurrent != null && listContextIsCurrent())
                return true;

            InvalidateCachedContext();
            return false;
        }

        /// <summary>
        /// Drops rows, editor text and both context checks after a session change, then shows a
        /// reload hint and disables editing.
        /// </summary>
        private void InvalidateCachedContext()
        {
            if (invalidatingContext || IsDisposed || Disposing)
                return;

            invalidatingContext = true;
            try
            {
                listContextIsCurrent = null;
                ClearCompanyRows();
                ClearFields();
                // Set to null after ClearFields, because ClearFields recaptures a fresh check; the
                // null keeps editing disabled until a new read or an explicit clear.
                editorContextIsCurrent = null;
                UiTheme.SetFormStatus(this, Present("تغيرت جلسة المستخدم. أعد تحميل القائمة."));
                ApplyBusyState();
            }
            finally
            {
                invalidatingContext = false;
            }
        }

        /// <summary>
        /// Bumping the version first means any read that completes later sees a mismatch even if it
        /// never observed the cancellation.
        /// </summary>
        private void CancelRead()
        {
            readVersion++;
            var old = readCancellation;
            readCancellation = null;
            if (old != null)
                old.Cancel();
        }

        /// <summary>
        /// Editing needs an idle, non-preview form with a current editor context, an authenticated
        /// session and the manage permission. Clear needs only idleness, and refresh stays enabled
        /// during loading so a new read can supersede a pending one.
        /// </summary>
        private void ApplyBusyState()
        {
            bool canEdit = !previewMode_ && !loading && !saving && editorContextIsCurrent != null
                && editorContextIsCurrent()
                && SessionContext.IsAuthenticated
                && PermissionService.CanOpen(AppPermission.ManageManufacturers);
            button4.Enabled = button3.Enabled = button1.Enabled = canEdit;
            tb1.Enabled = tb3.Enabled = tb4.Enabled = canEdit;
            // The name box is made read-only rather than disabled, unlike the AntdUI inputs.
            tb2.ReadOnly = !canEdit;
            button5.Enabled = !loading && !saving;
            refreshButton.Enabled = !previewMode_ && !saving;
            ActiveCompanyGrid.Enabled = !loading && !saving;
        }

        /// <summary>
        /// Returns true only when rows from this read were bound. A later call or a session change
        /// supersedes an earlier one, and the superseded read then returns false without touching
        /// the UI.
        /// </summary>
        internal async Task<bool> ReloadGridAsync()
        {
            if (previewMode_ || IsDisposed || Disposing) return false;
            // The previous read is cancelled before the new token is created, so the version
            // captured next belongs to this read alone.
            CancelRead();
            var cancellation = new CancellationTokenSource();
            readCancellation = cancellation;
            long version = readVersion;
            var actor = CurrentActor();
            string employeeId = SessionContext.CurrentEmployeeId;
            var readContextIsCurrent = CaptureSessionContext();
            var readSession = useDefaultRead ? ApplicationServices.CreateManufacturerReadSession() : null;
            var readService = readSession == null ? Service : readSession.Service;
            // Editor text is kept across a reload while its session check still holds, and cleared
            // otherwise.
            if (editorContextIsCurrent == null || !editorContextIsCurrent())
                ClearFields();
            // The list context is dropped for the duration of the read so selection and copy
            // handlers refuse to act on rows being replaced.
            listContextIsCurrent = null;
            loading = true;
            ClearCompanyRows();
            ApplyBusyState();
            UiTheme.SetFormStatus(this, Present("جارٍ تحميل الشركات…"));

            try
            {
                var rows = await readService.GetAllAsync(actor, cancellation.Token);
                // Results that arrive after cancellation, after a newer read, or after a session
                // change are discarded.
                if (cancellation.IsCancellationRequested || version != readVersion
                    || !readContextIsCurrent())
                    return false;
                // If thrown, the catch below re-evaluates readContextIsCurrent, which contains
                // this same permission check.
                if (!PermissionService.CanOpen(AppPermission.ManageManufacturers))
                    throw new UnauthorizedAccessException("لا تملك صلاحية إدارة بيانات الموردين.");
                // Both list and editor adopt this read's session check, which ties later edits to
                // the session that produced the rows.
                listContextIsCurrent = readContextIsCurrent;
                editorContextIsCurrent = readContextIsCurrent;
                BindCompanyRows(rows);
                UiTheme.SetFormStatus(this, Present(rows.Count == 0
                    ? "لا توجد شركات مسجلة." : "تم تحديث قائمة الشركات."));
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception error)
            {
                // Errors from superseded or stale reads are dropped; only the current read logs
                // and shows the failure status.
                if (version != readVersion || !readContextIsCurrent())
                    return false;
                AppDiagnostics.Log("ManufacturerListRead", error);
                UiTheme.SetFormStatus(this,
                    Present("تعذر تحميل الشركات. تحقق من الاتصال ثم اضغط تحديث."), false);
                return false;
            }
            finally
            {
                // Only the newest read resets loading and the token field; a superseded read
                // leaves that state to its successor but always disposes its own token source.
                if (version == readVersion && !IsDisposed && !Disposing)
                {
                    readCancellation = null;
                    loading = false;
                    if (!readContextIsCurrent())
                        InvalidateCachedContext();
                    ApplyBusyState();
                }
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// DataGridView-only setup: translated headers and fill weights. E.g. CompName takes about
        /// 150 / 519 of the spare width, never less than 130 pixels.
        /// </summary>
        private void ApplyCompanyGridPresentation(DataGridView grid)
        {
            UiTheme.ApplyDataGridQuality(grid, "لا توجد بيانات حالياً");
            SetHeader(grid, "CompId", "رقم الشركة");
            SetHeader(grid, "CompName", "اسم الشركة");
            SetHeader(grid, "CompPhone", "رقم الهاتف");
            SetHeader(grid, "CompAddress", "العنوان");
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            ConfigureGridColumn(grid, "CompId", 84F, 76);
            ConfigureGridColumn(grid, "CompName", 150F, 130);
            ConfigureGridColumn(grid, "CompPhone", 105F, 96);
            ConfigureGridColumn(grid, "CompAddress", 180F, 140);
            ApplyCompanyGridDirection();
        }

        /// <summary>
        /// The table branch rebuilds all four columns on every call so headers follow the current
        /// language; the grid branch fixes column order and sets header and cell alignment for the
        /// current direction.
        /// </summary>
        private void ApplyCompanyGridDirection()
        {
            if (useAntdTable)
            {
                // Name and address follow the text direction; id and phone use this as their cell
                // alignment, left in left-to-right and centered in right-to-left.
                var current = presentationLeftToRight ? AntdUI.ColumnAlign.Left : AntdUI.ColumnAlign.Center;
                var columns = new AntdUI.ColumnCollection
                {
                    new AntdUI.Column("CompId", Present("رقم الشركة"), AntdUI.ColumnAlign.Left)
                    {
                        Width = "120", MinWidth = "100", ColAlign = current
                    },
                    new AntdUI.Column("CompName", Present("اسم الشركة"), current)
                    {
                        Width = "fill", MinWidth = "180"
                    },
                    new AntdUI.Column("CompPhone", Present("رقم الهاتف"), AntdUI.ColumnAlign.Left)
                    {
                        Width = "180", MinWidth = "160", ColAlign = current
                    },
                    new AntdUI.Column("CompAddress", Present("العنوان"), current)
                    {
                        Width = "240", MinWidth = "200"
                    }
                };
                // In right-to-left presentation the columns are reversed, giving address, phone,
                // name, id, so the id column ends up on the right.
                if (!presentationLeftToRight)
                {
                    var visualOrder = new AntdUI.ColumnCollection();
                    for (int i = columns.Count - 1; i >= 0; i--)
                        visualOrder.Add(columns[i]);
                    columns = visualOrder;
                }
                companyTable.Columns = columns;
                companyTable.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
                companyTable.EmptyText = Present("لا توجد بيانات");
                companyTable.AccessibleName = Present("جدول الشركات المصنعة");
                AntdThemeAdapter.Apply(companyTable);
                return;
            }
            if (CompanyGV == null) return;
            SetHeader(CompanyGV, "CompId", "رقم الشركة");
            SetHeader(CompanyGV, "CompName", "اسم الشركة");
            SetHeader(CompanyGV, "CompPhone", "رقم الهاتف");
            SetHeader(CompanyGV, "CompAddress", "العنوان");
            var alignment = presentationLeftToRight
                ? DataGridViewContentAlignment.MiddleLeft
                : DataGridViewContentAlignment.MiddleRight;
            CompanyGV.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            CompanyGV.ColumnHeadersDefaultCellStyle.Alignment = alignment;
            CompanyGV.ColumnHeadersDefaultCellStyle.SelectionBackColor = UiTheme.Primary;
            CompanyGV.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.White;
            CompanyGV.ScrollBars = ScrollBars.Both;

            // Display order is the position in this array, 0 to 3, for whichever of the four
            // columns the grid has.
            foreach (var column in new[] { "CompId", "CompName", "CompPhone", "CompAddress" })
            {
                if (CompanyGV.Columns.Contains(column))
                    CompanyGV.Columns[column].DisplayIndex = Array.IndexOf(
                        new[] { "CompId", "CompName", "CompPhone", "CompAddress" }, column);
            }
            foreach (DataGridViewColumn column in CompanyGV.Columns)
            {
                column.HeaderCell.Style.Alignment = alignment;
                column.HeaderCell.Style.SelectionBackColor = UiTheme.Primary;
                column.HeaderCell.Style.SelectionForeColor = Color.White;
                column.DefaultCellStyle.Alignment = column.Name == "CompName" || column.Name == "CompAddress"
                    ? alignment
                    : DataGridViewContentAlignment.MiddleCenter;
            }
            SetHeader(CompanyGV, "CompId", "رقم الشركة");
            SetHeader(CompanyGV, "CompName", "اسم الشركة");
            SetHeader(CompanyGV, "CompPhone", "رقم الهاتف");
            SetHeader(CompanyGV, "CompAddress", "العنوان");
        }

        /// <summary>
        /// A column missing from the grid is ignored, so this can run before columns are generated.
        /// </summary>
        private static void ConfigureGridColumn(DataGridView grid, string columnName, float fillWeight, int minimumWidth)
        {
            if (!grid.Columns.Contains(columnName)) return;
            DataGridViewColumn column = grid.Columns[columnName];
            column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            column.FillWeight = fillWeight;
            column.MinimumWidth = minimumWidth;
        }

        /// <summary>
        /// Headers are set through Present; an absent column is skipped.
        /// </summary>
        private void SetHeader(DataGridView grid, string columnName, string header)
        {
            if (grid.Columns.Contains(columnName))
                grid.Columns[columnName].HeaderText = Present(header);
        }

        /// <summary>
        /// Binds two fixed sample records without calling any service.
        /// </summary>
        private void PopulatePreviewGrid()
        {
            BindCompanyRows(new List<ManufacturerRecord>
            {
                new ManufacturerRecord { CompId = "COMP-001", CompName = "الشفاء — Al Shifa", CompPhone = "+967 1 234 567", CompAddress = "صنعاء — شارع الزبيري" },
                new ManufacturerRecord { CompId = "COMP-014", CompName = "Pharma 500 mg", CompPhone = "+967 777 555 444", CompAddress = "عدن — المنصورة" }
            });
        }

        /// <summary>
        /// The table gets an empty DataTable and SelectedIndex 0, which LoadModernSelection reads
        /// as no selection (0 − 1 &lt; 0).
        /// </summary>
        private void ClearCompanyRows()
        {
            companyRows.Clear();
            if (useAntdTable)
            {
                companyTable.DataSource = new DataTable();
                companyTable.SelectedIndex = 0;
                companyTable.NotifyAccessibleRowsChanged();
                return;
            }
            CompanyGV.DataSource = null;
        }

        /// <summary>
        /// companyRows is refilled for both list controls. The DataGridView binds a copy of the
        /// records so DataBoundItem returns them; the table gets a string DataTable in fixed column
        /// order.
        /// </summary>
        private void BindCompanyRows(IReadOnlyList<ManufacturerRecord> rows)
        {
            ClearCompanyRows();
            companyRows.AddRange(rows);
            if (!useAntdTable)
            {
                CompanyGV.AutoGenerateColumns = true;
                CompanyGV.DataSource = new List<ManufacturerRecord>(rows);
                ApplyCompanyGridPresentation(CompanyGV);
                return;
            }

            var table = new DataTable();
            foreach (string column in new[] { "CompId", "CompName", "CompPhone", "CompAddress" })
                table.Columns.Add(column, typeof(string));
            foreach (var row in rows)
                table.Rows.Add(row.CompId, row.CompName, row.CompPhone, row.CompAddress);
            companyTable.DataSource = table;
            ApplyCompanyGridDirection();
            companyTable.NotifyAccessibleRowsChanged();
        }

        /// <summary>
        /// Table selection is one-based: SelectedIndex 1 loads companyRows[0]. Busy states,
        /// out-of-range indexes and a stale list context leave the editor unchanged.
        /// </summary>
        private void LoadModernSelection()
        {
            var index = companyTable.SelectedIndex - 1;
            if (!useAntdTable || loading || saving || index < 0 || index >= companyRows.Count)
                return;
            if (!EnsureListContext())
                return;
            var row = companyRows[index];
            tb1.Text = row.CompId;
            tb2.Text = row.CompName;
            tb3.Text = row.CompPhone;
            tb4.Text = row.CompAddress;
        }

        /// <summary>
        /// Returns id, name, phone and address joined by tabs, or null when busy, when nothing
        /// valid is selected, or when the list context fails.
        /// </summary>
        internal string SelectedCompanyText()
        {
            var table = companyTable as AntdUI.Table;
            int index = useAntdTable ? table.SelectedIndex - 1 : CompanyGV.CurrentRow == null ? -1 : CompanyGV.CurrentRow.Index;
            if (loading || saving || index < 0 || index >= companyRows.Count)
                return null;
            if (!EnsureListContext())
                return null;
            var row = companyRows[index];
            return string.Join("\t", row.CompId, row.CompName, row.CompPhone, row.CompAddress);
        }

        /// <summary>
        /// Ctrl+C is always marked handled, even when nothing is copied; Enter loads the focused
        /// row into the editor for either list control.
        /// </summary>
        private void ModernTableKeyDown(object sender, KeyEventArgs args)
        {
            if (args.Control && args.KeyCode == Keys.C)
            {
                string text = SelectedCompanyText();
                if (text != null) copyRow(text);
                args.Handled = args.SuppressKeyPress = true;
            }
            else if (args.KeyCode == Keys.Enter)
            {
                if (useAntdTable)
                {
                    LoadModernSelection();
                }
                else if (CompanyGV.CurrentCell != null)
                {
                    CompanyGV_CellContentClick(CompanyGV,
                        new DataGridViewCellEventArgs(CompanyGV.CurrentCell.ColumnIndex, CompanyGV.CurrentCell.RowIndex));
                }
                args.Handled = args.SuppressKeyPress = true;
            }
        }

        private void CompanyGV_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            ApplyCompanyGridDirection();
        }

        /// <summary>
        /// Phone cells are painted left-to-right; header cells (row index below 0) and other
        /// columns keep default painting.
        /// </summary>
        private void CompanyGV_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || CompanyGV.Columns[e.ColumnIndex].Name != "CompPhone")
                return;

            DesktopComponents.PaintLeftToRightGridCell(e, CompanyGV.Font);
        }

        /// <summary>
        /// Initial read when the form loads; the handler is removed in preview mode.
        /// </summary>
        private async void Company_Load(object sender, EventArgs e)
        {
            await ReloadGridAsync();
        }

        /// <summary>
        /// Shared by content click, content double-click, cell double-click and Enter; it copies
        /// the bound record into the editor when idle and the list context holds.
        /// </summary>
        private void CompanyGV_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= CompanyGV.Rows.Count || loading || saving || !EnsureListContext()) return;
            ManufacturerRecord manufacturer = CompanyGV.Rows[e.RowIndex].DataBoundItem as ManufacturerRecord;
            if (manufacturer == null) return;

            tb1.Text = manufacturer.CompId;
            tb2.Text = manufacturer.CompName;
            tb3.Text = manufacturer.CompPhone;
            tb4.Text = manufacturer.CompAddress;
        }

        /// <summary>
        /// Copies the editor text as typed, with no trimming or validation.
        /// </summary>
        private ManufacturerRecord ReadEditor()
        {
            return new ManufacturerRecord
            {
                CompId = tb1.Text,
                CompName = tb2.Text,
                CompPhone = tb3.Text,
                CompAddress = tb4.Text
            };
        }

        /// <summary>
        /// Snapshot of the signed-in user and role passed to service calls and used by the session
        /// checks.
        /// </summary>
        private static OperationActor CurrentActor()
        {
            return new OperationActor { UserName = SessionContext.CurrentUser, UserRole = SessionContext.CurrentRole };
        }

        /// <summary>
        /// Clearing the editor also rebinds it to the current session, which is why both the clear
        /// button and the mutations call this after success.
        /// </summary>
        private void ClearFields()
        {
            editorContextIsCurrent = CaptureSessionContext();
            tb1.Clear();
            tb2.Clear();
            tb3.Clear();
            tb4.Clear();
            tb1.Focus();
        }

        /// <summary>
        /// Designer components are disposed only when present; base disposal then handles the form
        /// and its child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style construction of the original fixed layout. Positions, docks, colors and
        /// the font-based scaling set here are largely replaced by the constructor and
        /// ApplyResponsiveLayout, and the Load handler added here is removed in preview mode.
        /// </summary>
        private void InitializeComponent()
        {
            panel1 = new Panel(); label8 = new Label(); label2 = new Label(); label6 = new Label(); label5 = new Label();
            label4 = new Label(); label3 = new Label(); tb1 = new AntdUI.Input(); tb2 = new TextBox();
            tb3 = new AntdUI.Input(); tb4 = new AntdUI.Input(); label7 = new Label(); button4 = new AccessibleAntdButton();
            button3 = new AccessibleAntdButton(); button1 = new AccessibleAntdButton();
            button2 = new AccessibleAntdButton(); panel2 = new Panel(); label9 = new Label();
            button5 = new AccessibleAntdButton(); CompanyGV = new DataGridView(); panel1.SuspendLayout();
            panel2.SuspendLayout(); ((System.ComponentModel.ISupportInitialize)(CompanyGV)).BeginInit(); SuspendLayout();
            // panel1
            panel1.BackColor = Color.FromArgb(33, 105, 92);
            panel1.Controls.Add(label8); panel1.Controls.Add(label2); panel1.Dock = DockStyle.Top;
            panel1.Location = new Point(0, 0); panel1.Name = "panel1"; panel1.Size = new Size(1463, 100);
            panel1.TabIndex = 0;
            // label8 — close
            label8.Anchor = AnchorStyles.Top | AnchorStyles.Right; label8.AutoSize = true;
            label8.Font = AppFonts.Create(19.8F, FontStyle.Bold, GraphicsUnit.Point);
            label8.ForeColor = Color.WhiteSmoke; label8.Location = new Point(1418, 4); label8.Name = "label8";
            label8.Size = new Size(42, 43); label8.TabIndex = 5; label8.Text = "×"; label8.Click += label8_Click;
            // label2 — header title
            label2.Font = AppFonts.Create(12F, FontStyle.Bold, GraphicsUnit.Point);
            label2.ForeColor = Color.WhiteSmoke; label2.Name = "label2";
            label2.AutoSize = false; label2.Location = new Point(240, 50); label2.Size = new Size(980, 28);
            label2.Text = "الشركات المصنعة";
            label2.TextAlign = ContentAlignment.MiddleCenter;
            label2.TabIndex = 4;
            // label6 — رقم الشركة
            label6.Font = AppFonts.Create(10.2F, FontStyle.Bold, GraphicsUnit.Point);
            label6.ForeColor = Color.FromArgb(106, 125, 120); label6.Name = "label6"; label6.AutoSize = false;
            label6.Location = new Point(1010, 118); label6.Size = new Size(420, 22); label6.Text = "رقم الشركة";
            label6.TextAlign = ContentAlignment.MiddleRight; label6.TabIndex = 13;
            // label5 — اسم الشركة
            label5.Font = AppFonts.Create(10.2F, FontStyle.Bold, GraphicsUnit.Point);
            label5.ForeColor = Color.FromArgb(106, 125, 120); label5.Name = "label5"; label5.AutoSize = false;
            label5.Location = new Point(1010, 190); label5.Size = new Size(420, 22); label5.Text = "اسم الشركة";
            label5.TextAlign = ContentAlignment.MiddleRight; label5.TabIndex = 12;
            // label4 — رقم الهاتف
            label4.Font = AppFonts.Create(10.2F, FontStyle.Bold, GraphicsUnit.Point);
            label4.ForeColor = Color.FromArgb(106, 125, 120); label4.Name = "label4"; label4.AutoSize = false;
            label4.Location = new Point(1010, 262); label4.Size = new Size(420, 22); label4.Text = "رقم الهاتف";
            label4.TextAlign = ContentAlignment.MiddleRight; label4.TabIndex = 11;
            // label3 — العنوان
            label3.Font = AppFonts.Create(10.2F, FontStyle.Bold, GraphicsUnit.Point);
            label3.ForeColor = Color.FromArgb(106, 125, 120); label3.Name = "label3"; label3.AutoSize = false;
            label3.Location = new Point(1010, 334); label3.Size = new Size(420, 22); label3.Text = "العنوان";
            label3.TextAlign = ContentAlignment.MiddleRight; label3.TabIndex = 10;
            // tb1
            tb1.BackColor = Color.White; tb1.Cursor = Cursors.IBeam; tb1.Font = AppFonts.Create(9F);
            tb1.Name = "tb1"; tb1.TextAlign = HorizontalAlignment.Center;
            tb1.Location = new Point(1010, 144); tb1.Size = new Size(420, 32);
            tb1.RightToLeft = RightToLeft.Yes;
            tb1.TabIndex = 17;
            // tb2
            tb2.BackColor = Color.White; tb2.Cursor = Cursors.IBeam; tb2.Font = AppFonts.Create(9F);
            tb2.Name = "tb2"; tb2.TextAlign = HorizontalAlignment.Center;
            tb2.Location = new Point(1010, 216); tb2.Size = new Size(420, 32);
            tb2.RightToLeft = RightToLeft.Yes;
            tb2.TabIndex = 16;
            // tb3
            tb3.BackColor = Color.White; tb3.Cursor = Cursors.IBeam; tb3.Font = AppFonts.Create(9F);
            tb3.Name = "tb3"; tb3.TextAlign = HorizontalAlignment.Center;
            tb3.Location = new Point(1010, 288); tb3.Size = new Size(420, 32);
            tb3.RightToLeft = RightToLeft.Yes;
            tb3.TabIndex = 15;
            // tb4
            tb4.BackColor = Color.White; tb4.Cursor = Cursors.IBeam; tb4.Font = AppFonts.Create(9F);
            tb4.Name = "tb4"; tb4.TextAlign = HorizontalAlignment.Center;
            tb4.Location = new Point(1010, 360); tb4.Size = new Size(420, 32);
            tb4.RightToLeft = RightToLeft.Yes;
            tb4.TabIndex = 14;
            // label7 — قائمة الشركات
            label7.Font = AppFonts.Create(16.2F, FontStyle.Bold, GraphicsUnit.Point);
            label7.ForeColor = Color.FromArgb(33, 105, 92); label7.Name = "label7"; label7.AutoSize = false;
            label7.Location = new Point(34, 104); label7.Size = new Size(920, 34); label7.Text = "قائمة الشركات";
            label7.TextAlign = ContentAlignment.MiddleCenter; label7.TabIndex = 19;
            // button4
            button4.Font = AppFonts.Create(10.2F, FontStyle.Bold, GraphicsUnit.Point);
            button4.Name = "button4"; button4.MinimumSize = new Size(104, 0);
            button4.TextAlign = ContentAlignment.MiddleCenter;
            button4.BackColor = Color.FromArgb(33, 105, 92); button4.ForeColor = Color.White;
            button4.Text = "إضافة"; button4.TabIndex = 24; button4.Click += button4_Click;
            // button1
            button1.Font = AppFonts.Create(10.2F, FontStyle.Bold, GraphicsUnit.Point);
            button1.Name = "button1"; button1.MinimumSize = new Size(104, 0);
            button1.TextAlign = ContentAlignment.MiddleCenter;
            button1.BackColor = Color.FromArgb(190, 82, 92); button1.ForeColor = Color.White;
            button1.Text = "حذف"; button1.TabIndex = 22; button1.Click += button1_Click;
            // button3
            button3.Font = AppFonts.Create(10.2F, FontStyle.Bold, GraphicsUnit.Point);
            button3.Name = "button3"; button3.MinimumSize = new Size(104, 0);
            button3.TextAlign = ContentAlignment.MiddleCenter;
            button3.BackColor = Color.FromArgb(33, 105, 92); button3.ForeColor = Color.White;
            button3.Text = "تعديل"; button3.TabIndex = 23; button3.Click += button3_Click;
            // button2
            button2.Font = AppFonts.Create(10.2F, FontStyle.Bold, GraphicsUnit.Point);
            button2.Name = "button2"; button2.MinimumSize = new Size(104, 0);
            button2.TextAlign = ContentAlignment.MiddleCenter;
            button2.BackColor = Color.FromArgb(33, 105, 92); button2.ForeColor = Color.White;
            button2.Text = "رجوع"; button2.TabIndex = 21; button2.Click += button2_Click;
            // panel2
            panel2.BackColor = Color.FromArgb(33, 105, 92); panel2.Controls.Add(label9);
            panel2.Dock = DockStyle.Bottom; panel2.Location = new Point(0, 782); panel2.Name = "panel2";
            panel2.Size = new Size(1463, 32); panel2.TabIndex = 25;
            // label9 — panel status text
            label9.AutoSize = true; label9.Font = AppFonts.Create(10.8F, FontStyle.Bold, GraphicsUnit.Point);
            label9.ForeColor = Color.WhiteSmoke; label9.Location = new Point(636, 4); label9.Name = "label9";
            label9.Size = new Size(158, 25); label9.TabIndex = 6; label9.Text = "";
            // button5
            button5.Font = AppFonts.Create(10.2F, FontStyle.Bold, GraphicsUnit.Point);
            button5.Name = "button5"; button5.MinimumSize = new Size(104, 0);
            button5.TextAlign = ContentAlignment.MiddleCenter;
            button5.BackColor = Color.FromArgb(33, 105, 92); button5.ForeColor = Color.White;
            button5.Text = "مسح"; button5.TabIndex = 32; button5.Click += button5_Click;
            // CompanyGV
            Color company_grid_background = Color.White;
            Color company_grid_header = Color.FromArgb(33, 105, 92);
            Color company_grid_grid = Color.FromArgb(197, 217, 208);
            Color company_grid_selection = Color.FromArgb(212, 235, 224);
            Color company_grid_text = Color.FromArgb(44, 62, 58);
            DataGridViewCellStyle companyGrid_Alternating = new DataGridViewCellStyle();
            companyGrid_Alternating.BackColor = company_grid_background;
            CompanyGV.AlternatingRowsDefaultCellStyle = companyGrid_Alternating;
            DataGridViewCellStyle companyGrid_Columns = new DataGridViewCellStyle();
            companyGrid_Columns.Alignment = DataGridViewContentAlignment.MiddleLeft;
            companyGrid_Columns.BackColor = company_grid_header;
            companyGrid_Columns.Font = AppFonts.Create(10.8F, FontStyle.Regular, GraphicsUnit.Point);
            companyGrid_Columns.ForeColor = Color.White;
            companyGrid_Columns.SelectionBackColor = Color.FromArgb(56, 142, 125);
            companyGrid_Columns.SelectionForeColor = SystemColors.HighlightText;
            companyGrid_Columns.WrapMode = DataGridViewTriState.True;
            CompanyGV.ColumnHeadersDefaultCellStyle = companyGrid_Columns;
            CompanyGV.ColumnHeadersHeight = 30;
            CompanyGV.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            DataGridViewCellStyle companyGrid_Default = new DataGridViewCellStyle();
            companyGrid_Default.Alignment = DataGridViewContentAlignment.MiddleLeft;
            companyGrid_Default.BackColor = company_grid_background;
            companyGrid_Default.Font = AppFonts.Create(10.8F, FontStyle.Regular, GraphicsUnit.Point);
            companyGrid_Default.ForeColor = Color.Black;
            companyGrid_Default.SelectionBackColor = company_grid_selection;
            companyGrid_Default.SelectionForeColor = company_grid_text;
            companyGrid_Default.WrapMode = DataGridViewTriState.False;
            CompanyGV.DefaultCellStyle = companyGrid_Default;
            CompanyGV.GridColor = company_grid_grid;
            CompanyGV.Name = "CompanyGV";
            CompanyGV.RightToLeft = RightToLeft.Yes;
            CompanyGV.Location = new Point(34, 144);
            CompanyGV.Size = new Size(920, 548);
            CompanyGV.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            CompanyGV.RowHeadersVisible = false; CompanyGV.RowHeadersWidth = 51; CompanyGV.RowTemplate.Height = 24;
            CompanyGV.TabIndex = 46;
            CompanyGV.CellContentClick += new DataGridViewCellEventHandler(this.CompanyGV_CellContentClick);
            CompanyGV.CellContentDoubleClick += new DataGridViewCellEventHandler(this.CompanyGV_CellContentClick);
            CompanyGV.CellDoubleClick += new DataGridViewCellEventHandler(this.CompanyGV_CellContentClick);
            // Company
            AutoScaleDimensions = new SizeF(8F, 16F); AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1463, 814); Controls.Add(CompanyGV); Controls.Add(button5);
            Controls.Add(panel2); Controls.Add(button4); Controls.Add(button3); Controls.Add(button1);
            Controls.Add(button2); Controls.Add(label7); Controls.Add(tb1); Controls.Add(tb2);
            Controls.Add(tb3); Controls.Add(tb4); Controls.Add(label6); Controls.Add(label5);
            Controls.Add(label4); Controls.Add(label3); Controls.Add(panel1);
            FormBorderStyle = FormBorderStyle.None; Name = "Manufacturer"; MinimumSize = new Size(980, 660);
            RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; Text = "الشركات المصنعة"; StartPosition = FormStartPosition.CenterScreen;
            Load += Company_Load; panel1.ResumeLayout(false); panel1.PerformLayout(); panel2.ResumeLayout(false);
            panel2.PerformLayout(); ((System.ComponentModel.ISupportInitialize)(CompanyGV)).EndInit(); ResumeLayout(false); PerformLayout();
        }
        #region Designer-visible UI fields

        /// <summary>
        /// Stays null unless assigned elsewhere; Dispose checks for null before using it.
        /// </summary>
        private System.ComponentModel.IContainer components;

        private Panel panel1;

        private Label label2;

        /// <summary>
        /// Close glyph in the header; hidden by the constructor, so Close is reached through the
        /// back button.
        /// </summary>
        private Label label8;

        private Label label6;

        private Label label5;

        private Label label4;

        private Label label3;

        private AntdUI.Input tb1;

        /// <summary>
        /// A native TextBox, unlike the other AntdUI inputs; it is shown inside nameFrame and made
        /// read-only rather than disabled when editing is blocked.
        /// </summary>
        private TextBox tb2;

        private AntdUI.Input tb3;

        private AntdUI.Input tb4;

        private Label label7;

        private AntdUI.Button button4;

        private AntdUI.Button button3;

        private AntdUI.Button button1;

        private AntdUI.Button button2;

        /// <summary>
        /// Designer footer bar; hidden by ApplyResponsiveLayout in favor of actionBar.
        /// </summary>
        private Panel panel2;

        private Label label9;

        private AntdUI.Button button5;

        /// <summary>
        /// Used only when useAntdTable is false; otherwise it stays hidden and keeps only the
        /// direction and handler setup.
        /// </summary>
        private DataGridView CompanyGV;

        #endregion
    }
}
