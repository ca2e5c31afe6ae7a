/*
 * Employee management window: a grid lists employee records from the employee service, and
 * clicking a row loads it into an editor card of fields and a role selector. Footer buttons
 * validate those fields and then create, update or delete through the service before reloading the
 * grid. The constructor builds the designer controls, adds the role controls, moves everything
 * into a scrollable content host and an action bar, then applies texts and lays out; every resize,
 * client-size change and Shown repeats the layout. Visible text goes through Present, while role
 * values in the select items and the grid stay canonical English tokens. Preview mode skips the
 * Load handler, shows two local rows and makes the write handlers return early. An update or
 * delete that hits the signed-in user's name ends the session.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PharmacyManagement.Domain;

namespace telvitia;

/// <summary>
/// The designer places controls at fixed coordinates. The constructor then sets them again with
/// SetBounds on every layout pass, so the designer positions only hold until the first layout.
/// </summary>
public class Agent : Form
{
    /// <summary>Employee management service exposed by the composition root.</summary>
    private PharmacyManagement.Application.IEmployeeService Service =>
        ApplicationServices.Employees;

    private Label roleLabel;
    private AntdUI.Select roleCombo;
    private AntdUI.Button detailedPermissionsButton;
    private AntdUI.Panel contentHost;
    private Panel actionBar;
    private AntdUI.Panel editorCard;
    private AntdUI.Panel nameFrame;
    private AntdUI.Panel passwordFrame;
    /// <summary>
    /// Set once in the constructor. It removes the Load handler, fills the sample grid, disables
    /// the add, edit, delete and permission buttons, and makes their handlers return at once.
    /// </summary>
    private readonly bool previewMode;
    /// <summary>
    /// True selects the translated wording and left-to-right layout. The parameterless constructors
    /// take it from UiLanguageCatalog.IsEnglishActive.
    /// </summary>
    private readonly bool presentationLeftToRight;
    /// <summary>
    /// Becomes false when a row's stored role is not known to EmployeeRoles. ValidateEmployeeInput
    /// then refuses to save. Picking an item in roleCombo sets it back to true.
    /// </summary>
    private bool selectedRoleSupported = true;

    /// <summary>Initializes the employee management screen.</summary>
    public Agent()
        : this(false, UiLanguageCatalog.IsEnglishActive)
    {
    }

    /// <summary>
    /// Sample data appears only when the preview mode explicitly enables it; otherwise employees are
    /// listed from the service.
    /// </summary>
    internal Agent(bool previewMode)
        : this(previewMode, UiLanguageCatalog.IsEnglishActive)
    {
    }

    /// <summary>
    /// Initializes the employees window for the configured presentation language. Stored Arabic data and
    /// role values are unchanged; only the visible text and layout direction follow the presentation.
    /// </summary>
    internal Agent(bool previewMode, bool presentationLeftToRight)
    {
        this.previewMode = previewMode;
        this.presentationLeftToRight = presentationLeftToRight;
        InitializeComponent();
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        MinimumSize = new Size(760, 640);
        // The grid is tagged before UiTheme.Apply runs a few lines below, so that call already
        // sees the tag.
        EmployeeGV.Tag = UiTheme.PreserveLocalizedCustomGridColumns;
        EmployeeGV.CellPainting += EmployeeGV_CellPainting;
        // Load is wired in InitializeComponent. Removing it here means preview never queries the
        // service to fill the grid.
        if (previewMode) Load -= Agent_Load;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true; MinimizeBox = true;
        // These designer controls stay hidden, and LayoutResponsiveScreen never positions them.
        label8.Visible = false; label1.Visible = false; panel2.Visible = false;
        label2.Font = AppFonts.Create(18F, FontStyle.Bold);
        UiTheme.Apply(this);
        // ConfigureRoleControls has to run before ApplyResponsiveLayout, because that method moves
        // roleLabel, roleCombo and detailedPermissionsButton into the editor card and would fail
        // on null fields.
        ConfigureAgentInputs();
        ConfigureRoleControls();
        ApplyResponsiveLayout();
        // Presentation runs after the controls have been re-parented, because it sets texts on
        // roleLabel and the permission button and rebuilds the role items.
        ApplyPresentation();
        // Layout runs again because label heights are measured from their text, which
        // ApplyPresentation has just replaced.
        LayoutResponsiveScreen();
        EmployeeGV.CellFormatting += EmployeeGV_CellFormatting;
        // Preview fills the grid here because the Load handler that would call PopulateGrid was
        // removed above.
        if (previewMode) PopulatePreviewGrid();
    }

    /// <summary>
    /// Shows the English wording when the presentation is left-to-right; otherwise the Arabic text is returned unchanged.
    /// </summary>
    private string Present(string arabicText)
    {
        // Every caller passes the Arabic source text. The English wording exists only in
        // UiLanguageCatalog, so a missing translation there shows up as whatever Translate
        // returns.
        return presentationLeftToRight ? UiLanguageCatalog.Translate(arabicText) : arabicText;
    }

    /// <summary>
    /// Applies the visible texts, icons and direction of the screen for the active presentation language.
    /// </summary>
    private void ApplyPresentation()
    {
        // The form caption and the header label get the same text. label9's wording is formatted
        // with 8, the same minimum length used in the message from ValidateEmployeeInput.
        Text = Present("الموظفون"); label2.Text = Present("الموظفون");
            label6.Text = Present("رقم الموظف");
            label5.Text = Present("اسم الموظف"); label4.Text = Present(
            "العمر"); label3.Text = Present("الراتب"); label7.Text = Present("رقم الهاتف"); label9.Text = UiLanguageCatalog.Format(
            presentationLeftToRight, "كلمة مرور جديدة (اختيارية، {0} أحرف على الأقل)", 8);
        label10.Text = Present("قائمة الموظفين"); roleLabel.Text = Present("الصلاحية");
        // The handlers show what each button does: button4 creates, button3 updates, button1
        // deletes, button5 clears the fields, and button2 clears the fields and closes the form.
        ConfigureEmployeeAction(button4, "إضافة", "إضافة موظف", AppIcon.Add); ConfigureEmployeeAction(button3, "تعديل", "تعديل موظف", AppIcon.Settings); ConfigureEmployeeAction(button1, "حذف", "حذف موظف", AppIcon.Delete); ConfigureEmployeeAction(button5, "مسح", "مسح حقول الموظف", AppIcon.Refresh); ConfigureEmployeeAction(button2, "رجوع", "إغلاق شاشة الموظفين", AppIcon.Back);
        detailedPermissionsButton.Text = detailedPermissionsButton.AccessibleName = Present("إدارة صلاحيات الشاشات والعمليات");
        detailedPermissionsButton.IconPosition = presentationLeftToRight ? AntdUI.TAlignMini.Left : AntdUI.TAlignMini.Right;
        foreach (var field in new[] { label2, label3, label4, label5, label6, label7, label9, label10, roleLabel })
            field.TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
        // tb2 is a plain TextBox, so its direction and alignment are set by hand and not through
        // AntdThemeAdapter.
        tb2.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes; tb2.TextAlign = presentationLeftToRight ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        roleCombo.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
        roleCombo.TextAlign = presentationLeftToRight ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        // The current selection is passed through the rebuild. When nothing is selected,
        // GetSelectedRole yields Cashier, so the rebuilt list selects Cashier and marks the role
        // as supported.
        RebuildRoleItems(GetSelectedRole());
        EmployeeGV.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
        EmployeeGV.AccessibleName = Present("قائمة الموظفين"); contentHost.AccessibleName = Present("بيانات الموظفين ومحرر الموظف");
        actionBar.AccessibleName = Present("إجراءات الموظفين");
        panel1.BackColor = UiTheme.Background; label2.BackColor = UiTheme.Background; label2.ForeColor = UiTheme.Text;
        // The direction is applied to the whole form after the individual controls are set, so
        // that it covers every child.
        UiDirection.Apply(this, presentationLeftToRight);
        if (previewMode)
        {
            // Only the clear and back buttons stay enabled in preview, because the other actions
            // would write to or open the employee register.
            button1.Enabled = detailedPermissionsButton.Enabled = button3.Enabled = button4.Enabled = false;
            button1.AccessibleDescription = button3.AccessibleDescription = button4.AccessibleDescription = Present("معاينة فقط؛ لا تُحفظ بيانات موظفين.");
        }
    }

    /// <summary>Gives footer actions their themed style and the direction-aware icon position.</summary>
    private void ConfigureEmployeeAction(AntdUI.Button button, string text, string accessibleName, AppIcon icon)
    {
        button.Text = Present(text); button.AccessibleName = Present(accessibleName);
        button.IconSvg = OutlinedIcons.Svg(icon, !presentationLeftToRight);
        button.IconSize = new Size(18, 18);
        button.IconPosition = presentationLeftToRight
            ? AntdUI.TAlignMini.Left
            : AntdUI.TAlignMini.Right;
        // Passing true only for button1 (delete) gives that button alone the distinct footer style
        // chosen by this flag.
        DesktopComponents.StyleOutlinedFooterAction(button, button == button1);
    }

    /// <summary>Rebuilds the role options in the active presentation while storing the canonical domain values.</summary>
    private void RebuildRoleItems(string selectedRole)
    {
        // The list is cleared first so that repeated calls from ApplyPresentation do not duplicate
        // the four roles.
        roleCombo.Items.Clear();
        // The second argument is the canonical role that FindRoleIndex matches against each item's
        // Tag, so the displayed text can change language without changing the stored value.
        roleCombo.Items.AddRange(new object[] { new AntdUI.SelectItem(Present("مدير"), "Manager"),
            new AntdUI.SelectItem(Present("كاشير"), "Cashier"), new AntdUI.SelectItem(Present("مسؤول المخزون"), "Inventory"),
            new AntdUI.SelectItem(Present("محاسب"), "Accountant") });
        // Restoring the selection also recomputes selectedRoleSupported through SelectRole.
        SelectRole(selectedRole);
    }

    /// <summary>
    /// Shows two local employees in preview mode without reading or writing the employee register.
    /// </summary>
    private void PopulatePreviewGrid()
    {
        // The records are built in memory and bound directly. PasswordStatus is the only sample
        // value that is passed through Present.
        EmployeeGV.DataSource = new System.Collections.Generic.List<PharmacyManagement.Application.EmployeeRecord>
        {
            new() { EmployeeId = "EMP-001", UserName = "مدير النظام — System Admin", Age = 35,
                Salary = 180000, Phone = "+967 700 000 001", Role = "Manager", PasswordStatus = Present("محمية") },
            new() { EmployeeId = "EMP-014", UserName = "سالم ناصر", Age = 28, Salary = 95000,
                Phone = "+967 700 000 002", Role = "Cashier", PasswordStatus = Present("محمية") }
        };
        // Binding creates the columns, so headers and sizing can only be applied after the
        // DataSource is set.
        ApplyEmployeeGridPresentation();
    }

    /// <summary>Paints phone cells left-to-right regardless of the grid direction.</summary>
    private void EmployeeGV_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
    {
        // Header cells (index -1) are skipped. Only the column named Phone is painted by hand, so
        // phone digits keep left-to-right order inside a right-to-left grid.
        if (e.RowIndex < 0 || e.ColumnIndex < 0 || EmployeeGV.Columns[e.ColumnIndex].Name != "Phone") return;
        DesktopComponents.PaintLeftToRightGridCell(e, EmployeeGV.Font);
    }

    /// <summary>
    /// tb1, tb3, tb4 and tb5 are configured with naturalLanguage false, so the ID, age, salary and
    /// phone fields stay left-to-right even in the Arabic presentation.
    /// </summary>
    private void ConfigureAgentInputs()
    {
        ConfigureAgentInput(tb1, "رقم الموظف", false); tb2.AccessibleName = Present(
            "اسم الموظف");
        tb2.AccessibleRole = AccessibleRole.Text;
            // tb2 is a native text field unlike the Antd-backed agent inputs, so it needs the same presentation.
            tb2.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
        tb2.TextAlign = presentationLeftToRight ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        tb2.Font = AppFonts.Create(10F);
        tb2.BorderStyle = BorderStyle.FixedSingle; tb2.BackColor = UiTheme.Surface; tb2.ForeColor = UiTheme.Text;
        ConfigureAgentInput(tb3, "العمر", false); ConfigureAgentInput(tb4, "الراتب", false); ConfigureAgentInput(tb5, "رقم الهاتف", false);
        tb6.AccessibleName = Present("كلمة مرور جديدة");
        // The password box is always left-to-right and masked with '*' whatever the presentation.
        tb6.PasswordChar = '*'; tb6.RightToLeft = RightToLeft.No; tb6.TextAlign = HorizontalAlignment.Left; tb6.Font = AppFonts.Create(10F);
    }

    private void ConfigureAgentInput(AntdUI.Input input, string label, bool naturalLanguage)
    {
        input.AccessibleName = Present(label); input.AccessibleRole = AccessibleRole.Text;
        // Only natural-language fields follow a right-to-left presentation; the others keep Latin layout.
        input.RightToLeft = naturalLanguage && !presentationLeftToRight ? RightToLeft.Yes : RightToLeft.No;
        input.TextAlign = naturalLanguage && !presentationLeftToRight ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        // Font and theme are applied after the direction, so the adapter styles the input in its
        // final state.
        input.Font = AppFonts.Create(10F); AntdThemeAdapter.Apply(input);
    }

    private void ApplyResponsiveLayout()
    {
        AutoScroll = false;
        // Undocking both designer panels lets LayoutResponsiveScreen place panel1 with SetBounds.
        // panel2 stays hidden and is never positioned.
        panel1.Dock = DockStyle.None;
        panel2.Dock = DockStyle.None;
        // The content host scrolls. In compact widths the grid and editor stack vertically and can
        // be taller than the visible area.
        contentHost = new AntdUI.Panel
        {
            Name = "employeeContentHost",
            AutoScroll = true,
            Back = UiTheme.Background,
            BackColor = UiTheme.Background,
            Shadow = 0,
            Radius = 0
        };
        actionBar = new Panel { Name = "employeeActionBar", BackColor = UiTheme.Background };
        editorCard = DesktopComponents.Card("employeeEditorCard");
        // The native text boxes lose their own shape and are wrapped in frames. The frames, not
        // tb2 and tb6, are what the card holds and the layout positions.
        WinFormsShapeAdapter.RemoveInputShape(tb2);
        WinFormsShapeAdapter.RemoveInputShape(tb6);
        nameFrame = DesktopComponents.NativeTextFrame(tb2, "employeeNameFrame", false);
        passwordFrame = DesktopComponents.NativeTextFrame(tb6, "employeePasswordFrame", false);
        // These controls are added to the card in pairs of label and field, the same order
        // SetEditorField stacks them.
        foreach (Control control in new Control[] { label6, tb1, label5, nameFrame, label4, tb3, label3, tb4,
                     label7, tb5, label9, passwordFrame, roleLabel, roleCombo, detailedPermissionsButton })
        {
            editorCard.Controls.Add(control);
        }
        contentHost.Controls.Add(editorCard);
        foreach (Control control in new Control[] { label10, EmployeeGV }) contentHost.Controls.Add(control);
        // The footer order here (add, edit, delete, clear, back) matches the order
        // LayoutFooterActions places them in.
        foreach (AntdUI.Button footerButton in new[] { button4, button3, button1, button5, button2 })
        {
            actionBar.Controls.Add(footerButton);
            DesktopComponents.StyleOutlinedFooterAction(footerButton, footerButton == button1);
        }
        Controls.Add(contentHost); Controls.Add(actionBar);
        // Both Resize and ClientSizeChanged call the same layout, so one resize can run
        // LayoutResponsiveScreen twice. The layout depends only on current sizes, so running it
        // twice gives the same result.
        Resize += Agent_Resize; ClientSizeChanged += Agent_Resize; Shown += Agent_Shown;
        LayoutResponsiveScreen();
    }

    private void Agent_Resize(object sender, EventArgs e)
    {
        LayoutResponsiveScreen();
    }

    private void Agent_Shown(object sender, EventArgs e)
    {
        LayoutResponsiveScreen();
        // Header heights are measured from the column widths, which settle only once the form has
        // its real size.
        ApplyEmployeeGridPresentation();
    }

    private void LayoutResponsiveScreen()
    {
        // contentHost is null until ApplyResponsiveLayout creates it, and a zero client area (for
        // example when minimized) would produce negative sizes. Both cases leave the layout
        // untouched.
        if (ClientSize.Width <= 0 || ClientSize.Height <= 0 || contentHost == null) return;
        SuspendLayout();
        try
        {
            // The status strip is found by name. When it is absent, its height counts as 0 and the
            // action bar sits at the bottom edge.
            Control statusStrip = Controls["__UiStatusStrip"];
            int statusHeight = statusStrip?.Height ?? 0;
            int chromeBottom = ClientSize.Height - statusHeight;
            panel1.SetBounds(0, 0, ClientSize.Width, 80);
            // For a 1000x700 client with no strip, the bar goes at y=630 with height 70. The Max
            // keeps the bar below the 80-pixel header when the window is very short.
            actionBar.SetBounds(0, Math.Max(panel1.Bottom, chromeBottom - 70),
                ClientSize.Width, 70);
            // The content host fills the space between the header and the action bar, 630-80=550
            // in the example above, and is never less than 120 high.
            contentHost.SetBounds(0, panel1.Bottom, ClientSize.Width, Math.Max(120, actionBar.Top - panel1.Bottom));
            ScreenChrome.Apply(this, panel1, label2, null, 0, false,
                AppIcon.User, "إدارة بيانات الموظفين والصلاحيات", "Manage employees and permissions");
            label2.AccessibleName = label2.Text;

            int width = contentHost.ClientSize.Width;
            // Minimum widths keep child coordinates usable when the client area is very small.
            int padding = width < 980 ? 24 : 34, gap = 28;
            // At width 800 the layout is compact: padding 24, editor and list both start at 24
            // with width 752, and the editor goes under the grid.
            bool compact = width < 980;
            int editorWidth = compact ? Math.Max(320, width - padding * 2) : Math.Min(420, Math.Max(320, width / 3));
            int editorLeft = compact || presentationLeftToRight ? padding : width - padding - editorWidth;
            int listLeft = compact || !presentationLeftToRight ? padding : editorLeft + editorWidth + gap;
            int listWidth = compact ? Math.Max(360, width - padding * 2) : Math.Max(360, width - padding * 2 - editorWidth - gap);
            // In compact widths the editor card is placed below the grid; otherwise beside it.
            EmployeeGV.Anchor = AnchorStyles.Top | AnchorStyles.Left; EmployeeGV.Dock = DockStyle.None;
            // Compact grids are contentHeight/3, clamped to 190..250. Wide grids start at y=54 and
            // fill the height less 66, so 12 pixels remain below them, with a minimum of 220.
            int gridHeight = compact ? Math.Max(190, Math.Min(250, contentHost.ClientSize.Height / 3)) : Math.Max(220, contentHost.ClientSize.Height - 66);
            label10.SetBounds(listLeft, 12, listWidth, 34); EmployeeGV.SetBounds(listLeft, 54, listWidth, gridHeight);
            int editorTop = compact ? EmployeeGV.Bottom + 18 : 16;
            // The height of 600 is provisional; it is replaced below by the measured height of the
            // stacked fields.
            editorCard.SetBounds(editorLeft, editorTop, editorWidth, 600);
            // The fields span the card's client width less 16 pixels on each side, with a minimum
            // of 100 when the card is very narrow.
            int fieldWidth = Math.Max(100, editorCard.ClientSize.Width - 32); int top = 16;
            top += SetEditorField(label6, tb1, 16, top, fieldWidth);
            top += SetEditorField(label5, nameFrame, 16, top, fieldWidth);
            top += SetEditorField(label4, tb3, 16, top, fieldWidth);
            top += SetEditorField(label3, tb4, 16, top, fieldWidth);
            top += SetEditorField(label7, tb5, 16, top, fieldWidth);
            top += SetEditorField(label9, passwordFrame, 16, top, fieldWidth);
            top += SetEditorField(roleLabel, roleCombo, 16, top, fieldWidth);
            // Visibility is re-evaluated on every layout from PermissionService. When the button
            // is hidden, the card is 58 pixels shorter.
            detailedPermissionsButton.Visible = PermissionService.CanManageDetailedPermissions();
            if (detailedPermissionsButton.Visible) { detailedPermissionsButton.SetBounds(16, top, fieldWidth, 44); DesktopComponents.StyleOutlinedFooterAction(detailedPermissionsButton, false); top += 58; }
            editorCard.Height = top + 16;
            LayoutFooterActions();
        }
        finally
        {
            // This styling runs in finally, so direction, theme, label colors and grid headers are
            // applied even if positioning throws. ResumeLayout(false) skips an extra layout pass.
            UiDirection.Apply(this, presentationLeftToRight);
            AntdThemeAdapter.Apply(editorCard);
            DesktopComponents.StyleNativeTextFrame(nameFrame, tb2);
            DesktopComponents.StyleNativeTextFrame(passwordFrame, tb6);
            foreach (Label label in new[] { label6, label5, label4, label3, label7, label9, roleLabel }) { label.BackColor = UiTheme.Surface; label.ForeColor = UiTheme.MutedText; }
            ApplyEmployeeGridDirection();
            ResumeLayout(false);
        }
    }

    private int SetEditorField(Label label, Control field, int x, int y, int width)
    {
        // The label height is the text height measured with word wrap at the field width plus 2,
        // with a minimum of 26. A one-line label measuring 20 gets 26.
        int labelHeight = label == null ? 26 : Math.Max(26, TextRenderer.MeasureText(label.Text, label.Font, new Size(width, 1000), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + 2);
        if (label != null) { label.SetBounds(x, y, width, labelHeight); label.AccessibleName = label.Text; }
        if (field != null) field.SetBounds(x, y + labelHeight + 4, width, 44);
        // Each field takes labelHeight+56. With seven one-line fields the stack ends at
        // 16+7*82=590, the permission button adds 58, and the card becomes 664 high.
        return labelHeight + 4 + 44 + 8;
    }

    /// <summary>Lays out the five footer actions in one row following the presentation direction.</summary>
    private void LayoutFooterActions()
    {
        // The width is (barWidth-96)/5 clamped to 104..122. A bar 1000 wide gives 180, clamped to
        // 122; a bar 600 wide gives 100, raised to 104.
        int buttonWidth = Math.Min(122, Math.Max(104, (actionBar.ClientSize.Width - 48 - 48) / 5));
        // Right-to-left starts at the right edge, at 1000-24-122=854 for a bar 1000 wide, and each
        // later button moves 134 pixels left. Five buttons span 5*122+4*12=658.
        int x = presentationLeftToRight ? 24 : actionBar.ClientSize.Width - 24 - buttonWidth;
        foreach (AntdUI.Button button in new[] { button4, button3, button1, button5, button2 })
        {
            button.SetBounds(x, 13, buttonWidth, 44); DesktopComponents.StyleOutlinedFooterAction(button, button == button1);
            x += (presentationLeftToRight ? 1 : -1) * (buttonWidth + 12);
        }
    }

    /// <summary>
    /// The fixed locations set here are overwritten later: the role controls and the button are
    /// moved into the editor card, and the footer buttons are repositioned by LayoutFooterActions.
    /// </summary>
    private void ConfigureRoleControls()
    {
        roleLabel = new Label
        {
            Name = "roleLabel",
            AutoSize = false,
            Location = new Point(1010, 482),
            Size = new Size(420, 22),
            Text = "الصلاحية",
            TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight,
            Font = AppFonts.Create(10.2f, FontStyle.Bold),
            ForeColor = Color.FromArgb(106, 125, 120)
        };

        roleCombo = new AntdUI.Select
        {
            Name = "roleCombo",
            List = true,
            AccessibleName = Present("صلاحية الموظف"),
            AccessibleRole = AccessibleRole.ComboBox,
            Location = new Point(1010, 508),
            Size = new Size(420, 34),
            Font = AppFonts.Create(10F),
            RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes,
            TextAlign = presentationLeftToRight ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            TabIndex = 26
        };

        // These are the same four roles as in RebuildRoleItems. ApplyPresentation rebuilds them
        // anyway with the current selection.
        roleCombo.Items.AddRange(new object[]
        {
            new AntdUI.SelectItem(Present("مدير"), "Manager"),
            new AntdUI.SelectItem(Present("كاشير"), "Cashier"),
            new AntdUI.SelectItem(Present("مسؤول المخزون"), "Inventory"),
            new AntdUI.SelectItem(Present("محاسب"), "Accountant")
        });
        // Any real selection clears the unsupported flag. Setting SelectedIndex to -1 leaves
        // SelectedValue null and so keeps the flag as it was.
        roleCombo.SelectedIndexChanged += (_, _) =>
        {
            if (roleCombo.SelectedValue != null) selectedRoleSupported = true;
        };
        AntdThemeAdapter.Apply(roleCombo);

        // New-entry state: Cashier is selected and the role counts as supported.
        ResetRoleSelection();

        button4.Location = new Point(1318, 560);
        button3.Location = new Point(1194, 560);
        button1.Location = new Point(1070, 560);
        button5.Location = new Point(1318, 612);
        button2.Location = new Point(1194, 612);

        Controls.Add(roleLabel);
        Controls.Add(roleCombo);

        detailedPermissionsButton = DesktopComponents.Action("detailedPermissionsButton",
            Present("إدارة صلاحيات الشاشات والعمليات"), AppIcon.User, false);
        // This first visibility is replaced on each pass of LayoutResponsiveScreen.
        detailedPermissionsButton.Visible = PermissionService.CanManageDetailedPermissions();
        DesktopComponents.StyleOutlinedFooterAction(detailedPermissionsButton, false);
        detailedPermissionsButton.Click += DetailedPermissionsButton_Click;
        Controls.Add(detailedPermissionsButton);

        // Bringing the controls to the front keeps the form-level controls above the designer
        // controls until they are re-parented.
        roleLabel.BringToFront();
        roleCombo.BringToFront();
        detailedPermissionsButton.BringToFront();
    }

    /// <summary>
    /// Opens the separate permission editor for the employee currently loaded in the editor fields.
    /// </summary>
    private void DetailedPermissionsButton_Click(object sender, EventArgs e)
    {
        if (previewMode) return;
        // Permission is checked again at click time because visibility is only refreshed during
        // layout.
        if (!PermissionService.CanManageDetailedPermissions())
        {
            AppNotifications.Show(Present("لا تملك صلاحية إدارة الصلاحيات التفصيلية."), Present("الصلاحيات"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        string employeeId = tb1.Text.Trim();
        string employeeName = tb2.Text.Trim();
        // Both the ID and the name fields must be non-empty after trimming; otherwise the user is
        // asked to pick a row first.
        if (String.IsNullOrWhiteSpace(employeeId) || String.IsNullOrWhiteSpace(employeeName))
        {
            AppNotifications.Show(Present("اختر موظفاً من الجدول أولاً، ثم افتح صلاحيات الشاشات والعمليات."), Present("الصلاحيات"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The editor opens as a modal dialog owned by this form and is disposed when it closes.
        using (EmployeeOperationPermissionsForm form = new EmployeeOperationPermissionsForm(employeeId, employeeName))
            form.ShowDialog(this);
    }

    private string GetSelectedRole()
    {
        // Cashier is the fallback when roleCombo does not exist yet or nothing is selected. Saving
        // never reaches this fallback, because validation requires SelectedValue to be set.
        return roleCombo != null && roleCombo.SelectedValue != null ? roleCombo.SelectedValue.ToString() : "Cashier";
    }

    private void SelectRole(string role)
    {
        // A role that normalizes to something EmployeeRoles does not know clears the selection and
        // sets the flag false, which blocks saving until a role is picked.
        string normalized = EmployeeRoles.Normalize(role);
        selectedRoleSupported = EmployeeRoles.IsKnown(normalized);
        int index = FindRoleIndex(normalized);
        // A known role that is missing from the items also clears the selection but keeps the flag
        // true. Validation still stops the save because SelectedValue is null.
        if (selectedRoleSupported && index >= 0)
            roleCombo.SelectedIndex = index;
        else
            roleCombo.SelectedIndex = -1;
    }

    private void ResetRoleSelection()
    {
        // The flag is reset before the index is set, so the form returns to a saveable Cashier
        // default.
        selectedRoleSupported = true;
        if (roleCombo != null)
            roleCombo.SelectedIndex = FindRoleIndex("Cashier");
    }

    private int FindRoleIndex(string role)
    {
        if (roleCombo == null)
            return -1;

        for (int i = 0; i < roleCombo.Items.Count; i++)
        {
            AntdUI.SelectItem item = roleCombo.Items[i] as AntdUI.SelectItem;
            // Roles are matched case-insensitively against each item's Tag. The method returns -1
            // when the combo does not exist or no item matches.
            if (item != null && string.Equals(item.Tag == null ? null : item.Tag.ToString(), role, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return -1;
    }

    private void label8_Click(object sender, EventArgs e)
    {
        // label8 is hidden in the constructor, so this handler only runs if the label is shown
        // again.
        Close();
    }

    private void button2_Click_1(object sender, EventArgs e)
    {
        // The fields and role are reset before closing, the same as the clear button does.
        tb1.Clear(); tb2.Clear(); tb3.Clear(); tb4.Clear(); tb5.Clear(); tb6.Clear();
        ResetRoleSelection();
        Close();
    }

    /// <summary>Validates common employee fields before create or update.</summary>
    private bool ValidateEmployeeInput(out int employeeAge, out int employeeSalary, bool requirePassword)
    {
        // Both out values start at 0, so callers see 0 on any failure path.
        employeeAge = 0;
        employeeSalary = 0;

        // Whitespace-only text counts as empty. The password is required only when requirePassword
        // is true, which is the create path.
        if (string.IsNullOrWhiteSpace(tb1.Text)
            || string.IsNullOrWhiteSpace(tb2.Text)
            || string.IsNullOrWhiteSpace(tb3.Text)
            || string.IsNullOrWhiteSpace(tb4.Text)
            || string.IsNullOrWhiteSpace(tb5.Text)
            || (requirePassword && string.IsNullOrWhiteSpace(tb6.Text)))
        {
            AppNotifications.Show(Present("الرجاء تعبئة جميع الحقول."), Present("الموظفون"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        // Parsing uses int.TryParse, so "12.5" or "1,000" is rejected. Age must be above 0, and
        // salary may be 0 but not negative.
        if (!int.TryParse(tb3.Text, out employeeAge)
            || employeeAge <= 0
            || !int.TryParse(tb4.Text, out employeeSalary)
            || employeeSalary < 0)
        {
            AppNotifications.Show(Present("أدخل عمرًا موجبًا وراتبًا رقميًا غير سالب."), Present("الموظفون"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        if (!selectedRoleSupported || roleCombo.SelectedValue == null)
        {
            AppNotifications.Show(Present("اختر صلاحية مدعومة للموظف قبل الحفظ."), Present("الموظفون"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        // An empty password box skips this check and is passed to the service as is. Any
        // ArgumentException from the check is reported with the length message.
        if (!String.IsNullOrEmpty(tb6.Text))
        {
            try { PasswordSecurity.ValidatePasswordInput(tb6.Text); }
            catch (ArgumentException)
            {
                AppNotifications.Show(UiLanguageCatalog.Format(
                    presentationLeftToRight, "يجب ألا تقل كلمة المرور الجديدة عن {0} أحرف.",
                    8), Present("الموظفون"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
        }

        return true;
    }

    private void button4_Click_1(object sender, EventArgs e)
    {
        // Validation with requirePassword true means a new employee cannot be created without a
        // password.
        if (previewMode) return;
        try
        {
            if (!ValidateEmployeeInput(out int employeeAge, out int employeeSalary, true))
                return;

            // The service receives the raw field values plus the validated numbers, and the
            // current session user as the actor.
            Service.Create(ReadEmployee(employeeAge, employeeSalary), CurrentActor());
            AppNotifications.Show(Present("تمت إضافة الموظف بنجاح."), Present("الموظفون"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The grid is reloaded and the editor reset only after a successful create. Any
            // exception skips both and goes to ShowOperationIssue.
            PopulateGrid(EmployeeGV);
            tb1.Clear(); tb2.Clear(); tb3.Clear(); tb4.Clear(); tb5.Clear(); tb6.Clear();
            ResetRoleSelection();
        }
        catch (Exception ex) { UiTheme.ShowOperationIssue(this, Present("إضافة الموظف"), ex); }
    }

    private void button3_Click(object sender, EventArgs e)
    {
        if (previewMode) return;
        try
        {
            if (!ValidateEmployeeInput(out int employeeAge, out int employeeSalary, false))
                return;

            // Update returns the employee's name from before the update, or null when the ID does
            // not exist.
            string updatedOriginalEmployeeName = Service.Update(ReadEmployee(employeeAge, employeeSalary), CurrentActor());
            if (updatedOriginalEmployeeName == null)
            {
                AppNotifications.Show(Present("رقم الموظف غير موجود، لا يمكن التعديل."), Present("الموظفون"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // When the edited employee is the signed-in user, the session has ended and the form
            // is closing, so the refresh and reset are skipped.
            if (InvalidateCurrentSessionIfTarget(updatedOriginalEmployeeName))
                return;

            AppNotifications.Show(Present("تم تعديل بيانات الموظف بنجاح."), Present("الموظفون"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            PopulateGrid(EmployeeGV);
            tb1.Clear(); tb2.Clear(); tb3.Clear(); tb4.Clear(); tb5.Clear(); tb6.Clear();
            ResetRoleSelection();
        }
        catch (Exception ex) { UiTheme.ShowOperationIssue(this, Present("تعديل الموظف"), ex); }
    }

    private void button1_Click(object sender, EventArgs e)
    {
        if (previewMode) return;
        try
        {
            if (string.IsNullOrEmpty(tb1.Text))
            {
                AppNotifications.Show(Present("الرجاء إدخال رقم الموظف المراد حذفه."), Present("الموظفون"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The confirmation names the employee by the name field, or by the trimmed ID when the
            // name field is blank.
            string employeeDisplayName = tb2.Text.Trim();
            if (AppNotifications.Show(UiLanguageCatalog.Format(presentationLeftToRight, "هل تريد حذف الموظف «{0}»؟", String.IsNullOrWhiteSpace(employeeDisplayName) ? tb1.Text.Trim() : employeeDisplayName), Present("تأكيد الحذف"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                string employeeIdToDelete = tb1.Text.Trim();
                // Delete returns the removed employee's name, or null when nothing was found. Both
                // outcomes fall through to the grid reload unless the session ended.
                string deletedEmployeeName = Service.Delete(employeeIdToDelete, CurrentActor());
                if (deletedEmployeeName != null)
                {
                    if (InvalidateCurrentSessionIfTarget(deletedEmployeeName))
                        return;

                    tb1.Clear(); tb2.Clear(); tb3.Clear(); tb4.Clear(); tb5.Clear(); tb6.Clear();
                    ResetRoleSelection();
                    AppNotifications.Show(Present("تم حذف الموظف بنجاح."), Present("الموظفون"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                    AppNotifications.Show(Present("لم يتم العثور على الموظف."), Present("الموظفون"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                PopulateGrid(EmployeeGV);
            }
        }
        catch (Exception ex) { UiTheme.ShowOperationIssue(this, Present("حذف الموظف"), ex); }
    }

    public void PopulateGrid(DataGridView EmployeeGV)
    {
        // Service failures are reported here and not rethrown, so callers such as Agent_Load never
        // see them.
        try { EmployeeGV.DataSource = Service.GetAll(CurrentActor()); ApplyEmployeeGridPresentation(); }
        catch (Exception ex) { UiTheme.ShowOperationIssue(this, Present("البحث عن موظف"), ex); }
    }

    private void Agent_Load(object sender, EventArgs e)
    {
        // PopulateGrid already catches its own failures, so this catch handles anything that
        // escapes it.
        try { PopulateGrid(EmployeeGV); }
        catch (Exception ex) { UiTheme.ShowOperationIssue(this, Present("تحميل بيانات الموظفين"), ex); }
    }

    /// <summary>Loads the selected row from a typed employee source without exposing or copying the password hash.</summary>
    private void PopulateFieldsFromRow(int rowIndex)
    {
        try
        {
            // Header clicks arrive with index -1 and are ignored. Only rows bound to an
            // EmployeeRecord fill the fields; other rows change nothing.
            if (rowIndex >= 0)
            {
                DataGridViewRow row = EmployeeGV.Rows[rowIndex];
                if (row.IsNewRow) return;
                if (row.DataBoundItem is PharmacyManagement.Application.EmployeeRecord record)
                {
                    tb1.Text = record.EmployeeId;
                    tb2.Text = record.UserName;
                    tb3.Text = record.Age.ToString();
                    tb4.Text = record.Salary.ToString();
                    tb5.Text = record.Phone;
                    tb6.PasswordChar = '*';
                    // The password box is always left empty when a row loads, so saving without
                    // typing sends an empty new password.
                    tb6.Clear();
                }
            }
        }
        catch (Exception ex) { UiTheme.ShowOperationIssue(this, Present("تحميل تفاصيل الموظف"), ex); }
    }

    /// <summary>
    /// The designer wires this to content click, content double click and cell double click, so a
    /// double click can load the same row twice. Loading twice sets the same values.
    /// </summary>
    private void EmployeeGV_CellContentClick(object sender, DataGridViewCellEventArgs e)
    {
        // Fields and role are loaded separately. An unbound row leaves the fields as they were but
        // resets the role to Cashier.
        PopulateFieldsFromRow(e.RowIndex);
        PopulateRoleFromRow(e.RowIndex);
    }

    private void PopulateRoleFromRow(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= EmployeeGV.Rows.Count)
            return;

        DataGridViewRow row = EmployeeGV.Rows[rowIndex];
        PharmacyManagement.Application.EmployeeRecord record = row.DataBoundItem as PharmacyManagement.Application.EmployeeRecord;
        if (row.IsNewRow || record == null)
        {
            ResetRoleSelection();
            return;
        }

        SelectRole(record.Role);
    }

    /// <summary>
    /// Clears the session when the authenticated employee is updated or removed, so the user must log in again.
    /// </summary>
    private bool InvalidateCurrentSessionIfTarget(string originalEmployeeName)
    {
        // The comparison with SessionContext.CurrentUser ignores case. Returning true tells the
        // caller that the form is closing.
        if (!string.Equals(SessionContext.CurrentUser, originalEmployeeName, StringComparison.OrdinalIgnoreCase))
            return false;

        SessionContext.Clear();
        AppNotifications.Show(Present("تم تغيير حساب المستخدم الحالي أو حذفه، لذلك تم إنهاء الجلسة. سجّل الدخول من جديد."), Present("انتهت الجلسة"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        Close();
        return true;
    }

    private void button5_Click_1(object sender, EventArgs e)
    {
        tb1.Clear(); tb2.Clear(); tb3.Clear(); tb4.Clear(); tb5.Clear(); tb6.Clear();
        ResetRoleSelection();
    }

    /// <summary>
    /// The text values are taken untrimmed. Only age and salary come from the validated numbers.
    /// </summary>
    private PharmacyManagement.Application.EmployeeInput ReadEmployee(int age, int salary)
    {
        return new PharmacyManagement.Application.EmployeeInput
        {
            EmployeeId = tb1.Text,
            UserName = tb2.Text,
            Age = age,
            Salary = salary,
            Phone = tb5.Text,
            NewPassword = tb6.Text,
            Role = GetSelectedRole()
        };
    }

    /// <summary>
    /// A new actor is built on each call, so it reflects the session at the moment of the
    /// operation.
    /// </summary>
    private static PharmacyManagement.Application.OperationActor CurrentActor() =>
        new() { UserName = SessionContext.CurrentUser, UserRole = SessionContext.CurrentRole };

    /// <summary>
    /// Applies the shared grid styling, the localized column headers and the column sizing. Stored values
    /// are not changed by the presentation.
    /// </summary>
    private void ApplyEmployeeGridPresentation()
    {
        UiTheme.ApplyDataGridQuality(EmployeeGV, "لا توجد بيانات حالياً");
        EmployeeGV.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
        EmployeeGV.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        EmployeeGV.ScrollBars = ScrollBars.Both;
        // Headers are keyed by EmployeeRecord property names, and columns the binding did not
        // create are skipped.
        SetHeader(EmployeeGV, "EmployeeId", "رقم الموظف");
        SetHeader(EmployeeGV, "UserName", "اسم المستخدم");
        SetHeader(EmployeeGV, "Salary", "الراتب");
        SetHeader(EmployeeGV, "Age", "العمر");
        SetHeader(EmployeeGV, "Phone", "الهاتف");
        SetHeader(EmployeeGV, "Role", "الصلاحية");
        SetHeader(EmployeeGV, "PasswordStatus", "حالة كلمة المرور");
        // The fill weights add up to 783, so UserName gets 190/783, about 24% of the grid width,
        // but never less than 140 pixels.
        ConfigureGridColumn("EmployeeId", 105F, 104);
        ConfigureGridColumn("UserName", 190F, 140);
        ConfigureGridColumn("Salary", 86F, 72);
        ConfigureGridColumn("Age", 62F, 56);
        ConfigureGridColumn("Phone", 132F, 105);
        ConfigureGridColumn("Role", 92F, 78);
        ConfigureGridColumn("PasswordStatus", 116F, 96);
        // Direction and header height are applied last, because header height depends on the
        // widths set just above.
        ApplyEmployeeGridDirection();
    }

    private void ApplyEmployeeGridDirection()
    {
        DataGridViewContentAlignment textAlignment = presentationLeftToRight ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight;
        EmployeeGV.RightToLeft = presentationLeftToRight ? RightToLeft.No : RightToLeft.Yes;
        EmployeeGV.ColumnHeadersDefaultCellStyle.Alignment = textAlignment;
        EmployeeGV.ScrollBars = ScrollBars.Both;
        // The column display order is the same in both presentation directions.
        string[] columnOrder = new[] { "EmployeeId", "UserName", "Salary", "Age", "Phone", "Role", "PasswordStatus" };
        for (int index = 0; index < columnOrder.Length; index++)
        {
            string propertyName = columnOrder[index];
            // A missing column is skipped, and its index position is left unused.
            if (EmployeeGV.Columns.Contains(propertyName)) EmployeeGV.Columns[propertyName].DisplayIndex = index;
        }
        foreach (DataGridViewColumn column in EmployeeGV.Columns)
        {
            column.HeaderCell.Style.Alignment = textAlignment;
            // Only UserName follows the text direction; the other columns are centered.
            column.DefaultCellStyle.Alignment = column.Name == "UserName" ? textAlignment : DataGridViewContentAlignment.MiddleCenter;
        }

        // The header height is the tallest wrapped header text plus 12, with a minimum of 44. Text
        // is measured at column width less 16 (at least 30), so a header measuring 38 gives 50.
        int headerHeight = 44; Font headerFont = EmployeeGV.ColumnHeadersDefaultCellStyle.Font ?? EmployeeGV.Font;
        foreach (DataGridViewColumn column in EmployeeGV.Columns)
        {
            headerHeight = Math.Max(headerHeight, TextRenderer.MeasureText(column.HeaderText, headerFont, new Size(Math.Max(30, column.Width - 16), 1000), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + 12);
        }
        EmployeeGV.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        // Turning off user resizing keeps the computed header height from being dragged away.
        EmployeeGV.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        EmployeeGV.ColumnHeadersHeight = headerHeight;
    }

    private void ConfigureGridColumn(string propertyName, float fillWeight, int minimumWidth)
    {
        // Calling this before binding does nothing, because no columns exist yet.
        if (!EmployeeGV.Columns.Contains(propertyName)) return;
        DataGridViewColumn column = EmployeeGV.Columns[propertyName]; column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        column.FillWeight = fillWeight; column.MinimumWidth = minimumWidth;
        column.HeaderCell.Style.Alignment = presentationLeftToRight ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight;
        column.DefaultCellStyle.Alignment = propertyName == "UserName"
            ? (presentationLeftToRight ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight)
            : DataGridViewContentAlignment.MiddleCenter;
    }

    private void EmployeeGV_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
    {
        // Only data cells in the Role column with a non-null value are translated. The bound
        // record keeps its canonical value.
        if (e.RowIndex < 0 || e.ColumnIndex < 0)
            return;

        DataGridViewColumn column = EmployeeGV.Columns[e.ColumnIndex];
        if (column == null || column.Name != "Role" || e.Value == null)
            return;

        string role = Convert.ToString(e.Value);
        // Roles are matched case-insensitively. Any other stored role is displayed as it is.
        if (string.Equals(role, "Manager", StringComparison.OrdinalIgnoreCase)) e.Value = Present("مدير");
        else if (string.Equals(role, "Cashier", StringComparison.OrdinalIgnoreCase)) e.Value = Present("كاشير");
        else if (string.Equals(role, "Inventory", StringComparison.OrdinalIgnoreCase)) e.Value = Present("مسؤول المخزون");
        else if (string.Equals(role, "Accountant", StringComparison.OrdinalIgnoreCase)) e.Value = Present("محاسب");
        // Marking the formatting as applied stops the grid from running its own conversion on the
        // value set here.
        e.FormattingApplied = true;
    }

    private void SetHeader(DataGridView grid, string propertyName, string header)
    {
        // The header is localized only when the bound source has that column.
        if (grid.Columns.Contains(propertyName)) grid.Columns[propertyName].HeaderText = Present(header);
    }

    protected override void Dispose(bool disposing)
    {
        // Designer components are disposed before the base form releases its controls.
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
            panel1 = new Panel();
            label8 = new Label();
            label2 = new Label();
            label1 = new Label();
            label6 = new Label();
            label5 = new Label();
            label4 = new Label();
            label3 = new Label();
            tb1 = new AntdUI.Input();
            tb2 = new TextBox();
            tb3 = new AntdUI.Input();
            tb4 = new AntdUI.Input();
            tb5 = new AntdUI.Input();
            label7 = new Label();
            tb6 = new TextBox();
            label9 = new Label();
            label10 = new Label();
            button4 = new AccessibleAntdButton();
            button3 = new AccessibleAntdButton();
            button1 = new AccessibleAntdButton();
            button2 = new AccessibleAntdButton();
            panel2 = new Panel();
            label11 = new Label();
            button5 = new AccessibleAntdButton();
            EmployeeGV = new DataGridView();
            panel1.SuspendLayout();
            panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)EmployeeGV).BeginInit();
            SuspendLayout();
            // 
            // panel1
            // 
            panel1.BackColor = Color.FromArgb(33, 105, 92);
            panel1.Controls.Add(label8);
            panel1.Controls.Add(label2);
            panel1.Controls.Add(label1);
            panel1.Dock = DockStyle.Top;
            panel1.Location = new Point(0, 0);
            panel1.Name = "panel1";
            panel1.Size = new Size(1463, 100);
            panel1.TabIndex = 1;
            // 
            // label8
            // 
            label8.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            label8.AutoSize = true;
            label8.Font = AppFonts.Create(19.8F, FontStyle.Bold, GraphicsUnit.Point);
            label8.ForeColor = Color.WhiteSmoke;
            label8.Location = new Point(1418, 9);
            label8.Name = "label8";
            label8.Size = new Size(42, 43);
            label8.TabIndex = 5;
            label8.Text = "×";
            label8.Click += label8_Click;
            // 
            // label2
            // 
            label2.Font = AppFonts.Create(12F, FontStyle.Bold, GraphicsUnit.Point);
            label2.ForeColor = Color.WhiteSmoke;
            label2.Name = "label2";
            label2.AutoSize = false;
            label2.Location = new Point(240, 50);
            label2.Size = new Size(980, 28);
            label2.Text = "الموظفون";
            label2.TextAlign = ContentAlignment.MiddleCenter;
            label2.TabIndex = 4;
            // 
            // label1
            // 
            label1.Font = AppFonts.Create(18F, FontStyle.Bold, GraphicsUnit.Point);
            label1.ForeColor = Color.WhiteSmoke;
            label1.Name = "label1";
            label1.AutoSize = false;
            label1.Location = new Point(240, 8);
            label1.Size = new Size(980, 38);
            label1.Text = "";
            label1.TextAlign = ContentAlignment.MiddleCenter;
            label1.TabIndex = 3;
            // 
            // label6
            // 
            label6.Font = AppFonts.Create(10.2F, FontStyle.Bold, GraphicsUnit.Point);
            label6.ForeColor = Color.FromArgb(106, 125, 120);
            label6.AutoSize = false;
            label6.Location = new Point(1010, 118);
            label6.Name = "label6";
            label6.Size = new Size(420, 22);
            label6.TabIndex = 17;
            label6.Text = "رقم الموظف";
            label6.TextAlign = ContentAlignment.MiddleRight;
            // 
            // label5
            // 
            label5.Font = AppFonts.Create(10.2F, FontStyle.Bold, GraphicsUnit.Point);
            label5.ForeColor = Color.FromArgb(106, 125, 120);
            label5.AutoSize = false;
            label5.Location = new Point(1010, 178);
            label5.Name = "label5";
            label5.Size = new Size(420, 22);
            label5.TabIndex = 16;
            label5.Text = "اسم الموظف";
            label5.TextAlign = ContentAlignment.MiddleRight;
            // 
            // label4
            // 
            label4.Font = AppFonts.Create(10.2F, FontStyle.Bold, GraphicsUnit.Point);
            label4.ForeColor = Color.FromArgb(106, 125, 120);
            label4.AutoSize = false;
            label4.Location = new Point(1010, 238);
            label4.Name = "label4";
            label4.Size = new Size(420, 22);
            label4.TabIndex = 15;
            label4.Text = "العمر";
            label4.TextAlign = ContentAlignment.MiddleRight;
            // 
            // label3
            // 
            label3.Font = AppFonts.Create(10.2F, FontStyle.Bold, GraphicsUnit.Point);
            label3.ForeColor = Color.FromArgb(106, 125, 120);
            label3.AutoSize = false;
            label3.Location = new Point(1010, 298);
            label3.Name = "label3";
            label3.Size = new Size(420, 22);
            label3.TabIndex = 14;
            label3.Text = "الراتب";
            label3.TextAlign = ContentAlignment.MiddleRight;
            // 
            // tb1
            // 
            tb1.BackColor = Color.White;
            tb1.Cursor = Cursors.IBeam;
            tb1.Font = AppFonts.Create(9F);
            tb1.Name = "tb1";
            tb1.TextAlign = HorizontalAlignment.Center;
            tb1.Location = new Point(1010, 144);
            tb1.Size = new Size(420, 32);
            tb1.RightToLeft = RightToLeft.Yes;
            tb1.PasswordChar = '\0';
            tb1.TabIndex = 21;
            // 
            // tb2
            // 
            tb2.BackColor = Color.White;
            tb2.Cursor = Cursors.IBeam;
            tb2.Font = AppFonts.Create(9F);
            tb2.Name = "tb2";
            tb2.TextAlign = HorizontalAlignment.Center;
            tb2.Location = new Point(1010, 204);
            tb2.Size = new Size(420, 32);
            tb2.RightToLeft = RightToLeft.Yes;
            tb2.PasswordChar = '\0';
            tb2.TabIndex = 20;
            // 
            // tb3
            // 
            tb3.BackColor = Color.White;
            tb3.Cursor = Cursors.IBeam;
            tb3.Font = AppFonts.Create(9F);
            tb3.Name = "tb3";
            tb3.TextAlign = HorizontalAlignment.Center;
            tb3.Location = new Point(1010, 264);
            tb3.Size = new Size(420, 32);
            tb3.RightToLeft = RightToLeft.Yes;
            tb3.PasswordChar = '\0';
            tb3.TabIndex = 19;
            // 
            // tb4
            // 
            tb4.BackColor = Color.White;
            tb4.Cursor = Cursors.IBeam;
            tb4.Font = AppFonts.Create(9F);
            tb4.Name = "tb4";
            tb4.TextAlign = HorizontalAlignment.Center;
            tb4.Location = new Point(1010, 324);
            tb4.Size = new Size(420, 32);
            tb4.RightToLeft = RightToLeft.Yes;
            tb4.PasswordChar = '\0';
            tb4.TabIndex = 18;
            // 
            // tb5
            // 
            tb5.BackColor = Color.White;
            tb5.Cursor = Cursors.IBeam;
            tb5.Font = AppFonts.Create(9F);
            tb5.Name = "tb5";
            tb5.TextAlign = HorizontalAlignment.Center;
            tb5.Location = new Point(1010, 384);
            tb5.Size = new Size(420, 32);
            tb5.RightToLeft = RightToLeft.Yes;
            tb5.PasswordChar = '\0';
            tb5.TabIndex = 22;
            // 
            // label7
            // 
            label7.Font = AppFonts.Create(10.2F, FontStyle.Bold, GraphicsUnit.Point);
            label7.ForeColor = Color.FromArgb(106, 125, 120);
            label7.AutoSize = false;
            label7.Location = new Point(1010, 358);
            label7.Name = "label7";
            label7.Size = new Size(420, 22);
            label7.TabIndex = 23;
            label7.Text = "رقم الهاتف";
            label7.TextAlign = ContentAlignment.MiddleRight;
            // 
            // tb6
            // 
            tb6.BackColor = Color.White;
            tb6.Cursor = Cursors.IBeam;
            tb6.Font = AppFonts.Create(9F);
            tb6.Name = "tb6";
            tb6.TextAlign = HorizontalAlignment.Center;
            tb6.Location = new Point(1010, 444);
            tb6.Size = new Size(420, 32);
            tb6.RightToLeft = RightToLeft.Yes;
            tb6.PasswordChar = '\0';
            tb6.TabIndex = 24;
            // 
            // label9
            // 
            label9.Font = AppFonts.Create(10.2F, FontStyle.Bold, GraphicsUnit.Point);
            label9.ForeColor = Color.FromArgb(106, 125, 120);
            label9.AutoSize = false;
            label9.Location = new Point(1010, 418);
            label9.Name = "label9";
            label9.Size = new Size(420, 22);
            label9.TabIndex = 25;
            label9.Text = "كلمة المرور";
            label9.TextAlign = ContentAlignment.MiddleRight;
            // 
            // label10
            // 
            label10.Font = AppFonts.Create(16.2F, FontStyle.Bold, GraphicsUnit.Point);
            label10.ForeColor = Color.FromArgb(33, 105, 92);
            label10.AutoSize = false;
            label10.Location = new Point(34, 104);
            label10.Name = "label10";
            label10.Size = new Size(920, 34);
            label10.TabIndex = 27;
            label10.Text = "قائمة الموظفين";
            label10.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // button4
            // 
            button4.Font = AppFonts.Create(10.2F, FontStyle.Bold, GraphicsUnit.Point);
            button4.Name = "button4";
            button4.MinimumSize = new Size(104, 0);
            button4.TextAlign = ContentAlignment.MiddleCenter;
            button4.BackColor = Color.FromArgb(33, 105, 92);
            button4.ForeColor = Color.White;
            button4.Text = "إضافة";
            button4.TabIndex = 31;
            button4.Click += button4_Click_1;
            // 
            // button3
            // 
            button3.Font = AppFonts.Create(10.2F, FontStyle.Bold, GraphicsUnit.Point);
            button3.Name = "button3";
            button3.MinimumSize = new Size(104, 0);
            button3.TextAlign = ContentAlignment.MiddleCenter;
            button3.BackColor = Color.FromArgb(33, 105, 92);
            button3.ForeColor = Color.White;
            button3.Text = "تعديل";
            button3.TabIndex = 30;
            button3.Click += button3_Click;
            // 
            // button1
            // 
            button1.Font = AppFonts.Create(10.2F, FontStyle.Bold, GraphicsUnit.Point);
            button1.Name = "button1";
            button1.MinimumSize = new Size(104, 0);
            button1.TextAlign = ContentAlignment.MiddleCenter;
            button1.BackColor = Color.FromArgb(190, 82, 92);
            button1.ForeColor = Color.White;
            button1.Text = "حذف";
            button1.TabIndex = 29;
            button1.Click += button1_Click;
            // 
            // button2
            // 
            button2.Font = AppFonts.Create(10.2F, FontStyle.Bold, GraphicsUnit.Point);
            button2.Name = "button2";
            button2.MinimumSize = new Size(104, 0);
            button2.TextAlign = ContentAlignment.MiddleCenter;
            button2.BackColor = Color.FromArgb(33, 105, 92);
            button2.ForeColor = Color.White;
            button2.Text = "رجوع";
            button2.TabIndex = 28;
            button2.Click += button2_Click_1;
            // 
            // panel2
            // 
            panel2.BackColor = Color.FromArgb(33, 105, 92);
            panel2.Controls.Add(label11);
            panel2.Dock = DockStyle.Bottom;
            panel2.Location = new Point(0, 782);
            panel2.Name = "panel2";
            panel2.Size = new Size(1463, 32);
            panel2.TabIndex = 32;
            // 
            // label11
            // 
            label11.AutoSize = true;
            label11.Font = AppFonts.Create(10.8F, FontStyle.Bold, GraphicsUnit.Point);
            label11.ForeColor = Color.WhiteSmoke;
            label11.Location = new Point(636, 4);
            label11.Name = "label11";
            label11.Size = new Size(158, 25);
            label11.TabIndex = 6;
            label11.Text = "";
            // 
            // button5
            // 
            button5.Font = AppFonts.Create(10.2F, FontStyle.Bold, GraphicsUnit.Point);
            button5.Name = "button5";
            button5.MinimumSize = new Size(104, 0);
            button5.TextAlign = ContentAlignment.MiddleCenter;
            button5.BackColor = Color.FromArgb(33, 105, 92);
            button5.ForeColor = Color.White;
            button5.Text = "مسح";
            button5.TabIndex = 44;
            button5.Click += button5_Click_1;
            // 
            // EmployeeGV
            // 
            DataGridViewCellStyle dataGridViewCellStyle7 = new DataGridViewCellStyle();
            dataGridViewCellStyle7.BackColor = Color.White;
            EmployeeGV.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle7;
            DataGridViewCellStyle dataGridViewCellStyle8 = new DataGridViewCellStyle();
            dataGridViewCellStyle8.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle8.BackColor = Color.FromArgb(33, 105, 92);
            dataGridViewCellStyle8.Font = AppFonts.Create(10.8F, FontStyle.Regular, GraphicsUnit.Point);
            dataGridViewCellStyle8.ForeColor = Color.White;
            dataGridViewCellStyle8.SelectionBackColor = Color.FromArgb(56, 142, 125);
            dataGridViewCellStyle8.SelectionForeColor = SystemColors.HighlightText;
            dataGridViewCellStyle8.WrapMode = DataGridViewTriState.True;
            EmployeeGV.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle8;
            EmployeeGV.ColumnHeadersHeight = 30;
            EmployeeGV.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            DataGridViewCellStyle dataGridViewCellStyle9 = new DataGridViewCellStyle();
            dataGridViewCellStyle9.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle9.BackColor = Color.White;
            dataGridViewCellStyle9.Font = AppFonts.Create(10.8F, FontStyle.Regular, GraphicsUnit.Point);
            dataGridViewCellStyle9.ForeColor = Color.Black;
            dataGridViewCellStyle9.SelectionBackColor = Color.FromArgb(212, 235, 224);
            dataGridViewCellStyle9.SelectionForeColor = Color.FromArgb(44, 62, 58);
            dataGridViewCellStyle9.WrapMode = DataGridViewTriState.False;
            EmployeeGV.DefaultCellStyle = dataGridViewCellStyle9;

            EmployeeGV.GridColor = Color.FromArgb(197, 217, 208);
            EmployeeGV.Name = "EmployeeGV";
            EmployeeGV.RightToLeft = RightToLeft.Yes;
            EmployeeGV.Location = new Point(34, 144);
            EmployeeGV.Size = new Size(920, 548);
            EmployeeGV.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            EmployeeGV.RowHeadersVisible = false;
            EmployeeGV.RowHeadersWidth = 51;
            EmployeeGV.RowTemplate.Height = 24;
            EmployeeGV.TabIndex = 45;
            EmployeeGV.CellContentClick += EmployeeGV_CellContentClick;
            EmployeeGV.CellContentDoubleClick += EmployeeGV_CellContentClick;
            EmployeeGV.CellDoubleClick += EmployeeGV_CellContentClick;
            // 
            // Agent
            // 
        this.AutoScaleDimensions = new SizeF(8F, 16F);
            this.AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(1463, 814);
        Controls.Add(EmployeeGV);
        Controls.Add(button5);
            Controls.Add(panel2);
            Controls.Add(button4);
            Controls.Add(button3);
            Controls.Add(button1);
            Controls.Add(button2);
            Controls.Add(label10);
            Controls.Add(label9);
            Controls.Add(tb6);
            Controls.Add(label7);
            Controls.Add(tb5);
            Controls.Add(tb1);
            Controls.Add(tb2);
            Controls.Add(tb3);
            Controls.Add(tb4);
            Controls.Add(label6);
            Controls.Add(label5);
            Controls.Add(label4);
            Controls.Add(label3);
            Controls.Add(panel1);
            FormBorderStyle = FormBorderStyle.None;
            Name = "Agent";
            MinimumSize = new Size(760, 640);
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            Text = "الموظفون";
            StartPosition = FormStartPosition.CenterScreen;
            Load += Agent_Load;
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            panel2.ResumeLayout(false);
            panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)EmployeeGV).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

    #endregion

    /// <summary>
    /// Designer container for components; it is disposed in Dispose when set.
    /// </summary>
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Panel panel1;
    private System.Windows.Forms.Label label8;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Label label6;
    private System.Windows.Forms.Label label5;
    private System.Windows.Forms.Label label4;
    private System.Windows.Forms.Label label3;
    private AntdUI.Input tb1;
    /// <summary>
    /// tb2 and tb6 are native TextBoxes, unlike the Antd inputs, which is why they are wrapped in
    /// frames and styled by hand.
    /// </summary>
    private System.Windows.Forms.TextBox tb2;
    private AntdUI.Input tb3;
    private AntdUI.Input tb4;
    private AntdUI.Input tb5;
    private System.Windows.Forms.Label label7;
    private System.Windows.Forms.TextBox tb6;
    private System.Windows.Forms.Label label9;
    private System.Windows.Forms.Label label10;
    /// <summary>
    /// Declared as AntdUI.Button, but InitializeComponent creates AccessibleAntdButton instances.
    /// </summary>
    private AntdUI.Button button4;
    private AntdUI.Button button3;
    private AntdUI.Button button1;
    private AntdUI.Button button2;
    private Panel panel2;
    private Label label11;
    private AntdUI.Button button5;
    private DataGridView EmployeeGV;

}
