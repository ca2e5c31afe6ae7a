/*
 * Lets the user choose page orientation, row density and which pharmacy identity fields appear in
 * a printed report or invoice header, and returns the choice as a ReportPrintOptions. The
 * constructor enables each identity checkbox only when the profile has a value for it, builds the
 * docked layout, applies any defaults, then calls ApplyPresentation, which localizes every text
 * and places the identity cells for the current direction; it can be called again to switch
 * direction. TryChoose shows the form modally and hands back SelectedOptions only on an accepted
 * close. Accept fills SelectedOptions and closes with OK, except in preview mode or when a checked
 * logo no longer loads.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace telvitia;

internal sealed class ReportPrintOptionsDialog : Form
{
    private readonly PharmacyProfile profile;
    /// <summary>
    /// True when the constructor received no profile; the form then works on an empty profile and
    /// the status line says no company header will be printed.
    /// </summary>
    private readonly bool identityUnavailable;
    /// <summary>
    /// May be null; when null each identity field falls back to its own default in
    /// ConfigureIdentityChoices and both selectors start at index 0.
    /// </summary>
    private readonly ReportPrintOptions defaults;
    /// <summary>
    /// In preview mode Accept only reports on the status line and never sets SelectedOptions or
    /// closes.
    /// </summary>
    private readonly bool previewMode;
    private readonly bool invoiceOnly;
    private bool leftToRight;
    /// <summary>
    /// Untranslated captions, in the same order as identityContents and the checkbox arrays, so one
    /// index addresses the same field in all three.
    /// </summary>
    private static readonly string[] IdentityLabels = ["اسم المنشأة", "الشعار", "الرقم الضريبي", "السجل التجاري", "الجوال", "العنوان", "الموقع"];
    /// <summary>
    /// Holds, per identity field, either its checkbox or the label that stands in for it when the
    /// field has no value; ApplyPresentation relabels and repositions these.
    /// </summary>
    private readonly Control[] identityContents = new Control[7];
    private readonly AntdUI.Select orientation = DesktopComponents.Select("reportPrintOrientation", "اتجاه التقرير", UiLanguageCatalog.GetDisplayText("تلقائي حسب الأعمدة"), UiLanguageCatalog.GetDisplayText("طولي"), UiLanguageCatalog.GetDisplayText("عرضي"));
    private readonly AntdUI.Select density = DesktopComponents.Select("reportPrintDensity", "كثافة الصفوف", UiLanguageCatalog.GetDisplayText("كثافة عادية"), UiLanguageCatalog.GetDisplayText("كثافة مدمجة"));
    private readonly CheckBox companyName = new() { Name = "reportPrintCompanyName", Text = "اسم المنشأة" };
    private readonly CheckBox logo = new() { Name = "reportPrintLogo", Text = "الشعار" };
    private readonly CheckBox taxNumber = new() { Name = "reportPrintTaxNumber", Text = "الرقم الضريبي" };
    private readonly CheckBox registration = new() { Name = "reportPrintRegistration", Text = "السجل التجاري" };
    private readonly CheckBox mobile = new() { Name = "reportPrintMobile", Text = "الجوال" };
    private readonly CheckBox address = new() { Name = "reportPrintAddress", Text = "العنوان" };
    private readonly CheckBox website = new() { Name = "reportPrintWebsite", Text = "الموقع" };
    private readonly Label status = new() { Name = "reportPrintStatus" };
    private readonly AntdUI.Button preview = DesktopComponents.Action("reportPrintPreview", "معاينة الطباعة", AppIcon.Print, false);
    private readonly AntdUI.Button cancel = DesktopComponents.Action("reportPrintCancel", "إلغاء", AppIcon.Close, false);
    private readonly ToolTip valueTips = new();

    /// <summary>
    /// Set only by Accept on the OK path, so it must be read only after the dialog returned OK.
    /// </summary>
    internal ReportPrintOptions SelectedOptions { get; private set; } = null!;

    internal ReportPrintOptionsDialog(PharmacyProfile? profile, bool previewMode = false, ReportPrintOptions? defaults = null, bool? useLeftToRight = null, bool invoiceOnly = false)
    {
        this.invoiceOnly = invoiceOnly;
        // The null check is taken before the fallback below, since afterwards profile is never
        // null.
        identityUnavailable = profile is null;
        this.profile = profile ?? new PharmacyProfile();
        this.defaults = defaults;
        this.previewMode = previewMode;
        // Set before ConfigureIdentityChoices because ResolveCompanyName, called there, picks the
        // English or Arabic name by this flag.
        leftToRight = useLeftToRight ?? UiDirection.IsLeftToRight;
        Name = "ReportPrintOptionsDialog";
        Text = "خيارات طباعة التقرير";
        Size = new System.Drawing.Size(680, 550);
        MinimumSize = new System.Drawing.Size(580, 500);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = true;
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        Font = AppFonts.Create(9.5f);
        KeyPreview = true;
        KeyDown += (_, args) => { if (args.KeyCode == Keys.Escape) Close(); };
        // Must run before BuildLayout: BuildLayout reads each checkbox's Enabled state, set here,
        // to decide whether to place the checkbox or an unavailable label.
        ConfigureIdentityChoices();
        BuildLayout();
        if (defaults is not null)
        {
            // The enum value is used directly as the list index and clamped to the list range, so
            // an out-of-range value selects the nearest end instead of throwing.
            orientation.SelectedIndex = Math.Max(0, Math.Min(orientation.Items.Count - 1, (int)defaults.Orientation));
            density.SelectedIndex = Math.Max(0, Math.Min(density.Items.Count - 1, (int)defaults.Density));
        }
        UiTheme.Apply(this);
        ApplyPresentation(leftToRight);
    }
    /// <summary>
    /// Only the four invoice-specific strings get fixed English texts here; every other text goes
    /// through the catalog in left-to-right mode and stays Arabic otherwise.
    /// </summary>
    private string Localize(string arabicText)
    {
        if (leftToRight && invoiceOnly)
            switch (arabicText)
            {
                case "خيارات ترويسة الفاتورة": return "Invoice header options";
                case "اختر بيانات المنشأة التي تظهر في الفاتورة.": return "Choose the company details shown on the invoice.";
                case "تعذر تحميل بيانات المنشأة؛ ستظهر الفاتورة بدون ترويسة منشأة.": return "Company details could not be loaded. The invoice will have no company header.";
                case "اختر بيانات المنشأة التي تريد إظهارها في الفاتورة.": return "Choose the company details to show on the invoice.";
            }
        return leftToRight ? UiLanguageCatalog.Translate(arabicText) : arabicText;
    }

    /// <summary>
    /// Finds controls by the names given in BuildLayout; each Find(...).Single() throws if a name
    /// is missing or repeated, so renaming a control there must be mirrored here and in
    /// ApplyVisualTheme.
    /// </summary>
    internal void ApplyPresentation(bool useLeftToRight)
    {
        leftToRight = useLeftToRight;
        Text = Localize(invoiceOnly ? "خيارات ترويسة الفاتورة" : "خيارات طباعة التقرير");
        Controls["reportPrintHeader"].AccessibleName = Text;
        Controls["reportPrintBody"].AccessibleName = Text;
        Controls["reportPrintFooter"].AccessibleName = Localize("إجراءات التقرير");
        Controls["reportPrintHeader"].Controls["reportPrintTitle"].Text = Text;
        Controls["reportPrintHeader"].Controls["reportPrintSubtitle"].Text = Localize(invoiceOnly ? "اختر بيانات المنشأة التي تظهر في الفاتورة." : "الاتجاه والكثافة وبيانات المنشأة اختيارات مستقلة عن بيانات التقرير.");
        var body = (AntdUI.Panel)Controls["reportPrintBody"];
        var selectors = (TableLayoutPanel)body.Controls.Find("reportPrintSelectors", true).Single();
        selectors.AccessibleName = Localize("اتجاه الصفحة وكثافة الصفوف");
        selectors.Visible = !invoiceOnly; selectors.TabStop = !invoiceOnly;
        selectors.GetControlFromPosition(0, 0).Text = Localize("اتجاه الصفحة");
        selectors.GetControlFromPosition(0, 1).Text = Localize("كثافة الصفوف");
        // The selections are saved because clearing the items resets them; a saved -1 becomes 0
        // below, so both selectors always end with a selection.
        var orientationIndex = orientation.SelectedIndex;
        var densityIndex = density.SelectedIndex;
        orientation.SelectedIndex = -1; orientation.Items.Clear();
        foreach (var option in new[] { "تلقائي حسب الأعمدة", "طولي", "عرضي" }) orientation.Items.Add(Localize(option));
        density.SelectedIndex = -1; density.Items.Clear();
        foreach (var option in new[] { "كثافة عادية", "كثافة مدمجة" }) density.Items.Add(Localize(option));
        orientation.SelectedIndex = Math.Max(0, orientationIndex); density.SelectedIndex = Math.Max(0, densityIndex);
        // Text is set explicitly from the restored item so the displayed caption matches the newly
        // localized entry.
        orientation.Text = Convert.ToString(orientation.Items[orientation.SelectedIndex]); density.Text = Convert.ToString(density.Items[density.SelectedIndex]);
        orientation.AccessibleName = Localize("اتجاه التقرير"); density.AccessibleName = Localize("كثافة الصفوف");
        body.Controls.Find("reportPrintIdentityTitle", true).Single().Text = Localize("بيانات المنشأة في الترويسة");
        var identity = (TableLayoutPanel)body.Controls.Find("reportPrintIdentity", true).Single();
        identity.AccessibleName = Localize("بيانات المنشأة في الترويسة");
        identity.SuspendLayout();
        for (var index = 0; index < identityContents.Length; index++)
        {
            var control = identityContents[index];
            var text = Localize(IdentityLabels[index]);
            // Unavailable fields are labels, so they get an "unavailable" suffix in the current
            // language while checkboxes show the plain caption.
            control.Text = control is CheckBox ? text : text + (leftToRight ? " (unavailable)" : " (غير متوفر)");
            control.AccessibleName = control.Text;
            control.Dock = DockStyle.Fill;
            // Two columns, filled in pairs: for index 3 the row is 3 / 2 = 1 and the column is 1
            // left to right or 1 - 1 = 0 right to left; index 6 lands alone in row 3.
            identity.SetCellPosition(control, new TableLayoutPanelCellPosition(leftToRight ? index % 2 : 1 - index % 2, index / 2));
            if (control is Label)
                valueTips.SetToolTip(control, control.Text);
        }
        identity.ResumeLayout(true);
        preview.Text = Localize("معاينة الطباعة"); cancel.Text = Localize("إلغاء");
        preview.AccessibleName = preview.Text; cancel.AccessibleName = cancel.Text;
        // Preview mode takes priority over a missing profile, which takes priority over the normal
        // prompt; each case has a report and an invoice wording.
        status.Text = Localize(previewMode
            ? "معاينة الخيارات؛ لن تُفتح طابعة أو قاعدة بيانات."
            : identityUnavailable
                ? invoiceOnly ? "تعذر تحميل بيانات المنشأة؛ ستظهر الفاتورة بدون ترويسة منشأة." : "تعذر تحميل بيانات المنشأة؛ يمكن طباعة التقرير بدون ترويسة."
                : invoiceOnly ? "اختر بيانات المنشأة التي تريد إظهارها في الفاتورة." : "اختر شكل التقرير والبيانات التي تريد إظهارها في ترويسته.");
        status.AccessibleName = status.Text;
        UiDirection.Apply(this, leftToRight);
        UiTheme.UseDedicatedStatus(this);
        // Reset after the direction pass because columns were already mirrored by hand above;
        // leaving the grid right to left would mirror them a second time.
        identity.RightToLeft = RightToLeft.No;
        ApplyVisualTheme();
    }

    /// <summary>
    /// Shortcut that uses the application's current text direction and no currency check.
    /// </summary>
    internal static bool TryChoose(IWin32Window owner, PharmacyProfile? profile, ReportPrintOptions? defaults, out ReportPrintOptions? options)
        => TryChoose(owner, profile, defaults, out options, UiDirection.IsLeftToRight);

    internal static bool TryChoose(IWin32Window? owner, PharmacyProfile? profile, ReportPrintOptions? defaults,
        out ReportPrintOptions? options, bool leftToRight, Func<bool>? isCurrent = null, bool invoiceOnly = false)
    {
        options = null;
        // Refuses before building anything when the calling context is already stale.
        if (!ReportPreviewLifetime.ContextCurrent(isCurrent))
            return false;
        using var dialog = new ReportPrintOptionsDialog(profile, false, defaults, leftToRight, invoiceOnly);
        // A scope is created only when a currency check was supplied; without one the dialog
        // result alone decides.
        using var lifetimeScope = isCurrent is null ? null : new ReportPreviewLifetime(dialog, isCurrent);
        if (lifetimeScope is not null && !lifetimeScope.CanUse)
            return false;
        // Currency is checked again after the modal loop, so an OK given after the context went
        // stale still returns false and null options.
        var accepted = dialog.ShowDialog(owner) == DialogResult.OK && (lifetimeScope is null || lifetimeScope.CanUse);
        options = accepted ? dialog.SelectedOptions : null;
        return accepted;
    }
    private void BuildLayout()
    {
        // Controls docked to the same side stack in reverse order of adding, so the subtitle added
        // first takes the Fill space left under the title.
        var header = new Panel { Name = "reportPrintHeader", Dock = DockStyle.Top, Height = 80, Padding = new Padding(22, 10, 22, 8) };
        header.Controls.Add(new Label { Name = "reportPrintSubtitle", Dock = DockStyle.Fill, Text = "الاتجاه والكثافة وبيانات المنشأة اختيارات مستقلة عن بيانات التقرير.", TextAlign = ContentAlignment.MiddleRight });
        header.Controls.Add(new Label { Name = "reportPrintTitle", Dock = DockStyle.Top, Height = 38, Text = "خيارات طباعة التقرير", Font = AppFonts.Create(16f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleRight });

        var body = new AntdUI.Panel { Name = "reportPrintBody", Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(22, 12, 22, 8) };
        var selectors = new TableLayoutPanel { Name = "reportPrintSelectors", Dock = DockStyle.Top, Height = 110, ColumnCount = 2, RowCount = 2 };
        selectors.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 134));
        selectors.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        selectors.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        selectors.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        AddSelector(selectors, "اتجاه الصفحة", orientation, 0);
        AddSelector(selectors, "كثافة الصفوف", density, 1);

        var identityTitle = new Label { Name = "reportPrintIdentityTitle", Dock = DockStyle.Top, Height = 42, Text = "بيانات المنشأة في الترويسة", Font = AppFonts.Create(10f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleRight };
        // Four fixed 44-pixel rows hold the seven fields two per row, the last row half empty; 4 ×
        // 44 plus 4 pixels of padding top and bottom gives the 184 height.
        var identity = new TableLayoutPanel { Name = "reportPrintIdentity", Dock = DockStyle.Top, Height = 184, ColumnCount = 2, RowCount = 4, Padding = new Padding(4) };
        identity.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        identity.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        for (var row = 0; row < 4; row++)
            identity.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        var checkboxes = new[] { companyName, logo, taxNumber, registration, mobile, address, website };
        for (var index = 0; index < checkboxes.Length; index++)
        {
            // A field without a value is shown as a read-only label, so the disabled checkbox is
            // never added to any control collection.
            Control content = checkboxes[index].Enabled
                ? checkboxes[index]
                : new Label
                {
                    Name = checkboxes[index].Name + "Unavailable",
                    Text = checkboxes[index].Text + " (غير متوفر)",
                    AutoSize = false,
                    AutoEllipsis = true,
                    TextAlign = ContentAlignment.MiddleRight,
                    AccessibleName = checkboxes[index].Text + " غير متوفر"
                };
            if (checkboxes[index].Enabled)
            {
                checkboxes[index].AutoSize = false;
                checkboxes[index].AutoEllipsis = true;
                checkboxes[index].AccessibleName = checkboxes[index].Text;
            }
            content.Dock = DockStyle.Fill; content.Margin = new Padding(6, 0, 6, 0);
            identityContents[index] = content;
            // Same column mirroring as in ApplyPresentation; the position is set now so the grid
            // is filled before the first presentation pass.
            identity.Controls.Add(content, leftToRight ? index % 2 : 1 - index % 2, index / 2);
        }

        // Added in reverse visual order: the last added, selectors, docks topmost, followed by the
        // identity title and then the grid.
        body.Controls.Add(identity); body.Controls.Add(identityTitle); body.Controls.Add(selectors);
        status.Dock = DockStyle.Bottom; status.Height = 42; status.Padding = new Padding(22, 5, 22, 5); status.TextAlign = ContentAlignment.MiddleRight;

        var footer = new FlowLayoutPanel { Name = "reportPrintFooter", Dock = DockStyle.Bottom, Height = 68, WrapContents = false, Padding = new Padding(20, 10, 20, 8) };
        preview.Size = new Size(162, 44); cancel.Size = new Size(112, 44);
        preview.Click += (_, _) => Accept();
        cancel.Click += (_, _) => Close();
        footer.Controls.Add(preview); footer.Controls.Add(cancel);
        // Header is docked first at the top, footer at the bottom with the status line above it,
        // and body fills whatever remains.
        Controls.Add(body); Controls.Add(status); Controls.Add(footer); Controls.Add(header);
    }
    private static void AddSelector(TableLayoutPanel parent, string title, AntdUI.Select selector, int row)
    {
        parent.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight }, 0, row);
        selector.Dock = DockStyle.Fill; selector.Margin = new Padding(4);
        parent.Controls.Add(selector, 1, row);
    }
    private void ConfigureIdentityChoices()
    {
        // Company name and logo are preselected by default; the other fields start unchecked
        // unless defaults say otherwise.
        Configure(companyName, ResolveCompanyName(), defaults?.ShowCompanyName ?? true);
        // An unreadable or oversized logo is passed as an empty value, so its checkbox is disabled
        // just like a missing one.
        Configure(logo, IsUsableLogo(profile.LogoPath) ? profile.LogoPath : string.Empty, defaults?.ShowLogo ?? true);
        Configure(taxNumber, profile.TaxNo, defaults?.ShowTaxNumber ?? false);
        Configure(registration, profile.CommercialRegNo, defaults?.ShowCommercialRegistration ?? false);
        Configure(mobile, profile.Mobile, defaults?.ShowMobile ?? false);
        Configure(address, profile.Address, defaults?.ShowAddress ?? false);
        Configure(website, profile.Website, defaults?.ShowWebsite ?? false);
    }
    /// <summary>
    /// A field is enabled only for a non-blank value and can be checked only when enabled, so a
    /// default of true for a missing field is dropped; the tooltip shows the trimmed value.
    /// </summary>
    private void Configure(CheckBox choice, string? value, bool defaultSelected)
    {
        choice.Enabled = !string.IsNullOrWhiteSpace(value);
        choice.Checked = choice.Enabled && defaultSelected;
        valueTips.SetToolTip(choice, choice.Enabled ? value!.Trim() : "غير متوفر في ملف الصيدلية");
    }
    /// <summary>
    /// Left to right prefers the English name and falls back to the Arabic one, right to left the
    /// reverse; when both are null the result is an empty string.
    /// </summary>
    private string ResolveCompanyName()
        => (leftToRight
                ? string.IsNullOrWhiteSpace(profile.NameEn) ? profile.NameAr : profile.NameEn
                : string.IsNullOrWhiteSpace(profile.NameAr) ? profile.NameEn : profile.NameAr) ?? string.Empty;
    private static bool IsUsableLogo(string? path)
    {
        try
        {
            // The size cap is 10 × 1024 × 1024 bytes; larger, missing or blank paths are rejected
            // before any image is decoded.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || new FileInfo(path).Length > 10_485_760)
                return false;
            // Decoding the file proves it is an image GDI+ can load; an invalid format surfaces as
            // OutOfMemoryException, which the filter below turns into false.
            using var image = Image.FromFile(path);
            return image.Width > 0 && image.Height > 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or OutOfMemoryException)
        {
            return false;
        }
    }
    private void ApplyVisualTheme()
    {
        var header = Controls["reportPrintHeader"];
        var body = Controls["reportPrintBody"];
        header.BackColor = UiTheme.Background;
        body.BackColor = UiTheme.Background;
        AntdThemeAdapter.Apply((AntdUI.Panel)body);
        foreach (var label in header.Controls.OfType<Label>())
        {
            label.BackColor = UiTheme.Background;
            label.ForeColor = label.Name == "reportPrintTitle" ? UiTheme.Text : UiTheme.MutedText;
        }
        foreach (Control child in body.Controls)
            if (child is TableLayoutPanel or Label)
                child.BackColor = UiTheme.Background;
        foreach (var label in body.Controls.Find("reportPrintSelectors", true).OfType<TableLayoutPanel>().SelectMany(panel => panel.Controls.OfType<Label>()))
        {
            label.BackColor = UiTheme.Background;
            label.ForeColor = UiTheme.Text;
        }
        body.Controls.Find("reportPrintIdentityTitle", true).Single().ForeColor = UiTheme.Text;
        // Checkboxes keep their own left-to-right setting and align check box and text by hand to
        // the current direction.
        foreach (var check in body.Controls.Find("reportPrintIdentity", true).OfType<TableLayoutPanel>().SelectMany(panel => panel.Controls.OfType<CheckBox>()))
        {
            check.BackColor = UiTheme.Background;
            check.ForeColor = check.Enabled ? UiTheme.Text : UiTheme.MutedText;
            check.FlatStyle = FlatStyle.Flat;
            check.FlatAppearance.BorderColor = UiTheme.Border;
            check.RightToLeft = RightToLeft.No;
            check.CheckAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            check.TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
        }
        foreach (var value in body.Controls.Find("reportPrintIdentity", true).OfType<TableLayoutPanel>().SelectMany(panel => panel.Controls.OfType<Label>()))
        {
            value.BackColor = UiTheme.Background;
            value.ForeColor = UiTheme.MutedText;
        }
        AntdThemeAdapter.Apply(orientation);
        AntdThemeAdapter.Apply(density);
        var footer = (FlowLayoutPanel)Controls["reportPrintFooter"];
        footer.BackColor = UiTheme.Background;
        footer.RightToLeft = RightToLeft.No;
        // The footer's own mirroring is off, so the flow direction alone decides which side the
        // preview button starts from.
        footer.FlowDirection = leftToRight ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        DesktopComponents.StyleOutlinedFooterAction(preview, false); DesktopComponents.StyleOutlinedFooterAction(cancel, false);
        status.BackColor = UiTheme.Background;
        status.ForeColor = UiTheme.MutedText;
    }
    private void Accept()
    {
        // Lets the options be previewed without producing a result; the dialog stays open.
        if (previewMode)
        {
            UiTheme.SetStatus(status, Localize("معاينة فقط؛ لم تُفتح طابعة أو قاعدة بيانات."));
            status.AccessibleName = status.Text;
            return;
        }
        // The logo is checked again because the file can change or disappear while the dialog is
        // open; the dialog stays open so the user can uncheck it.
        if (logo.Checked && !IsUsableLogo(profile.LogoPath))
        {
            UiTheme.SetStatus(status, Localize("ملف الشعار غير متاح أو كبير جدًا؛ اختر شعارًا آخر من بيانات الصيدلية ثم أعد المحاولة."), false);
            return;
        }
        // Orientation and density are cast straight from list indices; invoice headers ignore the
        // selectors and always use values 1 and 0. All profile values are copied whatever the Show
        // flags, and the company name is resolved for the current direction.
        SelectedOptions = new ReportPrintOptions
        {
            Orientation = (ReportPageOrientation)(invoiceOnly ? 1 : Math.Max(0, orientation.SelectedIndex)),
            Density = (ReportDensity)(invoiceOnly ? 0 : Math.Max(0, density.SelectedIndex)),
            CompanyName = ResolveCompanyName(),
            LogoPath = profile.LogoPath,
            TaxNumber = profile.TaxNo,
            CommercialRegistration = profile.CommercialRegNo,
            Mobile = profile.Mobile,
            Address = profile.Address,
            Website = profile.Website,
            ShowCompanyName = companyName.Checked,
            ShowLogo = logo.Checked,
            ShowTaxNumber = taxNumber.Checked,
            ShowCommercialRegistration = registration.Checked,
            ShowMobile = mobile.Checked,
            ShowAddress = address.Checked,
            ShowWebsite = website.Checked
        };
        DialogResult = DialogResult.OK;
        Close();
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            valueTips.Dispose();
            // Disabled checkboxes were never parented, so disposing the form's control tree would
            // not reach them; only those are disposed here.
            foreach (var checkbox in new[] { companyName, logo, taxNumber, registration, mobile, address, website })
                if (checkbox.Parent is null)
                    checkbox.Dispose();
        }
        base.Dispose(disposing);
    }
}
