/*
 * Edits the single pharmacy profile in a Windows Forms dialog. The profile is read through an
 * injected reader and bound to the editors. On save it is validated, written, read back and
 * compared field by field, and only then audited. At construction the designer's table layout is
 * replaced by two cards placed by hand in LayoutProfileSurface. Arabic-text fields get native
 * TextBox editors inside framed panels, while the other fields keep their AntdUI inputs. The
 * savingProfile and requiresProfileReload flags gate Add, Save, Print and logo picking, and
 * UpdateProfileActions turns them into button state after every change. Preview mode binds sample
 * data, never reads or writes, and keeps those actions disabled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace telvitia
{
    /// <summary>
    /// All state lives on the UI thread. Every read, write and audit call is synchronous, so the
    /// form is blocked while the injected delegates run.
    /// </summary>
    public class PharmacyCompanyForm : Form
    {
        /// <summary>
        /// True only from just before writeProfile until the finally block of btnSave_Click. While
        /// set, re-entry into Save, Add and Print is refused and the wait cursor is shown.
        /// </summary>
        bool savingProfile;
        /// <summary>
        /// Starts true, so nothing can be saved, cleared or printed until LoadProfile has bound
        /// stored values or preview has bound sample data. btnSave_Click sets it again as soon as a
        /// write is accepted and clears it only after read-back and status succeed. Any earlier
        /// return or failure therefore leaves the form locked until it is reopened.
        /// </summary>
        bool requiresProfileReload = true;
        /// <summary>
        /// When true, the form never calls readProfile, writeProfile or recordAudit, and the
        /// mutating buttons stay disabled.
        /// </summary>
        readonly bool previewMode;
        /// <summary>
        /// When true, each Arabic literal passes through UiLanguageCatalog.Translate and the layout
        /// reads left to right. When false, the literals are shown as written and the form is
        /// mirrored right to left.
        /// </summary>
        readonly bool presentationLeftToRight;
        /// <summary>
        /// Injected so the form can run against PharmacyProfileService or a test double. Each
        /// delegate is called synchronously and its exceptions are handled by the caller in this
        /// class.
        /// </summary>
        readonly Func<PharmacyProfile> readProfile;
        readonly Action<PharmacyProfile> writeProfile;
        /// <summary>
        /// Called only after a write has been read back and matched. A failure here is logged and
        /// not shown to the user.
        /// </summary>
        readonly Action<PharmacyProfile> recordAudit;

        /// <summary>
        /// Lets other code ask which reading direction this instance was built for. The value is
        /// fixed at construction.
        /// </summary>
        internal bool PresentationLeftToRight
        {
            get { return presentationLeftToRight; }
        }
        /// <summary>
        /// Normal entry point. It edits live data, and its direction follows whichever UI language
        /// is active when the form is created.
        /// </summary>
        public PharmacyCompanyForm() : this(false, UiLanguageCatalog.IsEnglishActive) { }
        internal PharmacyCompanyForm(bool previewMode) : this(previewMode, UiLanguageCatalog.IsEnglishActive) { }
        /// <summary>
        /// Wires the real profile service into the injectable constructor.
        /// </summary>
        internal PharmacyCompanyForm(bool previewMode, bool presentationLeftToRight)
            : this(previewMode, presentationLeftToRight,
                PharmacyProfileService.Load, PharmacyProfileService.Save,
                PharmacyProfileService.RecordSavedAudit)
        {
        }
        /// <summary>
        /// The order of steps matters. InitializeComponent creates the controls, ApplyPresentation
        /// localizes the captions, and then BuildProfileLayout copies each caption into its
        /// editor's AccessibleName. Building the layout earlier would leave the accessible names in
        /// the wrong language.
        /// </summary>
        internal PharmacyCompanyForm(
            bool previewMode,
            bool presentationLeftToRight,
            Func<PharmacyProfile> readProfile,
            Action<PharmacyProfile> writeProfile,
            Action<PharmacyProfile> recordAudit)
        {
            // A null delegate fails here, before any control is created.
            this.readProfile = readProfile ?? throw new ArgumentNullException("readProfile");
            this.writeProfile = writeProfile ?? throw new ArgumentNullException("writeProfile");
            this.recordAudit = recordAudit ?? throw new ArgumentNullException("recordAudit");
            this.previewMode = previewMode;
            this.presentationLeftToRight = presentationLeftToRight;
#pragma warning disable CS0618, WFO2012
            InitializeComponent();
            Text = Present("بيانات الصيدلية"); // tracker-ignore TR025: literal passes through Present.
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            MinimumSize = new Size(760, 600);
            // The form's mirroring follows the presentation flag. Several child controls are later
            // pinned to RightToLeft.No and positioned explicitly instead.
            RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            RightToLeftLayout = !presentationLeftToRight;
            // The shared theme goes on first, so the screen-specific colours set in
            // ApplyPharmacyCompanyTheme override it.
            UiTheme.Apply(this);
            // A preview writes no status, and its action bar keeps the bottom edge (as the other
            // preview screens do).
            if (previewMode) UiTheme.RemoveStatusStrip(this);
            ApplyPresentation();
            ApplyPharmacyCompanyTheme();
            ApplyFieldInputDirection();
            EnsureLogoPreviewReady();
            // BuildProfileLayout reparents the designer controls into the cards. It must follow
            // ApplyPresentation and ApplyFieldInputDirection, which style those same controls.
            BuildProfileLayout();
            // Preview fills in sample values and clears the reload flag. UpdateProfileActions
            // still keeps every action disabled, because it also requires !previewMode.
            if (previewMode)
            {
                BindPreviewProfile();
                requiresProfileReload = false;
            }
            UpdateProfileActions();
        }
        /// <summary>
        /// Returns the literal unchanged in right-to-left mode. Otherwise it returns the catalog
        /// translation, using the Arabic text as the key.
        /// </summary>
        string Present(string arabic) { return presentationLeftToRight ? UiLanguageCatalog.Translate(arabic) : arabic; }

        /// <summary>
        /// Sets every visible string and the initial button state. Each label keeps RightToLeft.No
        /// with an explicit alignment, so inherited mirroring does not move its text.
        /// </summary>
        void ApplyPresentation()
        {
            Text = Present("بيانات الصيدلية"); // tracker-ignore TR025: literal passes through Present.
            lblTitle.Text = Present("بيانات الصيدلية"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            lblSubtitle.Text = previewMode
                    ? Present("معاينة تخطيطية فقط؛ لم تُقرأ قاعدة البيانات ولن تُحفظ بيانات.")
                    : Present("الهوية، الاتصال، الشعار، ونصوص الفواتير"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            // Pinning these to RightToLeft.No means the TextAlign set next decides the side,
            // rather than the form's mirroring flipping it.
            lblTitle.RightToLeft = RightToLeft.No;
            lblSubtitle.RightToLeft = RightToLeft.No;
            lblTitle.TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            lblSubtitle.TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            SetCaption(lblNameAr, "الاسم عربي"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            SetCaption(lblNameEn, "الاسم انجليزي"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            SetCaption(lblActivityAr, "النشاط التجاري"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            SetCaption(lblActivityEn, "النشاط انجليزي"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            SetCaption(lblCommercialReg, "رقم السجل التجاري"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            SetCaption(lblLicenseNo, "رقم الرخصة"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            SetCaption(lblMobile, "رقم الجوال"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            SetCaption(lblPhone, "رقم الهاتف"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            SetCaption(lblTaxNo, "الرقم الضريبي"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            SetCaption(lblAddress, "العنوان"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            SetCaption(lblInvoiceNotes, "ملاحظات الفاتورة"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            SetCaption(lblHeaderFooter, "رأس وتذيل الصفحة"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            SetCaption(lblFax, "رقم الفاكس"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            SetCaption(lblPoBox, "صندوق البريد"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            SetCaption(lblEmail, "البريد الالكتروني"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            SetCaption(lblWebsite, "الموقع الالكتروني"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            SetAction(btnToolAdd, "جديد", "بدء ملف صيدلية فارغ"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            SetAction(btnToolSave, "حفظ", "حفظ بيانات الصيدلية"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            SetAction(btnToolPrint, "طباعة", "معاينة طباعة بيانات الصيدلية"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            SetAction(btnToolHelp, "مساعدة", "فتح مساعدة بيانات الصيدلية"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            SetAction(btnToolExit, "إغلاق", "إغلاق بيانات الصيدلية"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            SetAction(btnPickLogo, "اختيار صورة", "اختيار شعار الصيدلية"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            // The spaces pad the caption away from the group box border line.
            grpLogo.Text = "  " + Present("الشعار") + "  "; // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            lblLogoHint.Text = Present("انقر لاختيار الشعار\nPNG · JPG · BMP"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            lblLogoHint.RightToLeft = RightToLeft.No;
            lblLogoHint.TextAlign = ContentAlignment.MiddleCenter;
            // This is only the first enablement. UpdateProfileActions recomputes all four buttons
            // at the end of the constructor and after every load or save.
            btnToolSave.Enabled = !previewMode;
            btnPickLogo.Enabled = !previewMode;
            btnToolPrint.Enabled = !previewMode;
            btnToolAdd.Enabled = !previewMode;
        }

        /// <summary>
        /// Localizes the caption and aligns it toward the reading start. Leading alignment is left
        /// in English mode and right in Arabic mode.
        /// </summary>
        void SetCaption(Label label, string arabic) { label.Text = Present(arabic); label.RightToLeft = RightToLeft.No; label.TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight; }
        /// <summary>
        /// The accessible name is localized too, so screen readers announce the button in the
        /// active language.
        /// </summary>
        void SetAction(AntdUI.Button button, string text, string accessibleName) { button.Text = Present(text); button.AccessibleName = Present(accessibleName); button.AccessibleRole = AccessibleRole.PushButton; }
        /// <summary>
        /// Only fields expected to hold Latin text, numbers, addresses or URLs get left-to-right
        /// input. The Arabic fields are replaced later by right-to-left native editors.
        /// </summary>
        void ApplyFieldInputDirection()
        {
            SetInputDirection(false, txtNameEn, txtActivityEn, txtCommercialReg, txtLicenseNo, txtMobile, txtPhone, txtTaxNo, txtFax, txtPoBox, txtEmail, txtWebsite);
        }
        /// <summary>
        /// Null entries are skipped. The AntD theme adapter runs after the direction and font
        /// change, so its styling reflects the new settings.
        /// </summary>
        static void SetInputDirection(bool rightToLeft, params AntdUI.Input[] fields)
        {
            foreach (var field in fields)
                if (field != null)
                {
                    field.RightToLeft = rightToLeft ? RightToLeft.Yes : RightToLeft.No;
                    field.TextAlign = rightToLeft ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                    field.AccessibleRole = AccessibleRole.Text;
                    field.Font = AppFonts.Create(9.5f);
                    AntdThemeAdapter.Apply(field);
                }
        }
        void ApplyPharmacyCompanyTheme()
        {
            UiTheme.EnableDoubleBuffer(panelContent);
            UiTheme.ApplyDialogHeader(panelHeader, lblTitle, lblSubtitle, lblClose);
            // The close label is hidden, but its Click handler still routes to btnExit_Click.
            lblClose.Visible = false;
            UiTheme.ApplyToolbarDock(panelToolbar, flowToolbar);
            panelToolbar.BackColor = UiTheme.Surface;
            flowToolbar.BackColor = UiTheme.Surface;
            flowToolbar.RightToLeft = RightToLeft.No;
            // The buttons flow from the reading start: left first in English mode, right first in
            // Arabic mode.
            flowToolbar.FlowDirection = presentationLeftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            panelContent.BackColor = UiTheme.Background;
            gridMain.BackColor = UiTheme.Background;
            panelRight.BackColor = UiTheme.Background;
            panelCenter.BackColor = UiTheme.Background;
            panelLogo.BackColor = UiTheme.Background;
            tblRight.BackColor = UiTheme.Background;
            tblCenter.BackColor = UiTheme.Background;
            UiTheme.ApplyGroupBox(grpLogo);
            grpLogo.ForeColor = UiTheme.Text;
            picLogo.BackColor = UiTheme.Surface;
            lblLogoHint.ForeColor = UiTheme.MutedText;
            lblLogoHint.BackColor = Color.Transparent;
            UiTheme.ApplyPrimaryButton(btnPickLogo);
            UiTheme.ApplyFieldLabels(lblNameAr, lblNameEn, lblActivityAr, lblActivityEn,
                lblCommercialReg, lblLicenseNo, lblMobile, lblPhone, lblTaxNo, lblAddress, lblInvoiceNotes,
                lblHeaderFooter, lblFax, lblPoBox, lblEmail, lblWebsite);
            UiTheme.ApplyToolbarButtons(btnToolAdd, btnToolSave, btnToolPrint, btnToolHelp, btnToolExit);
            // The common toolbar styling is overridden per button with an outlined style, a bold
            // font, and an 18 px icon placed on the leading side.
            foreach (AntdUI.Button toolbarButton in new[]
            {
                btnToolAdd, btnToolSave, btnToolPrint, btnToolHelp, btnToolExit
            })
            {
                DesktopComponents.StyleOutlinedFooterAction(toolbarButton, false);
                toolbarButton.Font = AppFonts.Create(9.5f, FontStyle.Bold);
                toolbarButton.IconPosition = presentationLeftToRight
                    ? AntdUI.TAlignMini.Left
                    : AntdUI.TAlignMini.Right;
                toolbarButton.IconSize = new Size(18, 18);
            }
        }
        /// <summary>
        /// Preview never reaches LoadProfile, so no database read happens in that mode.
        /// </summary>
        private void PharmacyCompanyForm_Load(object sender, EventArgs e) { if (!previewMode) LoadProfile(); }
        /// <summary>
        /// Fixed sample values that show every field in preview. LogoPath is not assigned here.
        /// </summary>
        void BindPreviewProfile()
        {
            BindToForm(new PharmacyProfile
            {
                NameAr = "صيدلية المهندس",
                NameEn = "Engineer Pharmacy",
                ActivityAr = "بيع الأدوية والمستلزمات الطبية",
                ActivityEn = "Medicines and medical supplies",
                CommercialRegNo = "CR-2026-1050",
                LicenseNo = "LIC-78421",
                Mobile = "+967 700 000 000",
                Phone = "02 000 000",
                TaxNo = "310000000000003",
                Address = "عدن — اليمن",
                InvoiceNotes = "شكرًا لزيارتكم — Thank you",
                HeaderFooter = "تُراجع الأدوية قبل مغادرة الصيدلية.",
                Fax = "02 000 001",
                PoBox = "1250",
                Email = "info@pharmacy.example",
                Website = "pharmacy.example"
            });
        }
        /// <summary>
        /// Returns false once the form is disposed or disposing. It re-checks the Settings
        /// permission on each call and closes the form when the permission is missing. Callers
        /// invoke it after every external call, so a form closed during a read or write stops
        /// before touching its controls.
        /// </summary>
        bool EnsureProfileAccess()
        {
            if (IsDisposed || Disposing) return false;
            if (PermissionService.CanOpen(AppPermission.Settings)) return true;
            Close();
            return false;
        }
        /// <summary>
        /// Mutating actions are enabled only when no save is running, the reload flag is clear, and
        /// the form is not a preview. Disabling panelLogo also blocks clicks on the logo picture
        /// and hint.
        /// </summary>
        void UpdateProfileActions()
        {
            if (IsDisposed || Disposing) return;
            var canMutate = !savingProfile && !requiresProfileReload;
            btnToolSave.Enabled = canMutate && !previewMode;
            btnToolAdd.Enabled = btnToolPrint.Enabled = panelLogo.Enabled = canMutate && !previewMode;
            UseWaitCursor = savingProfile;
        }
        /// <summary>
        /// Marks the form as needing reload before reading, so a failed read leaves all actions
        /// disabled. The flag is cleared only after BindToForm succeeds, and the finally block
        /// reapplies button state on every path.
        /// </summary>
        void LoadProfile()
        {
            if (!EnsureProfileAccess()) return;
            requiresProfileReload = true;
            UpdateProfileActions();
            try
            {
                var profile = readProfile();
                if (!EnsureProfileAccess()) return;
                BindToForm(profile);
                requiresProfileReload = false;
            }
            catch (Exception ex)
            {
                if (!EnsureProfileAccess()) return;
                // On failure the status bar and an issue dialog tell the user to reopen the form.
                // The flag stays set, so the screen remains read-only.
                UiTheme.SetFormStatus(this, Present("تعذر تحميل بيانات الصيدلية. أغلق النافذة وأعد فتحها للمراجعة."), false);
                UiTheme.ShowOperationIssue(this, "تحميل بيانات الصيدلية", ex);
            }
            finally { UpdateProfileActions(); }
        }

        private void lblClose_Click(object sender, EventArgs e) => btnExit_Click(sender, e);

        /// <summary>
        /// Footer mode makes PrintCompanyPage draw only the title, the logo and the invoice notes.
        /// </summary>
        private void lnkPrintFooter_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) => PrintSection("footer");

        /// <summary>
        /// Overwrites every editor from the profile, including with null values. Arabic fields go
        /// to the native editors rather than the hidden AntD inputs. It also replaces the logo
        /// through LoadLogo. Nothing is written until Save.
        /// </summary>
        void BindToForm(PharmacyProfile profile)
        {
            nameArEditor.Text = profile.NameAr;
            txtNameEn.Text = profile.NameEn;
            activityArEditor.Text = profile.ActivityAr;
            txtActivityEn.Text = profile.ActivityEn;
            txtCommercialReg.Text = profile.CommercialRegNo;
            txtLicenseNo.Text = profile.LicenseNo;
            txtMobile.Text = profile.Mobile;
            txtPhone.Text = profile.Phone;
            txtTaxNo.Text = profile.TaxNo;
            addressEditor.Text = profile.Address;
            invoiceNotesEditor.Text = profile.InvoiceNotes;
            headerFooterEditor.Text = profile.HeaderFooter;
            txtFax.Text = profile.Fax;
            txtPoBox.Text = profile.PoBox;
            txtEmail.Text = profile.Email;
            txtWebsite.Text = profile.Website;
            LoadLogo(profile.LogoPath);
        }

        /// <summary>
        /// The reverse of BindToForm. Its field list must match BindToForm and
        /// MatchesPersistedProfile, or read-back verification compares the wrong values. The logo
        /// comes from the stored path, not from the picture box.
        /// </summary>
        PharmacyProfile ReadFromForm()
        {
            return new PharmacyProfile
            {
                NameAr = nameArEditor.Text,
                NameEn = txtNameEn.Text,
                ActivityAr = activityArEditor.Text,
                ActivityEn = txtActivityEn.Text,
                CommercialRegNo = txtCommercialReg.Text,
                LicenseNo = txtLicenseNo.Text,
                Mobile = txtMobile.Text,
                Phone = txtPhone.Text,
                TaxNo = txtTaxNo.Text,
                Address = addressEditor.Text,
                InvoiceNotes = invoiceNotesEditor.Text,
                HeaderFooter = headerFooterEditor.Text,
                Fax = txtFax.Text,
                PoBox = txtPoBox.Text,
                Email = txtEmail.Text,
                Website = txtWebsite.Text,
                LogoPath = GetLogoPath()
            };
        }

        /// <summary>
        /// Never returns null, even if logoPath were cleared to null elsewhere.
        /// </summary>
        string GetLogoPath()
        {
            return logoPath ?? string.Empty;
        }

        /// <summary>
        /// The path last passed to LoadLogo. It is kept even when the image fails to decode, so the
        /// next save writes the same path back.
        /// </summary>
        string logoPath = string.Empty;
        /// <summary>
        /// The old image is disposed before a new one is loaded. The file is opened in a using
        /// block and copied into a new Bitmap, so GDI+ does not keep the file locked while it is
        /// displayed.
        /// </summary>
        void LoadLogo(string path)
        {
            logoPath = path ?? string.Empty;
            lblLogoHint.Text = Present("انقر لاختيار الشعار\nPNG · JPG · BMP"); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
            lblLogoHint.AccessibleName = lblLogoHint.Text;
            if (picLogo.Image != null)
            {
                picLogo.Image.Dispose();
                picLogo.Image = null;
            }

            // A blank or missing path simply shows the hint with no image.
            if (!string.IsNullOrWhiteSpace(logoPath) && File.Exists(logoPath))
            {
                try
                {
                    using (var source = Image.FromFile(logoPath))
                    {
                        picLogo.Image = new Bitmap(source);
                    }
                }
                catch (Exception ex) when (ex is ArgumentException || ex is OutOfMemoryException ||
                                           ex is IOException || ex is UnauthorizedAccessException ||
                                           ex is ExternalException)
                {
                    // Corrupt/unreadable logo: leave the clean placeholder, never paint
                    // an unhandled exception across the Graphics stack.
                    AppDiagnostics.Log("PharmacyProfile:LogoPreview", ex);
                    // The placeholder state is restored, and then the hint text is replaced with
                    // an error message so the user knows to pick another image.
                    EnsureLogoPreviewReady();
                    UpdateLogoHint();
                    lblLogoHint.Text = Present("تعذر عرض الشعار؛ اختر صورة أخرى."); // tracker-ignore TR025: dynamic display arguments are explicitly localized.
                    lblLogoHint.AccessibleName = lblLogoHint.Text;
                    return;
                }
            }

            EnsureLogoPreviewReady();
            UpdateLogoHint();
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift the children still to be visited. It removes
        /// any extra child named picLogoIcon, ignoring case, and never removes picLogo or the hint.
        /// </summary>
        void EnsureLogoPreviewReady()
        {
            for (var index = grpLogo.Controls.Count - 1; index >= 0; index--)
            {
                var control = grpLogo.Controls[index];
                if (!ReferenceEquals(control, picLogo)
                    && !ReferenceEquals(control, lblLogoHint)
                    && string.Equals(control.Name, "picLogoIcon", StringComparison.OrdinalIgnoreCase))
                {
                    grpLogo.Controls.RemoveAt(index);
                    control.Dispose();
                }
            }

            picLogo.Visible = true;
            picLogo.SizeMode = PictureBoxSizeMode.Zoom;
            picLogo.BringToFront();
            grpLogo.Refresh();
        }

        /// <summary>
        /// Copies the chosen file to a fixed name under local application data, overwriting any
        /// earlier copy. For example, D:\img\brand.JPG becomes
        /// ...\PharmacyManagement\Logos\company_logo.JPG. A source with no extension is saved as
        /// company_logo.png.
        /// </summary>
        static string CopyLogoToAppData(string sourcePath)
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PharmacyManagement",
                "Logos");
            Directory.CreateDirectory(root);
            var extension = Path.GetExtension(sourcePath);
            if (string.IsNullOrWhiteSpace(extension)) extension = ".png";
            var target = Path.Combine(root, "company_logo" + extension);
            File.Copy(sourcePath, target, true);
            return target;
        }

        /// <summary>
        /// The hint is shown and brought forward only when no image is loaded. Otherwise the
        /// picture is on top.
        /// </summary>
        void UpdateLogoHint()
        {
            var hasLogo = picLogo.Image != null;
            lblLogoHint.Visible = !hasLogo;
            if (hasLogo)
            {
                picLogo.BringToFront();
            }
            else
            {
                lblLogoHint.BringToFront();
            }
        }

        /// <summary>
        /// Clears the editors and the logo by binding an empty profile. This is a local change
        /// only; the stored profile is unchanged until Save.
        /// </summary>
        private void btnAdd_Click(object sender, EventArgs e)
        {
            if (previewMode || savingProfile || requiresProfileReload) return;
            if (!EnsureProfileAccess()) return;
            BindToForm(new PharmacyProfile());
        }

        /// <summary>
        /// Save runs four stages in order: write, read back, compare, audit. The two flags below
        /// record how far it got, so the catch block can show the message that fits that stage.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            if (previewMode || savingProfile || requiresProfileReload) return;
            if (!EnsureProfileAccess()) return;
            // Only the Arabic name, phone and address are required. Whitespace-only input counts
            // as empty.
            if (string.IsNullOrWhiteSpace(nameArEditor.Text)
                || string.IsNullOrWhiteSpace(txtPhone.Text)
                || string.IsNullOrWhiteSpace(addressEditor.Text))
            {
                AppNotifications.Show(this, Present("الرجاء إدخال الاسم عربي ورقم الهاتف والعنوان."), Present("تنبيه"), MessageBoxButtons.OK, MessageBoxIcon.Warning); // tracker-ignore TR025: literal passes through Present.
                return;
            }

            var persistenceAccepted = false;
            var verificationCompleted = false;
            // This snapshot is written, compared against the read-back and audited, so edits made
            // after this point are not part of the save.
            var acceptedProfile = ReadFromForm();
            savingProfile = true;
            UpdateProfileActions();
            try
            {
                writeProfile(acceptedProfile);
                persistenceAccepted = true;
                // From here on a write exists. Setting the flag now keeps Save, Add and Print
                // disabled if any later step returns early or throws, which prevents a second
                // write of the same data.
                requiresProfileReload = true;
                // The database transaction is already committed. Presentation state
                // must never turn that mutation into an ambiguous duplicate-save path.
                if (!EnsureProfileAccess()) return;
                // The profile is read back from storage so the UI reports what was actually
                // stored, not what was sent.
                var persistedProfile = readProfile();
                if (!EnsureProfileAccess()) return;
                if (!MatchesPersistedProfile(acceptedProfile, persistedProfile))
                    throw new InvalidOperationException("Profile read-back does not match the submitted values.");
                verificationCompleted = true;
                // The audit is best effort. A failure is logged and does not undo or fail the
                // save.
                try { recordAudit(acceptedProfile); }
                catch (Exception auditException) { AppDiagnostics.Log("PharmacyProfile:BestEffortAudit", auditException); }
                if (!EnsureProfileAccess()) return;
                UiTheme.SetFormStatus(this, Present("تم حفظ بيانات الصيدلية والتحقق منها في قاعدة البيانات."), true);
                if (!EnsureProfileAccess()) return;
                // This is the only place a save re-enables the actions. It is reached only after
                // write, read-back, match and status all succeed.
                requiresProfileReload = false;
            }
            catch (Exception ex)
            {
                if (!EnsureProfileAccess()) return;
                // The write itself failed and nothing was committed. The reload flag is still
                // clear, so the user can correct the data and retry.
                if (!persistenceAccepted)
                {
                    UiTheme.ShowOperationIssue(this, "حفظ بيانات الصيدلية", ex);
                    return;
                }
                // The data is stored and verified, and only a later step failed. The user is told
                // not to repeat the save.
                if (verificationCompleted)
                {
                    UiTheme.ShowCompletedOperationFollowUpFailure(
                        this,
                        "حفظ بيانات الصيدلية",
                        acceptedProfile.NameAr,
                        ex,
                        "لا تكرر العملية؛ أغلق النافذة ثم افتحها مجددًا لمراجعة النتيجة.");
                    return;
                }
                // The write was accepted, but the read-back failed or did not match. The logged
                // diagnostic code goes into the warning so support can trace it, and the form
                // stays locked.
                var diagnostic = AppDiagnostics.Log("PharmacyProfile:ReadBack", ex);
                UiTheme.SetFormStatus(this, Present("اكتمل طلب الحفظ؛ يلزم التحقق"), false);
                AppNotifications.Show(this,
                    UiLanguageCatalog.Format(presentationLeftToRight, "اكتمل طلب حفظ بيانات الصيدلية، لكن تعذر تأكيد تطابق القراءة.\nالمرجع: {0}\n\nلا تكرر الحفظ؛ أغلق النافذة وأعد فتحها للمراجعة.\n\nرمز الدعم: {1}", acceptedProfile.NameAr, diagnostic), Present("اكتمل طلب الحفظ؛ يلزم التحقق"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // This runs on every path, including the early returns, so the saving flag and
                // wait cursor are always released.
                savingProfile = false;
                UpdateProfileActions();
            }
        }
        /// <summary>
        /// A null profile on either side counts as a mismatch. All seventeen fields produced by
        /// ReadFromForm are compared, the logo path included.
        /// </summary>
        static bool MatchesPersistedProfile(PharmacyProfile submitted, PharmacyProfile persisted)
        {
            if (submitted == null || persisted == null) return false;
            return SameText(submitted.NameAr, persisted.NameAr)
                && SameText(submitted.NameEn, persisted.NameEn)
                && SameText(submitted.ActivityAr, persisted.ActivityAr)
                && SameText(submitted.ActivityEn, persisted.ActivityEn)
                && SameText(submitted.CommercialRegNo, persisted.CommercialRegNo)
                && SameText(submitted.LicenseNo, persisted.LicenseNo)
                && SameText(submitted.Mobile, persisted.Mobile)
                && SameText(submitted.Phone, persisted.Phone)
                && SameText(submitted.TaxNo, persisted.TaxNo)
                && SameText(submitted.Address, persisted.Address)
                && SameText(submitted.InvoiceNotes, persisted.InvoiceNotes)
                && SameText(submitted.HeaderFooter, persisted.HeaderFooter)
                && SameText(submitted.Fax, persisted.Fax)
                && SameText(submitted.PoBox, persisted.PoBox)
                && SameText(submitted.Email, persisted.Email)
                && SameText(submitted.Website, persisted.Website)
                && SameText(submitted.LogoPath, persisted.LogoPath);
        }
        /// <summary>
        /// Treats null as empty and trims both sides, then compares ordinally. For example, " A "
        /// matches "A", but "a" does not match "A".
        /// </summary>
        static bool SameText(string left, string right)
        {
            return string.Equals((left ?? string.Empty).Trim(), (right ?? string.Empty).Trim(), StringComparison.Ordinal);
        }

        /// <summary>
        /// All mode draws the header fields and the invoice notes on one page.
        /// </summary>
        private void btnPrint_Click(object sender, EventArgs e) => PrintSection("all");

        private void btnHelp_Click(object sender, EventArgs e)
        {
            AppNotifications.Show(this,
                Present("أدخل بيانات الشركة ثم اضغط حفظ.\nانقر على مربع الشعار أو زر اختيار صورة.\nاستخدم زر الطباعة أو رابط ذيل الفاتورة للمعاينة."), Present("مساعدة"), MessageBoxButtons.OK, MessageBoxIcon.Information); // tracker-ignore TR025: literal passes through Present.
        }

        /// <summary>
        /// The dialog result is OK whether or not anything was saved, so callers cannot use it to
        /// tell that a save happened.
        /// </summary>
        private void btnExit_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// The picture and the hint also route their clicks here. Their container is disabled by
        /// UpdateProfileActions, which blocks those clicks outside the editable state.
        /// </summary>
        private void btnPickLogo_Click(object sender, EventArgs e)
        {
            if (previewMode) return;
            using (var ofd = new OpenFileDialog())
            {
                ofd.Filter = "Image Files|*.png;*.jpg;*.jpeg;*.bmp;*.gif";
                ofd.Title = "اختيار صورة الشعار";
                if (ofd.ShowDialog(this) == DialogResult.OK)
                {
                    // The file is copied into application data first, and the copy is then shown.
                    // The stored profile only picks up the new path on the next Save.
                    LoadLogo(CopyLogoToAppData(ofd.FileName));
                }
            }
        }

        /// <summary>
        /// Guarded like the other actions. PrintCompanyPage reads printMode while the preview
        /// renders, and the document and dialog are both disposed when the dialog closes.
        /// </summary>
        void PrintSection(string mode)
        {
            if (previewMode || savingProfile || requiresProfileReload) return;
            if (!EnsureProfileAccess()) return;
            printMode = mode;
            using (var doc = new PrintDocument())
            {
                doc.PrintPage += PrintCompanyPage;
                using (var preview = new PrintPreviewDialog())
                {
                    preview.Document = doc;
                    preview.Width = 900;
                    preview.Height = 700;
                    preview.ShowDialog(this);
                }
            }
        }

        /// <summary>
        /// PrintSection overwrites this before each preview, so this initial value is never what a
        /// preview uses.
        /// </summary>
        string printMode = "header";

        /// <summary>
        /// Reads the editors, not storage, each time the page renders, so a preview shows unsaved
        /// edits. Vertical position starts at 40 and grows by 40 after the title, 70 after a logo
        /// and 24 per drawn field. With a logo and seven non-empty header fields, y ends at 40 + 40
        /// + 70 + 7 × 24 = 318. HasMorePages is never set, so the output is one page.
        /// </summary>
        void PrintCompanyPage(object sender, PrintPageEventArgs e)
        {
            var profile = ReadFromForm();
            float y = 40;

            using (var titleFont = AppFonts.Create(16, FontStyle.Bold))
            using (var labelFont = AppFonts.Create(10, FontStyle.Bold))
            using (var valueFont = AppFonts.Create(10))
            {
                // Any mode other than footer or header gets the company-data title, so "all" lands
                // here.
                var title = printMode == "footer" ? "ذيل الفاتورة" : (printMode == "header" ? "رأس الفاتورة" : "بيانات الشركة");
                e.Graphics.DrawString(title, titleFont, Brushes.Black, 40, y);
                y += 40;

                // The logo is scaled into a fixed 120 × 60 box regardless of its aspect ratio.
                if (picLogo.Image != null)
                {
                    e.Graphics.DrawImage(picLogo.Image, 40, y, 120, 60);
                    y += 70;
                }

                if (printMode == "header" || printMode == "all")
                {
                    DrawLine(e.Graphics, "الاسم عربي", profile.NameAr, ref y, labelFont, valueFont);
                    DrawLine(e.Graphics, "النشاط", profile.ActivityAr, ref y, labelFont, valueFont);
                    DrawLine(e.Graphics, "الهاتف", profile.Phone, ref y, labelFont, valueFont);
                    DrawLine(e.Graphics, "الجوال", profile.Mobile, ref y, labelFont, valueFont);
                    DrawLine(e.Graphics, "العنوان", profile.Address, ref y, labelFont, valueFont);
                    DrawLine(e.Graphics, "السجل التجاري", profile.CommercialRegNo, ref y, labelFont, valueFont);
                    DrawLine(e.Graphics, "الرقم الضريبي", profile.TaxNo, ref y, labelFont, valueFont);

                    if (!string.IsNullOrWhiteSpace(profile.HeaderFooter))
                    {
                        DrawLine(e.Graphics, "رأس/تذيل", profile.HeaderFooter, ref y, labelFont, valueFont);
                    }
                }

                if (printMode == "footer" || printMode == "all")
                {
                    if (!string.IsNullOrWhiteSpace(profile.InvoiceNotes))
                    {
                        DrawLine(e.Graphics, "ملاحظات", profile.InvoiceNotes, ref y, labelFont, valueFont);
                    }
                }
            }
        }

        /// <summary>
        /// Empty or whitespace values are skipped without advancing y, so no blank rows appear. The
        /// label is drawn at x = 40 and the value at x = 160. Each call advances a fixed 24 units,
        /// even for values that span several lines.
        /// </summary>
        static void DrawLine(Graphics g, string label, string value, ref float y, Font labelFont, Font valueFont)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            g.DrawString(label + ":", labelFont, Brushes.DarkSlateGray, 40, y);
            g.DrawString(value, valueFont, Brushes.Black, 160, y);
            y += 24;
        }

        // Two cards laid out with explicit coordinates instead of WinForms docking,
        // so right-to-left mirroring does not reorder them.
        ProfileField[] identityFields;
        /// <summary>
        /// The layout methods place fields by array index. Identity fields 0 to 9 and contact
        /// fields 0 to 3 fill two-column grids, and the last entry of each array spans the full
        /// card width. Reordering an array moves fields on screen.
        /// </summary>
        ProfileField[] contactFields;
        /// <summary>
        /// These native TextBoxes, created by CreateArabicField, hold the Arabic-text values.
        /// BindToForm and ReadFromForm use them instead of the hidden AntD inputs.
        /// </summary>
        TextBox nameArEditor;
        TextBox activityArEditor;
        TextBox addressEditor;
        TextBox invoiceNotesEditor;
        TextBox headerFooterEditor;
        AntdUI.Panel identityCard;
        AntdUI.Panel contactCard;
        Panel profileSurface;
        Label identityHeading;
        Label contactHeading;
        /// <summary>
        /// Re-entry guard. SetBounds and PerformLayout inside LayoutProfileSurface can raise
        /// panelContent.Resize again, and this stops that nested call.
        /// </summary>
        bool profileLayoutUpdating;

        /// <summary>
        /// Builds the two card arrays, moves each caption and input into its card, moves the logo
        /// panel into the contact card, and swaps the designer grid for the new surface. The first
        /// layout runs immediately and again on Shown and every resize of panelContent.
        /// </summary>
        void BuildProfileLayout()
        {
            identityFields = new[]
            {
                CreateArabicField(lblNameAr, txtNameAr, out nameArEditor), new ProfileField(lblNameEn, txtNameEn),
                CreateArabicField(lblActivityAr, txtActivityAr, out activityArEditor), new ProfileField(lblActivityEn, txtActivityEn),
                new ProfileField(lblCommercialReg, txtCommercialReg), new ProfileField(lblLicenseNo, txtLicenseNo),
                new ProfileField(lblMobile, txtMobile), new ProfileField(lblPhone, txtPhone),
                new ProfileField(lblTaxNo, txtTaxNo), CreateArabicField(lblAddress, txtAddress, out addressEditor),
                CreateArabicField(lblInvoiceNotes, txtInvoiceNotes, out invoiceNotesEditor)
            };
            contactFields = new[]
            {
                new ProfileField(lblFax, txtFax), new ProfileField(lblPoBox, txtPoBox),
                new ProfileField(lblEmail, txtEmail), new ProfileField(lblWebsite, txtWebsite),
                CreateArabicField(lblHeaderFooter, txtHeaderFooter, out headerFooterEditor)
            };
            profileSurface = new Panel { Name = "profileSurface", BackColor = UiTheme.Background };
            identityCard = DesktopComponents.Card("profileIdentityCard");
            contactCard = DesktopComponents.Card("profileContactCard");
            identityHeading = CreateProfileHeading("الهوية والبيانات الرسمية");
            contactHeading = CreateProfileHeading("الاتصال والشعار والفاتورة");
            identityCard.Controls.Add(identityHeading);
            contactCard.Controls.Add(contactHeading);
            foreach (var field in identityFields) MoveProfileField(identityCard, field);
            foreach (var field in contactFields) MoveProfileField(contactCard, field);
            panelLogo.Dock = DockStyle.None;
            panelLogo.Padding = Padding.Empty;
            panelLogo.BackColor = UiTheme.Surface;
            contactCard.Controls.Add(panelLogo);
            profileSurface.Controls.Add(identityCard);
            profileSurface.Controls.Add(contactCard);
            // The designer grid is hidden and detached. Its now-empty panels and tables stay alive
            // as fields but are no longer displayed.
            gridMain.Visible = false;
            panelContent.Controls.Remove(gridMain);
            panelContent.AutoScroll = true;
            panelContent.Padding = Padding.Empty;
            panelContent.Controls.Add(profileSurface);
            profileSurface.BringToFront();
            panelContent.Resize += (sender, args) => LayoutProfileSurface();
            Shown += (sender, args) => LayoutProfileSurface();
            LayoutProfileSurface();
        }

        /// <summary>
        /// The hidden input gets a suffixed name, so the native editor can take the designer name
        /// without two controls sharing it. Multiline and AcceptsReturn are copied from the hidden
        /// input, and the frame's Resize handler keeps the editor inset as the frame changes size.
        /// </summary>
        ProfileField CreateArabicField(Label caption, AntdUI.Input legacyInput, out TextBox editor)
        {
            var fieldName = legacyInput.Name;
            // Keep the shared AntD Input contract object alive for tokens, behavior
            // and existing diagnostics, but do not display its painted text surface
            // on the company-profile screen. The native TextBox below is the single
            // visible editor and owns keyboard, RTL, selection and clipboard input.
            legacyInput.Name = fieldName + "AntdLegacy";
            legacyInput.Visible = false;
            var nativeEditor = new TextBox
            {
                Name = fieldName,
                Multiline = legacyInput.Multiline,
                AcceptsReturn = legacyInput.Multiline,
                ScrollBars = ScrollBars.None,
                BorderStyle = BorderStyle.None,
                AutoSize = !legacyInput.Multiline,
                Font = AppFonts.Create(9.5f),
                BackColor = UiTheme.Surface,
                ForeColor = UiTheme.Text,
                RightToLeft = RightToLeft.Yes,
                TextAlign = HorizontalAlignment.Right,
                AccessibleRole = AccessibleRole.Text
            };
            var frame = new AntdUI.Panel
            {
                Name = fieldName + "Frame",
                Back = UiTheme.Surface,
                BackColor = UiTheme.Surface,
                BorderColor = UiTheme.Border,
                BorderWidth = 1,
                Radius = 8
            };
            editor = nativeEditor;
            frame.Controls.Add(nativeEditor);
            frame.Resize += (sender, args) => LayoutNativeEditor(frame, nativeEditor);
            return new ProfileField(caption, frame, nativeEditor);
        }

        /// <summary>
        /// The control name is chosen by comparing the untranslated title, so this must receive the
        /// Arabic literal, not an already-translated string.
        /// </summary>
        Label CreateProfileHeading(string title)
        {
            return new Label
            {
                Name = title == "الهوية والبيانات الرسمية" ? "profileIdentityHeading" : "profileContactHeading",
                Text = Present(title),
                AutoSize = false,
                Font = AppFonts.Create(12f, FontStyle.Bold),
                ForeColor = UiTheme.Text,
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.No,
                TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight
            };
        }

        /// <summary>
        /// Docking and margins are cleared so that SetBounds alone positions the field. The caption
        /// text is copied into the editor's accessible name at this moment, so later caption
        /// changes do not reach the editor.
        /// </summary>
        void MoveProfileField(System.Windows.Forms.Control card, ProfileField field)
        {
            field.Caption.Dock = DockStyle.None;
            field.Input.Dock = DockStyle.None;
            field.Caption.Margin = Padding.Empty;
            field.Input.Margin = Padding.Empty;
            field.Caption.RightToLeft = RightToLeft.No;
            field.Caption.TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            field.Caption.Font = AppFonts.Create(9f, FontStyle.Bold);
            field.Caption.ForeColor = UiTheme.MutedText;
            field.Caption.BackColor = Color.Transparent;
            field.Editor.AccessibleName = field.Caption.Text;
            field.Editor.AccessibleRole = AccessibleRole.Text;
            card.Controls.Add(field.Caption);
            card.Controls.Add(field.Input);
        }

        /// <summary>
        /// Two columns are used when the width is at least 1180. If the provisional content height
        /// exceeds the visible height, the scroll bar width is subtracted first and the choice is
        /// made again. At 1400 × 700 no scroll bar is needed and each column is (1400 − 48) / 2 =
        /// 676 wide. At 900 wide there is a single column 868 wide, the contact card starts at 16 +
        /// 520 + 16 = 552, and the content height is 552 + 576 + 16 = 1144.
        /// </summary>
        void LayoutProfileSurface()
        {
            if (profileLayoutUpdating || profileSurface == null || panelContent.ClientSize.Width <= 0) return;
            profileLayoutUpdating = true;
            // Mirroring is switched off so the coordinates below are literal. In Arabic mode the
            // column order is flipped explicitly by identityX and contactX instead.
            panelContent.RightToLeft = RightToLeft.No;
            profileSurface.SuspendLayout();
            try
            {
                var availableWidth = panelContent.ClientSize.Width;
                var provisionalTwoColumns = availableWidth >= 1180;
                var provisionalHeight = provisionalTwoColumns ? 608 : 1128;
                if (provisionalHeight > panelContent.ClientSize.Height)
                    availableWidth -= SystemInformation.VerticalScrollBarWidth;
                availableWidth = Math.Max(1, availableWidth);
                var twoColumns = availableWidth >= 1180;
                var columnWidth = twoColumns ? ((availableWidth - 32) - 16) / 2 : (availableWidth - 32);
                var identityHeight = 520;
                var contactHeight = 576;
                var identityX = twoColumns && !presentationLeftToRight ? 16 + columnWidth + 16 : 16;
                var contactX = twoColumns && !presentationLeftToRight ? 16 : twoColumns ? 16 + columnWidth + 16 : 16;
                var contactY = twoColumns ? 16 : 16 + identityHeight + 16;
                var contentHeight = (twoColumns ? Math.Max(identityHeight, contactHeight) : contactY + contactHeight) + 16;
                profileSurface.SetBounds(0, 0, availableWidth, Math.Max(panelContent.ClientSize.Height, contentHeight));
                panelContent.AutoScrollMinSize = new Size(0, profileSurface.Height);
                identityCard.SetBounds(identityX, 16, columnWidth, identityHeight);
                contactCard.SetBounds(contactX, contactY, columnWidth, contactHeight);
                LayoutIdentityCard(columnWidth);
                LayoutContactCard(columnWidth);
                panelContent.PerformLayout();
            }
            finally
            {
                // The guard is reset in finally, so an exception during layout does not block
                // every later relayout.
                profileSurface.ResumeLayout(false);
                profileLayoutUpdating = false;
            }
        }

        /// <summary>
        /// Fields 0 to 9 form five rows of two, with a 66-pixel row pitch. In Arabic mode even
        /// indexes go to the right column. For a card width of 676, each column is (676 − 36 − 14)
        /// / 2 = 313; field 3 in English mode sits at x = 18 + 327 = 345, y = 116. Field 10 starts
        /// at 384, below the last grid input, which ends at 314 + 25 + 36 = 375.
        /// </summary>
        void LayoutIdentityCard(int cardWidth)
        {
            var columnWidth = Math.Max(140, ((cardWidth - 36) - 14) / 2);
            identityHeading.SetBounds(18, 12, cardWidth - 36, 30);
            for (var i = 0; i < 10; i++)
            {
                var column = presentationLeftToRight ? i % 2 : 1 - (i % 2);
                var x = 18 + (column * (columnWidth + 14));
                var y = 50 + ((i / 2) * 66);
                LayoutProfileField(identityFields[i], x, y, columnWidth, 36);
            }
            LayoutProfileField(identityFields[10], 18, 384, cardWidth - 36, 94);
        }

        /// <summary>
        /// Same grid rule for four fields in two rows. The multiline field starts at 186, and the
        /// logo panel at 310 sits below its end at 303. The logo group is at most 228 wide and
        /// centred: for a 640-wide panel, logoX = (640 − 228) / 2 = 206.
        /// </summary>
        void LayoutContactCard(int cardWidth)
        {
            var columnWidth = Math.Max(140, ((cardWidth - 36) - 14) / 2);
            contactHeading.SetBounds(18, 12, cardWidth - 36, 30);
            for (var i = 0; i < 4; i++)
            {
                var column = presentationLeftToRight ? i % 2 : 1 - (i % 2);
                var x = 18 + (column * (columnWidth + 14));
                var y = 50 + ((i / 2) * 66);
                LayoutProfileField(contactFields[i], x, y, columnWidth, 36);
            }
            LayoutProfileField(contactFields[4], 18, 186, cardWidth - 36, 92);
            panelLogo.SetBounds(18, 310, cardWidth - 36, 244);
            var logoWidth = Math.Min(228, panelLogo.ClientSize.Width);
            var logoX = Math.Max(0, (panelLogo.ClientSize.Width - logoWidth) / 2);
            grpLogo.SetBounds(logoX, 0, logoWidth, 184);
            btnPickLogo.SetBounds(logoX, 194, logoWidth, 42);
        }

        /// <summary>
        /// The caption is 22 tall and the input starts 25 below it. Multiline inputs get radius 8;
        /// single-line ones get the action radius for their height. A framed native editor is
        /// re-inset after its frame moves.
        /// </summary>
        static void LayoutProfileField(ProfileField field, int x, int y, int width, int inputHeight)
        {
            field.Caption.SetBounds(x, y, width, 22);
            field.Input.SetBounds(x, y + 25, width, inputHeight);
            if (field.Input is AntdUI.Input antInput) antInput.Radius = field.Multiline ? 8 : DesktopDesignTokens.ActionRadius(inputHeight);
            if (field.Input is AntdUI.Panel inputFrame && field.Editor is TextBox nativeEditor)
            {
                inputFrame.Radius = field.Multiline ? 8 : DesktopDesignTokens.ActionRadius(inputHeight);
                LayoutNativeEditor(inputFrame, nativeEditor);
            }
        }

        /// <summary>
        /// The editor is inset 10 pixels on each side and never narrower than 1. A multiline editor
        /// fills the frame minus 8 pixels top and bottom. A single-line editor keeps its preferred
        /// height and is centred: a 36-tall frame with a preferred height of 24 gives y = 6.
        /// </summary>
        static void LayoutNativeEditor(AntdUI.Panel frame, TextBox editor)
        {
            if (frame == null || editor == null || frame.ClientSize.Width <= 0) return;
            if (editor.Multiline)
            {
                editor.SetBounds(10, 8, Math.Max(1, frame.ClientSize.Width - 20), Math.Max(1, frame.ClientSize.Height - 16));
                return;
            }
            // Single-line editors keep their preferred height and are centered vertically in the frame.
            var preferred = editor.PreferredHeight;
            editor.SetBounds(10, Math.Max(0, (frame.ClientSize.Height - preferred) / 2),
                Math.Max(1, frame.ClientSize.Width - 20), preferred);
        }

        /// <summary>
        /// The designer container is disposed when present, then the base form, which disposes the
        /// child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            panelHeader = new Panel();
            lblClose = new Label();
            lblSubtitle = new Label();
            lblTitle = new Label();
            panelToolbar = new Panel();
            flowToolbar = new FlowLayoutPanel();
            btnToolAdd = new AntdUI.Button();
            btnToolSave = new AntdUI.Button();
            btnToolPrint = new AntdUI.Button();
            btnToolHelp = new AntdUI.Button();
            btnToolExit = new AntdUI.Button();
            panelContent = new Panel();
            gridMain = new TableLayoutPanel();
            panelRight = new Panel();
            tblRight = new TableLayoutPanel();
            lblNameAr = new Label();
            txtNameAr = new AntdUI.Input();
            lblNameEn = new Label();
            txtNameEn = new AntdUI.Input();
            lblActivityAr = new Label();
            txtActivityAr = new AntdUI.Input();
            lblActivityEn = new Label();
            txtActivityEn = new AntdUI.Input();
            lblCommercialReg = new Label();
            txtCommercialReg = new AntdUI.Input();
            lblLicenseNo = new Label();
            txtLicenseNo = new AntdUI.Input();
            lblMobile = new Label();
            txtMobile = new AntdUI.Input();
            lblPhone = new Label();
            txtPhone = new AntdUI.Input();
            lblTaxNo = new Label();
            txtTaxNo = new AntdUI.Input();
            lblAddress = new Label();
            txtAddress = new AntdUI.Input();
            lblInvoiceNotes = new Label();
            txtInvoiceNotes = new AntdUI.Input();
            panelCenter = new Panel();
            tblCenter = new TableLayoutPanel();
            lblHeaderFooter = new Label();
            txtHeaderFooter = new AntdUI.Input();
            lblFax = new Label();
            txtFax = new AntdUI.Input();
            lblPoBox = new Label();
            txtPoBox = new AntdUI.Input();
            lblEmail = new Label();
            txtEmail = new AntdUI.Input();
            txtWebsite = new AntdUI.Input();
            lblWebsite = new Label();
            panelLogo = new Panel();
            btnPickLogo = new AntdUI.Button();
            grpLogo = new GroupBox();
            picLogo = new PictureBox();
            lblLogoHint = new Label();
            panelHeader.SuspendLayout();
            panelToolbar.SuspendLayout();
            flowToolbar.SuspendLayout();
            panelContent.SuspendLayout();
            gridMain.SuspendLayout();
            panelRight.SuspendLayout();
            tblRight.SuspendLayout();
            panelCenter.SuspendLayout();
            tblCenter.SuspendLayout();
            panelLogo.SuspendLayout();
            grpLogo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)picLogo).BeginInit();
            SuspendLayout();
            // 
            // panelHeader
            // 
            panelHeader.BackColor = Color.FromArgb(33, 105, 92);
            panelHeader.Controls.Add(lblClose);
            panelHeader.Controls.Add(lblSubtitle);
            panelHeader.Controls.Add(lblTitle);
            panelHeader.Dock = DockStyle.Top;
            panelHeader.Location = new Point(0, 0);
            panelHeader.Name = "panelHeader";
            panelHeader.Size = new Size(1140, 88);
            panelHeader.TabIndex = 2;
            // 
            // lblClose
            // 
            lblClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblClose.AutoSize = true;
            lblClose.Cursor = Cursors.Hand;
            lblClose.Font = new Font("IBM Plex Sans Arabic", 19.8f, FontStyle.Bold);
            lblClose.ForeColor = Color.WhiteSmoke;
            lblClose.Location = new Point(1083, 10);
            lblClose.Name = "lblClose";
            lblClose.Size = new Size(45, 57);
            lblClose.TabIndex = 2;
            lblClose.Text = "×";
            lblClose.Click += lblClose_Click;
            // 
            // lblSubtitle
            // 
            lblSubtitle.Anchor = AnchorStyles.Top;
            lblSubtitle.AutoSize = true;
            lblSubtitle.Font = new Font("IBM Plex Sans Arabic", 11.25f);
            lblSubtitle.ForeColor = Color.WhiteSmoke;
            lblSubtitle.Location = new Point(420, 50);
            lblSubtitle.Name = "lblSubtitle";
            lblSubtitle.Size = new Size(291, 32);
            lblSubtitle.TabIndex = 1;
            lblSubtitle.Text = "الهوية، الاتصال، الشعار، ونصوص الفواتير";
            lblSubtitle.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // lblTitle
            // 
            lblTitle.Anchor = AnchorStyles.Top;
            lblTitle.AutoSize = true;
            lblTitle.Font = new Font("IBM Plex Sans Arabic", 18f, FontStyle.Bold);
            lblTitle.ForeColor = Color.WhiteSmoke;
            lblTitle.Location = new Point(478, 10);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new Size(208, 52);
            lblTitle.TabIndex = 0;
            lblTitle.Text = "بيانات الصيدلية";
            lblTitle.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // panelToolbar
            // 
            panelToolbar.BackColor = Color.FromArgb(33, 105, 92);
            panelToolbar.Controls.Add(flowToolbar);
            panelToolbar.Dock = DockStyle.Bottom;
            panelToolbar.Location = new Point(0, 704);
            panelToolbar.Name = "panelToolbar";
            panelToolbar.Size = new Size(1140, 64);
            panelToolbar.TabIndex = 1;
            // 
            // flowToolbar
            // 
            flowToolbar.BackColor = Color.FromArgb(33, 105, 92);
            flowToolbar.Controls.Add(btnToolAdd);
            flowToolbar.Controls.Add(btnToolSave);
            flowToolbar.Controls.Add(btnToolPrint);
            flowToolbar.Controls.Add(btnToolHelp);
            flowToolbar.Controls.Add(btnToolExit);
            flowToolbar.Dock = DockStyle.Fill;
            flowToolbar.FlowDirection = FlowDirection.RightToLeft;
            flowToolbar.Location = new Point(0, 0);
            flowToolbar.Name = "flowToolbar";
            flowToolbar.Padding = new Padding(6, 4, 6, 4);
            flowToolbar.Size = new Size(1140, 64);
            flowToolbar.TabIndex = 0;
            flowToolbar.WrapContents = false;
            // 
            // btnToolAdd
            // 
            btnToolAdd.Cursor = Cursors.Hand;
            btnToolAdd.Location = new Point(14, 4);
            btnToolAdd.Margin = new Padding(8, 0, 8, 0);
            btnToolAdd.MinimumSize = new Size(104, 0);
            btnToolAdd.Name = "btnToolAdd";
            btnToolAdd.Size = new Size(112, 48);
            btnToolAdd.TabIndex = 0;
            btnToolAdd.Text = "اضافة";
            btnToolAdd.Click += btnAdd_Click;
            // 
            // btnToolSave
            // 
            btnToolSave.Cursor = Cursors.Hand;
            btnToolSave.Location = new Point(142, 4);
            btnToolSave.Margin = new Padding(8, 0, 8, 0);
            btnToolSave.MinimumSize = new Size(104, 0);
            btnToolSave.Name = "btnToolSave";
            btnToolSave.Size = new Size(112, 48);
            btnToolSave.TabIndex = 1;
            btnToolSave.Text = "حفظ";
            btnToolSave.Click += btnSave_Click;
            // 
            // btnToolPrint
            // 
            btnToolPrint.Cursor = Cursors.Hand;
            btnToolPrint.Location = new Point(270, 4);
            btnToolPrint.Margin = new Padding(8, 0, 8, 0);
            btnToolPrint.MinimumSize = new Size(104, 0);
            btnToolPrint.Name = "btnToolPrint";
            btnToolPrint.Size = new Size(112, 48);
            btnToolPrint.TabIndex = 6;
            btnToolPrint.Text = "طباعة";
            btnToolPrint.Click += btnPrint_Click;
            // 
            // btnToolHelp
            // 
            btnToolHelp.Cursor = Cursors.Hand;
            btnToolHelp.Location = new Point(398, 4);
            btnToolHelp.Margin = new Padding(8, 0, 8, 0);
            btnToolHelp.MinimumSize = new Size(104, 0);
            btnToolHelp.Name = "btnToolHelp";
            btnToolHelp.Size = new Size(112, 48);
            btnToolHelp.TabIndex = 7;
            btnToolHelp.Text = "مساعدة";
            btnToolHelp.Click += btnHelp_Click;
            // 
            // btnToolExit
            // 
            btnToolExit.Cursor = Cursors.Hand;
            btnToolExit.Location = new Point(526, 4);
            btnToolExit.Margin = new Padding(8, 0, 8, 0);
            btnToolExit.MinimumSize = new Size(104, 0);
            btnToolExit.Name = "btnToolExit";
            btnToolExit.Size = new Size(112, 48);
            btnToolExit.TabIndex = 8;
            btnToolExit.Text = "خروج";
            btnToolExit.Click += btnExit_Click;
            // 
            // panelContent
            // 
            panelContent.BackColor = Color.FromArgb(245, 248, 246);
            panelContent.Controls.Add(gridMain);
            panelContent.Dock = DockStyle.Fill;
            panelContent.Location = new Point(0, 88);
            panelContent.Name = "panelContent";
            panelContent.Padding = new Padding(10, 8, 10, 4);
            panelContent.Size = new Size(1140, 616);
            panelContent.TabIndex = 0;
            // 
            // gridMain
            // 
            gridMain.BackColor = Color.FromArgb(245, 248, 246);
            gridMain.ColumnCount = 3;
            gridMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58F));
            gridMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            gridMain.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220F));
            gridMain.Controls.Add(panelRight, 0, 0);
            gridMain.Controls.Add(panelCenter, 1, 0);
            gridMain.Controls.Add(panelLogo, 2, 0);
            gridMain.Dock = DockStyle.Fill;
            gridMain.Location = new Point(10, 8);
            gridMain.Name = "gridMain";
            gridMain.RightToLeft = RightToLeft.Yes;
            gridMain.RowCount = 1;
            gridMain.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            gridMain.Size = new Size(1120, 604);
            gridMain.TabIndex = 0;
            // 
            // panelRight
            // 
            panelRight.BackColor = Color.FromArgb(245, 248, 246);
            panelRight.Controls.Add(tblRight);
            panelRight.Dock = DockStyle.Fill;
            panelRight.Location = new Point(530, 3);
            panelRight.Name = "panelRight";
            panelRight.Padding = new Padding(0, 0, 4, 0);
            panelRight.Size = new Size(587, 598);
            panelRight.TabIndex = 0;
            // 
            // tblRight
            // 
            tblRight.BackColor = Color.FromArgb(245, 248, 246);
            tblRight.ColumnCount = 2;
            tblRight.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 148F));
            tblRight.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tblRight.Controls.Add(lblNameAr, 0, 0);
            tblRight.Controls.Add(txtNameAr, 1, 0);
            tblRight.Controls.Add(lblNameEn, 0, 1);
            tblRight.Controls.Add(txtNameEn, 1, 1);
            tblRight.Controls.Add(lblActivityAr, 0, 2);
            tblRight.Controls.Add(txtActivityAr, 1, 2);
            tblRight.Controls.Add(lblActivityEn, 0, 3);
            tblRight.Controls.Add(txtActivityEn, 1, 3);
            tblRight.Controls.Add(lblCommercialReg, 0, 4);
            tblRight.Controls.Add(txtCommercialReg, 1, 4);
            tblRight.Controls.Add(lblLicenseNo, 0, 5);
            tblRight.Controls.Add(txtLicenseNo, 1, 5);
            tblRight.Controls.Add(lblMobile, 0, 6);
            tblRight.Controls.Add(txtMobile, 1, 6);
            tblRight.Controls.Add(lblPhone, 0, 7);
            tblRight.Controls.Add(txtPhone, 1, 7);
            tblRight.Controls.Add(lblTaxNo, 0, 8);
            tblRight.Controls.Add(txtTaxNo, 1, 8);
            tblRight.Controls.Add(lblAddress, 0, 9);
            tblRight.Controls.Add(txtAddress, 1, 9);
            tblRight.Controls.Add(lblInvoiceNotes, 0, 10);
            tblRight.Controls.Add(txtInvoiceNotes, 1, 10);
            tblRight.Dock = DockStyle.Fill;
            tblRight.Location = new Point(0, 0);
            tblRight.Name = "tblRight";
            tblRight.RightToLeft = RightToLeft.Yes;
            tblRight.RowCount = 11;
            tblRight.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            tblRight.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            tblRight.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            tblRight.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            tblRight.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            tblRight.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            tblRight.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            tblRight.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            tblRight.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            tblRight.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            tblRight.RowStyles.Add(new RowStyle(SizeType.Absolute, 88F));
            tblRight.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            tblRight.Size = new Size(583, 598);
            tblRight.TabIndex = 0;
            // 
            // lblNameAr
            // 
            lblNameAr.BackColor = Color.FromArgb(245, 248, 246);
            lblNameAr.Dock = DockStyle.Fill;
            lblNameAr.Font = new Font("IBM Plex Sans Arabic", 9f, FontStyle.Bold);
            lblNameAr.ForeColor = Color.FromArgb(128, 28, 38);
            lblNameAr.Location = new Point(439, 2);
            lblNameAr.Margin = new Padding(0, 2, 4, 2);
            lblNameAr.Name = "lblNameAr";
            lblNameAr.Size = new Size(144, 24);
            lblNameAr.TabIndex = 0;
            lblNameAr.Text = "الاسم عربي";
            lblNameAr.TextAlign = ContentAlignment.MiddleRight;
            // 
            // txtNameAr
            // 
            txtNameAr.BackColor = Color.White;
            txtNameAr.Dock = DockStyle.Fill;
            txtNameAr.Font = new Font("IBM Plex Sans Arabic", 9.5f);
            txtNameAr.Location = new Point(0, 2);
            txtNameAr.Margin = new Padding(0, 2, 0, 2);
            txtNameAr.Name = "txtNameAr";
            txtNameAr.RightToLeft = RightToLeft.Yes;
            txtNameAr.Size = new Size(435, 31);
            txtNameAr.TabIndex = 1;
            txtNameAr.TextAlign = HorizontalAlignment.Center;
            // 
            // lblNameEn
            // 
            lblNameEn.BackColor = Color.FromArgb(245, 248, 246);
            lblNameEn.Dock = DockStyle.Fill;
            lblNameEn.Font = new Font("IBM Plex Sans Arabic", 9f, FontStyle.Bold);
            lblNameEn.ForeColor = Color.FromArgb(128, 28, 38);
            lblNameEn.Location = new Point(439, 30);
            lblNameEn.Margin = new Padding(0, 2, 4, 2);
            lblNameEn.Name = "lblNameEn";
            lblNameEn.Size = new Size(144, 24);
            lblNameEn.TabIndex = 2;
            lblNameEn.Text = "الاسم انجليزي";
            lblNameEn.TextAlign = ContentAlignment.MiddleRight;
            // 
            // txtNameEn
            // 
            txtNameEn.BackColor = Color.White;
            txtNameEn.Dock = DockStyle.Fill;
            txtNameEn.Font = new Font("IBM Plex Sans Arabic", 9.5f);
            txtNameEn.Location = new Point(0, 30);
            txtNameEn.Margin = new Padding(0, 2, 0, 2);
            txtNameEn.Name = "txtNameEn";
            txtNameEn.RightToLeft = RightToLeft.Yes;
            txtNameEn.Size = new Size(435, 31);
            txtNameEn.TabIndex = 3;
            txtNameEn.TextAlign = HorizontalAlignment.Center;
            // 
            // lblActivityAr
            // 
            lblActivityAr.BackColor = Color.FromArgb(245, 248, 246);
            lblActivityAr.Dock = DockStyle.Fill;
            lblActivityAr.Font = new Font("IBM Plex Sans Arabic", 9f, FontStyle.Bold);
            lblActivityAr.ForeColor = Color.FromArgb(128, 28, 38);
            lblActivityAr.Location = new Point(439, 58);
            lblActivityAr.Margin = new Padding(0, 2, 4, 2);
            lblActivityAr.Name = "lblActivityAr";
            lblActivityAr.Size = new Size(144, 24);
            lblActivityAr.TabIndex = 4;
            lblActivityAr.Text = "النشاط التجاري";
            lblActivityAr.TextAlign = ContentAlignment.MiddleRight;
            // 
            // txtActivityAr
            // 
            txtActivityAr.BackColor = Color.White;
            txtActivityAr.Dock = DockStyle.Fill;
            txtActivityAr.Font = new Font("IBM Plex Sans Arabic", 9.5f);
            txtActivityAr.Location = new Point(0, 58);
            txtActivityAr.Margin = new Padding(0, 2, 0, 2);
            txtActivityAr.Name = "txtActivityAr";
            txtActivityAr.RightToLeft = RightToLeft.Yes;
            txtActivityAr.Size = new Size(435, 31);
            txtActivityAr.TabIndex = 5;
            txtActivityAr.TextAlign = HorizontalAlignment.Center;
            // 
            // lblActivityEn
            // 
            lblActivityEn.BackColor = Color.FromArgb(245, 248, 246);
            lblActivityEn.Dock = DockStyle.Fill;
            lblActivityEn.Font = new Font("IBM Plex Sans Arabic", 9f, FontStyle.Bold);
            lblActivityEn.ForeColor = Color.FromArgb(128, 28, 38);
            lblActivityEn.Location = new Point(439, 86);
            lblActivityEn.Margin = new Padding(0, 2, 4, 2);
            lblActivityEn.Name = "lblActivityEn";
            lblActivityEn.Size = new Size(144, 24);
            lblActivityEn.TabIndex = 6;
            lblActivityEn.Text = "النشاط انجليزي";
            lblActivityEn.TextAlign = ContentAlignment.MiddleRight;
            // 
            // txtActivityEn
            // 
            txtActivityEn.BackColor = Color.White;
            txtActivityEn.Dock = DockStyle.Fill;
            txtActivityEn.Font = new Font("IBM Plex Sans Arabic", 9.5f);
            txtActivityEn.Location = new Point(0, 86);
            txtActivityEn.Margin = new Padding(0, 2, 0, 2);
            txtActivityEn.Name = "txtActivityEn";
            txtActivityEn.RightToLeft = RightToLeft.Yes;
            txtActivityEn.Size = new Size(435, 31);
            txtActivityEn.TabIndex = 7;
            txtActivityEn.TextAlign = HorizontalAlignment.Center;
            // 
            // lblCommercialReg
            // 
            lblCommercialReg.BackColor = Color.FromArgb(245, 248, 246);
            lblCommercialReg.Dock = DockStyle.Fill;
            lblCommercialReg.Font = new Font("IBM Plex Sans Arabic", 9f, FontStyle.Bold);
            lblCommercialReg.ForeColor = Color.FromArgb(128, 28, 38);
            lblCommercialReg.Location = new Point(439, 114);
            lblCommercialReg.Margin = new Padding(0, 2, 4, 2);
            lblCommercialReg.Name = "lblCommercialReg";
            lblCommercialReg.Size = new Size(144, 24);
            lblCommercialReg.TabIndex = 8;
            lblCommercialReg.Text = "رقم السجل التجاري";
            lblCommercialReg.TextAlign = ContentAlignment.MiddleRight;
            // 
            // txtCommercialReg
            // 
            txtCommercialReg.BackColor = Color.White;
            txtCommercialReg.Dock = DockStyle.Fill;
            txtCommercialReg.Font = new Font("IBM Plex Sans Arabic", 9.5f);
            txtCommercialReg.Location = new Point(0, 114);
            txtCommercialReg.Margin = new Padding(0, 2, 0, 2);
            txtCommercialReg.Name = "txtCommercialReg";
            txtCommercialReg.RightToLeft = RightToLeft.Yes;
            txtCommercialReg.Size = new Size(435, 31);
            txtCommercialReg.TabIndex = 9;
            txtCommercialReg.TextAlign = HorizontalAlignment.Center;
            // 
            // lblLicenseNo
            // 
            lblLicenseNo.BackColor = Color.FromArgb(245, 248, 246);
            lblLicenseNo.Dock = DockStyle.Fill;
            lblLicenseNo.Font = new Font("IBM Plex Sans Arabic", 9f, FontStyle.Bold);
            lblLicenseNo.ForeColor = Color.FromArgb(128, 28, 38);
            lblLicenseNo.Location = new Point(439, 142);
            lblLicenseNo.Margin = new Padding(0, 2, 4, 2);
            lblLicenseNo.Name = "lblLicenseNo";
            lblLicenseNo.Size = new Size(144, 24);
            lblLicenseNo.TabIndex = 10;
            lblLicenseNo.Text = "رقم الرخصة";
            lblLicenseNo.TextAlign = ContentAlignment.MiddleRight;
            // 
            // txtLicenseNo
            // 
            txtLicenseNo.BackColor = Color.White;
            txtLicenseNo.Dock = DockStyle.Fill;
            txtLicenseNo.Font = new Font("IBM Plex Sans Arabic", 9.5f);
            txtLicenseNo.Location = new Point(0, 142);
            txtLicenseNo.Margin = new Padding(0, 2, 0, 2);
            txtLicenseNo.Name = "txtLicenseNo";
            txtLicenseNo.RightToLeft = RightToLeft.Yes;
            txtLicenseNo.Size = new Size(435, 31);
            txtLicenseNo.TabIndex = 11;
            txtLicenseNo.TextAlign = HorizontalAlignment.Center;
            // 
            // lblMobile
            // 
            lblMobile.BackColor = Color.FromArgb(245, 248, 246);
            lblMobile.Dock = DockStyle.Fill;
            lblMobile.Font = new Font("IBM Plex Sans Arabic", 9f, FontStyle.Bold);
            lblMobile.ForeColor = Color.FromArgb(128, 28, 38);
            lblMobile.Location = new Point(439, 170);
            lblMobile.Margin = new Padding(0, 2, 4, 2);
            lblMobile.Name = "lblMobile";
            lblMobile.Size = new Size(144, 24);
            lblMobile.TabIndex = 12;
            lblMobile.Text = "رقم الجوال";
            lblMobile.TextAlign = ContentAlignment.MiddleRight;
            // 
            // txtMobile
            // 
            txtMobile.BackColor = Color.White;
            txtMobile.Dock = DockStyle.Fill;
            txtMobile.Font = new Font("IBM Plex Sans Arabic", 9.5f);
            txtMobile.Location = new Point(0, 170);
            txtMobile.Margin = new Padding(0, 2, 0, 2);
            txtMobile.Name = "txtMobile";
            txtMobile.RightToLeft = RightToLeft.Yes;
            txtMobile.Size = new Size(435, 31);
            txtMobile.TabIndex = 13;
            txtMobile.TextAlign = HorizontalAlignment.Center;
            // 
            // lblPhone
            // 
            lblPhone.BackColor = Color.FromArgb(245, 248, 246);
            lblPhone.Dock = DockStyle.Fill;
            lblPhone.Font = new Font("IBM Plex Sans Arabic", 9f, FontStyle.Bold);
            lblPhone.ForeColor = Color.FromArgb(128, 28, 38);
            lblPhone.Location = new Point(439, 198);
            lblPhone.Margin = new Padding(0, 2, 4, 2);
            lblPhone.Name = "lblPhone";
            lblPhone.Size = new Size(144, 24);
            lblPhone.TabIndex = 14;
            lblPhone.Text = "رقم الهاتف";
            lblPhone.TextAlign = ContentAlignment.MiddleRight;
            // 
            // txtPhone
            // 
            txtPhone.BackColor = Color.White;
            txtPhone.Dock = DockStyle.Fill;
            txtPhone.Font = new Font("IBM Plex Sans Arabic", 9.5f);
            txtPhone.Location = new Point(0, 198);
            txtPhone.Margin = new Padding(0, 2, 0, 2);
            txtPhone.Name = "txtPhone";
            txtPhone.RightToLeft = RightToLeft.Yes;
            txtPhone.Size = new Size(435, 31);
            txtPhone.TabIndex = 15;
            txtPhone.TextAlign = HorizontalAlignment.Center;
            // 
            // lblTaxNo
            // 
            lblTaxNo.BackColor = Color.FromArgb(245, 248, 246);
            lblTaxNo.Dock = DockStyle.Fill;
            lblTaxNo.Font = new Font("IBM Plex Sans Arabic", 9f, FontStyle.Bold);
            lblTaxNo.ForeColor = Color.FromArgb(128, 28, 38);
            lblTaxNo.Location = new Point(439, 226);
            lblTaxNo.Margin = new Padding(0, 2, 4, 2);
            lblTaxNo.Name = "lblTaxNo";
            lblTaxNo.Size = new Size(144, 24);
            lblTaxNo.TabIndex = 16;
            lblTaxNo.Text = "الرقم الضريبي";
            lblTaxNo.TextAlign = ContentAlignment.MiddleRight;
            // 
            // txtTaxNo
            // 
            txtTaxNo.BackColor = Color.White;
            txtTaxNo.Dock = DockStyle.Fill;
            txtTaxNo.Font = new Font("IBM Plex Sans Arabic", 9.5f);
            txtTaxNo.Location = new Point(0, 226);
            txtTaxNo.Margin = new Padding(0, 2, 0, 2);
            txtTaxNo.Name = "txtTaxNo";
            txtTaxNo.RightToLeft = RightToLeft.Yes;
            txtTaxNo.Size = new Size(435, 31);
            txtTaxNo.TabIndex = 17;
            txtTaxNo.TextAlign = HorizontalAlignment.Center;
            // 
            // lblAddress
            // 
            lblAddress.BackColor = Color.FromArgb(245, 248, 246);
            lblAddress.Dock = DockStyle.Fill;
            lblAddress.Font = new Font("IBM Plex Sans Arabic", 9f, FontStyle.Bold);
            lblAddress.ForeColor = Color.FromArgb(128, 28, 38);
            lblAddress.Location = new Point(439, 254);
            lblAddress.Margin = new Padding(0, 2, 4, 2);
            lblAddress.Name = "lblAddress";
            lblAddress.Size = new Size(144, 24);
            lblAddress.TabIndex = 18;
            lblAddress.Text = "العنوان";
            lblAddress.TextAlign = ContentAlignment.MiddleRight;
            // 
            // txtAddress
            // 
            txtAddress.BackColor = Color.White;
            txtAddress.Dock = DockStyle.Fill;
            txtAddress.Font = new Font("IBM Plex Sans Arabic", 9.5f);
            txtAddress.Location = new Point(0, 254);
            txtAddress.Margin = new Padding(0, 2, 0, 2);
            txtAddress.Name = "txtAddress";
            txtAddress.RightToLeft = RightToLeft.Yes;
            txtAddress.Size = new Size(435, 31);
            txtAddress.TabIndex = 19;
            txtAddress.TextAlign = HorizontalAlignment.Center;
            // 
            // lblInvoiceNotes
            // 
            lblInvoiceNotes.BackColor = Color.FromArgb(245, 248, 246);
            lblInvoiceNotes.Dock = DockStyle.Fill;
            lblInvoiceNotes.Font = new Font("IBM Plex Sans Arabic", 9f, FontStyle.Bold);
            lblInvoiceNotes.ForeColor = Color.FromArgb(128, 28, 38);
            lblInvoiceNotes.Location = new Point(439, 282);
            lblInvoiceNotes.Margin = new Padding(0, 2, 4, 2);
            lblInvoiceNotes.Name = "lblInvoiceNotes";
            lblInvoiceNotes.Size = new Size(144, 314);
            lblInvoiceNotes.TabIndex = 20;
            lblInvoiceNotes.Text = "ملاحظات الفاتورة";
            lblInvoiceNotes.TextAlign = ContentAlignment.MiddleRight;
            // 
            // txtInvoiceNotes
            // 
            txtInvoiceNotes.BackColor = Color.White;
            txtInvoiceNotes.Dock = DockStyle.Fill;
            txtInvoiceNotes.Font = new Font("IBM Plex Sans Arabic", 9.5f);
            txtInvoiceNotes.Location = new Point(0, 282);
            txtInvoiceNotes.Margin = new Padding(0, 2, 0, 2);
            txtInvoiceNotes.Multiline = true;
            txtInvoiceNotes.Name = "txtInvoiceNotes";
            txtInvoiceNotes.RightToLeft = RightToLeft.Yes;
            txtInvoiceNotes.Size = new Size(435, 314);
            txtInvoiceNotes.TabIndex = 21;
            txtInvoiceNotes.TextAlign = HorizontalAlignment.Center;
            // 
            // panelCenter
            // 
            panelCenter.BackColor = Color.FromArgb(245, 248, 246);
            panelCenter.Controls.Add(tblCenter);
            panelCenter.Dock = DockStyle.Fill;
            panelCenter.Location = new Point(224, 3);
            panelCenter.Name = "panelCenter";
            panelCenter.Padding = new Padding(6, 0, 6, 0);
            panelCenter.Size = new Size(300, 598);
            panelCenter.TabIndex = 1;
            // 
            // tblCenter
            // 
            tblCenter.BackColor = Color.FromArgb(245, 248, 246);
            tblCenter.ColumnCount = 2;
            tblCenter.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 138F));
            tblCenter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tblCenter.Controls.Add(lblHeaderFooter, 0, 0);
            tblCenter.Controls.Add(txtHeaderFooter, 1, 0);
            tblCenter.Controls.Add(lblFax, 0, 1);
            tblCenter.Controls.Add(txtFax, 1, 1);
            tblCenter.Controls.Add(lblPoBox, 0, 2);
            tblCenter.Controls.Add(txtPoBox, 1, 2);
            tblCenter.Controls.Add(lblEmail, 0, 3);
            tblCenter.Controls.Add(txtEmail, 1, 3);
            tblCenter.Controls.Add(txtWebsite, 1, 4);
            tblCenter.Controls.Add(lblWebsite, 0, 4);
            tblCenter.Dock = DockStyle.Fill;
            tblCenter.Location = new Point(6, 0);
            tblCenter.Name = "tblCenter";
            tblCenter.RightToLeft = RightToLeft.Yes;
            tblCenter.RowCount = 5;
            tblCenter.RowStyles.Add(new RowStyle(SizeType.Absolute, 118F));
            tblCenter.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            tblCenter.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            tblCenter.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            tblCenter.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            tblCenter.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            tblCenter.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            tblCenter.Size = new Size(288, 598);
            tblCenter.TabIndex = 0;
            // 
            // lblHeaderFooter
            // 
            lblHeaderFooter.BackColor = Color.FromArgb(245, 248, 246);
            lblHeaderFooter.Dock = DockStyle.Fill;
            lblHeaderFooter.Font = new Font("IBM Plex Sans Arabic", 9f, FontStyle.Bold);
            lblHeaderFooter.ForeColor = Color.FromArgb(128, 28, 38);
            lblHeaderFooter.Location = new Point(154, 2);
            lblHeaderFooter.Margin = new Padding(0, 2, 4, 2);
            lblHeaderFooter.Name = "lblHeaderFooter";
            lblHeaderFooter.Size = new Size(134, 114);
            lblHeaderFooter.TabIndex = 0;
            lblHeaderFooter.Text = "رأس وتذيل الصفحة";
            lblHeaderFooter.TextAlign = ContentAlignment.MiddleRight;
            // 
            // txtHeaderFooter
            // 
            txtHeaderFooter.BackColor = Color.White;
            txtHeaderFooter.Dock = DockStyle.Fill;
            txtHeaderFooter.Font = new Font("IBM Plex Sans Arabic", 9.5f);
            txtHeaderFooter.Location = new Point(0, 2);
            txtHeaderFooter.Margin = new Padding(0, 2, 0, 2);
            txtHeaderFooter.Multiline = true;
            txtHeaderFooter.Name = "txtHeaderFooter";
            txtHeaderFooter.RightToLeft = RightToLeft.Yes;
            txtHeaderFooter.Size = new Size(150, 114);
            txtHeaderFooter.TabIndex = 1;
            txtHeaderFooter.TextAlign = HorizontalAlignment.Center;
            // 
            // lblFax
            // 
            lblFax.BackColor = Color.FromArgb(245, 248, 246);
            lblFax.Dock = DockStyle.Fill;
            lblFax.Font = new Font("IBM Plex Sans Arabic", 9f, FontStyle.Bold);
            lblFax.ForeColor = Color.FromArgb(128, 28, 38);
            lblFax.Location = new Point(154, 120);
            lblFax.Margin = new Padding(0, 2, 4, 2);
            lblFax.Name = "lblFax";
            lblFax.Size = new Size(134, 24);
            lblFax.TabIndex = 2;
            lblFax.Text = "رقم الفاكس";
            lblFax.TextAlign = ContentAlignment.MiddleRight;
            // 
            // txtFax
            // 
            txtFax.BackColor = Color.White;
            txtFax.Dock = DockStyle.Fill;
            txtFax.Font = new Font("IBM Plex Sans Arabic", 9.5f);
            txtFax.Location = new Point(0, 120);
            txtFax.Margin = new Padding(0, 2, 0, 2);
            txtFax.Name = "txtFax";
            txtFax.RightToLeft = RightToLeft.Yes;
            txtFax.Size = new Size(150, 31);
            txtFax.TabIndex = 3;
            txtFax.TextAlign = HorizontalAlignment.Center;
            // 
            // lblPoBox
            // 
            lblPoBox.BackColor = Color.FromArgb(245, 248, 246);
            lblPoBox.Dock = DockStyle.Fill;
            lblPoBox.Font = new Font("IBM Plex Sans Arabic", 9f, FontStyle.Bold);
            lblPoBox.ForeColor = Color.FromArgb(128, 28, 38);
            lblPoBox.Location = new Point(154, 148);
            lblPoBox.Margin = new Padding(0, 2, 4, 2);
            lblPoBox.Name = "lblPoBox";
            lblPoBox.Size = new Size(134, 24);
            lblPoBox.TabIndex = 4;
            lblPoBox.Text = "صندوق البريد";
            lblPoBox.TextAlign = ContentAlignment.MiddleRight;
            // 
            // txtPoBox
            // 
            txtPoBox.BackColor = Color.White;
            txtPoBox.Dock = DockStyle.Fill;
            txtPoBox.Font = new Font("IBM Plex Sans Arabic", 9.5f);
            txtPoBox.Location = new Point(0, 148);
            txtPoBox.Margin = new Padding(0, 2, 0, 2);
            txtPoBox.Name = "txtPoBox";
            txtPoBox.RightToLeft = RightToLeft.Yes;
            txtPoBox.Size = new Size(150, 31);
            txtPoBox.TabIndex = 5;
            txtPoBox.TextAlign = HorizontalAlignment.Center;
            // 
            // lblEmail
            // 
            lblEmail.BackColor = Color.FromArgb(245, 248, 246);
            lblEmail.Dock = DockStyle.Fill;
            lblEmail.Font = new Font("IBM Plex Sans Arabic", 9f, FontStyle.Bold);
            lblEmail.ForeColor = Color.FromArgb(128, 28, 38);
            lblEmail.Location = new Point(154, 176);
            lblEmail.Margin = new Padding(0, 2, 4, 2);
            lblEmail.Name = "lblEmail";
            lblEmail.Size = new Size(134, 24);
            lblEmail.TabIndex = 6;
            lblEmail.Text = "البريد الالكتروني";
            lblEmail.TextAlign = ContentAlignment.MiddleRight;
            // 
            // txtEmail
            // 
            txtEmail.BackColor = Color.White;
            txtEmail.Dock = DockStyle.Fill;
            txtEmail.Font = new Font("IBM Plex Sans Arabic", 9.5f);
            txtEmail.Location = new Point(0, 176);
            txtEmail.Margin = new Padding(0, 2, 0, 2);
            txtEmail.Name = "txtEmail";
            txtEmail.RightToLeft = RightToLeft.Yes;
            txtEmail.Size = new Size(150, 31);
            txtEmail.TabIndex = 7;
            txtEmail.TextAlign = HorizontalAlignment.Center;
            // 
            // txtWebsite
            // 
            txtWebsite.BackColor = Color.White;
            txtWebsite.Dock = DockStyle.Fill;
            txtWebsite.Font = new Font("IBM Plex Sans Arabic", 9.5f);
            txtWebsite.Location = new Point(0, 204);
            txtWebsite.Margin = new Padding(0, 2, 0, 2);
            txtWebsite.Name = "txtWebsite";
            txtWebsite.RightToLeft = RightToLeft.Yes;
            txtWebsite.Size = new Size(150, 31);
            txtWebsite.TabIndex = 9;
            txtWebsite.TextAlign = HorizontalAlignment.Center;
            // 
            // lblWebsite
            // 
            lblWebsite.BackColor = Color.FromArgb(245, 248, 246);
            lblWebsite.Dock = DockStyle.Fill;
            lblWebsite.Font = new Font("IBM Plex Sans Arabic", 9f, FontStyle.Bold);
            lblWebsite.ForeColor = Color.FromArgb(128, 28, 38);
            lblWebsite.Location = new Point(154, 204);
            lblWebsite.Margin = new Padding(0, 2, 4, 2);
            lblWebsite.Name = "lblWebsite";
            lblWebsite.Size = new Size(134, 392);
            lblWebsite.TabIndex = 10;
            lblWebsite.Text = "الموقع الالكتروني";
            lblWebsite.TextAlign = ContentAlignment.MiddleRight;
            // 
            // panelLogo
            // 
            panelLogo.BackColor = Color.FromArgb(245, 248, 246);
            panelLogo.Controls.Add(btnPickLogo);
            panelLogo.Controls.Add(grpLogo);
            panelLogo.Dock = DockStyle.Fill;
            panelLogo.Location = new Point(3, 3);
            panelLogo.Name = "panelLogo";
            panelLogo.Padding = new Padding(6, 4, 4, 4);
            panelLogo.Size = new Size(215, 598);
            panelLogo.TabIndex = 2;
            // 
            // btnPickLogo
            // 
            btnPickLogo.Cursor = Cursors.Hand;
            btnPickLogo.Font = new Font("IBM Plex Sans Arabic", 9f, FontStyle.Bold);
            btnPickLogo.Location = new Point(8, 244);
            btnPickLogo.MinimumSize = new Size(104, 0);
            btnPickLogo.Name = "btnPickLogo";
            btnPickLogo.Size = new Size(196, 40);
            btnPickLogo.TabIndex = 1;
            btnPickLogo.Text = "اختيار صورة";
            btnPickLogo.Click += btnPickLogo_Click;
            // 
            // grpLogo
            // 
            grpLogo.Controls.Add(picLogo);
            grpLogo.Controls.Add(lblLogoHint);
            grpLogo.Font = new Font("IBM Plex Sans Arabic", 9f, FontStyle.Bold);
            grpLogo.Location = new Point(8, 8);
            grpLogo.Name = "grpLogo";
            grpLogo.Size = new Size(196, 228);
            grpLogo.TabIndex = 0;
            grpLogo.TabStop = false;
            grpLogo.Text = "  الشعار  ";
            // 
            // picLogo
            // 
            picLogo.BackColor = Color.White;
            picLogo.BorderStyle = BorderStyle.FixedSingle;
            picLogo.Cursor = Cursors.Hand;
            picLogo.Dock = DockStyle.Fill;
            picLogo.Location = new Point(3, 26);
            picLogo.Name = "picLogo";
            picLogo.Size = new Size(190, 199);
            picLogo.SizeMode = PictureBoxSizeMode.Zoom;
            picLogo.TabIndex = 0;
            picLogo.TabStop = false;
            picLogo.Tag = "UserImage";
            picLogo.Click += btnPickLogo_Click;
            // 
            // lblLogoHint
            // 
            lblLogoHint.BackColor = Color.Transparent;
            lblLogoHint.Cursor = Cursors.Hand;
            lblLogoHint.Dock = DockStyle.Fill;
            lblLogoHint.Font = new Font("IBM Plex Sans Arabic", 9f);
            lblLogoHint.ForeColor = SystemColors.GrayText;
            lblLogoHint.Location = new Point(3, 26);
            lblLogoHint.Name = "lblLogoHint";
            lblLogoHint.Size = new Size(190, 199);
            lblLogoHint.TabIndex = 1;
            lblLogoHint.Text = "انقر لاختيار الشعار\r\nPNG · JPG · BMP";
            lblLogoHint.TextAlign = ContentAlignment.MiddleCenter;
            lblLogoHint.Click += btnPickLogo_Click;
            // 
            // PharmacyCompanyForm
            // 
            AutoScaleDimensions = new SizeF(9F, 28F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.FromArgb(245, 248, 246);
            ClientSize = new Size(1140, 768);
            Controls.Add(panelContent);
            Controls.Add(panelToolbar);
            Controls.Add(panelHeader);
            Font = new Font("IBM Plex Sans Arabic", 9.5f);
            MinimumSize = new Size(1000, 700);
            Name = "PharmacyCompanyForm";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterParent;
            Text = "البيانات الأساسية للشركة";
            Load += PharmacyCompanyForm_Load;
            panelHeader.ResumeLayout(false);
            panelHeader.PerformLayout();
            panelToolbar.ResumeLayout(false);
            flowToolbar.ResumeLayout(false);
            panelContent.ResumeLayout(false);
            gridMain.ResumeLayout(false);
            panelRight.ResumeLayout(false);
            tblRight.ResumeLayout(false);
            tblRight.PerformLayout();
            panelCenter.ResumeLayout(false);
            tblCenter.ResumeLayout(false);
            tblCenter.PerformLayout();
            panelLogo.ResumeLayout(false);
            grpLogo.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)picLogo).EndInit();
            ResumeLayout(false);
        }

        #endregion

        private System.ComponentModel.IContainer components;
        private Panel panelHeader;
        private Label lblClose;
        private Label lblSubtitle;
        private Label lblTitle;
        private Panel panelToolbar;
        private FlowLayoutPanel flowToolbar;
        private AntdUI.Button btnToolAdd;
        private AntdUI.Button btnToolSave;
        private AntdUI.Button btnToolPrint;
        private AntdUI.Button btnToolHelp;
        private AntdUI.Button btnToolExit;
        private Panel panelContent;
        private TableLayoutPanel gridMain;
        private Panel panelRight;
        private TableLayoutPanel tblRight;
        private Label lblNameAr;
        /// <summary>
        /// After BuildProfileLayout, this input and the other four Arabic-text inputs are hidden
        /// and renamed. Their text is neither bound nor read.
        /// </summary>
        private AntdUI.Input txtNameAr;
        private Label lblNameEn;
        private AntdUI.Input txtNameEn;
        private Label lblActivityAr;
        private AntdUI.Input txtActivityAr;
        private Label lblActivityEn;
        private AntdUI.Input txtActivityEn;
        private Label lblCommercialReg;
        private AntdUI.Input txtCommercialReg;
        private Label lblLicenseNo;
        private AntdUI.Input txtLicenseNo;
        private Label lblMobile;
        private AntdUI.Input txtMobile;
        private Label lblPhone;
        private AntdUI.Input txtPhone;
        private Label lblTaxNo;
        private AntdUI.Input txtTaxNo;
        private Label lblAddress;
        private AntdUI.Input txtAddress;
        private Label lblInvoiceNotes;
        private AntdUI.Input txtInvoiceNotes;
        private Panel panelCenter;
        private Panel panelLogo;
        private AntdUI.Button btnPickLogo;
        private GroupBox grpLogo;
        private Label lblLogoHint;
        /// <summary>
        /// The image shown here belongs to this form. LoadLogo disposes the previous image before
        /// assigning a new one.
        /// </summary>
        private PictureBox picLogo;
        private TableLayoutPanel tblCenter;
        private Label lblHeaderFooter;
        private AntdUI.Input txtHeaderFooter;
        private Label lblFax;
        private AntdUI.Input txtFax;
        private Label lblPoBox;
        private AntdUI.Input txtPoBox;
        private Label lblEmail;
        private AntdUI.Input txtEmail;
        private AntdUI.Input txtWebsite;
        private Label lblWebsite;

        /// <summary>
        /// Pairs a caption with two controls: Input, which is positioned, and Editor, which holds
        /// the text. For AntD fields both are the same input. For Arabic fields Input is the frame
        /// and Editor is the native TextBox inside it.
        /// </summary>
        sealed class ProfileField
        {
            internal ProfileField(Label caption, AntdUI.Input input)
            {
                Caption = caption;
                Input = input;
                Editor = input;
                Multiline = input.Multiline;
            }

            internal ProfileField(Label caption, AntdUI.Panel frame, TextBox editor)
            {
                Caption = caption;
                Input = frame;
                Editor = editor;
                Multiline = editor.Multiline;
            }

            internal Label Caption { get; }
            internal System.Windows.Forms.Control Input { get; }
            internal System.Windows.Forms.Control Editor { get; }
            /// <summary>
            /// Taken from the text control at construction. It decides the corner radius and how
            /// the native editor is sized inside its frame.
            /// </summary>
            internal bool Multiline { get; }
        }
    }
}
#pragma warning restore CS0618, WFO2012
