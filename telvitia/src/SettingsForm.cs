/*
 * Builds the settings hub window: a header, a scrollable body and a hint strip along the bottom
 * that reports status. In AntdUI mode the body holds a list of route cards beside a content area,
 * and choosing a card creates that route's form through an injected factory and hosts it as a
 * borderless child in place of a welcome panel; otherwise a legacy grid of menu cards is laid out
 * in one or two columns. The hosted section's lifetime is tracked by embeddedSection,
 * embeddedContainer, embeddedRoute and embeddedClosing, which OpenEmbeddedSection,
 * CloseEmbeddedSection and the Disposed and FormClosed handlers keep in step. The open and close
 * paths check the Settings permission and close the hub when it is missing. Text is held in Arabic
 * and passed through Present, which translates it only for left-to-right, and ApplyPresentation
 * rebuilds text, alignment and layout for a new direction.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace telvitia
{
    public class SettingsForm : Form
    {
        /// <summary>
        /// Legacy card panels, each with icon, title, subtitle and chevron labels. The basic-data
        /// set comes from InitializeComponent, while the currency, compliance, language and device
        /// sets are built at runtime by the Ensure methods.
        /// </summary>
        private Panel cardCurrencies;
        private Label lblCurrencyIcon;
        private Label lblCurrencyTitle;
        private Label lblCurrencySubtitle;
        private Label lblCurrencyChevron;
        private Panel cardSaudiCompliance;
        private Label lblSaudiIcon;
        private Label lblSaudiTitle;
        private Label lblSaudiSubtitle;
        private Label lblSaudiChevron;
        private Panel cardLanguage;
        private Label lblLanguageIcon;
        private Label lblLanguageTitle;
        private Label lblLanguageSubtitle;
        private Label lblLanguageChevron;
        private Panel cardDevices;
        private Label lblDevicesIcon;
        private Label lblDevicesTitle;
        private Label lblDevicesSubtitle;
        private Label lblDevicesChevron;
        /// <summary>
        /// True only while LayoutSettingsCards is moving cards; a Resize raised by that work finds
        /// it set and returns at once instead of starting a nested layout.
        /// </summary>
        private bool arrangingCards;
        /// <summary>
        /// Read-only view of the current direction flag, which changes only through
        /// ApplyPresentation.
        /// </summary>
        internal bool PresentationLeftToRight => presentationLeftToRight;
        /// <summary>
        /// Starts from forceLeftToRight when given, otherwise from UiDirection.IsLeftToRight.
        /// Present, both factories, the card alignment and the side on which the navigation list
        /// sits all read it.
        /// </summary>
        private bool presentationLeftToRight;
        /// <summary>
        /// When set, the open paths return at their first check, the AntdUI buttons only write a
        /// notice into the hint, and the hint's default text becomes the preview notice.
        /// </summary>
        private bool previewOnlyMode;
        /// <summary>
        /// Held true for as long as a modal settings or tax dialog is open. OpenEmbeddedSection
        /// also returns while it is set, so no section can be embedded behind a modal dialog.
        /// </summary>
        private bool openingSettingsDialog;
        /// <summary>
        /// Null until a tax save is confirmed. ApplyPresentation gives it priority over every other
        /// hint text, so the saved-country message survives a change of direction.
        /// </summary>
        private string lastSavedTaxCountry;
        /// <summary>
        /// Arabic composite-format template whose {0} receives the saved country code;
        /// UiLanguageCatalog.Format is given the direction flag as well as the template.
        /// </summary>
        private const string SavedTaxPolicyTemplate = "تم حفظ سياسة الضريبة. البلد: {0}؛ تطبق على الفواتير الجديدة.";
        /// <summary>
        /// Builds the tax form from the left-to-right flag. It serves both the modal tax card and
        /// the embedded "tax" route.
        /// </summary>
        private readonly Func<bool, TaxSettingsForm> createTaxSettings;
        /// <summary>
        /// Builds the form for any other route from the route string and the left-to-right flag.
        /// The constructor rejects a null value for either factory.
        /// </summary>
        private readonly Func<string, bool, Form> createSettingsDialog;
        /// <summary>
        /// The hosted section and its scrolling container are assigned together in
        /// OpenEmbeddedSection and cleared together in CloseEmbeddedSection; a non-null
        /// embeddedSection means a section is on screen.
        /// </summary>
        private Form embeddedSection;
        private Panel embeddedContainer;
        /// <summary>
        /// True while CloseEmbeddedSection is tearing a section down, so the Disposed handler and
        /// nested close calls return instead of repeating the teardown.
        /// </summary>
        private bool embeddedClosing;
        /// <summary>
        /// Route string of the hosted section. OpenEmbeddedSection compares it ordinally to ignore
        /// a click on the route already shown.
        /// </summary>
        private string embeddedRoute;
        private System.ComponentModel.IContainer components;
        private Panel cardTax;
        private Panel panelHeader;
        private Label lblClose;
        private Label lblSubtitle;
        private Label lblTitle;
        private Panel panelBody;
        private Panel cardBasicData;
        private Label lblCardIcon;
        private Label lblCardTitle;
        private Label lblCardSubtitle;
        private Label lblCardChevron;
        private Label lblHint;
        /// <summary>
        /// Non-null only in AntdUI mode. Its presence makes LayoutSettingsCards switch from the
        /// legacy grid to the navigation layout.
        /// </summary>
        private ThemedCardFlowPanel antdCards;
        /// <summary>
        /// Re-entry guard for LayoutAntdCards. Setting label fonts inside the layout raises
        /// FontChanged, which leads back into LayoutSettingsNavigation and so into LayoutAntdCards.
        /// </summary>
        private bool arrangingAntdCards;
        private Panel settingsShell;
        private Panel settingsNavigationPanel;
        private Panel settingsContentPanel;
        private Panel settingsWelcome;
        private AntdUI.Panel settingsWelcomeCard;
        private Label settingsWelcomeTitle;
        private Label settingsWelcomeDescription;
        private Label settingsWelcomeHint;
        /// <summary>
        /// Set at the end of the first ApplyPresentation; RestoreSettingsPresentation does nothing
        /// until then.
        /// </summary>
        private bool settingsPresentationReady;
        /// <summary>
        /// Lower bound, in pixels, for the navigation strip when the shell is too narrow for a side
        /// column.
        /// </summary>
        private const int MinimumCompactNavigationHeight = 64;
        /// <summary>
        /// Height reserved for the hosted editor below the compact strip, used together with half
        /// the available height.
        /// </summary>
        private const int MinimumEmbeddedEditorHeight = 100;

        /// <summary>
        /// Uses AntdUI with the window's own direction and the default factories, and opens the
        /// "basic" section once the window is first shown.
        /// </summary>
        public SettingsForm()
            : this(useAntd: true)
        {
        }

        /// <summary>
        /// Leaves the direction to UiDirection and keeps the default factories, so the first
        /// section opens on Shown whenever useAntd is true and previewOnly is false.
        /// </summary>
        internal SettingsForm(bool useAntd, bool previewOnly = false)
            : this(useAntd, previewOnly, null)
        {
        }

        /// <summary>
        /// Supplies the default factories: the tax route gets a TaxSettingsForm built with false
        /// and the direction flag, and every other route goes through CreateSettingsDialog.
        /// </summary>
        internal SettingsForm(
            bool useAntd,
            bool previewOnly,
            bool? forceLeftToRight)
            : this(
                useAntd,
                previewOnly,
                forceLeftToRight,
                english => new TaxSettingsForm(false, english),
                CreateSettingsDialog,
                openFirstSectionOnShow: true)
        {
        }

        /// <summary>
        /// Takes a custom tax factory but keeps CreateSettingsDialog for the other routes. This
        /// overload never opens a section on Shown.
        /// </summary>
        internal SettingsForm(
            bool useAntd,
            bool previewOnly,
            bool? forceLeftToRight,
            Func<bool, TaxSettingsForm> createTaxSettings)
            : this(
                useAntd,
                previewOnly,
                forceLeftToRight,
                createTaxSettings,
                CreateSettingsDialog,
                openFirstSectionOnShow: false)
        {
        }

        /// <summary>
        /// Both factories are required. The tax route uses createTaxSettings and every other route
        /// uses createSettingsDialog. The first section opens on Shown only when
        /// openFirstSectionOnShow is set and the form is neither a preview nor a legacy
        /// (non-AntdUI) form.
        /// </summary>
        internal SettingsForm(
            bool useAntd,
            bool previewOnly,
            bool? forceLeftToRight,
            Func<bool, TaxSettingsForm> createTaxSettings,
            Func<string, bool, Form> createSettingsDialog,
            bool openFirstSectionOnShow = false)
        {
            this.createSettingsDialog = createSettingsDialog
                ?? throw new ArgumentNullException(nameof(createSettingsDialog));
            this.createTaxSettings = createTaxSettings
                ?? throw new ArgumentNullException(nameof(createTaxSettings));
            // A null forceLeftToRight falls back to the application-wide direction.
            presentationLeftToRight = forceLeftToRight ?? UiDirection.IsLeftToRight;
            previewOnlyMode = previewOnly;
            // The designer controls must exist before the theme, the layout code and the resize
            // handlers below touch panelBody, panelHeader and lblHint.
            InitializeComponent();
            UiTheme.ApplyDialogShell(this, panelBody);
            UiTheme.Apply(this);
            // ApplyModernLayout adds the legacy cards to panelBody before ApplyAntdSettings runs;
            // ApplyAntdSettings then hides every child of panelBody, so in AntdUI mode the legacy
            // cards exist but stay hidden.
            ApplyModernLayout();
            // In AntdUI mode this handler reaches LayoutAntdCards and LayoutSettingsNavigation
            // through the antdCards branch of LayoutSettingsCards.
            panelBody.Resize += (sender, args) => LayoutSettingsCards();
            if (useAntd)
                ApplyAntdSettings(previewOnly);
            panelHeader.Resize += (sender, args) => LayoutPresentationHeader();
            // Runs last so every text, including the AntdUI cards and the hint, is set for the
            // chosen direction, and so settingsPresentationReady becomes true.
            ApplyPresentation(presentationLeftToRight);
            // The first section is opened on Shown rather than here because embedding a form needs
            // the window handle and the final layout.
            if (useAntd && !previewOnly && openFirstSectionOnShow)
                Shown += (sender, args) => OpenEmbeddedSection("basic");
        }

        /// <summary>
        /// Arabic is the source language. Only the left-to-right presentation is translated.
        /// </summary>
        private string Present(string arabicText)
        {
            // For example, with a right-to-left presentation the Arabic argument comes back
            // unchanged, and no catalog lookup is made.
            return presentationLeftToRight
                ? UiLanguageCatalog.Translate(arabicText)
                : arabicText;
        }

        private void LayoutPresentationHeader()
        {
            // Re-lays out the header chrome that ScreenChrome.Apply installed whenever the header
            // is resized or the direction changes.
            ScreenChrome.Relayout(panelHeader);
        }

        private void ApplyModernLayout()
        {
            // Replaces the designer's fixed dialog with a resizable window: the minimum drops from
            // 720x540 to 360x360, and Size.Empty removes any maximum.
            ClientSize = new Size(760, 570);
            MinimumSize = new Size(360, 360);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximumSize = Size.Empty;
            StartPosition = FormStartPosition.CenterParent;
            ScreenChrome.Apply(this, panelHeader, lblTitle, lblSubtitle, 0, true, AppIcon.Settings);
            lblClose.Visible = false;
            // The designer's close label is removed and disposed, because ScreenChrome supplies
            // the header.
            panelHeader.Controls.Remove(lblClose);
            lblClose.Dispose();
            // The hint keeps its own colours and padding after it is moved onto the form; its
            // Padding.Vertical of 8 enters the height that LayoutSettingsShell computes.
            panelBody.BackColor = UiTheme.Background;
            lblHint.ForeColor = UiTheme.MutedText;
            lblHint.BackColor = UiTheme.SurfaceVariant;
            lblHint.Padding = new Padding(8, 4, 8, 4);
            // Draws a one-pixel line in the theme's border colour along the hint's top edge on
            // each paint. The pen is created and disposed within each paint.
            lblHint.Paint += (sender, args) =>
            {
                using var pen = new Pen(UiTheme.Border);
                args.Graphics.DrawLine(pen, 0, 0, lblHint.Width, 0);
            };
            // The basic-data card is themed with OpenBasicDataEmbedded as its open handler; each
            // Ensure call below creates its card first, because ApplyMenuCard needs the card and
            // its labels.
            UiTheme.ApplyMenuCard(
                cardBasicData,
                lblCardIcon,
                lblCardTitle,
                lblCardSubtitle,
                lblCardChevron,
                OpenBasicDataEmbedded);
            EnsureCurrencyCard();
            UiTheme.ApplyMenuCard(
                cardCurrencies,
                lblCurrencyIcon,
                lblCurrencyTitle,
                lblCurrencySubtitle,
                lblCurrencyChevron,
                OpenCurrencyEmbedded);
            EnsureSaudiComplianceCard();
            UiTheme.ApplyMenuCard(
                cardSaudiCompliance,
                lblSaudiIcon,
                lblSaudiTitle,
                lblSaudiSubtitle,
                lblSaudiChevron,
                OpenComplianceEmbedded);
            EnsureLanguageCard();
            UiTheme.ApplyMenuCard(
                cardLanguage,
                lblLanguageIcon,
                lblLanguageTitle,
                lblLanguageSubtitle,
                lblLanguageChevron,
                OpenLanguageEmbedded);
            EnsureDeviceCard();
            UiTheme.ApplyMenuCard(
                cardDevices,
                lblDevicesIcon,
                lblDevicesTitle,
                lblDevicesSubtitle,
                lblDevicesChevron,
                OpenDevicesEmbedded);
            // The tax card is created last and wired to OpenTaxSettings, which shows a modal
            // dialog rather than a hosted section.
            InitializeTaxCard();
            panelBody.AutoScroll = true;
            panelBody.AutoScrollMargin = new Size(0, 12);
            // The legacy body is fixed left-to-right. LayoutSettingsCards places the cards in
            // right-to-left reading order itself, and each card is set to RightToLeft.Yes.
            panelBody.RightToLeft = RightToLeft.No;
            panelBody.Padding = Padding.Empty;
            // The hint is moved out of panelBody onto the form, so LayoutSettingsShell can
            // position it under the body, whose docking is removed.
            lblHint.Parent = this;
            panelBody.Dock = DockStyle.None;
            panelBody.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lblHint.Dock = DockStyle.None;
            lblHint.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // A form resize re-lays out header, body and hint, because the body is no longer
            // docked.
            Resize += (sender, args) => LayoutSettingsShell();
            // The hint's height depends on its wrapped text, so every text change keeps the
            // accessible name in step and re-lays out the shell.
            lblHint.TextChanged += (sender, args) =>
            {
                lblHint.AccessibleName = lblHint.Text;
                LayoutSettingsShell();
            };
            // Assigning the text raises TextChanged, so the handler above runs at once.
            lblHint.Text = Present(
                "إعدادات المعايير السعودية تعمل وفق الأوضاع المتاحة حتى اكتمال الاعتماد الرسمي");
            // Replaces the designer's glyph text on the icon and chevron labels with rendered
            // bitmaps.
            ApplySettingsCardFallbackIcons();
            // The shell goes first so panelBody has its final size before LayoutSettingsCards
            // measures its client width.
            LayoutSettingsShell();
            LayoutSettingsCards();
        }

        /// <summary>
        /// The header stays at the top, the hint sits just above the optional status strip, and the
        /// body fills the space between them. The body never starts above the header's bottom edge,
        /// and is always at least 1 pixel tall.
        /// </summary>
        private void LayoutSettingsShell()
        {
            // The call does nothing until the header, body and hint all exist.
            if (panelHeader == null || panelBody == null || lblHint == null)
                return;
            // Any status strip is found by its control name among the form's own controls; without
            // one the hint sits on the bottom edge.
            var strip = Controls["__UiStatusStrip"] as StatusStrip;
            int statusHeight = strip == null ? 0 : strip.Height;
            // The hint's height grows with its wrapped text, measured at the client width minus
            // 24, and is at least 28 pixels.
            int hintHeight = Math.Max(
                28,
                MeasureCardText(lblHint, Math.Max(1, ClientSize.Width - 24)) + lblHint.Padding.Vertical);
            // For example, a 570-pixel client with a header ending at 72, no strip and a 28-pixel
            // hint gives bodyBottom 542, so the body spans 72 to 542. In a very short window
            // bodyBottom clamps to 72, the body is 1 pixel tall and the hint starts at the
            // header's bottom.
            int bodyBottom = Math.Max(panelHeader.Bottom, ClientSize.Height - statusHeight - hintHeight);
            lblHint.SetBounds(0, bodyBottom, ClientSize.Width, hintHeight);
            panelBody.SetBounds(0, panelHeader.Bottom, ClientSize.Width, Math.Max(1, bodyBottom - panelHeader.Bottom));
            // Z-order is set last to first, so the header ends on top and draws over the body and
            // hint when they overlap.
            panelBody.BringToFront();
            lblHint.BringToFront();
            panelHeader.BringToFront();
        }

        private void ApplySettingsCardFallbackIcons()
        {
            // Icons are rendered at 32 pixels in PrimaryDark, and chevrons at 20 pixels in
            // MutedText from the Back icon.
            ApplyOutlinedIcon(lblCardIcon, AppIcon.Database);
            ApplyOutlinedIcon(lblCurrencyIcon, AppIcon.Currency);
            ApplyOutlinedIcon(lblSaudiIcon, AppIcon.Report);
            ApplyOutlinedIcon(lblLanguageIcon, AppIcon.Language);
            ApplyOutlinedIcon(lblDevicesIcon, AppIcon.Print);
            ApplyChevron(lblCardChevron);
            ApplyChevron(lblCurrencyChevron);
            ApplyChevron(lblSaudiChevron);
            ApplyChevron(lblLanguageChevron);
            ApplyChevron(lblDevicesChevron);
            // The tax card's labels are found by the names given in InitializeTaxCard. A failed
            // cast yields null, which ApplyOutlinedIcon and ApplyChevron ignore.
            ApplyOutlinedIcon(
                cardTax.Controls["taxIcon"] as Label,
                AppIcon.Currency);
            ApplyChevron(cardTax.Controls["taxChevron"] as Label);
        }

        private static void ApplyOutlinedIcon(Label label, AppIcon icon)
        {
            if (label == null)
                return;

            // The old background image is disposed only after the new one has been assigned, and
            // only if it is a different object, so the label never holds a disposed image.
            Image previousImage = label.BackgroundImage;
            // The text is cleared so a designer glyph is not drawn over the centred bitmap.
            label.Text = string.Empty;
            label.BackgroundImage = OutlinedIcons.RenderBitmap(
                icon,
                32,
                UiTheme.PrimaryDark);
            label.BackgroundImageLayout = ImageLayout.Center;
            label.TextAlign = ContentAlignment.MiddleCenter;
            if (previousImage != null && !ReferenceEquals(previousImage, label.BackgroundImage))
                previousImage.Dispose();
        }

        private static void ApplyChevron(Label label)
        {
            if (label == null)
                return;

            Image previousImage = label.BackgroundImage;
            // Same swap as ApplyOutlinedIcon, including disposal of the previous image only when a
            // different one has replaced it.
            label.Text = string.Empty;
            label.BackgroundImage = OutlinedIcons.RenderBitmap(
                AppIcon.Back,
                20,
                UiTheme.MutedText);
            label.BackgroundImageLayout = ImageLayout.Center;
            label.TextAlign = ContentAlignment.MiddleCenter;
            if (previousImage != null && !ReferenceEquals(previousImage, label.BackgroundImage))
                previousImage.Dispose();
        }

        private void EnsureCurrencyCard()
        {
            // Created only once; a second call finds the field set and returns.
            if (cardCurrencies != null)
                return;

            // Size is copied from the basic-data card, and the card is first placed one card width
            // plus 24 pixels to its left. LayoutSettingsCards later overwrites these bounds and
            // all four labels' docking.
            cardCurrencies = new Panel
            {
                Name = "cardCurrencies",
                Size = cardBasicData.Size,
                Location = new Point(
                    cardBasicData.Left - cardBasicData.Width - 24,
                    cardBasicData.Top),
                TabIndex = 1
            };
            lblCurrencyChevron = new Label
            {
                Dock = DockStyle.Left,
                Size = new Size(47, cardCurrencies.Height),
                Text = ">",
                TextAlign = ContentAlignment.MiddleCenter
            };
            // The large top padding pushes the subtitle below the title in the docked layout.
            // LayoutSettingsCards clears padding and docking once it places the labels itself.
            lblCurrencySubtitle = new Label
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(50, 70, 40, 40),
                Text = "الدول والعملات وعملة النظام",
                TextAlign = ContentAlignment.TopRight
            };
            lblCurrencyTitle = new Label
            {
                Dock = DockStyle.Top,
                Height = 28,
                Padding = new Padding(40, 5, 0, 0),
                Text = "العملات",
                TextAlign = ContentAlignment.MiddleRight
            };
            lblCurrencyIcon = new Label
            {
                Dock = DockStyle.Right,
                Width = 88,
                Text = "ر.س",
                TextAlign = ContentAlignment.MiddleCenter
            };
            cardCurrencies.Controls.Add(lblCurrencyChevron);
            cardCurrencies.Controls.Add(lblCurrencySubtitle);
            cardCurrencies.Controls.Add(lblCurrencyTitle);
            cardCurrencies.Controls.Add(lblCurrencyIcon);
            // Added to panelBody so ApplyAntdSettings hides it together with the other legacy
            // cards.
            panelBody.Controls.Add(cardCurrencies);
            cardCurrencies.BringToFront();
        }

        private void EnsureSaudiComplianceCard()
        {
            if (cardSaudiCompliance != null)
                return;

            // No location is set; the card stays where it lands until LayoutSettingsCards
            // positions it.
            cardSaudiCompliance = new Panel
            {
                Name = "cardSaudiCompliance",
                Size = cardBasicData.Size,
                TabIndex = 2
            };
            // Unlike the currency card, this chevron starts without text and gets its image from
            // ApplySettingsCardFallbackIcons.
            lblSaudiChevron = new Label
            {
                Dock = DockStyle.Left,
                Size = new Size(47, cardSaudiCompliance.Height),
                TextAlign = ContentAlignment.MiddleCenter
            };
            lblSaudiSubtitle = new Label
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(50, 70, 40, 40),
                Text = "إضافة أو تعطيل المزايا المدققة",
                TextAlign = ContentAlignment.TopRight
            };
            lblSaudiTitle = new Label
            {
                Dock = DockStyle.Top,
                Height = 28,
                Padding = new Padding(40, 5, 0, 0),
                Text = "المعايير السعودية",
                TextAlign = ContentAlignment.MiddleRight
            };
            lblSaudiIcon = new Label
            {
                Dock = DockStyle.Right,
                Width = 88,
                Text = "SA",
                TextAlign = ContentAlignment.MiddleCenter
            };
            cardSaudiCompliance.Controls.Add(lblSaudiChevron);
            cardSaudiCompliance.Controls.Add(lblSaudiSubtitle);
            cardSaudiCompliance.Controls.Add(lblSaudiTitle);
            cardSaudiCompliance.Controls.Add(lblSaudiIcon);
            panelBody.Controls.Add(cardSaudiCompliance);
            cardSaudiCompliance.BringToFront();
        }
        private void EnsureLanguageCard()
        {
            // Built like the compliance card, but its title and subtitle go through Present, so
            // they are translated for left-to-right.
            if (cardLanguage != null) return;
            cardLanguage = new Panel { Name = "cardLanguage", Size = cardBasicData.Size, TabIndex = 3 };
            lblLanguageChevron = new Label { Dock = DockStyle.Left, Size = new Size(47, cardLanguage.Height), TextAlign = ContentAlignment.MiddleCenter };
            lblLanguageSubtitle = new Label { Dock = DockStyle.Fill, Padding = new Padding(50, 70, 40, 40), TextAlign = ContentAlignment.TopRight };
            lblLanguageTitle = new Label { Dock = DockStyle.Top, Height = 28, Padding = new Padding(40, 5, 0, 0), TextAlign = ContentAlignment.MiddleRight };
            lblLanguageIcon = new Label { Dock = DockStyle.Right, Width = 88, TextAlign = ContentAlignment.MiddleCenter };
            cardLanguage.Controls.Add(lblLanguageChevron);
            cardLanguage.Controls.Add(lblLanguageSubtitle);
            cardLanguage.Controls.Add(lblLanguageTitle);
            cardLanguage.Controls.Add(lblLanguageIcon);
            panelBody.Controls.Add(cardLanguage);
            cardLanguage.BringToFront();
            lblLanguageTitle.Text = Present("مركز اللغة");
            lblLanguageSubtitle.Text = Present("العربية الافتراضية وحالة توفر اللغات");
        }
        private void EnsureDeviceCard()
        {
            // Same pattern as the language card; its labels are filled through Present once the
            // card is in panelBody.
            if (cardDevices != null) return;
            cardDevices = new Panel { Name = "cardDevices", Size = cardBasicData.Size, TabIndex = 4 };
            lblDevicesChevron = new Label { Dock = DockStyle.Left, Size = new Size(47, cardDevices.Height), TextAlign = ContentAlignment.MiddleCenter };
            lblDevicesSubtitle = new Label { Dock = DockStyle.Fill, Padding = new Padding(50, 70, 40, 40), TextAlign = ContentAlignment.TopRight };
            lblDevicesTitle = new Label { Dock = DockStyle.Top, Height = 28, Padding = new Padding(40, 5, 0, 0), TextAlign = ContentAlignment.MiddleRight };
            lblDevicesIcon = new Label { Dock = DockStyle.Right, Width = 88, TextAlign = ContentAlignment.MiddleCenter };
            cardDevices.Controls.Add(lblDevicesChevron);
            cardDevices.Controls.Add(lblDevicesSubtitle);
            cardDevices.Controls.Add(lblDevicesTitle);
            cardDevices.Controls.Add(lblDevicesIcon);
            panelBody.Controls.Add(cardDevices);
            cardDevices.BringToFront();
            lblDevicesTitle.Text = Present("مركز الأجهزة");
            lblDevicesSubtitle.Text = Present("الطابعة ومقاس الإيصال وقارئ الباركود");
        }
        /// <summary>
        /// In AntdUI mode the navigation list replaces the legacy card grid. Otherwise the legacy
        /// cards are laid out in one or two columns, and arrangingCards stops the Resize events
        /// raised by this layout from re-entering it.
        /// </summary>
        private void LayoutSettingsCards()
        {
            if (antdCards != null)
            {
                LayoutAntdCards();
                LayoutSettingsNavigation();
                return;
            }
            // Returns until InitializeTaxCard has created cardTax, because the arrays below read
            // the tax card's child labels by name.
            if (cardTax == null || arrangingCards)
                return;

            arrangingCards = true;
            // AutoScroll is switched off while cards move, and the old offset is put back at the
            // end. AutoScrollPosition.Y is negative, so it is negated here.
            int previousScroll = Math.Max(0, -panelBody.AutoScrollPosition.Y);
            panelBody.SuspendLayout();
            panelBody.AutoScroll = false;
            try
            {
                // The gap grows with the font. For example, with a gap of 16 and a 17-pixel
                // scrollbar, a 760-pixel body leaves 760 - 32 - 17 = 711, so two columns of (711 -
                // 16) / 2 = 347 pixels.
                int gap = Math.Max(12, Font.Height);
                int availableWidth = Math.Max(
                    1,
                    panelBody.ClientSize.Width - (gap * 2) - SystemInformation.VerticalScrollBarWidth);
                // Two columns are used only when at least 640 pixels remain after the gaps and the
                // scrollbar. The legacy panel is forced RightToLeft.No, so column 0 is placed on
                // the right by the column math below.
                int columns = availableWidth >= 640 ? 2 : 1;
                int cardWidth = Math.Max(1, (availableWidth - ((columns - 1) * gap)) / columns);
                // These five arrays are parallel: index i must name the same card in each. The
                // order is also the reading order and the tab order, since TabIndex is set to i.
                Panel[] cards =
                {
                    cardBasicData, cardTax, cardCurrencies,
                    cardLanguage, cardDevices, cardSaudiCompliance
                };
                Label[] titles =
                {
                    lblCardTitle,
                    cardTax.Controls["taxTitle"] as Label,
                    lblCurrencyTitle,
                    lblLanguageTitle,
                    lblDevicesTitle,
                    lblSaudiTitle
                };
                Label[] subtitles =
                {
                    lblCardSubtitle,
                    cardTax.Controls["taxSubtitle"] as Label,
                    lblCurrencySubtitle,
                    lblLanguageSubtitle,
                    lblDevicesSubtitle,
                    lblSaudiSubtitle
                };
                Label[] icons =
                {
                    lblCardIcon,
                    cardTax.Controls["taxIcon"] as Label,
                    lblCurrencyIcon,
                    lblLanguageIcon,
                    lblDevicesIcon,
                    lblSaudiIcon
                };
                Label[] chevrons =
                {
                    lblCardChevron,
                    cardTax.Controls["taxChevron"] as Label,
                    lblCurrencyChevron,
                    lblLanguageChevron,
                    lblDevicesChevron,
                    lblSaudiChevron
                };
                // All cards share one height: the tallest measured title plus subtitle plus three
                // gaps, and at least 132. The subtitle gets at least two lines. For example, gap
                // 16, title 21 and subtitle 42 give max(132, 48+21+42) = 132.
                int cardHeight = 132;
                // The title runs from gap + 24, just past the 24-pixel chevron, to cardWidth - 2 *
                // gap. For example, a 347-pixel card with a gap of 16 gives a 275-pixel title.
                int contentWidth = Math.Max(1, cardWidth - (gap * 3) - 24);
                for (int i = 0; i < cards.Length; i++)
                {
                    int titleHeight = MeasureCardText(titles[i], contentWidth);
                    // The subtitle is measured at the card's full inner width, the width it is
                    // given below.
                    int subtitleLines = Math.Max(
                        subtitles[i].Font.Height * 2,
                        MeasureCardText(subtitles[i], cardWidth - (gap * 2)));
                    cardHeight = Math.Max(cardHeight, gap * 3 + titleHeight + subtitleLines);
                }

                for (int i = 0; i < cards.Length; i++)
                {
                    // (columns - 1 - column) mirrors the column index, so with two columns card 0
                    // sits on the right and card 1 on the left, in right-to-left reading order.
                    int column = i % columns;
                    cards[i].Padding = Padding.Empty;
                    cards[i].RightToLeft = RightToLeft.Yes;
                    // For example, with two columns, card 3 has column 1, which mirrors to 0, so
                    // its x is gap; its row is 3 / 2 = 1, so its y is gap + cardHeight + gap.
                    cards[i].Bounds = new Rectangle(
                        gap + ((columns - 1 - column) * (cardWidth + gap)),
                        gap + ((i / columns) * (cardHeight + gap)),
                        cardWidth,
                        cardHeight);
                    cards[i].TabIndex = i;
                    foreach (Label label in new[] { titles[i], subtitles[i], icons[i], chevrons[i] })
                    {
                        label.Dock = DockStyle.None;
                        label.AutoSize = false;
                        label.Padding = Padding.Empty;
                        label.AutoEllipsis = true;
                    }
                    // Icons are hidden in this layout, and only the chevron sits beside the title.
                    icons[i].Visible = false;
                    int titleHeight = MeasureCardText(titles[i], contentWidth);
                    titles[i].Bounds = new Rectangle(gap + 24, gap, contentWidth, titleHeight);
                    titles[i].TextAlign = ContentAlignment.TopRight;
                    chevrons[i].Bounds = new Rectangle(gap, gap, 24, titleHeight);
                    // The subtitle fills the rest of the card below the title, keeping a gap at
                    // the bottom, and AutoEllipsis cuts any text that still does not fit.
                    subtitles[i].Bounds = new Rectangle(
                        gap,
                        gap * 2 + titleHeight,
                        Math.Max(1, cardWidth - (gap * 2)),
                        cardHeight - (gap * 3) - titleHeight);
                    subtitles[i].TextAlign = ContentAlignment.TopRight;
                }

                // The scroll height is gap plus the row count (rounded up) times (height + gap).
                // For example, six cards in two columns with height 132 and gap 16 give 16 + 3*148
                // = 460.
                panelBody.AutoScrollMinSize = new Size(
                    0,
                    gap + (((cards.Length + columns - 1) / columns) * (cardHeight + gap)));
                lblHint.Height = Math.Max(28, MeasureCardText(lblHint, Math.Max(1, ClientSize.Width - 24)) + 12);
                // Re-runs the shell layout so the hint and body match the current client size.
                LayoutSettingsShell();
            }
            finally
            {
                // Restored in finally, so the scrollbar and resumed layout come back even if
                // measuring throws, and the guard is always cleared.
                panelBody.AutoScroll = true;
                panelBody.AutoScrollPosition = new Point(0, previousScroll);
                panelBody.ResumeLayout(true);
                arrangingCards = false;
            }
        }

        /// <summary>
        /// The measurement uses right-to-left word breaking with an unlimited height, so it returns
        /// the wrapped height at the given width. A width below 1 is clamped to 1.
        /// </summary>
        private static int MeasureCardText(Label label, int width)
        {
            // NoPrefix makes an ampersand count as text rather than as a mnemonic marker, and
            // RightToLeft matches how Arabic text wraps.
            const TextFormatFlags flags = TextFormatFlags.NoPrefix |
                TextFormatFlags.RightToLeft | TextFormatFlags.WordBreak;
            return TextRenderer.MeasureText(
                label.Text,
                label.Font,
                new Size(Math.Max(1, width), int.MaxValue),
                flags)
                .Height;
        }

        /// <summary>
        /// The tax dialog is modal. openingSettingsDialog blocks re-entry from a second click while
        /// it is open. Permission is checked both before and after, because rights may change while
        /// the dialog is up.
        /// </summary>
        private void OpenTaxSettings(object sender, EventArgs e)
        {
            // A preview, an open dialog or a disposed form makes a second click do nothing.
            if (previewOnlyMode || openingSettingsDialog || IsDisposed || Disposing)
                return;
            // Without Settings permission the hub closes instead of opening anything.
            if (!PermissionService.CanOpen(AppPermission.Settings))
            {
                Close();
                return;
            }

            openingSettingsDialog = true;
            bool taxSaved = false;
            string savedCountryCode = null;
            try
            {
                // The using declaration disposes the dialog on every exit, including the early
                // returns and the exception thrown below.
                using var dialog = createTaxSettings(presentationLeftToRight);
                var result = dialog.ShowDialog(this);
                // ShowDialog can return after this form has been disposed, for example when the
                // main window closed it. In that case no UI may be touched.
                if (IsDisposed || Disposing)
                    return;
                if (!PermissionService.CanOpen(AppPermission.Settings))
                {
                    Close();
                    return;
                }
                // Cancel or any other result leaves the hint and lastSavedTaxCountry as they were.
                if (result != DialogResult.OK)
                    return;

                savedCountryCode = dialog.SavedCountryCode;
                // An OK result without a country code is treated as an error, so the hint never
                // reports a save with no country.
                if (string.IsNullOrWhiteSpace(savedCountryCode))
                    throw new InvalidOperationException("Confirmed tax country is missing from the dialog result.");

                // taxSaved is set once the dialog has confirmed the save. A later failure is then
                // reported as a follow-up problem after a completed save rather than as a failed
                // open, and the message tells the user not to repeat the operation.
                taxSaved = true;
                lastSavedTaxCountry = savedCountryCode;
                // UiLanguageCatalog.Format receives the direction, so the message follows the
                // current language; the same formatting is repeated in
                // EmbeddedTaxSection_FormClosed and ApplyPresentation.
                lblHint.Text = UiLanguageCatalog.Format(
                    presentationLeftToRight,
                    SavedTaxPolicyTemplate,
                    savedCountryCode);
                lblHint.AccessibleName = lblHint.Text;
            }
            catch (Exception ex)
            {
                // No message is shown once the form is gone or the permission has been lost.
                if (IsDisposed || Disposing || !PermissionService.CanOpen(AppPermission.Settings))
                    return;
                if (taxSaved)
                    UiTheme.ShowCompletedOperationFollowUpFailure(
                        this,
                        "حفظ إعدادات الضريبة",
                        savedCountryCode,
                        ex,
                        "لا تكرر العملية؛ أغلق النافذة ثم افتحها مجددًا لمراجعة النتيجة.");
                else
                    UiTheme.ShowOperationIssue(this, Present("فتح إعدادات الضريبة"), ex);
            }
            finally
            {
                // Cleared in finally, so a failed dialog does not leave every later open blocked.
                openingSettingsDialog = false;
            }
        }

        /// <summary>
        /// This is the default route factory. An unknown route throws ArgumentOutOfRangeException,
        /// which the callers catch and show as an operation issue.
        /// </summary>
        private static Form CreateSettingsDialog(string route, bool leftToRight)
        {
            // A null route also falls through to the discard arm and throws. "tax" has no case
            // here; OpenEmbeddedSection sends it to createTaxSettings instead.
            return route switch
            {
                "basic" => new PharmacyCompanyForm(false, leftToRight),
                "currency" => new CurrencySettingsForm(false, leftToRight),
                "compliance" => new SaudiCommercialSettingsForm(false, leftToRight),
                "accessibility" => new AccessibilitySettingsForm(false, leftToRight),
                "language" => new LanguageSettingsForm(false, leftToRight),
                "devices" => new DeviceSettingsForm(false, leftToRight, (Func<bool>)null),
                "invoice-headers" => new InvoiceHeaderDefaultsForm(leftToRight, null),
                "sales-shortcuts" => new SalesShortcutSettingsForm(
                    new SalesShortcutProfileStore(
                        SalesShortcutProfileStore.DefaultDirectory),
                    false,
                    leftToRight),
                "excel" => new ExcelDataTransferForm(false),
                "excel-import" => new MedicineCatalogImportForm(false),
                "invoice-drafts" => new InvoiceImportDraftForm(false),
                "cashboxes" => new CashBoxManagementForm(false, null),
                _ => throw new ArgumentOutOfRangeException(nameof(route)),
            };
        }

        /// <summary>
        /// This is the modal counterpart of OpenEmbeddedSection. It uses the same re-entry guard
        /// and the same permission checks before and after the dialog.
        /// </summary>
        private void OpenSettingsDialog(string route)
        {
            if (previewOnlyMode || openingSettingsDialog || IsDisposed || Disposing)
                return;
            if (!PermissionService.CanOpen(AppPermission.Settings))
            {
                Close();
                return;
            }

            openingSettingsDialog = true;
            try
            {
                // The dialog is disposed before the permission is checked again.
                using (var dialog = createSettingsDialog(route, presentationLeftToRight))
                    dialog.ShowDialog(this);
                // Permission lost while the dialog was open closes the hub as well.
                if (!IsDisposed && !Disposing && !PermissionService.CanOpen(AppPermission.Settings))
                    Close();
            }
            catch (Exception ex)
            {
                if (IsDisposed || Disposing)
                    return;
                if (!PermissionService.CanOpen(AppPermission.Settings))
                {
                    Close();
                    return;
                }

                UiTheme.ShowOperationIssue(
                    this,
                    Present("فتح إعدادات النظام"),
                    ex);
            }
            finally
            {
                openingSettingsDialog = false;
            }
        }

        private void OpenBasicData(object sender, EventArgs e)
        {
            // Each handler below passes a fixed route string to OpenSettingsDialog; the string
            // must match a case in CreateSettingsDialog or the call ends in the operation-issue
            // message.
            OpenSettingsDialog("basic");
        }

        private void OpenCurrencySettings(object sender, EventArgs e)
        {
            OpenSettingsDialog("currency");
        }

        private void OpenSaudiComplianceSettings(object sender, EventArgs e)
        {
            OpenSettingsDialog("compliance");
        }

        private void OpenAccessibilitySettings(object sender, EventArgs e)
        {
            OpenSettingsDialog("accessibility");
        }

        private void OpenLanguageSettings(object sender, EventArgs e)
        {
            OpenSettingsDialog("language");
        }

        private void OpenDeviceSettings(object sender, EventArgs e)
        {
            OpenSettingsDialog("devices");
        }

        private void OpenInvoiceHeaders(object sender, EventArgs e)
        {
            OpenSettingsDialog("invoice-headers");
        }

        private void OpenSalesShortcuts(object sender, EventArgs e)
        {
            OpenSettingsDialog("sales-shortcuts");
        }

        private void OpenExcelDataTransfer(object sender, EventArgs e)
        {
            OpenSettingsDialog("excel");
        }

        private void OpenMedicineCatalogImport(object sender, EventArgs e)
        {
            OpenSettingsDialog("excel-import");
        }

        private void OpenInvoiceImportDrafts(object sender, EventArgs e)
        {
            OpenSettingsDialog("invoice-drafts");
        }

        private void OpenCashBoxes(object sender, EventArgs e)
        {
            OpenSettingsDialog("cashboxes");
        }

        private void OpenBasicDataEmbedded(object sender, EventArgs e)
        {
            // The embedded handlers below forward fixed route strings to OpenEmbeddedSection;
            // "tax" is the one route not resolved by CreateSettingsDialog.
            OpenEmbeddedSection("basic");
        }

        private void OpenCurrencyEmbedded(object sender, EventArgs e)
        {
            OpenEmbeddedSection("currency");
        }

        private void OpenComplianceEmbedded(object sender, EventArgs e)
        {
            OpenEmbeddedSection("compliance");
        }

        private void OpenAccessibilityEmbedded(object sender, EventArgs e)
        {
            OpenEmbeddedSection("accessibility");
        }

        private void OpenTaxSettingsEmbedded(object sender, EventArgs e)
        {
            OpenEmbeddedSection("tax");
        }

        private void OpenLanguageEmbedded(object sender, EventArgs e)
        {
            OpenEmbeddedSection("language");
        }

        private void OpenDevicesEmbedded(object sender, EventArgs e)
        {
            OpenEmbeddedSection("devices");
        }

        private void OpenInvoiceHeadersEmbedded(object sender, EventArgs e)
        {
            OpenEmbeddedSection("invoice-headers");
        }

        private void OpenSalesShortcutsEmbedded(object sender, EventArgs e)
        {
            OpenEmbeddedSection("sales-shortcuts");
        }

        private void OpenExcelEmbedded(object sender, EventArgs e)
        {
            OpenEmbeddedSection("excel");
        }

        private void OpenExcelImportEmbedded(object sender, EventArgs e)
        {
            OpenEmbeddedSection("excel-import");
        }

        private void OpenInvoiceDraftsEmbedded(object sender, EventArgs e)
        {
            OpenEmbeddedSection("invoice-drafts");
        }

        private void OpenCashBoxesEmbedded(object sender, EventArgs e)
        {
            OpenEmbeddedSection("cashboxes");
        }

        /// <summary>
        /// Only one embedded section is shown at a time. Reopening the current route does nothing.
        /// A different route first closes the current one, and if that close is cancelled the new
        /// route is not opened, so the user keeps the unsaved section.
        /// </summary>
        private void OpenEmbeddedSection(string route)
        {
            // Also blocked while a modal dialog is open, so a section cannot be hosted behind it.
            if (previewOnlyMode || openingSettingsDialog || IsDisposed || Disposing)
                return;
            if (embeddedSection != null)
            {
                // Ordinal, case-sensitive comparison: "Basic" would count as a different route and
                // replace the current section.
                if (string.Equals(embeddedRoute, route, StringComparison.Ordinal))
                    return;

                CloseEmbeddedSection();
                // embeddedSection is still set only when the section refused to close, and then
                // nothing new is opened.
                if (embeddedSection != null)
                    return;
            }
            // Permission is checked only after the previous section has closed. If the check
            // fails, this form closes instead of opening a new section.
            if (!PermissionService.CanOpen(AppPermission.Settings))
            {
                Close();
                return;
            }

            try
            {
                // If the factory throws, no state field has changed yet and the catch only reports
                // the problem.
                Form form = route == "tax"
                    ? createTaxSettings(presentationLeftToRight)
                    : createSettingsDialog(route, presentationLeftToRight);
                // Setting TopLevel and FormBorderStyle can change MinimumSize, so the declared
                // value is captured first and restored afterwards. LayoutEmbeddedSection relies on
                // it as the lower bound of the scroll area.
                var minimumSize = form.MinimumSize;
                // A top-level form cannot be added to a control collection, so this must be
                // cleared before container.Controls.Add.
                form.TopLevel = false;
                ScreenChrome.SetPageHeaderVisible(form, false);
                form.FormBorderStyle = FormBorderStyle.None;
                form.MinimumSize = minimumSize;
                form.Dock = DockStyle.None;
                form.Location = Point.Empty;
                // Each section gets a fresh scrolling container; CloseEmbeddedSection removes and
                // disposes it along with the section.
                var container = new Panel
                {
                    Name = "settingsEmbeddedContainer",
                    Dock = DockStyle.Fill,
                    BackColor = UiTheme.Background,
                    AutoScroll = true,
                    AutoScrollMargin = new Size(12, 12)
                };
                container.Controls.Add(form);
                container.Resize += (sender, args) => LayoutEmbeddedSection(container, form);
                // A first layout before Show gives the section its size. MeasureEmbeddedContent
                // finds nothing visible until the form is shown, and the Shown handler measures
                // again.
                LayoutEmbeddedSection(container, form);
                // The state fields are assigned before Show() runs. Anything Show triggers
                // (Resize, Shown, layout) then sees a consistent embedded section and container.
                embeddedSection = form;
                embeddedContainer = container;
                embeddedClosing = false;
                embeddedRoute = route;
                // The welcome panel is only removed, not disposed, so CloseEmbeddedSection can put
                // it back.
                settingsContentPanel.Controls.Remove(settingsWelcome);
                settingsContentPanel.Controls.Add(container);
                container.BringToFront();
                // Navigation is re-laid out so the new section is sized and the cards rearranged.
                LayoutSettingsNavigation();
                // Disposed is subscribed only after embeddedSection points at this form. The
                // handler ignores any form that is not the current section.
                form.Disposed += EmbeddedSection_Disposed;
                form.Shown += (sender, args) =>
                {
                    // The page header is hidden a second time on Shown, because the section's own
                    // load and show logic may have made it visible again.
                    ScreenChrome.SetPageHeaderVisible(form, false);
                    LayoutEmbeddedSection(container, form);
                };
                // Only the tax section listens for FormClosed, because only its result updates the
                // hint.
                if (form is TaxSettingsForm)
                    form.FormClosed += EmbeddedTaxSection_FormClosed;
                // Show is non-modal, so this method returns while the section stays open.
                form.Show();
                embeddedSection.BringToFront();
            }
            catch (Exception ex)
            {
                // Nothing is reported after the form is gone, and lost permission closes the hub
                // instead of showing a message.
                if (IsDisposed || Disposing)
                    return;
                if (!PermissionService.CanOpen(AppPermission.Settings))
                {
                    Close();
                    return;
                }

                UiTheme.ShowOperationIssue(
                    this,
                    Present("فتح إعدادات النظام"),
                    ex);
            }
        }

        /// <summary>
        /// Tax sections have a dedicated restore method. Other sections get their non-public
        /// ApplyPresentation(bool) called through reflection, if they declare one. Otherwise the
        /// generic UiDirection is applied, so each embedded page follows the hub's direction on
        /// every layout pass.
        /// </summary>
        private void RestoreEmbeddedPresentation(Form section)
        {
            if (section is TaxSettingsForm taxSettings)
            {
                taxSettings.RestoreTaxSettingsPresentation();
                return;
            }

            // Only a non-public instance method with exactly one bool parameter is matched; a
            // public ApplyPresentation is not found, and that section falls back to
            // UiDirection.Apply.
            var method = section.GetType().GetMethod(
                "ApplyPresentation",
                BindingFlags.Instance | BindingFlags.NonPublic,
                null,
                new[] { typeof(bool) },
                null);
            if (method != null)
                method.Invoke(section, new object[] { presentationLeftToRight });
            else
                UiDirection.Apply(section, presentationLeftToRight);
        }
        /// <summary>
        /// The section is sized to the larger of its declared minimum and the viewport. The
        /// container's scroll area then covers the content actually measured plus a margin of 8
        /// logical pixels. For example, a 600x400 minimum in an 800x300 viewport gives bounds of
        /// 800x400.
        /// </summary>
        private void LayoutEmbeddedSection(Panel container, Form section)
        {
            // The container can still raise Resize while a section is being torn down; a disposed
            // or disposing section is left alone.
            if (container == null || container.IsDisposed
                || section == null || section.IsDisposed || section.Disposing)
                return;

            // Direction is applied before sizing so alignment changes are included in the extent
            // measured below.
            RestoreEmbeddedPresentation(section);
            var declaredSize = section.MinimumSize;
            var viewportSize = container.ClientSize;
            var bounds = new Size(
                Math.Max(1, Math.Max(declaredSize.Width, viewportSize.Width)),
                Math.Max(1, Math.Max(declaredSize.Height, viewportSize.Height)));
            section.SetBounds(0, 0, bounds.Width, bounds.Height);
            // PerformLayout positions the section's docked and anchored children at the new size
            // before they are measured.
            section.PerformLayout();

            var measuredContent = MeasureEmbeddedContent(section);
            // For example, bounds of 800x400 with measured content of 820x390 at 96 DPI give
            // max(800, 828) = 828 by max(400, 398) = 400, so only a horizontal scrollbar appears.
            container.AutoScrollMinSize = new Size(
                Math.Max(bounds.Width, measuredContent.Width + EmbeddedScale(section, 8)),
                Math.Max(bounds.Height, measuredContent.Height + EmbeddedScale(section, 8)));
        }

        /// <summary>
        /// This finds the right-most and bottom-most extent of all visible descendants, in the
        /// root's coordinates, including each child's right and bottom margins. Hidden subtrees are
        /// skipped entirely.
        /// </summary>
        private static Size MeasureEmbeddedContent(Control root)
        {
            int right = 0;
            int bottom = 0;
            // Both extents start at zero, so a root with no visible descendants measures 0x0.
            MeasureEmbeddedContent(root, 0, 0, ref right, ref bottom);
            return new Size(right, bottom);
        }

        private static void MeasureEmbeddedContent(
            Control parent,
            int offsetX,
            int offsetY,
            ref int right,
            ref int bottom)
        {
            foreach (Control child in parent.Controls)
            {
                // Control.Visible is also false when an ancestor is hidden, so before the section
                // has been shown nothing is counted at all.
                if (!child.Visible)
                    continue;

                // Offsets accumulate down the tree. For example, a child at (5, 5), 30 pixels wide
                // with a right margin of 3, inside a panel at (10, 20), pushes right to at least
                // 48.
                int childX = offsetX + child.Left;
                int childY = offsetY + child.Top;
                right = Math.Max(right, childX + child.Width + child.Margin.Right);
                bottom = Math.Max(bottom, childY + child.Height + child.Margin.Bottom);
                MeasureEmbeddedContent(child, childX, childY, ref right, ref bottom);
            }
        }

        /// <summary>
        /// A logical pixel count is scaled by DPI, and never below the 96 DPI size. For example, 8
        /// at 144 DPI gives 12, and 8 at 96 or lower gives 8. The result is at least 1.
        /// </summary>
        private static int EmbeddedScale(Form section, int logicalValue)
        {
            // Division by 96d keeps the result fractional until the rounding, and the DPI is
            // raised to at least 96 first.
            return Math.Max(1, (int)Math.Round(logicalValue * Math.Max(96, ControlDpi.Of(section)) / 96d));
        }
        /// <summary>
        /// Lays out the current section, if any; LayoutSettingsNavigation calls this after moving
        /// the panels.
        /// </summary>
        private void LayoutEmbeddedSection()
        {
            if (embeddedContainer == null || embeddedSection == null)
                return;

            LayoutEmbeddedSection(embeddedContainer, embeddedSection);
        }

        /// <summary>
        /// This handles a section that disposes itself, for example through its own close button.
        /// Disposals that CloseEmbeddedSection started are ignored here, and so are disposals of a
        /// form that has already been replaced.
        /// </summary>
        private void EmbeddedSection_Disposed(object sender, EventArgs e)
        {
            if (embeddedClosing)
                return;
            // A disposal of a form that is no longer the current section is ignored.
            if (sender is Form form && !ReferenceEquals(form, embeddedSection))
                return;

            CloseEmbeddedSection();
        }

        /// <summary>
        /// Only a tax dialog that ended with OK and a non-blank country updates the hint. Any other
        /// way of closing simply tears the section down.
        /// </summary>
        private void EmbeddedTaxSection_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (sender is TaxSettingsForm taxSettings
                && taxSettings.DialogResult == DialogResult.OK
                && !string.IsNullOrWhiteSpace(taxSettings.SavedCountryCode))
            {
                lastSavedTaxCountry = taxSettings.SavedCountryCode;
                lblHint.Text = UiLanguageCatalog.Format(
                    presentationLeftToRight,
                    SavedTaxPolicyTemplate,
                    lastSavedTaxCountry);
                lblHint.AccessibleName = lblHint.Text;
            }
            // The section is torn down whatever the dialog result was.
            CloseEmbeddedSection();
        }

        /// <summary>
        /// Closing is guarded by embeddedClosing, because section.Close() disposes the form and
        /// raises EmbeddedSection_Disposed, which calls back into this method. If Close is
        /// cancelled (the section is still alive), the guard is cleared and every field stays as it
        /// was, so the same section remains shown.
        /// </summary>
        private void CloseEmbeddedSection()
        {
            if (embeddedClosing)
                return;

            embeddedClosing = true;
            // The section is held in a local, because Close can run handlers that change or clear
            // the fields.
            var section = embeddedSection;
            if (section != null && !section.IsDisposed)
            {
                // A non-modal form shown with Show() is disposed once it is closed. The IsDisposed
                // check below is therefore how a cancelled close, for example one refused by a
                // FormClosing handler, is detected.
                section.Close();
                if (!section.IsDisposed)
                {
                    embeddedClosing = false;
                    return;
                }
            }

            var container = embeddedContainer;
            // The fields are cleared before the container is disposed. Disposing the container
            // disposes the section too, and the Disposed handler must then find embeddedClosing
            // set or a null embeddedSection.
            embeddedSection = null;
            embeddedContainer = null;
            embeddedRoute = null;
            // Disposing the container disposes the section it holds; the container is removed from
            // the content panel first.
            if (container != null)
            {
                settingsContentPanel.Controls.Remove(container);
                container.Dispose();
            }
            // The welcome panel comes back only if it still exists and is not already in the
            // content panel.
            if (settingsWelcome != null && !settingsWelcome.IsDisposed
                && !settingsContentPanel.Controls.Contains(settingsWelcome))
                settingsContentPanel.Controls.Add(settingsWelcome);
            // Navigation and shell are re-laid out, because the content panel now holds the
            // welcome panel again.
            LayoutSettingsNavigation();
            LayoutSettingsShell();
            // Permission is checked again after every close. The section may have changed the
            // user's rights, and the hub must not stay open without Settings access.
            if (!IsDisposed && !Disposing && !PermissionService.CanOpen(AppPermission.Settings))
                Close();
        }
        private void lblClose_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
            Close();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }
        private void InitializeTaxCard()
        {
            // No size is given; LayoutSettingsCards sets the bounds and replaces TabIndex 6 with
            // the card's position in its arrays.
            cardTax = new Panel
            {
                Name = "cardTax",
                TabIndex = 6
            };
            // The four child names are looked up by LayoutSettingsCards and
            // ApplySettingsCardFallbackIcons, so renaming one breaks those lookups.
            var icon = new Label
            {
                Name = "taxIcon",
                Dock = DockStyle.Right,
                Width = 52,
                Text = "%"
            };
            var title = new Label
            {
                Name = "taxTitle",
                Dock = DockStyle.Top,
                Height = 36,
                Text = "الحسابات والضرائب",
                TextAlign = ContentAlignment.MiddleRight
            };
            var subtitle = new Label
            {
                Name = "taxSubtitle",
                Dock = DockStyle.Fill,
                Text = "البلد وتفعيل الضريبة ونسبتها",
                TextAlign = ContentAlignment.MiddleRight
            };
            var chevron = new Label
            {
                Name = "taxChevron",
                Dock = DockStyle.Left,
                Width = 24,
                Text = "<"
            };
            cardTax.Controls.Add(subtitle);
            cardTax.Controls.Add(title);
            cardTax.Controls.Add(icon);
            cardTax.Controls.Add(chevron);
            panelBody.Controls.Add(cardTax);
            // Unlike the other legacy cards, the tax card opens its settings as a modal dialog
            // through OpenTaxSettings.
            UiTheme.ApplyMenuCard(
                cardTax,
                icon,
                title,
                subtitle,
                chevron,
                OpenTaxSettings);
        }
        /// <summary>
        /// Designer-style initial build of header, body, hint and basic-data card.
        /// ApplyModernLayout then replaces much of it: border style, minimum size, hint docking and
        /// parent, and the close label, which it removes.
        /// </summary>
        private void InitializeComponent()
        {
            panelHeader = new Panel();
            lblClose = new Label();
            lblSubtitle = new Label();
            lblTitle = new Label();
            panelBody = new Panel();
            lblHint = new Label();
            cardBasicData = new Panel();
            lblCardChevron = new Label();
            lblCardSubtitle = new Label();
            lblCardTitle = new Label();
            lblCardIcon = new Label();
            panelHeader.SuspendLayout();
            panelBody.SuspendLayout();
            cardBasicData.SuspendLayout();
            SuspendLayout();
            panelHeader.Controls.Add(lblClose);
            panelHeader.Controls.Add(lblSubtitle);
            panelHeader.Controls.Add(lblTitle);
            panelHeader.Dock = DockStyle.Top;
            panelHeader.Location = new Point(0, 0);
            panelHeader.Name = "panelHeader";
            panelHeader.Size = new Size(760, 72);
            panelHeader.TabIndex = 0;
            lblClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblClose.AutoSize = true;
            lblClose.Cursor = Cursors.Hand;
            lblClose.Location = new Point(716, 12);
            lblClose.Name = "lblClose";
            lblClose.Size = new Size(21, 21);
            lblClose.TabIndex = 2;
            lblClose.Text = "×";
            lblClose.Click += lblClose_Click;
            lblSubtitle.Anchor = AnchorStyles.Top;
            lblSubtitle.AutoSize = true;
            lblSubtitle.Location = new Point(305, 34);
            lblSubtitle.Name = "lblSubtitle";
            lblSubtitle.Size = new Size(149, 21);
            lblSubtitle.TabIndex = 1;
            lblSubtitle.Text = "إعدادات النظام العامة";
            lblSubtitle.TextAlign = ContentAlignment.MiddleCenter;
            lblTitle.Anchor = AnchorStyles.Top;
            lblTitle.AutoSize = true;
            lblTitle.Location = new Point(344, 2);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new Size(71, 21);
            lblTitle.TabIndex = 0;
            lblTitle.Text = "الإعدادات";
            lblTitle.TextAlign = ContentAlignment.MiddleCenter;
            panelBody.Controls.Add(lblHint);
            panelBody.Controls.Add(cardBasicData);
            panelBody.Dock = DockStyle.Fill;
            panelBody.Location = new Point(0, 72);
            panelBody.Name = "panelBody";
            panelBody.Padding = new Padding(28, 24, 28, 20);
            panelBody.Size = new Size(760, 498);
            panelBody.TabIndex = 1;
            lblHint.Dock = DockStyle.Bottom;
            lblHint.Font = AppFonts.Create(8.75f);
            lblHint.Location = new Point(28, 450);
            lblHint.Name = "lblHint";
            lblHint.Size = new Size(704, 28);
            lblHint.TabIndex = 1;
            lblHint.Text = "انقر البطاقة للوصول إلى البيانات الأساسية";
            lblHint.TextAlign = ContentAlignment.MiddleCenter;
            cardBasicData.Controls.Add(lblCardChevron);
            cardBasicData.Controls.Add(lblCardSubtitle);
            cardBasicData.Controls.Add(lblCardTitle);
            cardBasicData.Controls.Add(lblCardIcon);
            cardBasicData.Location = new Point(444, 36);
            cardBasicData.Name = "cardBasicData";
            cardBasicData.Size = new Size(288, 178);
            cardBasicData.TabIndex = 0;
            lblCardChevron.Dock = DockStyle.Left;
            lblCardChevron.Location = new Point(0, 28);
            lblCardChevron.Name = "lblCardChevron";
            lblCardChevron.Size = new Size(47, 150);
            lblCardChevron.TabIndex = 3;
            lblCardChevron.Text = "\uE76C";
            lblCardChevron.TextAlign = ContentAlignment.MiddleCenter;
            lblCardSubtitle.Dock = DockStyle.Fill;
            lblCardSubtitle.Location = new Point(0, 28);
            lblCardSubtitle.Name = "lblCardSubtitle";
            lblCardSubtitle.Padding = new Padding(50, 70, 40, 40);
            lblCardSubtitle.Size = new Size(200, 150);
            lblCardSubtitle.TabIndex = 2;
            lblCardSubtitle.Text = "بيانات الصيدلية";
            lblCardSubtitle.TextAlign = ContentAlignment.TopRight;
            lblCardTitle.Dock = DockStyle.Top;
            lblCardTitle.Location = new Point(0, 0);
            lblCardTitle.Name = "lblCardTitle";
            lblCardTitle.Padding = new Padding(40, 5, 0, 0);
            lblCardTitle.Size = new Size(200, 28);
            lblCardTitle.TabIndex = 1;
            lblCardTitle.Text = "البيانات الأساسية";
            lblCardTitle.TextAlign = ContentAlignment.MiddleRight;
            lblCardIcon.Dock = DockStyle.Right;
            lblCardIcon.Location = new Point(200, 0);
            lblCardIcon.Name = "lblCardIcon";
            lblCardIcon.Size = new Size(88, 178);
            lblCardIcon.TabIndex = 0;
            lblCardIcon.Text = "\uE713";
            lblCardIcon.TextAlign = ContentAlignment.MiddleCenter;
            AutoScaleDimensions = new SizeF(9F, 21F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(760, 570);
            Controls.Add(panelBody);
            Controls.Add(panelHeader);
            Font = AppFonts.Create(9.5f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new Size(720, 540);
            Name = "SettingsForm";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterParent;
            Text = "الإعدادات";
            panelHeader.ResumeLayout(false);
            panelHeader.PerformLayout();
            panelBody.ResumeLayout(false);
            cardBasicData.ResumeLayout(false);
            ResumeLayout(false);
        }
        /// <summary>
        /// The legacy cards are hidden rather than removed. They remain in panelBody, and
        /// LayoutSettingsCards skips them once antdCards exists.
        /// </summary>
        private void ApplyAntdSettings(bool previewOnly)
        {
            // Hides the legacy cards already added to panelBody. lblHint was moved onto the form
            // earlier, so it stays visible.
            foreach (Control child in panelBody.Controls)
                child.Visible = false;
            // The body stops scrolling, because the shell fills it and the card list and content
            // panel scroll on their own.
            panelBody.AutoScroll = false;
            panelBody.AutoScrollMinSize = Size.Empty;
            MaximizeBox = true;
            MinimizeBox = true;
            // The navigation and content panels start docked, but LayoutSettingsNavigation
            // switches both to explicit bounds.
            settingsShell = new Panel
            {
                Name = "settingsNavigationShell",
                Dock = DockStyle.Fill,
                BackColor = UiTheme.Background
            };
            settingsNavigationPanel = new Panel
            {
                Name = "settingsNavigationPanel",
                Dock = DockStyle.Right,
                Width = 250,
                Padding = new Padding(8),
                BackColor = UiTheme.SurfaceVariant
            };
            settingsContentPanel = new Panel
            {
                Name = "settingsContentPanel",
                Dock = DockStyle.Fill,
                Padding = new Padding(12),
                BackColor = UiTheme.Background,
                AutoScroll = true,
                AutoScrollMargin = new Size(0, 6)
            };
            settingsWelcome = new Panel
            {
                Name = "settingsWelcome",
                Dock = DockStyle.Fill,
                BackColor = UiTheme.Background,
                AccessibleName = Present("مركز إعدادات الصيدلية")
            };
            settingsWelcomeCard = DesktopComponents.Card("settingsWelcomeCard");
            settingsWelcomeCard.AccessibleName = Present("مركز إعدادات الصيدلية");
            settingsWelcomeCard.AccessibleRole = AccessibleRole.Grouping;

            // Three rows: 44 pixels for the title, the remainder for the description and 42 for
            // the hint. The table's direction follows the presentation only until
            // ApplySettingsWelcomePresentation forces it left-to-right.
            var welcomeContent = new TableLayoutPanel
            {
                Name = "settingsWelcomeContent",
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = UiTheme.Surface,
                Padding = new Padding(8),
                RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes
            };
            welcomeContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            welcomeContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            welcomeContent.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            welcomeContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));

            settingsWelcomeTitle = new Label
            {
                Name = "settingsWelcomeTitle",
                Dock = DockStyle.Fill,
                Text = Present("مركز إعدادات الصيدلية"),
                Font = AppFonts.Create(13f, FontStyle.Bold),
                ForeColor = UiTheme.Text,
                TextAlign = ContentAlignment.MiddleCenter,
                AccessibleName = Present("مركز إعدادات الصيدلية")
            };
            settingsWelcomeDescription = new Label
            {
                Name = "settingsWelcomeDescription",
                Dock = DockStyle.Fill,
                Text = Present("اختر قسمًا من القائمة الجانبية، وستظهر خياراته هنا."),
                ForeColor = UiTheme.MutedText,
                TextAlign = ContentAlignment.MiddleCenter,
                AccessibleName = Present("اختر قسمًا من القائمة الجانبية، وستظهر خياراته هنا.")
            };
            // ApplyPresentation later replaces this hint with a different sentence, also passed
            // through Present.
            settingsWelcomeHint = new Label
            {
                Name = "settingsWelcomeHint",
                Dock = DockStyle.Fill,
                Text = Present("يمكنك العودة إلى القائمة في أي وقت للتنقل بين الأقسام."),
                ForeColor = UiTheme.MutedText,
                TextAlign = ContentAlignment.MiddleCenter,
                AccessibleName = Present("يمكنك العودة إلى القائمة في أي وقت للتنقل بين الأقسام.")
            };
            welcomeContent.Controls.Add(settingsWelcomeTitle, 0, 0);
            welcomeContent.Controls.Add(settingsWelcomeDescription, 0, 1);
            welcomeContent.Controls.Add(settingsWelcomeHint, 0, 2);

            settingsWelcomeCard.Controls.Add(welcomeContent);
            settingsWelcome.Controls.Add(settingsWelcomeCard);
            settingsWelcome.Resize += (s, e) => LayoutSettingsWelcome();
            settingsContentPanel.Controls.Add(settingsWelcome);

            // The list is fixed left-to-right; ArrangeReadingOrder places the cards for the chosen
            // direction.
            antdCards = new ThemedCardFlowPanel
            {
                Name = "antdSettingsCards",
                Dock = DockStyle.Fill,
                RightToLeft = RightToLeft.No,
                AutoScroll = true,
                Padding = new Padding(8),
                BackColor = UiTheme.Background
            };
            settingsNavigationPanel.Controls.Add(antdCards);
            settingsShell.Controls.Add(settingsContentPanel);
            settingsShell.Controls.Add(settingsNavigationPanel);
            panelBody.Controls.Add(settingsShell);
            // The call order sets the list order and tab order. Each id must match a route in
            // CreateSettingsDialog, except "tax", which goes to createTaxSettings.
            AddAntdCard("basic", "بيانات الصيدلية", "الاسم والعنوان وبيانات المنشأة",
                AppIcon.Medicine, OpenBasicDataEmbedded, previewOnly);
            AddAntdCard("tax", "الحسابات والضرائب", "الدولة وتفعيل الضريبة ونسبتها",
                AppIcon.Report, OpenTaxSettingsEmbedded, previewOnly);
            AddAntdCard(
                "currency",
                "العملات",
                "الدول والعملات وعملة النظام",
                AppIcon.Currency,
                OpenCurrencyEmbedded,
                previewOnly);
            AddAntdCard(
                "accessibility",
                "المظهر",
                "فتح الشاشات كامل أو في وسط الصفحة",
                AppIcon.Settings,
                OpenAccessibilityEmbedded,
                previewOnly);
            AddAntdCard("language", "اللغة", "لغة عرض النصوص وتسميات الواجهة",
                AppIcon.Language, OpenLanguageEmbedded, previewOnly);
            AddAntdCard("devices", "مركز الأجهزة", "الطابعة ومقاس الإيصال وقارئ الباركود",
                AppIcon.Print, OpenDevicesEmbedded, previewOnly);
            AddAntdCard("invoice-headers", "ترويسة الفواتير",
                "إعدادات افتراضية منفصلة للبيع والشراء",
                AppIcon.Report, OpenInvoiceHeadersEmbedded, previewOnly);
            AddAntdCard("sales-shortcuts", "اختصارات البيع",
                "تخصيص مفاتيح البحث والباركود والكمية ومعاينة الفاتورة",
                AppIcon.Settings, OpenSalesShortcutsEmbedded, previewOnly);
            AddAntdCard("compliance", "المعايير السعودية", "خيارات الامتثال والمحاكاة",
                AppIcon.Compliance, OpenComplianceEmbedded, previewOnly);
            AddAntdCard("excel", "مركز Excel", "تصدير البيانات أو فتح استيراد الأصناف والفواتير والصناديق",
                AppIcon.Report, OpenExcelEmbedded, previewOnly);
            AddAntdCard("excel-import", "استيراد أصناف Excel", "تعريف أصناف جديدة برصيد صفر مع معاينة قبل الاعتماد",
                AppIcon.Medicine, OpenExcelImportEmbedded, previewOnly);
            AddAntdCard(
                "invoice-drafts",
                "استيراد فواتير Excel",
                "اعتماد فاتورة محددة مباشرة أو حفظ مسودات للمراجعة",
                AppIcon.Report,
                OpenInvoiceDraftsEmbedded,
                previewOnly);
            AddAntdCard(
                "cashboxes",
                "صناديق النقد",
                "تعريف الصناديق وإسناد الكاشير واستيرادها وتصديرها",
                AppIcon.Currency,
                OpenCashBoxesEmbedded,
                previewOnly);
            // Each resize re-runs only the part of the layout that depends on that panel's size.
            antdCards.Resize += (s, e) => LayoutAntdCards();
            settingsShell.Resize += (s, e) => LayoutSettingsNavigation();
            settingsContentPanel.Resize += (s, e) => LayoutSettingsWelcome();
            LayoutSettingsWelcome();
            LayoutAntdCards();
            LayoutSettingsNavigation();
            settingsShell.BringToFront();
            // In a preview the hint carries the preview notice instead of the compliance note set
            // in ApplyModernLayout.
            if (previewOnly)
                lblHint.Text = Present(
                    "معاينة مرئية؛ الأزرار لا تفتح خدمات أو قاعدة بيانات.");
        }

        private void AddAntdCard(
            string id,
            string title,
            string description,
            AppIcon icon,
            EventHandler open,
            bool previewOnly)
        {
            // The card's name is built from the id, as are the title, description and button names
            // below.
            var card = DesktopComponents.Card("antdCard_" + id);
            // Starting height only; LayoutAntdCards gives every card the same measured height.
            card.Height = 104;
            // The direction is captured at build time; ApplyPresentation realigns and retranslates
            // the card when it changes.
            bool leftToRight = presentationLeftToRight;
            var titleAlign = leftToRight
                ? ContentAlignment.MiddleLeft
                : ContentAlignment.MiddleRight;
            var descriptionAlign = leftToRight
                ? ContentAlignment.TopLeft
                : ContentAlignment.TopRight;
            // The untranslated Arabic title and description are kept in Tag. ApplyPresentation can
            // then translate them again whenever the direction changes.
            card.Tag = new[] { title, description };
            var content = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes,
                BackColor = UiTheme.Surface
            };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // LayoutAntdCards rewrites the first two row heights from measured text; the 44-pixel
            // button row is assumed by its height sums.
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            content.Controls.Add(new Label
            {
                Name = "antdTitle_" + id,
                Text = Present(title),
                Font = AppFonts.Create(11f, FontStyle.Bold),
                Dock = DockStyle.Fill,
                RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes,
                TextAlign = titleAlign,
                ForeColor = UiTheme.Text
            }, 0, 0);
            content.Controls.Add(new Label
            {
                Name = "antdDescription_" + id,
                Text = Present(description),
                Font = AppFonts.Create(9.5f),
                Dock = DockStyle.Fill,
                RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes,
                TextAlign = descriptionAlign,
                ForeColor = UiTheme.MutedText,
                AutoEllipsis = true
            }, 0, 1);

            var button = DesktopComponents.Action(
                "antdOpen_" + id,
                Present("فتح"),
                icon,
                primary: false);
            // The accessible name is the translated title, which the preview handler also quotes
            // in the hint.
            button.AccessibleName = Present(title);
            button.Dock = DockStyle.Fill;
            button.Margin = Padding.Empty;
            button.TabIndex = 0;
            UiDirection.Apply(button, leftToRight);
            if (previewOnly)
            {
                // In a preview the button only writes a notice into the hint; the open handler is
                // not attached at all.
                button.Click += (s, e) =>
                {
                    lblHint.Text = (presentationLeftToRight
                            ? "Preview: "
                            : "معاينة: ")
                        + button.AccessibleName + (presentationLeftToRight
                            ? " — no connection or save was performed."
                            : " — لم يُفتح اتصال أو تُحفظ بيانات.");
                    lblHint.AccessibleName = (presentationLeftToRight
                            ? "Preview status: "
                            : "حالة المعاينة: ")
                        + button.AccessibleName;
                };
            }
            else
            {
                button.Click += open;
            }
            content.Controls.Add(button, 0, 2);
            // A label font change re-runs the navigation layout. The fonts LayoutAntdCards sets
            // land here too, and arrangingAntdCards stops the inner card layout from re-entering.
            foreach (Control child in content.Controls)
                if (child is Label)
                    child.FontChanged += (s, e) => LayoutSettingsNavigation();

            card.Controls.Add(content);
            // TabIndex follows the order of insertion, so keyboard order matches the order of the
            // AddAntdCard calls.
            card.TabIndex = antdCards.Controls.Count;
            antdCards.AddCard(card);
        }

        /// <summary>
        /// Below a shell width of 700 the list becomes a strip across the top with the content
        /// underneath. Otherwise the list is a side column 270 to 310 pixels wide, a quarter of the
        /// width, placed on the left for left-to-right and on the right for right-to-left.
        /// </summary>
        private void LayoutSettingsNavigation()
        {
            if (settingsShell == null || settingsNavigationPanel == null || settingsContentPanel == null)
                return;
            // The section's page header is hidden again on each navigation pass.
            if (embeddedSection != null && !embeddedSection.IsDisposed)
                ScreenChrome.SetPageHeaderVisible(embeddedSection, false);
            int shellWidth = settingsShell.ClientSize.Width;
            int shellHeight = settingsShell.ClientSize.Height;
            // For example, a 680-pixel shell is compact and a 700-pixel shell gets the side
            // column.
            bool compact = shellWidth < 700;
            settingsNavigationPanel.Dock = DockStyle.None;
            settingsContentPanel.Dock = DockStyle.None;
            settingsNavigationPanel.Padding = compact ? new Padding(4) : new Padding(8);
            if (antdCards != null)
                antdCards.Padding = compact ? new Padding(4) : new Padding(8);
            if (compact)
            {
                // The strip height comes from the cards and the shell height, capped so the editor
                // below keeps room.
                int navigationHeight = MeasureCompactNavigationHeight(shellHeight);
                settingsContentPanel.Padding = new Padding(6);
                settingsNavigationPanel.SetBounds(0, 0, shellWidth, navigationHeight);
                settingsContentPanel.SetBounds(
                    0,
                    navigationHeight,
                    shellWidth,
                    Math.Max(1, shellHeight - navigationHeight));
                settingsNavigationPanel.Visible = true;
                settingsContentPanel.Visible = true;
                settingsContentPanel.BringToFront();
            }
            else
            {
                // For example, a 1000-pixel shell gives 250, raised to 270; 1160 gives 290; 1400
                // gives 350, cut to 310.
                int listWidth = Math.Min(
                    310,
                    Math.Max(270, shellWidth / 4));
                int contentWidth = Math.Max(1, shellWidth - listWidth);
                settingsContentPanel.Padding = new Padding(12);
                // For right-to-left the list starts at contentWidth, on the right edge, and the
                // content panel starts at 0.
                settingsNavigationPanel.SetBounds(
                    presentationLeftToRight ? 0 : contentWidth,
                    0,
                    listWidth,
                    shellHeight);
                settingsContentPanel.SetBounds(
                    presentationLeftToRight ? listWidth : 0,
                    0,
                    contentWidth,
                    shellHeight);
                settingsNavigationPanel.Visible = true;
                settingsContentPanel.Visible = true;
                settingsContentPanel.BringToFront();
                settingsNavigationPanel.BringToFront();
            }
            // The hosted section and the cards are laid out after the panels have their new
            // bounds, because both size themselves from those panels.
            LayoutEmbeddedSection();
            LayoutAntdCards();
        }

        /// <summary>
        /// The strip height is the tallest card plus padding and 8 pixels, at least 64. It is
        /// capped so the editor keeps the larger of 100 pixels or half the height. For example, 600
        /// available leaves at most 300, and a 180-pixel available height gives max(64, 80) = 80.
        /// </summary>
        private int MeasureCompactNavigationHeight(int availableHeight)
        {
            // The baseline equals the smallest height LayoutAntdCards gives a full card.
            const int singleCardPageHeight = 156;

            int naturalHeight = singleCardPageHeight;
            if (antdCards != null)
                foreach (Control card in antdCards.Cards)
                    naturalHeight = Math.Max(naturalHeight, card.Height);
            // For example, compact padding of 4 on the navigation panel and on the list gives 8 +
            // 8 + 8 = 24, so 156-pixel cards ask for 180; with 300 available the editor reserves
            // 150 and the strip gets min(180, 150) = 150.
            int shellChrome = settingsNavigationPanel.Padding.Vertical
                + (antdCards == null ? 16 : antdCards.Padding.Vertical)
                + 8;
            int desiredHeight = Math.Max(
                MinimumCompactNavigationHeight,
                naturalHeight + shellChrome);

            int editorReserve = Math.Max(MinimumEmbeddedEditorHeight, availableHeight / 2);
            int maximumHeight = Math.Max(MinimumCompactNavigationHeight, availableHeight - editorReserve);
            return Math.Min(desiredHeight, maximumHeight);
        }

        /// <summary>
        /// All visible text is rebuilt from the Arabic sources through Present. The hint shows, in
        /// priority order, the last saved tax country, the preview notice, or the default
        /// compliance note.
        /// </summary>
        internal void ApplyPresentation(bool leftToRight)
        {
            // The flag is stored first, so every Present call below uses the new direction.
            presentationLeftToRight = leftToRight;
            Text = Present("الإعدادات");
            lblTitle.Text = Present("الإعدادات");
            lblSubtitle.Text = Present("إعدادات النظام العامة");
            // UiDirection.Apply covers the whole form; the lines below then set the alignments
            // that must differ from its result.
            UiDirection.Apply(this, leftToRight);
            LayoutPresentationHeader();
            if (settingsWelcome != null)
            {
                settingsWelcome.AccessibleName = Present("مركز إعدادات الصيدلية");
                settingsWelcomeCard.AccessibleName = Present("مركز إعدادات الصيدلية");
                settingsWelcomeTitle.Text = Present("مركز إعدادات الصيدلية");
                settingsWelcomeTitle.AccessibleName = settingsWelcomeTitle.Text;
                settingsWelcomeDescription.Text = Present("اختر قسمًا من القائمة الجانبية، وستظهر خياراته هنا.");
                settingsWelcomeDescription.AccessibleName = settingsWelcomeDescription.Text;
                settingsWelcomeHint.Text = Present("ستظهر خيارات القسم هنا عند اختياره.");
                settingsWelcomeHint.AccessibleName = settingsWelcomeHint.Text;
                ApplySettingsWelcomePresentation(leftToRight);
                AntdThemeAdapter.Apply(settingsWelcomeCard);
            }
            if (antdCards != null)
            {
                // The list itself stays left-to-right in both directions, as in ApplyAntdSettings.
                antdCards.RightToLeft = RightToLeft.No;
                // Only cards with the Arabic source texts in Tag and a table as their first child
                // are updated; others are skipped.
                foreach (Control card in antdCards.Cards)
                    if (card.Tag is string[] texts && card.Controls.Count > 0
                        && card.Controls[0] is TableLayoutPanel content)
                    {
                        if (content.GetControlFromPosition(0, 0) is Label title)
                        {
                            title.Text = Present(texts[0]);
                            title.TextAlign = leftToRight
                                ? ContentAlignment.MiddleLeft
                                : ContentAlignment.MiddleRight;
                        }
                        if (content.GetControlFromPosition(0, 1) is Label description)
                        {
                            description.Text = Present(texts[1]);
                            description.TextAlign = leftToRight
                                ? ContentAlignment.TopLeft
                                : ContentAlignment.TopRight;
                        }
                        // The button is matched as an AntdUI.Button, the type
                        // DesktopComponents.Action is expected to return.
                        if (content.GetControlFromPosition(0, 2) is AntdUI.Button button)
                        {
                            button.Text = Present("فتح");
                            button.AccessibleName = Present(texts[0]);
                            UiDirection.Apply(button, leftToRight);
                        }
                        content.RightToLeft = leftToRight
                            ? RightToLeft.No
                            : RightToLeft.Yes;
                    }
            }
            lblHint.Text = lastSavedTaxCountry != null
                ? UiLanguageCatalog.Format(
                    presentationLeftToRight,
                    SavedTaxPolicyTemplate,
                    lastSavedTaxCountry)
                : previewOnlyMode
                    ? Present("معاينة مرئية؛ الأزرار لا تفتح خدمات أو قاعدة بيانات.")
                    : Present("إعدادات المعايير السعودية تعمل وفق الأوضاع المتاحة حتى اكتمال الاعتماد الرسمي");
            lblHint.AccessibleName = lblHint.Text;
            lblHint.TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            UiTheme.ApplyStatusStripPresentation(this, leftToRight);
            // The direction is passed explicitly, though the field already holds the same value.
            LayoutAntdCards(leftToRight);
            LayoutSettingsNavigation();
            LayoutSettingsShell();
            settingsPresentationReady = true;
        }

        /// <summary>
        /// This does nothing until ApplyPresentation has run once, so it cannot rebuild controls
        /// that are only partly constructed.
        /// </summary>
        internal void RestoreSettingsPresentation()
        {
            if (!settingsPresentationReady || IsDisposed || Disposing)
                return;

            // Re-applies the stored direction, rebuilding every text and layout.
            ApplyPresentation(presentationLeftToRight);
        }
        private void LayoutAntdCards()
        {
            LayoutAntdCards(presentationLeftToRight);
        }

        private void ApplySettingsWelcomePresentation(bool leftToRight)
        {
            // The welcome card is forced left-to-right with centred text in both directions, so
            // only its wording changes with the language.
            settingsWelcome.RightToLeft = RightToLeft.No;
            settingsWelcomeCard.RightToLeft = RightToLeft.No;
            // The card's first child is taken to be the welcome table added in ApplyAntdSettings.
            settingsWelcomeCard.Controls[0].RightToLeft = RightToLeft.No;
            settingsWelcomeTitle.RightToLeft = RightToLeft.No;
            settingsWelcomeDescription.RightToLeft = RightToLeft.No;
            settingsWelcomeHint.RightToLeft = RightToLeft.No;
            settingsWelcomeTitle.TextAlign = ContentAlignment.MiddleCenter;
            settingsWelcomeDescription.TextAlign = ContentAlignment.MiddleCenter;
            settingsWelcomeHint.TextAlign = ContentAlignment.MiddleCenter;
            settingsWelcome.BackColor = UiTheme.Background;
            settingsWelcomeTitle.ForeColor = UiTheme.Text;
            settingsWelcomeDescription.ForeColor = UiTheme.MutedText;
            settingsWelcomeHint.ForeColor = UiTheme.MutedText;
        }

        /// <summary>
        /// The welcome card is centred. It is at most 600 pixels wide and its height stays between
        /// 160 and 220 pixels, with 20 pixels kept clear on each side when there is room.
        /// </summary>
        private void LayoutSettingsWelcome()
        {
            if (settingsWelcome == null || settingsWelcomeCard == null)
                return;

            int available = Math.Max(1, settingsWelcome.ClientSize.Width - 40);
            int cardWidth = Math.Min(600, available);
            // For example, a 500x300 panel gives a 460x220 card at (20, 40). A 700x150 panel gives
            // 600x160, and the negative top offset clamps to 0, so the card spills past the
            // bottom.
            int cardHeight = Math.Min(220, Math.Max(160, settingsWelcome.ClientSize.Height - 40));
            settingsWelcomeCard.SetBounds(
                Math.Max(0, (settingsWelcome.ClientSize.Width - cardWidth) / 2),
                Math.Max(0, (settingsWelcome.ClientSize.Height - cardHeight) / 2),
                cardWidth,
                cardHeight);
        }

        /// <summary>
        /// The list always uses one column. Compact cards, used when the list spans the shell in a
        /// strip under 120 pixels high, show only the title at 9.5pt, hide the description, and get
        /// a 24-pixel title row. arrangingAntdCards blocks re-entry from Resize events.
        /// </summary>
        private void LayoutAntdCards(bool leftToRight)
        {
            if (antdCards == null || arrangingAntdCards)
                return;
            arrangingAntdCards = true;
            // YScroll is an AntdUI scroll helper; when it is null the position is taken as 0.
            int previousScroll = antdCards.YScroll == null ? 0 : antdCards.YScroll.Value;
            antdCards.SuspendLayout();
            try
            {
                int available = Math.Max(
                    1,
                    antdCards.ClientSize.Width - antdCards.Padding.Horizontal
                        - SystemInformation.VerticalScrollBarWidth);
                // Fixed at one column, so the column width is simply the available width.
                int columns = 1;
                int columnWidth = Math.Max(1, available / columns);
                // Compact cards are used only when the navigation panel spans the whole shell,
                // which is the compact strip, and is under 120 pixels high.
                bool compactCards = settingsNavigationPanel != null
                    && settingsShell != null
                    && settingsNavigationPanel.Width == settingsShell.ClientSize.Width
                    && settingsNavigationPanel.Height < 120;
                int titleHeight = compactCards ? 24 : 32;
                int subtitleHeight = 0;
                int actionHeight = 0;
                foreach (Control card in antdCards.Cards)
                {
                    // Card margins come off the column width so the cards fit without horizontal
                    // scrolling.
                    card.Width = Math.Max(1, columnWidth - card.Margin.Horizontal);
                    if (!(card.Controls.Count > 0
                        && card.Controls[0] is TableLayoutPanel content))
                        continue;

                    // PerformLayout updates the table's client size for the new card width before
                    // text is measured against it.
                    content.PerformLayout();
                    int textWidth = Math.Max(1, content.ClientSize.Width - content.Padding.Horizontal);
                    var titleLabel = content.GetControlFromPosition(0, 0) as Label;
                    var subtitleLabel = content.GetControlFromPosition(0, 1) as Label;
                    if (titleLabel != null)
                    {
                        // The title font is set on each pass, so switching between compact and
                        // full cards also switches its size.
                        titleLabel.Font = AppFonts.Create(
                            compactCards ? 9.5f : 11f,
                            FontStyle.Bold);
                        titleLabel.AutoEllipsis = compactCards;
                        if (compactCards)
                            titleHeight = Math.Max(titleHeight, 24);
                        else
                            titleHeight = Math.Max(
                                titleHeight,
                                MeasureCardText(
                                    titleLabel,
                                    textWidth - titleLabel.Margin.Horizontal
                                        - titleLabel.Padding.Horizontal)
                                    + titleLabel.Margin.Vertical
                                    + titleLabel.Padding.Vertical);
                    }
                    if (subtitleLabel != null)
                    {
                        subtitleLabel.Visible = !compactCards;
                        if (!compactCards)
                            subtitleHeight = Math.Max(
                                subtitleHeight,
                                MeasureCardText(
                                    subtitleLabel,
                                    textWidth - subtitleLabel.Margin.Horizontal
                                        - subtitleLabel.Padding.Horizontal)
                                    + subtitleLabel.Margin.Vertical
                                    + subtitleLabel.Padding.Vertical);
                    }
                    // The action row height is taken as the card height left over after the
                    // content's client area, plus the content padding, and this is measured before
                    // the cards are resized.
                    actionHeight = Math.Max(
                        actionHeight,
                        card.Height - content.ClientSize.Height + content.Padding.Vertical);
                }
                // Every card gets the same height. For compact cards this is at least 96.
                // Otherwise it is at least 156 or seven font lines. Each includes a 44-pixel
                // button row.
                int cardHeight = compactCards
                    ? Math.Max(96, titleHeight + 44 + actionHeight)
                    : Math.Max(
                        Math.Max(156, Font.Height * 7),
                        titleHeight + subtitleHeight + 44 + actionHeight);
                foreach (Control card in antdCards.Cards)
                {
                    if (card.Controls.Count > 0
                        && card.Controls[0] is TableLayoutPanel content)
                    {
                        // The second row collapses to 0 for compact cards, because their
                        // description is hidden.
                        content.RowStyles[0].Height = titleHeight;
                        content.RowStyles[1].Height = compactCards ? 0 : subtitleHeight;
                    }
                    card.Height = cardHeight;
                }
                // The list arranges the cards for the reading direction after all of them have
                // their final size.
                antdCards.ArrangeReadingOrder(leftToRight, columns);
            }
            finally
            {
                // Layout resumes in finally, so an exception during measuring does not leave the
                // list suspended or the guard set.
                antdCards.ResumeLayout(true);
                arrangingAntdCards = false;
                // The scroll position is restored only after layout resumes and the guard is
                // cleared. The focused card is then scrolled back into view, so resizing does not
                // lose keyboard focus.
                antdCards.ScrollTo(previousScroll);
                var focusedControl = ActiveControl;
                if (focusedControl != null && antdCards.Contains(focusedControl))
                    antdCards.ScrollControlIntoView(focusedControl);
            }
        }
    }
}
