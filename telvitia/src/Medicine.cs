/*
 * A medicine directory screen: a grid of saved medicines next to an editor card used to add,
 * update or delete entries and to generate barcodes, all through an IMedicineService. The
 * constructor takes the designer's controls and moves them into a scrolling content host, a
 * bordered editor card and a footer action bar, and LayoutResponsiveScreen recomputes their bounds
 * on resize, on show and after status messages. Every read and write first captures a
 * session-context predicate and checks it again after each await. When the user, role, employee,
 * connection profile or medicine permission has changed, InvalidateCachedContext empties the grid
 * and the editor. The shared loading, saving and generatingBarcode flags block overlapping
 * operations and drive ApplyBusyState, and a baseline string of the editor fields detects unsaved
 * edits before the form closes.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;
using Button = AntdUI.Button;
using Label = System.Windows.Forms.Label;
using Panel = AntdUI.Panel;

namespace telvitia
{
    public partial class Medicine : Form
    {
        /// <summary>
        /// Sits on the 80 px title strip beside unitsButton; LayoutResponsiveScreen sets its bounds
        /// and its visibility from the active-ingredient permission.
        /// </summary>
        private readonly Button activeIngredientsButton = new AccessibleAntdButton {
            Name = "activeIngredientsButton",
            Width = 170,
            Height = 44,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            AccessibleName = "إدارة المواد الفعالة",
            AccessibleDescription = "يفتح إدارة المواد الفعالة والربط اليدوي للأصناف."
        };
        /// <summary>
        /// Opens the unit and price catalog for the grid row that is currently selected, never for
        /// the editor contents; ApplyBusyState enables it only when a data-bound MedicineRecord row
        /// is current.
        /// </summary>
        private readonly Button unitsButton = DesktopComponents.Action(
            "medicineUnitsButton",
            "الوحدات والأسعار",
            AppIcon.Settings,
            false);
        /// <summary>
        /// Short hint text placed by ScreenChrome.Apply in the title strip; its wording is switched
        /// by ApplyPresentation.
        /// </summary>
        private readonly Label unitsPricingHint = new Label {
            Name = "medicineUnitsPricingHint",
            AutoSize = false,
            AutoEllipsis = true
        };
        /// <summary>
        /// Either the injected service or the application default. When useDefaultService is true,
        /// each operation asks ApplicationServices.CreateMedicineSession for a fresh service
        /// instead of reusing this one.
        /// </summary>
        private readonly IMedicineService Service;
        private readonly bool useDefaultService;
        /// <summary>
        /// Receives the tab-separated row built by SelectedMedicineText when Ctrl+C is pressed in
        /// the grid; by default it writes to the clipboard.
        /// </summary>
        private readonly System.Action<string> copyRow;
        /// <summary>
        /// Set only after a successful read into MedicineGV. Null means the grid holds no data
        /// bound to a valid session, so EnsureListContext fails and row selection, copying and the
        /// units button are refused.
        /// </summary>
        private System.Func<bool> listContextIsCurrent;
        /// <summary>
        /// Captured in the constructor, in ClearFields and after a successful reload. Editor
        /// actions and the enabled state of every editing control depend on it returning true.
        /// </summary>
        private System.Func<bool> editorContextIsCurrent;
        /// <summary>
        /// Re-entrancy guard: InvalidateCachedContext calls ClearFields, SetDirectoryStatus and
        /// ApplyBusyState, and these must not start a second invalidation while the first is
        /// running.
        /// </summary>
        private bool invalidatingContext;
        private readonly System.Func<bool> confirmDelete;
        private readonly System.Func<bool> confirmDiscardUnsaved;
        /// <summary>
        /// Snapshot of ReadEditorStateKey taken at the last reset; HasUnsavedEditorEdits compares
        /// the live key against it.
        /// </summary>
        private string editorBaseline;
        /// <summary>
        /// Cancels the directory read that is in flight. CancelDirectoryRead clears the field
        /// before cancelling, so a later call cannot cancel the same source twice.
        /// </summary>
        private System.Threading.CancellationTokenSource readCancellation;
        /// <summary>
        /// Incremented for each reload and on every session change. A read that finishes under an
        /// older version discards its results and leaves the loading flag to the newer read.
        /// </summary>
        private long readVersion;
        private bool loading;
        private bool saving;
        private bool generatingBarcode;
        private System.Threading.CancellationTokenSource barcodeCancellation;
        private readonly Button refreshButton = DesktopComponents.Action(
            "refreshMedicines",
            "تحديث",
            AppIcon.Refresh);
        /// <summary>
        /// contentHost, actionBar and nameFrame are created in ApplyResponsiveLayout, and
        /// companyLabel and companyDropdownButton in ConfigureAntdEditorFields; ApplyPresentation
        /// dereferences them, so both of those methods must run before it.
        /// </summary>
        private Panel contentHost;
        private System.Windows.Forms.Panel actionBar;
        private Panel editorCard;
        private Panel nameFrame;
        private Label companyLabel;
        private Panel companyFrame;
        private Button companyDropdownButton;
        /// <summary>
        /// Preview mode shows sample data, skips the Load read and keeps the save and delete
        /// actions disabled.
        /// </summary>
        private readonly bool previewMode;
        /// <summary>
        /// True renders the English left-to-right presentation; false keeps the Arabic
        /// right-to-left layout and text.
        /// </summary>
        private readonly bool presentationLeftToRight;
        /// <summary>
        /// Uses the UI language that is active when the form is created.
        /// </summary>
        public Medicine() : this(false, UiLanguageCatalog.IsEnglishActive)
        {
        }

        internal Medicine(bool previewMode)
            : this(previewMode, UiLanguageCatalog.IsEnglishActive)
        {
        }

        /// <summary>
        /// Full constructor; the optional delegates and service let callers replace the dialogs,
        /// the clipboard and the data service.
        /// </summary>
        internal Medicine(
            bool previewMode,
            bool presentationLeftToRight,
            IMedicineService service = null,
            Func<bool> confirmDelete = null,
            Action<string> copyRow = null,
            Func<bool> confirmDiscardUnsaved = null)
        {
            Service = service ?? ApplicationServices.Medicines;
            // Remembered so that each operation can decide between a per-operation session service
            // and the injected instance.
            useDefaultService = service == null;
            this.copyRow = copyRow ?? (text => Clipboard.SetText(text));
            // Captured before any control exists, so ApplyBusyState already has an editor context
            // to test on its first call.
            this.editorContextIsCurrent = CaptureSessionContext();
            this.previewMode = previewMode;
            this.presentationLeftToRight = presentationLeftToRight;
            this.confirmDiscardUnsaved = confirmDiscardUnsaved;
            // The default prompt reads MedicineTb.Text when the delete runs, not at construction,
            // so it names the medicine currently in the editor.
            this.confirmDelete = confirmDelete ?? (() => AppNotifications.Show(
                this,
                UiLanguageCatalog.Format(presentationLeftToRight, "هل تريد حذف الدواء «{0}»؟", MedicineTb.Text),
                Present("تأكيد الحذف"),
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) == DialogResult.Yes);
            InitializeComponent();
            // Overrides the designer's font-based scaling with DPI scaling at a 96 DPI baseline
            // once InitializeComponent has placed every control.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            // The Tag is assigned before UiTheme.Apply runs below, which reads it from the grid.
            MedicineGV.Tag = UiTheme.PreserveLocalizedCustomGridColumns;
            MedicineGV.DataBindingComplete += MedicineGV_DataBindingComplete;
            // Disables the grid's built-in copy so that Ctrl+C goes through MedicineGridKeyDown,
            // which formats the row with invariant culture.
            MedicineGV.ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable;
            MedicineGV.KeyDown += MedicineGridKeyDown;
            // Closes the company list again when the cached list context is stale. While no read
            // has succeeded yet (listContextIsCurrent is null) the list may still open.
            SelectCompany.DropDown += (_, __) => {
                if (listContextIsCurrent != null && !EnsureListContext()) {
                    SelectCompany.DroppedDown = false;
                }
            };
            // In preview mode the Load handler is removed so that no service read happens.
            if (previewMode)
                Load -= Medicine_Load;
            // Medicines is an in-shell business management screen. Retain the
            // shared 80 px title bar and remove the old independent window rim.
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            label8.Visible = false;
            // Preserve the shared title area without showing the obsolete
            // framework title below the shell action.
            label1.Visible = false;
            label2.Text = Present("الأدوية");
            label2.Font = AppFonts.Create(18F, FontStyle.Bold);
            this.MinimumSize = new System.Drawing.Size(760, 600);
            UiTheme.Apply(this);
            // Must come before ApplyResponsiveLayout, which places companyLabel, companyFrame and
            // companyDropdownButton; those are created here.
            ConfigureAntdEditorFields();
            activeIngredientsButton.Text = Present("المواد الفعالة");
            // Ignored in preview and while any operation runs; the dialog is modal and is disposed
            // when it closes.
            activeIngredientsButton.Click += (_, __) => {
                if (previewMode || loading || saving || generatingBarcode) return;
                if (!PermissionService.EnsureAllowed(AppOperation.ManageActiveIngredients, this)) return;
                using (var editor = new ActiveIngredientManagementForm(false)) editor.ShowDialog(this);
            };
            panel1.Controls.Add(activeIngredientsButton);
            panel1.Controls.Add(unitsButton);
            DesktopComponents.StyleOutlinedFooterAction(unitsButton);
            panel1.Controls.Add(unitsPricingHint);
            unitsPricingHint.Font = AppFonts.Create(9F);
            unitsPricingHint.ForeColor = UiTheme.MutedText;
            unitsButton.Click += (_, __) => {
                // Besides the busy flags, it needs a current list context and the medicine
                // permission, so rows left over from an earlier session cannot be opened.
                if (previewMode || loading || saving || generatingBarcode || !EnsureListContext() || !PermissionService.CanOpen(AppPermission.ManageMedicines)) return;
                // Only a saved, data-bound record qualifies; a name that was typed but never saved
                // produces a status hint instead.
                if (!(MedicineGV.CurrentRow?.DataBoundItem is MedicineRecord medicine)) {
                    SetDirectoryStatus("اختر صنفًا محفوظًا من القائمة أولًا.");
                    return;
                }

                // The editor receives only the medicine name taken from the selected row. An OK
                // result reports success but does not reload the grid.
                using (var editor = new MedicineUnitCatalogEditor(medicine.MedName, presentationLeftToRight, false)) {
                    if (editor.ShowDialog(this) == DialogResult.OK)
                        SetDirectoryStatus("تم حفظ وحدات الصنف وأسعاره؛ الفواتير السابقة تحتفظ بوحداتها وأسعارها الأصلية.", true);
                }
            };
            // Selection decides whether the units button is enabled, so busy state is recomputed
            // on every selection change.
            MedicineGV.SelectionChanged += (_, __) => ApplyBusyState();
            DesktopComponents.StyleOutlinedFooterAction(activeIngredientsButton);
            // The order matters: the layout builds the host panels, the presentation then labels
            // them, and the final layout pass uses the translated caption heights.
            ApplyResponsiveLayout();
            ApplyPresentation();
            LayoutResponsiveScreen();
            // A refresh is ignored during a save; ReloadDirectoryAsync itself cancels any earlier
            // read before it starts a new one.
            refreshButton.Click += async (_, __) => {
                if (!saving) await ReloadDirectoryAsync();
            };
            // Closing is refused while a save is in flight, and otherwise it is refused if the
            // user declines to discard unsaved edits.
            FormClosing += (_, args) => {
                if (saving) {
                    args.Cancel = true;
                }
                if (!args.Cancel && !ConfirmDiscardUnsavedEdits()) {
                    args.Cancel = true;
                }
            };
            // Both the Closed and Disposed events cancel outstanding reads, so late completions
            // find their tokens cancelled.
            FormClosed += (_, __) => { CancelDirectoryRead(); CancelBarcodeRead(); };
            Disposed += (_, __) => { CancelDirectoryRead(); CancelBarcodeRead(); };
            // Held in the closure so the handler reacts only once to each session revision change.
            long notifiedSessionRevision = SessionContext.CurrentSessionRevision;
            UiSessionSubscription.Attach(
                this,
                () => {
                    // Preview forms ignore session changes, and repeated notifications for the
                    // same revision are skipped.
                    if (previewMode || notifiedSessionRevision == SessionContext.CurrentSessionRevision)
                        return;
                    notifiedSessionRevision = SessionContext.CurrentSessionRevision;
                    CancelDirectoryRead();
                    CancelBarcodeRead();
                    // Bumping readVersion makes the in-flight read's finally block skip its own
                    // reset, so loading is cleared here instead.
                    readVersion++;
                    loading = false;
                    InvalidateCachedContext();
                });
            // Sample rows are bound last, after presentation and layout have been applied.
            if (previewMode)
                PopulatePreviewData();
            ApplyBusyState();
            // The baseline is taken after initialization, so the starting values do not count as
            // edits.
            ResetEditorBaseline();
        }

        private string Present(string arabicText)
        {
            // Arabic text is the key; English presentation looks up its translation, and Arabic
            // presentation returns the key unchanged.
            return presentationLeftToRight ? UiLanguageCatalog.Translate(arabicText) : arabicText;
        }

        /// <summary>
        /// Sets every caption, action and accessible name for the chosen language, then re-applies
        /// direction and alignment on top of the shared UiDirection pass.
        /// </summary>
        private void ApplyPresentation()
        {
            Text = Present("الأدوية");
            label2.Text = Present("الأدوية");
            label7.Text = Present("قائمة الأدوية");
            label6.Text = Present("اسم الدواء"); label5.Text = Present("سعر الشراء"); label4.Text = Present("سعر البيع"); label3.Text = Present("الكمية"); label10.Text = Present("الباركود"); companyLabel.Text = Present("الشركة المصنعة"); label11.Text = Present("تاريخ الإنتاج"); label12.Text = Present("تاريخ الانتهاء");
            ConfigureMedicineAction(button4, "إضافة", "إضافة دواء", AppIcon.Add);
            ConfigureMedicineAction(button3, "تعديل", "تعديل دواء", AppIcon.Settings);
            ConfigureMedicineAction(button1, "حذف", "حذف دواء", AppIcon.Delete);
            ConfigureMedicineAction(button5, "مسح", "مسح حقول الدواء", AppIcon.Refresh);
            ConfigureMedicineAction(refreshButton, "تحديث", "تحديث قائمة الأدوية", AppIcon.Refresh);
            ConfigureMedicineAction(button2, "رجوع", "إغلاق شاشة الأدوية", AppIcon.Back);
            ConfigureMedicineAction(btnGenerateBarcode, "توليد", "توليد باركود", AppIcon.Refresh);
            ConfigureMedicineAction(activeIngredientsButton, "المواد الفعالة", "إدارة المواد الفعالة", AppIcon.Medicine);
            // Set from literal pairs rather than through Present.
            unitsButton.Text = presentationLeftToRight ? "Units & prices" : "الوحدات والأسعار";
            unitsButton.AccessibleName = presentationLeftToRight ? "Edit selected medicine units and prices" : "تحرير وحدات وأسعار الصنف المحدد";
            unitsPricingHint.Text = presentationLeftToRight
                ? "Edit package prices through Units & prices."
                : "عدّل أسعار العبوات من «الوحدات والأسعار».";
            unitsPricingHint.ForeColor = UiTheme.MutedText;
            // Runs before the per-control direction settings below so that those overrides win.
            UiDirection.Apply(this, presentationLeftToRight);
            foreach (Label label in new[] { label2, label7, label6, label5, label4, label3, label10, companyLabel, label11, label12 })
                label.TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            // The name field follows the presentation language, while the numeric and barcode
            // inputs stay left-to-right as set in ConfigureAntdEditorFields.
            MedicineTb.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            MedicineTb.TextAlign = presentationLeftToRight
                ? HorizontalAlignment.Left
                : HorizontalAlignment.Right;
            SelectCompany.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            companyDropdownButton.AccessibleName = Present("فتح قائمة الشركات المصنعة");
            BarcodeTb.AccessibleDescription = Present("يمكن إدخال الباركود يدويًا أو توليده من اسم الدواء.");
            contentHost.AccessibleName = Present("قائمة الأدوية ومحرر بيانات الدواء");
            actionBar.AccessibleName = Present("إجراءات الأدوية");
            ApplyMedicineGridPresentation();
            panel1.BackColor = UiTheme.Background;
            label2.BackColor = UiTheme.Background;
            label2.ForeColor = UiTheme.Text;
            UiTheme.ApplyStatusStripPresentation(this, presentationLeftToRight);
            // Only the add, update, delete and active-ingredient actions are disabled; clear and
            // close keep working in preview.
            if (previewMode) {
                // Preview is read-only and must not suggest that data can be saved.
                activeIngredientsButton.Enabled = button1.Enabled = button3.Enabled = button4.Enabled = false;
                button1.AccessibleDescription = button3.AccessibleDescription = button4.AccessibleDescription = Present("معاينة فقط؛ لا تُحفظ بيانات أدوية.");
            }
        }

        /// <summary>
        /// Applies the translated text and accessible name plus an 18 px outlined icon. The icon is
        /// mirrored for Arabic and sits on the leading side in each direction.
        /// </summary>
        private void ConfigureMedicineAction(
            Button button,
            string text,
            string accessibleName,
            AppIcon icon)
        {
            button.Text = Present(text);
            button.AccessibleName = Present(accessibleName);
            button.IconSvg = OutlinedIcons.Svg(icon, !presentationLeftToRight);
            button.IconSize = new System.Drawing.Size(18, 18);
            button.IconPosition = presentationLeftToRight ? TAlignMini.Left : TAlignMini.Right;
        }

        /// <summary>
        /// Styles the editor inputs and builds the company frame, label and dropdown button that
        /// ApplyResponsiveLayout places later.
        /// </summary>
        private void ConfigureAntdEditorFields()
        {
            MedicineTb.AccessibleName = Present("اسم الدواء");
            MedicineTb.AccessibleRole = AccessibleRole.Text;
            MedicineTb.RightToLeft = presentationLeftToRight
                ? RightToLeft.No
                : RightToLeft.Yes;
            MedicineTb.TextAlign = presentationLeftToRight
                ? HorizontalAlignment.Left
                : HorizontalAlignment.Right;
            MedicineTb.Font = AppFonts.Create(10F);
            MedicineTb.BorderStyle = BorderStyle.FixedSingle;
            MedicineTb.BackColor = UiTheme.Surface;
            MedicineTb.ForeColor = UiTheme.Text;
            // Numeric and barcode fields stay left-to-right, independent of the
            // visible Arabic/English language switch.
            ConfigureMedicineInput(
                BpriceTb,
                "سعر الشراء",
                RightToLeft.No,
                HorizontalAlignment.Left);
            ConfigureMedicineInput(
                SpriceTb,
                "سعر البيع",
                RightToLeft.No,
                HorizontalAlignment.Left);
            ConfigureMedicineInput(
                QtTb,
                "الكمية",
                RightToLeft.No,
                HorizontalAlignment.Left);
            ConfigureMedicineInput(
                BarcodeTb,
                "الباركود",
                RightToLeft.No,
                HorizontalAlignment.Left);
            // The descriptions state the same limits that ParseInteger enforces: prices above
            // zero, quantity zero or above.
            BpriceTb.AccessibleDescription = Present("عدد صحيح أكبر من صفر بالأرقام العربية أو الإنجليزية، مثال 100.");
            SpriceTb.AccessibleDescription = Present("عدد صحيح أكبر من صفر بالأرقام العربية أو الإنجليزية، مثال 100.");
            QtTb.AccessibleDescription = Present("عدد صحيح غير سالب بالأرقام العربية أو الإنجليزية، مثال 5.");
            // ApplyPresentation later sets this description again through Present.
            BarcodeTb.AccessibleDescription = UiLanguageCatalog.GetDisplayText("يمكن إدخال الباركود يدويًا أو توليده من اسم الدواء.");
            SelectCompany.AccessibleName = Present("الشركة المصنعة");
            SelectCompany.AccessibleRole = AccessibleRole.ComboBox;
            // The DropDown style allows free text, and ReadEditor takes the trimmed Text, so a
            // company name that is not in the loaded list can be typed.
            SelectCompany.DropDownStyle = ComboBoxStyle.DropDown;
            SelectCompany.IntegralHeight = false;
            // With IntegralHeight off, the open list keeps a fixed 280 px height instead of
            // snapping to whole items.
            SelectCompany.DropDownHeight = 280;
            SelectCompany.RightToLeft = presentationLeftToRight
                ? RightToLeft.No
                : RightToLeft.Yes;
            SelectCompany.Font = AppFonts.Create(10F);
            UiTheme.ApplyComboBoxQuality(SelectCompany);
            // A separate AntdUI Panel provides the focus/hover frame. The
            // WinForms ComboBox remains native so its list cannot paint outside
            // a rounded decorative surface.
            companyLabel = new Label {
                Name = "medicineCompanyLabel",
                Text = Present("الشركة المصنعة"),
                AutoSize = false,
                Font = AppFonts.Create(10F, FontStyle.Bold),
                ForeColor = UiTheme.MutedText
            };
            // Decorative 8 px rounded border drawn behind the native combo; ApplyResponsiveLayout
            // sends it to the back and LayoutEditor sizes it 2 px larger on each side.
            companyFrame = new Panel {
                Name = "medicineCompanyFrame",
                Back = UiTheme.Surface,
                BackColor = UiTheme.Surface,
                BorderColor = UiTheme.Border,
                BorderWidth = 1,
                Radius = 8
            };
            // TabStop is false so keyboard focus moves straight to the combo, which opens its own
            // list.
            companyDropdownButton = new AccessibleAntdButton {
                Name = "medicineCompanyDropdown",
                Text = "",
                IconSvg = OutlinedIcons.Down(),
                IconSize = new Size(16, 16),
                AccessibleName = Present("فتح قائمة الشركات المصنعة"),
                AccessibleRole = AccessibleRole.PushButton,
                TabStop = false,
                BackColor = UiTheme.Surface,
                DefaultBack = UiTheme.Surface,
                ForeColor = UiTheme.MutedText,
                BorderWidth = 0,
                Font = AppFonts.Create(10F)
            };
            // Uses the same stale-list guard as the combo's DropDown handler, and also stops
            // during loading, saving or when the combo is disabled.
            companyDropdownButton.Click += (_, __) => {
                if (loading ||
                    saving ||
                    !SelectCompany.Enabled ||
                    listContextIsCurrent != null && !EnsureListContext())
                    return;
                SelectCompany.Focus();
                SelectCompany.DroppedDown = true;
            };
            AntdThemeAdapter.Apply(ProdDate);
            AntdThemeAdapter.Apply(ExpDate);
        }

        /// <summary>
        /// Forces a 44 px height to match the field row height used by SetEditorField.
        /// </summary>
        private void ConfigureMedicineInput(
            Input input,
            string label,
            RightToLeft direction,
            HorizontalAlignment alignment)
        {
            input.AccessibleName = Present(label);
            input.AccessibleRole = AccessibleRole.Text;
            input.RightToLeft = direction;
            input.TextAlign = alignment;
            input.Font = AppFonts.Create(10F);
            // Only the height is changed; the width is replaced later by SetEditorField.
            input.Size = new Size(input.Width, 44);
            AntdThemeAdapter.Apply(input);
        }

        /// <summary>
        /// Replaces the designer's docked layout: docking is removed, the footer panel is hidden,
        /// and the controls are re-parented into a scrolling host, an editor card and an action
        /// bar.
        /// </summary>
        private void ApplyResponsiveLayout()
        {
            AutoScroll = false;
            MinimumSize = new Size(760, 600);
            UiTheme.RemoveStatusStrip(this);
            panel1.Dock = DockStyle.None;
            panel2.Dock = DockStyle.None;
            panel2.Visible = false;

            // The host scrolls so that the editor card stays reachable when the narrow stacked
            // layout is taller than the window.
            contentHost = new Panel {
                Name = "medicineContentHost",
                AutoScroll = true,
                Back = UiTheme.Background,
                BackColor = UiTheme.Background,
                Shadow = 0,
                Radius = 0
            };
            actionBar = new System.Windows.Forms.Panel { Name = "medicineActionBar", BackColor = UiTheme.Background };

            // Adding a control to a new parent removes it from its old one, so after the editor
            // card loop below only label7 and MedicineGV stay direct children of contentHost.
            foreach (Control control in new Control[] {
                label7, MedicineGV,
                label6, MedicineTb, label5, BpriceTb, label4, SpriceTb,
                label3, QtTb, label10, btnGenerateBarcode, BarcodeTb,
                companyLabel, companyFrame, SelectCompany, companyDropdownButton,
                label11, ProdDate, label12, ExpDate }) {
                contentHost.Controls.Add(control);
            }

            // Bordered editor card: the editor fields live here, including the
            // AntdUI company decoration and flyout button.
            editorCard = DesktopComponents.Card("medicineEditorCard");
            // Medicine name is the first field under its label; host it in an
            // AntdUI frame and keep a borderless WinForms textbox inside.
            WinFormsShapeAdapter.RemoveInputShape(MedicineTb);
            // From here on the frame, not MedicineTb, is what gets laid out and enabled.
            nameFrame = DesktopComponents.NativeTextFrame(MedicineTb, "medicineNameFrame");
            foreach (Control control in new Control[] {
                label6, nameFrame, label5,
                BpriceTb, label4, SpriceTb, label3, QtTb, label10, btnGenerateBarcode,
                BarcodeTb, companyLabel, companyFrame, SelectCompany,
                companyDropdownButton, label11, ProdDate, label12, ExpDate }) {
                editorCard.Controls.Add(control);
            }
            contentHost.Controls.Add(editorCard);
            companyFrame.SendToBack();
            DesktopComponents.StyleOutlinedFooterAction(btnGenerateBarcode);

            // Only the delete button passes true to the footer styling.
            foreach (Button button in new[] { button4, button3, button1, button5, refreshButton, button2 }) {
                actionBar.Controls.Add(button);
                DesktopComponents.StyleOutlinedFooterAction(button, button == button1);
            }

            Controls.Add(contentHost);
            Controls.Add(actionBar);
            // WinForms rectangular surfaces sit below AntdUI visuals; the
            // combo itself is native and remains above the surface.
            companyFrame.SendToBack();
            // The native combo and its dropdown button are raised above the frame so that the
            // frame does not cover them.
            SelectCompany.BringToFront();
            companyDropdownButton.BringToFront();
            // Resize, ClientSizeChanged and Shown all rerun the same layout pass.
            Resize += Medicine_Resize;
            ClientSizeChanged += Medicine_Resize;
            Shown += Medicine_Shown;
            LayoutResponsiveScreen();
        }

        private void Medicine_Resize(object sender, EventArgs e)
        {
            LayoutResponsiveScreen();
        }

        private void Medicine_Shown(object sender, EventArgs e)
        {
            LayoutResponsiveScreen();
        }

        /// <summary>
        /// Lets other code request the layout pass without raising a resize.
        /// </summary>
        internal void RefreshResponsiveLayout()
        {
            LayoutResponsiveScreen();
        }

        /// <summary>
        /// Positions the title strip, action bar, content host, grid and editor card from the
        /// current client size, switching to a stacked single column when the host is narrower than
        /// 1180 px.
        /// </summary>
        private void LayoutResponsiveScreen()
        {
            // Skips zero-sized clients, for example while minimized, and calls that arrive before
            // ApplyResponsiveLayout has created contentHost, such as early status updates.
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0 || contentHost == null) return;
            SuspendLayout();
            try {
            panel1.SetBounds(0, 0, ClientSize.Width, 80);
            // The status strip is found by control name; when none exists the content reaches the
            // client bottom.
            int statusHeight = this.Controls["__UiStatusStrip"]?.Height ?? 0;
            int contentBottom = ClientSize.Height - statusHeight;
            // The 70 px action bar sits above the status strip but never above the title strip.
            // Example: client height 600 with no strip gives an action bar top of 530.
            actionBar.SetBounds(0, Math.Max(panel1.Bottom, contentBottom - 70), ClientSize.Width, 70);
            // The host fills the space between the title strip and the action bar and is never
            // shorter than 120 px; with the example above it spans 80 to 530.
            contentHost.SetBounds(0, panel1.Bottom, ClientSize.Width, Math.Max(120, actionBar.Top - panel1.Bottom));

            // Active ingredients sits on the full-width title strip; keep a
            // fixed inset from the content edge.
            activeIngredientsButton.Visible = PermissionService.CanExecute(AppOperation.ManageActiveIngredients);
            // English places the 170 px button 24 px from the right edge (hence 194), never closer
            // than 24 to the left. Arabic pins it at 24. Example: a strip 1200 px wide in English
            // gives x = 1006.
            int activeX = presentationLeftToRight ? Math.Max(24, panel1.Width - 194) : 24;
            activeIngredientsButton.SetBounds(activeX, 19, 170, 44);
            unitsButton.Visible = previewMode || PermissionService.CanOpen(AppPermission.ManageMedicines);
            // The 140 px units button goes 152 px before it in English (140 plus a 12 px gap) and
            // 182 px after it in Arabic (170 plus 12).
            unitsButton.SetBounds(presentationLeftToRight ? activeX - 152 : activeX + 182, 19, 140, 44);

            ScreenChrome.Apply(this, panel1, label2, unitsPricingHint, 370, false, AppIcon.Medicine);

            int width = contentHost.ClientSize.Width;
            bool narrow = width < 1180;
            int margin = width < 1180 ? 18 : 34;
            int gap = 28;
            // Wide layouts use a third of the width clamped to 320..420. Example: width 1400 gives
            // margin 34 and editor width 420; width 900 is narrow, giving margin 18 and an editor
            // as wide as the host minus margins, 864.
            int editorWidth = narrow ? Math.Max(320, width - margin * 2) : Math.Min(420, Math.Max(320, width / 3));
            // Side by side, Arabic puts the editor at the right and English at the left. Example,
            // width 1400: Arabic editorX = 1400 - 34 - 420 = 946, English editorX = 34.
            int editorX = (narrow || presentationLeftToRight) ? margin : width - margin - editorWidth;
            int listX = (narrow || !presentationLeftToRight) ? margin : editorX + editorWidth + gap;
            // Example, width 1400: 1400 - 68 - 420 - 28 = 884. English starts the list at 34 + 420
            // + 28 = 482, so it ends 34 px from the edge.
            int listWidth = narrow ? Math.Max(360, width - margin * 2) : Math.Max(360, width - margin * 2 - editorWidth - gap);
            MedicineGV.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            MedicineGV.Dock = DockStyle.None;
            // Narrow layouts give the grid a third of the host height clamped to 190..250. Wide
            // layouts fill the height minus 66 (the 54 px top offset plus 12), with at least 220.
            int listHeight = narrow ? Math.Max(190, Math.Min(250, contentHost.ClientSize.Height / 3)) : Math.Max(220, contentHost.ClientSize.Height - 66);
            label7.SetBounds(listX, 12, listWidth, 34);
            MedicineGV.SetBounds(listX, 54, listWidth, listHeight);

            // In the narrow layout the editor goes 18 px below the grid; in the wide layout it
            // aligns near the top.
            int editorY = narrow ? MedicineGV.Bottom + 18 : 16;
            // The 760 px height is provisional; LayoutEditor returns the real content height,
            // which replaces it.
            editorCard.SetBounds(editorX, editorY, editorWidth, 760);
            editorCard.Height = LayoutEditor(16, 16, editorWidth - 32);
            LayoutFooterActions();
            // The first grid layout can occur while AntdUI still measures its
            // decorative editor card; reapply after the final host bounds land.
            ApplyMedicineGridPresentation();
            } finally {
                    // Preserve the medicine editor workspace's two-panel
                    // structure while honoring the presentation language.
                    UiDirection.Apply(this, presentationLeftToRight);
                    // Runs even if a layout step throws, so theming and ResumeLayout always pair
                    // with the SuspendLayout above.
                    AntdThemeAdapter.Apply(editorCard);
                    DesktopComponents.StyleNativeTextFrame(nameFrame, MedicineTb);
                    // Captions inside the card take the surface color so they blend with the card
                    // background.
                    foreach (Label label in new[] { label6, label5, label4, label3, label10, companyLabel, label11, label12 }) {
                        label.BackColor = UiTheme.Surface;
                        label.ForeColor = UiTheme.MutedText;
                    }
                    ResumeLayout(false);
                    ApplyMedicineGridPresentation();
            }
        }

        /// <summary>
        /// Stacks the editor fields from the given y and returns the total height used. Each
        /// SetEditorField call advances y by its caption height plus 56.
        /// </summary>
        private int LayoutEditor(int x, int y, int width)
        {
            y += SetEditorField(label6, nameFrame, x, y, width);
            y += SetEditorField(label5, BpriceTb, x, y, width);
            y += SetEditorField(label4, SpriceTb, x, y, width);
            y += SetEditorField(label3, QtTb, x, y, width);
            int barcodeLabelHeight = CaptionHeight(label10, width);
            label10.SetBounds(x, y, width, barcodeLabelHeight);
            // Mirror the barcode row in Arabic: input first (right), Generate
            // at the caption end (left). English keeps the input at left.
            int buttonWidth = Math.Min(104, Math.Max(82, width / 4));
            // English puts the input at the left edge and the button at the right end; Arabic puts
            // the button first at x and shifts the input past it plus a 10 px gap.
            int inputX = presentationLeftToRight ? x : x + buttonWidth + 10;
            int buttonX = presentationLeftToRight ? x + width - buttonWidth : x;
            btnGenerateBarcode.SetBounds(buttonX, y + barcodeLabelHeight + 4, buttonWidth, 44);
            BarcodeTb.SetBounds(inputX, y + barcodeLabelHeight + 4, width - buttonWidth - 10, 44);
            DesktopComponents.StyleOutlinedFooterAction(btnGenerateBarcode);
            // The 56 covers the 4 px gap, the 44 px row and 8 px of spacing, the same step as
            // SetEditorField.
            y += barcodeLabelHeight + 56;
            // Inset the field so it remains inside the AntdUI frame while the
            // native ComboBox chrome still paints one border.
            y += SetEditorField(companyLabel, SelectCompany, x + 2, y, width - 4);
            // The frame extends 2 px beyond the inset combo on every side so its rounded border
            // surrounds the native control.
            companyFrame.SetBounds(x, SelectCompany.Top - 2, width, SelectCompany.Height + 4);
            // The 38 px button covers the combo's arrow end: at the right in English, at the left
            // in Arabic.
            companyDropdownButton.SetBounds(
                presentationLeftToRight ? SelectCompany.Right - 38 : SelectCompany.Left,
                SelectCompany.Top,
                38,
                SelectCompany.Height);
            y += SetEditorField(label11, ProdDate, x, y, width);
            y += SetEditorField(label12, ExpDate, x, y, width);
            // Adds 16 px of bottom padding to match the card's top inset.
            return y + 16;
        }

        /// <summary>
        /// Measures the caption wrapped to the field width and returns at least 26 px. The width is
        /// clamped to 1 so that a collapsed layout does not measure against zero or a negative
        /// width.
        /// </summary>
        private static int CaptionHeight(Label label, int width)
        {
            Size measured = TextRenderer.MeasureText(
                label.Text, label.Font,
                new Size(Math.Max(1, width), int.MaxValue),
                TextFormatFlags.WordBreak);
            return Math.Max(26, measured.Height + 2);
        }

        /// <summary>
        /// Places a caption and a 44 px field 4 px below it. The returned step, caption + 56, also
        /// leaves an 8 px gap before the next caption.
        /// </summary>
        private static int SetEditorField(Label label, Control field, int x, int y, int width)
        {
            int height = CaptionHeight(label, width);
            label.SetBounds(x, y, width, height);
            field.SetBounds(x, y + height + 4, width, 44);
            return height + 56;
        }

        private void LayoutFooterActions()
        {
            // Six buttons share the bar width minus 48 px of margins and 60 px for five 12 px
            // gaps, clamped to 96..122. Example: a bar 1000 wide gives (1000 - 108) / 6 = 148,
            // clamped to 122.
            int width = Math.Min(122, Math.Max(96, (actionBar.ClientSize.Width - 48 - 60) / 6));
            // Literal TabIndex order, independent of Control.Controls z-order.
            Button[] footerTabOrder = { button4, button3, button1, button5, refreshButton, button2 };
            // English fills left to right from 24; Arabic starts at the right edge and steps
            // leftward.
            int x = presentationLeftToRight ? 24 : Math.Max(24, actionBar.ClientSize.Width - width - 24);
            int tabIndex = 0;
            foreach (Button button in footerTabOrder) {
                // ApplyBusyState later pins refresh to 4 and close to 5, which matches this order.
                button.TabIndex = tabIndex++;
                button.SetBounds(x, 13, width, 44);
                DesktopComponents.StyleOutlinedFooterAction(button, button == button1);
                x += (presentationLeftToRight ? 1 : -1) * (width + 12);
            }
        }


        /// <summary>
        /// label8 is hidden in the constructor; a Close from here still passes through the
        /// FormClosing checks.
        /// </summary>
        private void label8_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The unsaved-edits prompt is shown here; ClearFields then resets the baseline so
        /// FormClosing does not ask a second time.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            if (saving)
                return;
            if (!ConfirmDiscardUnsavedEdits())
                return;
            ClearFields();
            Close();
        }

        /// <summary>
        /// ClearFields recaptures the editor context, so clearing can restore the editing controls
        /// once the current session is valid again.
        /// </summary>
        private void button5_Click(object sender, EventArgs e)
        {
            ClearFields();
            ApplyBusyState();
        }

        /// <summary>
        /// Adds a medicine. Validation by ReadEditor runs inside the try, so a bad number or date
        /// is reported in the form status instead of escaping the handler.
        /// </summary>
        private async void button4_Click(object sender, EventArgs e)
        {
            if (previewMode || loading || saving || generatingBarcode || !EnsureEditorContext())
                return;
            var operationContextIsCurrent = CaptureSessionContext();
            // The service and the actor are captured before any await, so the whole operation runs
            // under one session snapshot.
            IMedicineService service = useDefaultService ? ApplicationServices.CreateMedicineSession().Service : Service;
            var actor = CurrentActor();
            saving = true;
            ApplyBusyState();
            SetDirectoryStatus("جارٍ إضافة الدواء…");
            try
            {
                await service.CreateAsync(ReadEditor(), actor);
                // When the session changed during the call, the method returns without a status
                // message; the finally block then invalidates the cached context.
                if (!operationContextIsCurrent()) return;
                var reloaded = await ReloadDirectoryAsync();
                if (!operationContextIsCurrent()) return;
                // If the reload failed, the editor keeps the saved values but its baseline is
                // reset so they are not treated as unsaved.
                if (reloaded) ClearFields(); else ResetEditorBaseline();
                SetDirectoryStatus(reloaded ? "تمت إضافة الدواء بنجاح." : "تمت إضافة الدواء، لكن تعذر تحديث القائمة. اضغط تحديث.", reloaded);
            }
            catch (Exception ex)
            {
                if (operationContextIsCurrent())
                    UiTheme.ShowOperationIssueInFormStatus(this, Present("إضافة الدواء"), ex, presentationLeftToRight);
            }
            finally
            {
                saving = false;
                // Skips UI updates on a disposed form. A stale context clears the grid and editor;
                // otherwise it only refreshes the enabled state.
                if (!IsDisposed && !Disposing) {
                    if (!operationContextIsCurrent()) {
                        InvalidateCachedContext();
                        ApplyBusyState();
                    } else {
                        ApplyBusyState();
                    }
                }
            }
        }

        /// <summary>
        /// Updates the medicine in the editor using the same flow as adding; a false result from
        /// UpdateAsync reports that no matching medicine exists and skips the reload.
        /// </summary>
        private async void button3_Click_1(object sender, EventArgs e)
        {
            if (previewMode || loading || saving || generatingBarcode || !EnsureEditorContext())
                return;
            var operationContextIsCurrent = CaptureSessionContext();
            IMedicineService service = useDefaultService ? ApplicationServices.CreateMedicineSession().Service : Service;
            var actor = CurrentActor();
            saving = true;
            ApplyBusyState();
            SetDirectoryStatus("جارٍ تعديل الدواء…");
            try
            {
                bool updated = await service.UpdateAsync(ReadEditor(), actor);
                if (!operationContextIsCurrent()) return;
                if (!updated) {
                    SetDirectoryStatus("لم يتم العثور على الدواء، لا يمكن التعديل.", false);
                    return;
                }

                var reloaded = await ReloadDirectoryAsync();
                if (!operationContextIsCurrent()) return;
                if (reloaded) ClearFields(); else ResetEditorBaseline();
                SetDirectoryStatus(reloaded ? "تم تعديل بيانات الدواء بنجاح." : "تم تعديل الدواء، لكن تعذر تحديث القائمة. اضغط تحديث.", reloaded);
            }
            catch (Exception ex)
            {
                if (operationContextIsCurrent())
                    UiTheme.ShowOperationIssueInFormStatus(this, Present("تعديل الدواء"), ex, presentationLeftToRight);
            }
            finally
            {
                saving = false;
                if (!IsDisposed && !Disposing) {
                    if (!operationContextIsCurrent()) {
                        InvalidateCachedContext();
                        ApplyBusyState();
                    } else {
                        ApplyBusyState();
                    }
                }
            }
        }

        /// <summary>
        /// Deletes by the trimmed editor name. An empty name is rejected with a notice before any
        /// busy flag is set.
        /// </summary>
        private async void button1_Click(object sender, EventArgs e)
        {
            if (previewMode || loading || saving || generatingBarcode || !EnsureEditorContext())
                return;
            var operationContextIsCurrent = CaptureSessionContext();
            IMedicineService service = useDefaultService ? ApplicationServices.CreateMedicineSession().Service : Service;
            string name = (MedicineTb.Text ?? "").Trim();
            if (name.Length == 0) {
                AppNotifications.Show(this, Present("الرجاء اختيار الدواء المراد حذفه."), Present("الأدوية"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The confirmation is modal, so the session is checked again after it because it may
            // have changed while the dialog was open.
            if (!confirmDelete())
                return;
            if (!operationContextIsCurrent()) {
                InvalidateCachedContext();
                return;
            }

            var actor = CurrentActor();
            saving = true;
            ApplyBusyState();
            SetDirectoryStatus("جارٍ حذف الدواء…");
            try
            {
                // A false result means nothing was deleted; the grid is not reloaded in that case.
                if (!await service.DeleteAsync(name, actor))
                {
                    if (!operationContextIsCurrent()) return;
                    SetDirectoryStatus("لم يتم العثور على الدواء.", false);
                    return;
                }

                if (!operationContextIsCurrent()) return;
                var reloaded = await ReloadDirectoryAsync();
                if (!operationContextIsCurrent()) return;
                if (reloaded) ClearFields(); else ResetEditorBaseline();
                SetDirectoryStatus(reloaded ? "تم حذف الدواء بنجاح." : "تم حذف الدواء، لكن تعذر تحديث القائمة. اضغط تحديث.", reloaded);
            }
            catch (Exception ex)
            {
                if (operationContextIsCurrent())
                    UiTheme.ShowOperationIssueInFormStatus(this, Present("حذف الدواء"), ex, presentationLeftToRight);
            }
            finally
            {
                saving = false;
                if (!IsDisposed && !Disposing) {
                    if (!operationContextIsCurrent()) {
                        InvalidateCachedContext();
                        ApplyBusyState();
                    } else {
                        ApplyBusyState();
                    }
                }
            }
        }

        /// <summary>
        /// Preview mode fills a fixed sample value without calling the service.
        /// </summary>
        private async void btnGenerateBarcode_Click(object sender, EventArgs e)
        {
            if (loading || saving || generatingBarcode) return;
            if (previewMode) { BarcodeTb.Text = "6290000000001"; return; }
            await GenerateBarcodeAsync();
        }

        /// <summary>
        /// Asks the service for an available barcode based on the current name. It returns true
        /// only when the result was written into BarcodeTb, and false when busy, stale, cancelled
        /// or failed.
        /// </summary>
        internal async System.Threading.Tasks.Task<bool> GenerateBarcodeAsync()
        {
            if (loading || saving || generatingBarcode || IsDisposed || Disposing ||
                !EnsureEditorContext())
                return false;
            var barcodeContextIsCurrent = CaptureSessionContext();
            IMedicineService service = useDefaultService
                ? ApplicationServices.CreateMedicineSession().Service
                : Service;
            var actor = CurrentActor();
            // Published in barcodeCancellation so reloads, closing, disposal and session changes
            // can cancel this request.
            var cancellation = new System.Threading.CancellationTokenSource();
            barcodeCancellation = cancellation;
            // The name and barcode are captured now and compared after the await, so a result is
            // dropped if the user edited either field in the meantime.
            string medicineName = MedicineTb.Text;
            string originalBarcode = BarcodeTb.Text;
            generatingBarcode = true;
            ApplyBusyState();
            try
            {
                var barcode = await service.GenerateAvailableBarcodeAsync(
                    medicineName,
                    actor,
                    cancellation.Token);
                // The result is also dropped when the request was cancelled, the session changed
                // or the medicine permission was withdrawn during the wait.
                if (cancellation.IsCancellationRequested || !barcodeContextIsCurrent() ||
                    !PermissionService.CanOpen(AppPermission.ManageMedicines) ||
                    MedicineTb.Text != medicineName ||
                    BarcodeTb.Text != originalBarcode)
                    return false;
                BarcodeTb.Text = barcode;
                BarcodeTb.Focus();
                BarcodeTb.SelectAll();
                return true;
            }
            catch (System.OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                if (barcodeContextIsCurrent())
                    UiTheme.ShowOperationIssue(this, Present("توليد الباركود"), ex);
                return false;
            }
            finally
            {
                // The field is cleared only if no newer request has replaced it; the local source
                // is disposed in every case.
                if (ReferenceEquals(barcodeCancellation, cancellation))
                    barcodeCancellation = null;
                cancellation.Dispose();
                generatingBarcode = false;
                if (!IsDisposed && !Disposing) {
                    if (!barcodeContextIsCurrent()) {
                        InvalidateCachedContext();
                        ApplyBusyState();
                    } else {
                        ApplyBusyState();
                    }
                }
            }
        }

        /// <summary>
        /// Only signals cancellation; the pending GenerateBarcodeAsync clears the field in its
        /// finally block.
        /// </summary>
        private void CancelBarcodeRead()
        {
            if (barcodeCancellation != null) barcodeCancellation.Cancel();
        }

        /// <summary>
        /// Loads the directory into a grid supplied by the caller; for any grid other than
        /// MedicineGV, the list context stays null.
        /// </summary>
        public async void PopulateGrid(DataGridView grid)
        {
            await ReloadDirectoryAsync(grid);
        }

        private void CancelDirectoryRead()
        {
            var cancellation = readCancellation;
            readCancellation = null;
            if (cancellation != null) cancellation.Cancel();
        }

        /// <summary>
        /// User name and role are compared case-insensitively, the employee id exactly; a disposed
        /// form never counts as current.
        /// </summary>
        private bool IsCurrentSession(OperationActor actor, string employeeId)
        {
            return !IsDisposed && !Disposing && SessionContext.IsAuthenticated &&
                string.Equals(actor.UserName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(actor.UserRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase) &&
                employeeId == SessionContext.CurrentEmployeeId;
        }

        /// <summary>
        /// Takes a snapshot of the session revision, actor, employee and connection context, and
        /// returns a predicate that rechecks them. The medicine permission is evaluated live on
        /// every call.
        /// </summary>
        private Func<bool> CaptureSessionContext()
        {
            long revision = SessionContext.CurrentSessionRevision;
            var actor = CurrentActor();
            string employee = SessionContext.CurrentEmployeeId;
            var profileIsCurrent = ApplicationServices.CaptureRuntimeConnectionContext();
            return () => SessionContext.CurrentSessionRevision == revision &&
                profileIsCurrent() &&
                IsCurrentSession(actor, employee) &&
                PermissionService.CanOpen(AppPermission.ManageMedicines);
        }

        /// <summary>
        /// Preview always passes. Otherwise a missing or stale editor context invalidates the
        /// screen and refuses the action.
        /// </summary>
        private bool EnsureEditorContext()
        {
            if (previewMode) return true;
            if (editorContextIsCurrent != null && editorContextIsCurrent()) return true;
            InvalidateCachedContext();
            return false;
        }

        /// <summary>
        /// Same rule as EnsureEditorContext, applied to the context under which the grid was
        /// filled.
        /// </summary>
        private bool EnsureListContext()
        {
            if (previewMode) return true;
            if (listContextIsCurrent != null && listContextIsCurrent()) return true;
            InvalidateCachedContext();
            return false;
        }

        /// <summary>
        /// Wipes the grid, the company list and the editor, and disables editing until a reload.
        /// Does nothing while already running or when the form is disposed.
        /// </summary>
        private void InvalidateCachedContext()
        {
            if (invalidatingContext || IsDisposed || Disposing) return;
            invalidatingContext = true;
            try
            {
                listContextIsCurrent = null;
                MedicineGV.DataSource = null;
                SelectCompany.Items.Clear();
                // ClearFields recaptures editorContextIsCurrent, so it is set to null only after
                // ClearFields, which keeps the editor disabled.
                ClearFields();
                editorContextIsCurrent = null;
                SetDirectoryStatus("تغيرت جلسة المستخدم. أعد تحميل القائمة.");
                ApplyBusyState();
            }
            finally
            {
                invalidatingContext = false;
            }
        }

        /// <summary>
        /// Builds one tab-separated line in display order, with numbers and yyyy-MM-dd dates in
        /// invariant culture. Example: quantity 24 and a production date of 1 Jan 2026 give 24 and
        /// 2026-01-01. Returns null when busy, when no row is selected, or when the list is stale.
        /// </summary>
        internal string SelectedMedicineText()
        {
            int selectedRow = MedicineGV.CurrentRow?.Index ?? -1;
            if (loading || saving || generatingBarcode || selectedRow < 0 || !EnsureListContext()) return null;
            var row = MedicineGV.CurrentRow?.DataBoundItem as MedicineRecord;
            if (row == null) return null;
            return string.Join("\t", new[] {
                row.MedName, row.Barcode,
                row.BuyingPrice.ToString(System.Globalization.CultureInfo.InvariantCulture),
                row.SellingPrice.ToString(System.Globalization.CultureInfo.InvariantCulture),
                row.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture),
                row.ProductionDate.ToString(
                    "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture),
                row.ExpiryDate.ToString(
                    "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture),
                row.CompanyName
            });
        }

        private void MedicineGridKeyDown(object sender, KeyEventArgs args)
        {
            // Ctrl+C is always consumed even when nothing is copied, so the grid's own copy never
            // runs.
            if (args.Control && args.KeyCode == Keys.C) {
                string text = SelectedMedicineText();
                if (text != null) copyRow(text);
                args.Handled = args.SuppressKeyPress = true;
            } else if (args.KeyCode == Keys.Return) {
                if (MedicineGV.CurrentRow != null)
                    PopulateFieldsFromRow(MedicineGV.CurrentRow.Index);
                args.Handled = args.SuppressKeyPress = true;
            }
        }
        /// <summary>
        /// The message is translated here; a null result shows neutral status. The layout is then
        /// recomputed because a status strip changes the available height.
        /// </summary>
        private void SetDirectoryStatus(string message, bool? succeeded = null)
        {
            UiTheme.SetFormStatus(this, Present(message), succeeded);
            // Status feedback can change the available height; re-anchor the
            // responsive surface after it.
            LayoutResponsiveScreen();
        }

        /// <summary>
        /// Editing controls need an idle form and a valid editor context. Clear needs only an idle
        /// form, close is blocked only while saving, and refresh needs an authenticated user with
        /// the medicine permission but no editor context, so a reload stays possible after
        /// invalidation.
        /// </summary>
        private void ApplyBusyState()
        {
            bool busy = loading || saving || generatingBarcode;
            bool hasContext = !previewMode &&
                editorContextIsCurrent != null && editorContextIsCurrent() &&
                SessionContext.IsAuthenticated && PermissionService.CanOpen(AppPermission.ManageMedicines);
            foreach (Control control in new Control[] { MedicineGV, nameFrame, BpriceTb, SpriceTb, QtTb,
                BarcodeTb, SelectCompany, companyDropdownButton, ProdDate, ExpDate,
                button4, button3, button1, refreshButton, btnGenerateBarcode })
            {
                // The null check covers controls that are created later in construction, such as
                // nameFrame.
                if (control != null) control.Enabled = !busy && hasContext;
            }
            button5.Enabled = !busy;
            button2.Enabled = !saving;
            // Overrides the value from the loop above, which also required the editor context.
            refreshButton.Enabled = !previewMode && !busy && SessionContext.IsAuthenticated && PermissionService.CanOpen(AppPermission.ManageMedicines);
            // Keep operational focus traversal stable if a gated action is momentarily unavailable.
            refreshButton.TabIndex = 4; button2.TabIndex = 5;
            activeIngredientsButton.Enabled = !busy && !previewMode && PermissionService.CanExecute(AppOperation.ManageActiveIngredients);
            unitsButton.Enabled = !busy && hasContext && MedicineGV.CurrentRow?.DataBoundItem is MedicineRecord;
        }

        /// <summary>
        /// Cancels earlier reads, clears the grid and company list, reads medicines and company
        /// names in parallel, and binds them only if the read is still the newest one and the
        /// session is unchanged. Returns true only after a successful bind.
        /// </summary>
        internal async System.Threading.Tasks.Task<bool> ReloadDirectoryAsync(DataGridView target = null)
        {
            DataGridView grid = target ?? MedicineGV;
            if (IsDisposed || Disposing || grid.IsDisposed)
                return false;
            CancelDirectoryRead();
            CancelBarcodeRead();
            var cancellation = new System.Threading.CancellationTokenSource();
            readCancellation = cancellation;
            // The version identifies this read; the version check and the session predicate decide
            // whether its results may be applied.
            long version = ++readVersion;
            var actor = CurrentActor();
            var readContextIsCurrent = CaptureSessionContext();
            IMedicineService service = useDefaultService
                ? ApplicationServices.CreateMedicineSession().Service
                : Service;
            // The editor is kept across a refresh while its context is valid, so in-progress edits
            // survive; otherwise the stale editor is cleared.
            if (editorContextIsCurrent == null || !editorContextIsCurrent())
                ClearFields();
            // Drop the list binding's context before the asynchronous read; a
            // stale grid must not keep the previous session's data.
            listContextIsCurrent = null;
            // When filling an external grid, MedicineGV is cleared as well so it does not show
            // data without a list context.
            if (!ReferenceEquals(grid, MedicineGV)) MedicineGV.DataSource = null;
            // Changing DataSource can transiently clear WinForms combo text even
            // though no record is selected or edited; retain the editor until the
            // refreshed company list can be reconciled.
            string companyText = SelectCompany.Text;
            loading = true;
            grid.DataSource = null;
            SelectCompany.Items.Clear();
            SelectCompany.Text = companyText;
            ApplyBusyState();
            SetDirectoryStatus("جارٍ تحميل الأدوية والشركات…");
            try
            {
                // Editor visibility does not create data-read authorization for
                // the independent directory component. Duplicate the handler's
                // component check after every yielding query boundary.
                if (!PermissionService.CanOpen(AppPermission.ManageMedicines)) throw new UnauthorizedAccessException("لا تملك صلاحية الوصول إلى بيانات الأدوية.");
                // Both reads start before either is awaited; WhenAll throws if either read fails
                // and so sends the failure to the catch blocks.
                var medicinesRead = service.GetAllAsync(actor, cancellation.Token);
                var companiesRead = service.GetCompanyNamesAsync(actor, cancellation.Token);
                await System.Threading.Tasks.Task.WhenAll(medicinesRead, companiesRead);
                // A superseded, cancelled or stale read returns false without binding. The finally
                // block runs cleanup only if this is still the newest version.
                if (cancellation.IsCancellationRequested ||
                    version != readVersion || grid.IsDisposed ||
                    !readContextIsCurrent())
                    return false;
                if (!PermissionService.CanOpen(AppPermission.ManageMedicines)) throw new UnauthorizedAccessException("لا تملك صلاحية الوصول إلى بيانات الأدوية.");

                // Only MedicineGV receives a list context; the editor context is refreshed to this
                // read's snapshot.
                listContextIsCurrent = ReferenceEquals(grid, MedicineGV) ? readContextIsCurrent : null;
                editorContextIsCurrent = readContextIsCurrent;
                BindMedicineGrid(grid, medicinesRead.Result);
                foreach (var name in companiesRead.Result) SelectCompany.Items.Add(name);
                // The company text typed before the reload is restored after the list is refilled.
                SelectCompany.Text = companyText;
                SetDirectoryStatus("تم تحديث الأدوية وخيارات الشركات.");
                return true;
            }
            catch (System.OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                // Errors from a superseded or stale read are dropped without logging or status.
                if (version != readVersion || !readContextIsCurrent()) return false;
                grid.DataSource = null; SelectCompany.Items.Clear();
                SelectCompany.Text = companyText;
                AppDiagnostics.Log("MedicineDirectoryRead", ex);
                SetDirectoryStatus("تعذر تحميل الأدوية والشركات. تحقق من الاتصال ثم اضغط تحديث.", false);
                return false;
            }
            finally
            {
                // Only the newest read clears loading and its token; an older read leaves those to
                // the newer one or to the session-change handler.
                if (version == readVersion && !IsDisposed && !Disposing) {
                    readCancellation = null;
                    loading = false;
                    if (!readContextIsCurrent()) {
                        grid.DataSource = null;
                        InvalidateCachedContext();
                    }
                    ApplyBusyState();
                }
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Copies the result into a new list before binding so the grid holds its own list, then
        /// applies the date format, read-only settings and the empty-state theme.
        /// </summary>
        private void BindMedicineGrid(DataGridView grid, System.Collections.Generic.IReadOnlyList<MedicineRecord> medicines)
        {
            // Bind the clean, typed query result directly.
            grid.AutoGenerateColumns = true;
            grid.DataSource = new System.Collections.Generic.List<MedicineRecord>(medicines);
            if (grid.Columns.Contains("ProductionDate")) grid.Columns["ProductionDate"].DefaultCellStyle.Format = "yyyy/MM/dd";
            if (grid.Columns.Contains("ExpiryDate")) grid.Columns["ExpiryDate"].DefaultCellStyle.Format = "yyyy/MM/dd";
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            UiTheme.ApplyDataGridQuality(grid, "لا توجد بيانات حالياً");
            ApplyMedicineGridPresentation();
        }

        /// <summary>
        /// Missing columns are ignored, so the headers work with whatever columns were generated.
        /// </summary>
        private static void SetHeader(DataGridView grid, string columnName, string header)
        {
            if (grid.Columns.Contains(columnName)) grid.Columns[columnName].HeaderText = header;
        }

        private void MedicineGV_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            ApplyMedicineGridPresentation();
        }

        /// <summary>
        /// Rerun many times, after binding, layout and presentation changes, so every step sets
        /// absolute values rather than adding to earlier ones.
        /// </summary>
        private void ApplyMedicineGridPresentation()
        {
            if (MedicineGV == null) return;
            // Rendering the English table forces LTR geometry so column
            // order, content alignment, and fill width remain coherent.
            MedicineGV.RightToLeft = presentationLeftToRight
                ? RightToLeft.No
                : RightToLeft.Yes;
            MedicineGV.AccessibleName = Present("قائمة الأدوية");
            MedicineGV.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            MedicineGV.RowHeadersVisible = false;
            MedicineGV.ScrollBars = ScrollBars.Both;
            MedicineGV.ShowCellToolTips = true;
            MedicineGV.ColumnHeadersDefaultCellStyle.Alignment = presentationLeftToRight ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight;
            MedicineGV.DefaultCellStyle.Alignment = presentationLeftToRight ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight;
            MedicineGV.ColumnHeadersDefaultCellStyle.SelectionBackColor = UiTheme.Primary;
            MedicineGV.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.White;
            // Explicit display order: name, barcode, buying, selling, quantity,
            // dates, company.
            string[] displayOrder = {
                "MedName", "Barcode", "BuyingPrice", "SellingPrice", "Quantity",
                "ProductionDate", "ExpiryDate", "CompanyName"
            };
            // Sets display order by column name; columns absent from the list keep their generated
            // positions.
            for (int i = 0; i < displayOrder.Length; i++) {
                string columnName = displayOrder[i];
                if (MedicineGV.Columns.Contains(columnName))
                    MedicineGV.Columns[columnName].DisplayIndex = i;
            }
            SetHeader(MedicineGV, "MedName", Present("اسم الدواء"));
            SetHeader(MedicineGV, "Barcode", Present("الباركود"));
            SetHeader(MedicineGV, "BuyingPrice", Present("سعر الشراء"));
            SetHeader(MedicineGV, "SellingPrice", Present("سعر البيع"));
            SetHeader(MedicineGV, "Quantity", Present("الكمية"));
            SetHeader(MedicineGV, "ProductionDate", Present("تاريخ الإنتاج"));
            SetHeader(MedicineGV, "ExpiryDate", Present("تاريخ الانتهاء"));
            SetHeader(MedicineGV, "CompanyName", Present("الشركة المصنعة"));
            foreach (DataGridViewColumn column in MedicineGV.Columns) {
                column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                column.MinimumWidth = 56;
                // Keep persistent column headers visible with the theme colors
                // when a header is selected.
                column.HeaderCell.Style.SelectionBackColor = UiTheme.Primary;
                column.HeaderCell.Style.SelectionForeColor = Color.White;
            }
            // With eight columns and a horizontal scrollbar, explicit weights
            // protect key fields; width below their sum remains scrollable but
            // no longer depends on DPI autosizing priority.
            if (MedicineGV.Columns.Count > 0 && MedicineGV.ClientSize.Width > 0) {
                // At least 64 px per column; otherwise the client width minus the vertical
                // scrollbar and 2 px, so widths fit without horizontal scrolling when space
                // allows.
                int total = Math.Max(MedicineGV.Columns.Count * 64,
                    MedicineGV.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);
                // For the eight record columns the weights sum to 11.2; both price columns fall to
                // the default 0.75.
                Func<DataGridViewColumn, double> weight = column =>
                    column.Name == "MedName" ? 2.8 :
                    column.Name == "Barcode" ? 1.9 :
                    column.Name == "CompanyName" ? 2.3 :
                    (column.Name == "ProductionDate" || column.Name == "ExpiryDate") ? 1.1 :
                    column.Name == "Quantity" ? 0.5 : 0.75;
                double sum = MedicineGV.Columns.Cast<DataGridViewColumn>().Sum(weight);
                // Each column gets 64 px plus its weighted share of the spare width. Example: a
                // total of 883 leaves 883 - 512 = 371 spare, so MedName gets 64 + (int)(371 × 2.8
                // / 11.2) = 156.
                int spare = Math.Max(0, total - MedicineGV.Columns.Count * 64);
                int used = 0;
                for (int displayIndex = 0; displayIndex < MedicineGV.Columns.Count; displayIndex++) {
                    var column = MedicineGV.Columns.Cast<DataGridViewColumn>()
                        .First(item => item.DisplayIndex == displayIndex);
                    // Walking in display order, the last visible column takes the remainder, so
                    // integer truncation never leaves the sum short of total.
                    int generated = displayIndex == MedicineGV.Columns.Count - 1
                        ? Math.Max(64, total - used)
                        : 64 + (int)(spare * weight(column) / sum);
                    column.Width = generated;
                    used += generated;
                }
            }
            MedicineGV.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            MedicineGV.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            // The header height starts at 44 and grows to the tallest wrapped header text,
            // measured against the column width minus 16 px, plus 12.
            int headerHeight = 44;
            foreach (DataGridViewColumn column in MedicineGV.Columns) {
                Size measured = TextRenderer.MeasureText(
                    column.HeaderText,
                    MedicineGV.ColumnHeadersDefaultCellStyle.Font ?? MedicineGV.Font,
                    new Size(Math.Max(1, column.Width - 16), int.MaxValue),
                    TextFormatFlags.WordBreak);
                headerHeight = Math.Max(headerHeight, measured.Height + 12);
            }
            MedicineGV.ColumnHeadersHeight = headerHeight;
        }

        /// <summary>
        /// One sample record and one matching company item, bound without calling the service.
        /// </summary>
        private void PopulatePreviewData()
        {
            SelectCompany.Items.Clear(); SelectCompany.Items.Add("شركة محفوظة — Pharma 500");
            MedicineGV.AutoGenerateColumns = true;
            MedicineGV.DataSource = new[]
            {
                new MedicineRecord { MedName = "باراسيتامول 500 mg", Barcode = "6290000000001",
                    BuyingPrice = 800, SellingPrice = 1000, Quantity = 24,
                    ProductionDate = new DateTime(2026,1,1), ExpiryDate = new DateTime(2028,1,1),
                    CompanyName = "شركة محفوظة — Pharma 500" }
            };
            ApplyMedicineGridPresentation();
        }

        /// <summary>
        /// The first directory load runs when the form loads; preview mode detached this handler in
        /// the constructor.
        /// </summary>
        private async void Medicine_Load(object sender, EventArgs e)
        {
            await ReloadDirectoryAsync();
        }

        /// <summary>
        /// Builds the record to save from the editor. It throws InvalidOperationException naming
        /// the field for a bad price, quantity or date; the name and barcode are passed untrimmed
        /// and the company is trimmed.
        /// </summary>
        private MedicineRecord ReadEditor()
        {
            return new MedicineRecord
            {
                MedName = MedicineTb.Text,
                Barcode = BarcodeTb.Text,
                BuyingPrice = ParseInteger(BpriceTb.Text, "سعر الشراء", true),
                SellingPrice = ParseInteger(SpriceTb.Text, "سعر البيع", true),
                Quantity = ParseInteger(QtTb.Text, "الكمية", false),
                ProductionDate = ReadMedicineDate(ProdDate, "تاريخ الإنتاج"),
                ExpiryDate = ReadMedicineDate(ExpDate, "تاريخ الانتهاء"),
                CompanyName = (SelectCompany.Text ?? "").Trim()
            };
        }


        /// <summary>
        /// The error text separates an out-of-range date from an unreadable one; its language
        /// follows the active UI language rather than presentationLeftToRight.
        /// </summary>
        private static DateTime ReadMedicineDate(AntdUI.DatePicker picker, string label)
        {
            DateTime date;
            AntdDateInput.DateReadFailure failure;
            if (!AntdDateInput.TryRead(picker, out date, out failure)) {
                throw new InvalidOperationException(
                    failure == AntdDateInput.DateReadFailure.OutOfRange
                        ? UiLanguageCatalog.Format(
                            UiLanguageCatalog.IsEnglishActive,
                            "{0} خارج نطاق التواريخ المدعوم.",
                            label)
                        : UiLanguageCatalog.Format(
                            UiLanguageCatalog.IsEnglishActive,
                            "{0} غير صالح. اكتب التاريخ بصيغة سنة/شهر/يوم مثل 2026/11/10.",
                            label));
            }
            return date;
        }

        /// <summary>
        /// Normalizes the digits, then parses with int.TryParse. Prices must be above zero,
        /// quantity zero or above. Example: 0 fails for a price but passes for quantity, -3 fails
        /// both, and a value beyond int range fails to parse.
        /// </summary>
        private static int ParseInteger(string text, string fieldName, bool mustBePositive)
        {
            int value;
            bool valid = int.TryParse(
                NumericInputNormalizer.Normalize((text ?? "").Trim()),
                out value) &&
                (mustBePositive ? value > 0 : value >= 0);
            if (!valid) {
                throw new InvalidOperationException(
                    fieldName + (mustBePositive ? " يجب أن يكون عددًا صحيحًا أكبر من صفر." : " يجب أن يكون عددًا صحيحًا غير سالب."));
            }
            return value;
        }
        /// <summary>
        /// A fresh actor from the current session; operations capture it before awaiting.
        /// </summary>
        private static OperationActor CurrentActor()
        {
            return new OperationActor { UserName = SessionContext.CurrentUser, UserRole = SessionContext.CurrentRole };
        }

        /// <summary>
        /// Copies a bound row into the editor. The name and quantity become read-only until
        /// ClearFields unlocks them, and the baseline is reset so the loaded values do not count as
        /// edits.
        /// </summary>
        private void PopulateFieldsFromRow(int rowIndex)
        {
            if (loading || saving || generatingBarcode || !EnsureListContext())
                return;
            try
            {
                // Header clicks report row index -1 and are rejected here.
                if (rowIndex < 0 || rowIndex >= MedicineGV.Rows.Count)
                    return;
                var row = MedicineGV.Rows[rowIndex].DataBoundItem as MedicineRecord;
                if (row == null)
                    return;

                MedicineTb.Text = row.MedName;
                MedicineTb.ReadOnly = true;
                BarcodeTb.Text = row.Barcode;
                BpriceTb.Text = row.BuyingPrice.ToString();
                SpriceTb.Text = row.SellingPrice.ToString();
                QtTb.Text = row.Quantity.ToString();
                QtTb.ReadOnly = true;
                // Dates are clamped through SafePickerDate so that assigning them cannot fall
                // outside the picker's range.
                ProdDate.Value = SafePickerDate(ProdDate, row.ProductionDate);
                ExpDate.Value = SafePickerDate(ExpDate, row.ExpiryDate);
                SelectCompany.Text = row.CompanyName;
                ResetEditorBaseline();
            }
            catch (Exception ex)
            {
                UiTheme.ShowOperationIssue(this, Present("تحميل تفاصيل الدواء"), ex);
            }
        }

        /// <summary>
        /// Returns the date part, or today when the value falls outside the picker's
        /// MinDate..MaxDate range.
        /// </summary>
        private static DateTime SafePickerDate(AntdUI.DatePicker picker, DateTime value)
        {
            if (picker.MinDate.HasValue && value.Date < picker.MinDate.Value.Date) return DateTime.Today;
            if (picker.MaxDate.HasValue && value.Date > picker.MaxDate.Value.Date) return DateTime.Today;
            return value.Date;
        }

        /// <summary>
        /// Content clicks and both double-click events are routed here by the designer.
        /// </summary>
        private void MedicineGV_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            PopulateFieldsFromRow(e.RowIndex);
        }

        private void MedicineGV_CellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            PopulateFieldsFromRow(e.RowIndex);
        }

        /// <summary>
        /// Suppresses the grid's data-error dialog and cancels the failing operation.
        /// </summary>
        private void MedicineGV_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            e.ThrowException = false;
            e.Cancel = true;
        }

        /// <summary>
        /// Recaptures the editor context first, resets every field with default dates of today and
        /// one year ahead, re-baselines, and focuses the name field.
        /// </summary>
        private void ClearFields()
        {
            editorContextIsCurrent = CaptureSessionContext();
            MedicineTb.ReadOnly = false;
            MedicineTb.Clear();
            BarcodeTb.Clear();
            BpriceTb.Clear();
            SpriceTb.Clear();
            QtTb.Clear();
            QtTb.ReadOnly = false;
            SelectCompany.SelectedIndex = -1;
            SelectCompany.Text = "";
            ProdDate.Value = DateTime.Today;
            ExpDate.Value = DateTime.Today.AddYears(1);
            ResetEditorBaseline();
            MedicineTb.Focus();
        }

        /// <summary>
        /// Joins every editor value with the U+001F unit separator, so different field splits
        /// cannot form the same key. Both the picker Value and its Text are included, so date text
        /// that was typed but not parsed still counts as an edit.
        /// </summary>
        private string ReadEditorStateKey()
        {
            return (MedicineTb.Text ?? string.Empty) + "\u001F" +
                (BarcodeTb.Text ?? string.Empty) + "\u001F" +
                (BpriceTb.Text ?? string.Empty) + "\u001F" +
                (SpriceTb.Text ?? string.Empty) + "\u001F" +
                (QtTb.Text ?? string.Empty) + "\u001F" +
                (SelectCompany.Text ?? string.Empty) + "\u001F" +
                ProdDate.Value.GetValueOrDefault().ToString(
                    "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture) + "\u001F" +
                (ProdDate.Text ?? string.Empty) + "\u001F" +
                ExpDate.Value.GetValueOrDefault().ToString(
                    "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture) + "\u001F" +
                (ExpDate.Text ?? string.Empty);
        }

        private void ResetEditorBaseline()
        {
            editorBaseline = ReadEditorStateKey();
        }

        internal bool HasUnsavedEditorEdits()
        {
            // An ordinal comparison against the baseline; any character change counts as an
            // unsaved edit.
            return !string.Equals(
                editorBaseline,
                ReadEditorStateKey(),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns true without asking in preview, when nothing changed, or when no user is signed
        /// in; otherwise it asks through the injected delegate or the shared dialog.
        /// </summary>
        private bool ConfirmDiscardUnsavedEdits()
        {
            if (previewMode || !HasUnsavedEditorEdits()) return true;
            if (!SessionContext.IsAuthenticated) return true;
            return confirmDiscardUnsaved != null
                ? confirmDiscardUnsaved()
                : UnsavedChangesDialog.ConfirmDiscard(this, presentationLeftToRight);
        }
    }
}
