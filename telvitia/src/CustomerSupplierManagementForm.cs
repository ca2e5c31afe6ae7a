/*
 * Builds a WinForms dialog that lists sales customers in an AntdUI table and filters them from a
 * search box. In the default mode it edits the selected customer; in selection mode it returns the
 * chosen row to the caller. Each list load captures the session, the connection and a read
 * version, and drops its result if any of them change before the read returns. Layout is rebuilt
 * on every resize and language change: a width breakpoint switches between a side editor and a
 * bottom editor, and row heights are measured from the wrapped text. Saves go either straight to
 * the customer service or through a recoverable write attempt. That attempt is kept in a pending
 * store before it is submitted, and it must be verified or closed before the editor accepts new
 * data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;

namespace telvitia
{
    /// <summary>
    /// The constructor sets one of three modes. Selection mode shows only a choose button under the
    /// table. Preview mode shows two fixed rows and never reads or writes data. The default mode
    /// edits customers.
    /// </summary>
    internal sealed class CustomerSupplierManagementForm : Form
    {
        /// <summary>
        /// Logical width at 96 DPI, compared with ClientSize after Scale. At 144 DPI the wide
        /// layout starts at round(1220 × 1.5) = 1830 pixels.
        /// </summary>
        private const int WideLayoutBreakpoint = 1220;
        /// <summary>
        /// Minimum logical height of the editor row in the compact two-row layout.
        /// LayoutCustomerEditorRows makes the row taller when the measured content needs more.
        /// </summary>
        private const int CompactEditorHeight = 245;
        /// <summary>
        /// Reentrancy guard for LayoutCustomerEditorRows, which resizes rows and forces layout
        /// while it runs.
        /// </summary>
        private bool layingOutCustomerEditor;
        /// <summary>
        /// Stays false until the constructor finishes. Until then, layout passes triggered during
        /// construction skip editor measurement and RestoreCustomerManagementPresentation does
        /// nothing.
        /// </summary>
        private bool customerPresentationReady;
        /// <summary>
        /// Token source of the load in flight. CancelCustomerRead cancels it, and LoadCustomers
        /// clears it only if its own version is still current.
        /// </summary>
        private CancellationTokenSource readCancellation;
        /// <summary>
        /// Every CancelCustomerRead increments this. A load captures the value after cancelling and
        /// discards its result if the value has changed since.
        /// </summary>
        private long readVersion;
        /// <summary>
        /// Set while a list load is pending. While it is set, the editor stays read-only and saves
        /// and recovery actions refuse to start.
        /// </summary>
        private bool loadingCustomers;
        /// <summary>
        /// Set during any save, verify or close request. It blocks reloads, new saves and recovery
        /// actions until a finally block clears it.
        /// </summary>
        private bool savingCustomer;
        private readonly ISalesCustomerService customerService;
        /// <summary>
        /// True only when no service was injected. In that case each load opens a fresh read
        /// session, and the recoverable write path works without a session factory.
        /// </summary>
        private readonly bool useDefaultCustomerRead;
        /// <summary>
        /// Freshness check captured by the last successful load. Null means the list has not been
        /// loaded for the current context, so it must not be used.
        /// </summary>
        private Func<bool> customerListContextIsCurrent;
        /// <summary>
        /// Makes EnsureCurrentCustomerList return false while it is clearing the list, because
        /// resetting the table and the editor can call back into it.
        /// </summary>
        private bool invalidatingCustomerList;
        private readonly bool selectionMode;
        private readonly bool previewMode;
        private readonly AntdUI.Table customers = DesktopComponents.Table(
            "customerMasterTable",
            "قائمة العملاء");
        private readonly TextBox search = new TextBox
        {
            Name = "customerSearch",
            BorderStyle = BorderStyle.None
        };
        private readonly TextBox name = new TextBox
        {
            Name = "customerName",
            MaxLength = 200,
            AutoSize = false,
            BorderStyle = BorderStyle.FixedSingle
        };
        private readonly AntdUI.Input phone = DesktopComponents.Input(
            "customerPhone",
            "رقم الهاتف");
        private readonly TextBox address = new TextBox
        {
            Name = "customerAddress",
            MaxLength = 300,
            AutoSize = false,
            BorderStyle = BorderStyle.FixedSingle
        };
        private readonly Label status = new Label
        {
            Name = "customerManagementStatus",
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleRight
        };
        /// <summary>
        /// Full result of the last load. The search filter works over this list without reloading.
        /// </summary>
        private readonly List<SalesCustomer> allCustomers = [];
        /// <summary>
        /// Rows currently bound to the table, in table order. The table's selection index minus one
        /// is an index into this list.
        /// </summary>
        private readonly List<SalesCustomer> visibleCustomers = [];
        /// <summary>
        /// Empty means the editor holds a new customer, so the direct save path calls Create
        /// instead of Update.
        /// </summary>
        private string editingCustomerId = string.Empty;
        private bool leftToRight;
        private AntdUI.Panel searchFrame;
        private Label searchHint;
        private TableLayoutPanel rootLayout;
        private TableLayoutPanel workspace;
        private AntdUI.Panel editorSurface;
        private Panel editorScrollHost;
        private TableLayoutPanel editorLayout;
        private TableLayoutPanel editorFields;
        private TableLayoutPanel nameField;
        private TableLayoutPanel phoneField;
        private TableLayoutPanel addressField;
        private AntdUI.Panel nameFrame;
        private AntdUI.Panel addressFrame;
        private FlowLayoutPanel editorActions;
        private Label editorTitle;
        private AntdUI.Button suppliersButton;
        private AntdUI.Button reloadButton;
        private AntdUI.Button addButton;
        private AntdUI.Button saveButton;
        private AntdUI.Button chooseButton;
        /// <summary>
        /// The pending recoverable write, loaded from or saved to customerPendingStore. While it
        /// cannot be discarded, the editor stays locked to its request.
        /// </summary>
        private CustomerMasterWriteAttempt customerWriteAttempt;
        private CustomerMasterWriteSession customerWriteSession;
        private CustomerMasterPendingStore customerPendingStore;
        /// <summary>
        /// ReleaseCustomerRecovery increments this. Async writes compare it through
        /// CustomerWriteUiCurrent and stop touching the UI once it has changed.
        /// </summary>
        private long customerWriteVersion;
        /// <summary>
        /// Starts true, so in recovery mode the editor stays locked until
        /// InitializeCustomerRecovery succeeds. Any failure to open or store recovery state sets it
        /// again.
        /// </summary>
        private bool customerRecoveryBlocked = true;
        private AntdUI.Button verifyCustomerWriteButton;
        private AntdUI.Button cancelCustomerWriteButton;
        /// <summary>
        /// Set when a row is chosen in selection mode. The caller reads it after the dialog closes
        /// with DialogResult.OK.
        /// </summary>
        internal SalesCustomer SelectedCustomer { get; private set; }

        /// <summary>
        /// A null customerService means the application default plus a new read session per load; a
        /// supplied service is used directly. A null direction falls back to the global UI
        /// direction.
        /// </summary>
        internal CustomerSupplierManagementForm(
            bool selectionMode = false,
            bool previewMode = false,
            bool? presentationLeftToRight = null,
            ISalesCustomerService customerService = null)
        {
            this.customerService = customerService ?? ApplicationServices.SalesCustomers;
            useDefaultCustomerRead = customerService is null;
            this.selectionMode = selectionMode;
            this.previewMode = previewMode;
            leftToRight = presentationLeftToRight ?? UiDirection.IsLeftToRight;
            Text = UiLanguageCatalog.GetDisplayText(selectionMode
                ? "اختيار عميل"
                : "إدارة العملاء");
            Name = "CustomerSupplierManagementForm";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(760, 590);
            Size = new Size(1120, 760);
            AutoScaleMode = AutoScaleMode.Dpi;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            // The controls must exist before the theming, direction and layout calls below,
            // because all of them dereference the built fields.
            BuildLayout();
            UiTheme.Apply(this);
            if (previewMode) UiTheme.RemoveStatusStrip(this);
            AntdThemeAdapter.SynchronizePalette();
            ApplyCustomerTableDirection(leftToRight);
            ApplyFormTheme();
            RefreshResponsiveLayout();
            ApplyCustomerInputDirections();
            ApplyPresentation(leftToRight);
            // Layout is recomputed on every resize and once more when the form is shown, so the
            // breakpoint and the measured heights follow the real client size.
            SizeChanged += (_, _) => RefreshResponsiveLayout();
            Shown += (_, _) => RefreshResponsiveLayout();
            // Loading waits for the Load event. Outside preview, recovery state is opened first so
            // a stored attempt locks the editor before the list arrives. It is restored again
            // afterwards because binding the list resets the editor fields.
            Load += async (_, _) =>
            {
                if (previewMode)
                    PopulatePreviewData();
                else
                {
                    InitializeCustomerRecovery();
                    await LoadCustomers();
                    RestoreCustomerRecoveryEditor();
                }
            };
            // Closing or disposing increments the read version, so a load that completes later
            // returns without touching the disposed controls.
            FormClosed += (_, _) => CancelCustomerRead();
            Disposed += (_, _) => CancelCustomerRead();
            // Must run after BuildLayout because it appends its buttons to editorActions.
            ConfigureCustomerRecovery();
            // On a session change the context is set to null, so EnsureCurrentCustomerList clears
            // the list. The editor and the choose button then stay locked until the user reloads.
            UiSessionSubscription.Attach(this, () =>
            {
                if (previewMode) return;
                CancelCustomerRead();
                loadingCustomers = false;
                customerListContextIsCurrent = null;
                EnsureCurrentCustomerList();
                search.Enabled = true;
                chooseButton.Enabled = false;
                if (!selectionMode)
                {
                    name.ReadOnly = true;
                    phone.Enabled = false;
                    address.ReadOnly = true;
                    addButton.Enabled = false;
                    saveButton.Enabled = false;
                }
            });
            customerPresentationReady = true;
        }

        /// <summary>
        /// In left-to-right mode the Arabic source text goes through the translation catalog;
        /// otherwise it is shown as written.
        /// </summary>
        private string Present(string arabicText) => leftToRight
            ? UiLanguageCatalog.Translate(arabicText)
            : arabicText;

        /// <summary>
        /// Reapplies text and layout in the current direction. Does nothing before construction
        /// ends or once the form is disposing.
        /// </summary>
        internal void RestoreCustomerManagementPresentation()
        {
            if (!customerPresentationReady || IsDisposed || Disposing) return;
            AutoScroll = false;
            ApplyPresentation(leftToRight);
        }

        /// <summary>
        /// Converts a 96-DPI logical length to pixels for this control. For example, 44 at 120 DPI
        /// gives round(44 × 1.25) = 55.
        /// </summary>
        private int Scale(int logical) => (int)Math.Round(logical * ControlDpi.Of(this) / 96f);

        /// <summary>
        /// Rewrites every visible string and accessible name for the new direction. It then
        /// reapplies direction, columns, theme and layout in that order, so measurements use the
        /// new text.
        /// </summary>
        internal void ApplyPresentation(bool useLeftToRight)
        {
            leftToRight = useLeftToRight;
            AutoScroll = false;
            Text = Present(selectionMode ? "اختيار عميل" : "إدارة العملاء");
            // Indexing the first match requires the header labels created by BuildHeader; without
            // them this line throws.
            Controls.Find("customerManagementTitle", true)[0].Text = Text;
            Controls.Find("customerManagementSubtitle", true)[0].Text = Present(
                selectionMode
                    ? "ابحث عن عميل مسجل ثم اختره للفاتورة"
                    : "إدارة بيانات العملاء واختيارهم لفواتير البيع");
            // In selection mode the title shows whether a customer is already chosen; in edit mode
            // it is the fixed editor heading.
            editorTitle.Text = Present(selectionMode && SelectedCustomer is not null
                ? "تم تحديد العميل"
                : selectionMode
                    ? "اختيار العميل"
                    : "بيانات العميل");
            searchHint.Text = Present("ابحث بالاسم أو رقم الهاتف");
            reloadButton.Text = Present("تحديث");
            reloadButton.AccessibleName = Present("تحديث قائمة العملاء");
            search.AccessibleName = Present("ابحث بالاسم أو رقم الهاتف");
            search.AccessibleDescription = Present("يتم تحديث قائمة العملاء أثناء الكتابة.");
            customers.AccessibleName = Present("قائمة العملاء");
            phone.AccessibleDescription = Present("أدخل رقم الهاتف بأرقام متصلة.");
            // Cleared so the status label no longer keeps the selected-customer text that
            // LoadSelectedCustomer assigns as its accessible name.
            status.AccessibleName = null;
            status.AccessibleDescription = Present("حالة حفظ العميل");
            // Field labels are found by the name CreateEditorField gives them: the field name plus
            // "Label". In selection mode those labels do not exist, so the length check skips them
            // while the inputs still get their accessible names.
            foreach (var item in new[]
                     {
                         (Name: "customerNameFieldLabel", Text: "اسم العميل", Input: (Control)name),
                         (Name: "customerPhoneFieldLabel", Text: "رقم الهاتف", Input: phone),
                         (Name: "customerAddressFieldLabel", Text: "العنوان", Input: address)
                     })
            {
                var label = Controls.Find(item.Name, true);
                if (label.Length > 0) label[0].Text = Present(item.Text);
                item.Input.AccessibleName = Present(item.Text);
            }
            // Null in selection mode, where the suppliers button is never created.
            if (suppliersButton is not null)
            {
                suppliersButton.Text = Present("إدارة الموردين");
                suppliersButton.AccessibleName = suppliersButton.Text;
            }
            chooseButton.Text = Present("اختيار العميل");
            chooseButton.AccessibleName = Present("اختيار العميل المحدد");
            // addButton and saveButton are created only in edit mode, so one null check covers
            // both.
            if (addButton is not null)
            {
                addButton.Text = Present("جديد");
                addButton.AccessibleName = Present("عميل جديد");
                saveButton.Text = Present("حفظ");
                saveButton.AccessibleName = Present("حفظ بيانات العميل");
            }
            // Direction is applied before the columns and the layout, because both of those read
            // the form's direction.
            UiDirection.Apply(this, leftToRight);
            ApplyCustomerTableDirection(leftToRight);
            ApplyFormTheme();
            RefreshResponsiveLayout();
            ApplyCustomerRecoveryButtons();
            FitCustomerStatus();
        }

        /// <summary>
        /// Both EnsureCanOpen and every load and freshness check use this permission, so losing it
        /// mid-session empties the list.
        /// </summary>
        internal static AppPermission RequiredPermission(bool selectionMode)
            => selectionMode ? AppPermission.Sales : AppPermission.ManageManufacturers;

        /// <summary>
        /// Shows a notice and returns false when the permission check fails. LoadCustomers closes
        /// the form in that case.
        /// </summary>
        private bool EnsureCanOpen()
        {
            if (PermissionService.CanOpen(RequiredPermission(selectionMode)))
                return true;

            AppNotifications.Show(
                Present(selectionMode
                    ? "لا تملك صلاحية اختيار عميل للمبيعات."
                    : "لا تملك صلاحية إدارة العملاء والموردين."),
                Present("الصلاحيات"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return false;
        }

        /// <summary>
        /// Row 0 of the root table holds the search host at 76 pixels and row 1 the workspace,
        /// which fills the rest. The header is docked on the form itself, outside this table.
        /// </summary>
        private void BuildLayout()
        {
            rootLayout = new TableLayoutPanel
            {
                Name = "customerManagementLayout",
                Dock = DockStyle.Fill,
                Padding = new Padding(16),
                ColumnCount = 1,
                RowCount = 2
            };
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(rootLayout);

            // The editor is built last but is not placed here. RefreshResponsiveLayout later puts
            // it into the workspace next to or below the table.
            BuildHeader();
            BuildSearch();
            BuildWorkspace();
            BuildEditor();
        }

        private void BuildHeader()
        {
            var header = new Panel
            {
                Name = "customerManagementHeader",
                Dock = DockStyle.Top,
                Height = 80,
                Margin = Padding.Empty,
                BackColor = ScreenChrome.HeaderBackground
            };

            var title = new Label
            {
                Name = "customerManagementTitle",
                Text = UiLanguageCatalog.GetDisplayText("إدارة العملاء"),
                Dock = DockStyle.None,
                Height = 40,
                TextAlign = ContentAlignment.MiddleRight,
                Font = AppFonts.Create(16, FontStyle.Bold)
            };
            var subtitle = new Label
            {
                Name = "customerManagementSubtitle",
                Text = UiLanguageCatalog.GetDisplayText(selectionMode
                    ? "ابحث عن عميل مسجل ثم اختره للفاتورة"
                    : "إدارة بيانات العملاء واختيارهم لفواتير البيع"),
                Dock = DockStyle.None,
                Height = 24,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = UiTheme.MutedText,
                Font = AppFonts.Create(9.5f)
            };
            header.Controls.Add(subtitle);
            header.Controls.Add(title);
            // The suppliers button exists only outside selection mode; every later use checks it
            // for null.
            if (!selectionMode)
            {
                suppliersButton = DesktopComponents.Action(
                    "openSupplierManagement",
                    "إدارة الموردين",
                    AppIcon.User,
                    primary: false);
                suppliersButton.Size = new Size(180, 44);
                suppliersButton.Click += async (_, _) => await OpenSuppliers();
                header.Controls.Add(suppliersButton);
            }
            Controls.Add(header);
            header.BringToFront();
        }

        private void BuildSearch()
        {
            // The search box fills column 0 and the reload button sits in column 1. LayoutHeader
            // later resizes that column to fit the translated button.
            var host = new TableLayoutPanel
            {
                Name = "customerSearchHost",
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                Margin = new Padding(0, 0, 0, 6)
            };
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
            host.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            host.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            searchHint = new Label
            {
                Name = "customerSearchHint",
                Dock = DockStyle.Fill,
                Text = Present("ابحث بالاسم أو رقم الهاتف"),
                TextAlign = ContentAlignment.MiddleRight
            };
            searchFrame = DesktopComponents.NativeTextFrame(search, "customerSearchFrame");
            searchFrame.Dock = DockStyle.Fill;
            searchFrame.Margin = Padding.Empty;
            searchFrame.BorderWidth = 1F;
            searchFrame.BorderColor = UiTheme.Border;
            search.Font = AppFonts.Create(10);
            search.AccessibleName = Present("ابحث بالاسم أو رقم الهاتف");
            search.AccessibleDescription = Present("يتم تحديث قائمة العملاء أثناء الكتابة.");
            // Every keystroke rebinds the table from allCustomers, which also resets the selection
            // and the editor fields.
            search.TextChanged += (_, _) => BindCustomers();
            host.Controls.Add(searchHint, 0, 0);
            host.SetColumnSpan(searchHint, 2);
            host.Controls.Add(searchFrame, 0, 1);

            reloadButton = DesktopComponents.Action(
                "reloadCustomers",
                "تحديث",
                AppIcon.Refresh,
                primary: false);
            reloadButton.Size = new Size(104, 44);
            reloadButton.Margin = new Padding(4, 0, 4, 0);
            reloadButton.Anchor = AnchorStyles.None;
            reloadButton.AccessibleName = Present("تحديث قائمة العملاء");
            // Preview mode never reads data, so reload is disabled.
            reloadButton.Enabled = !previewMode;
            reloadButton.Click += async (_, _) => await ReloadCustomerList();
            host.Controls.Add(reloadButton, 1, 1);
            rootLayout.Controls.Add(host, 0, 0);
        }

        private void BuildWorkspace()
        {
            workspace = new TableLayoutPanel
            {
                Name = "customerManagementWorkspace",
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                ColumnCount = 1,
                RowCount = 1
            };
            customers.Dock = DockStyle.Fill;
            customers.Margin = new Padding(0);
            customers.AccessibleName = UiLanguageCatalog.GetDisplayText("قائمة العملاء");
            // These columns use the global direction. The constructor replaces them right after
            // with the form's own direction.
            customers.Columns = CreateCustomerColumns(UiDirection.IsLeftToRight);
            customers.SelectIndexChanged += (_, _) => LoadSelectedCustomer();
            workspace.Controls.Add(customers, 0, 0);

            rootLayout.Controls.Add(workspace, 0, 1);
        }

        /// <summary>
        /// Selection mode shows only the name column. Otherwise four columns are built in
        /// left-to-right order. For right-to-left they are copied in reverse, giving TotalSpent,
        /// Address, PhoneNumber, CustomerName. Phone and totals stay left-aligned in both
        /// directions.
        /// </summary>
        private ColumnCollection CreateCustomerColumns(bool leftToRight)
        {
            var align = leftToRight ? ColumnAlign.Left : ColumnAlign.Center;
            if (selectionMode)
            {
                return new ColumnCollection
                {
                    new Column("CustomerName", Present("اسم العميل"), align) { Width = "fill" }
                };
            }

            var columns = new ColumnCollection
            {
                new Column("CustomerName", Present("اسم العميل"), align) { Width = "fill" },
                new Column("PhoneNumber", Present("رقم الهاتف"), ColumnAlign.Left) { Width = "150" },
                new Column("Address", Present("العنوان"), align) { Width = "180" },
                new Column("TotalSpent", Present("إجمالي المشتريات"), ColumnAlign.Left) { Width = "150" }
            };
            if (leftToRight) return columns;

            var arabicColumns = new ColumnCollection();
            for (var index = columns.Count - 1; index >= 0; index--)
                arabicColumns.Add(columns[index]);
            return arabicColumns;
        }

        /// <summary>
        /// The editor card holds a scrolling panel. Selection mode gets two rows (title, choose
        /// button) that fill the card. Edit mode gets four rows (title, fields, status, actions),
        /// docked to the top and auto-sized, so the scroll host or the workspace row can grow to
        /// fit it.
        /// </summary>
        private void BuildEditor()
        {
            editorSurface = DesktopComponents.Card("customerEditorSurface");
            editorSurface.Dock = DockStyle.Fill;
            editorSurface.AutoScroll = false;
            editorSurface.Margin = new Padding(0);

            editorScrollHost = new Panel
            {
                Name = "customerEditorScrollHost",
                Dock = DockStyle.Fill,
                AutoScroll = true,
                AutoScrollMargin = new Size(8, 8),
                BackColor = UiTheme.Surface
            };
            editorSurface.Controls.Add(editorScrollHost);

            bool picker = selectionMode;
            editorLayout = new TableLayoutPanel
            {
                Name = "customerEditor",
                Dock = picker ? DockStyle.Fill : DockStyle.Top,
                AutoSize = !picker,
                ColumnCount = 1,
                RowCount = picker ? 2 : 4,
                Padding = picker ? new Padding(8) : new Padding(12),
                Margin = Padding.Empty,
                BackColor = UiTheme.Surface
            };
            editorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, picker ? 24 : 28));
            if (picker)
            {
                editorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            }
            else
            {
                editorLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                editorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
                editorLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            }
            editorScrollHost.Controls.Add(editorLayout);

            editorTitle = new Label
            {
                Name = "customerEditorTitle",
                Text = UiLanguageCatalog.GetDisplayText(
                    picker ? "اختيار العميل" : "بيانات العميل"),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                Font = AppFonts.Create(10, FontStyle.Bold),
                ForeColor = UiTheme.Text
            };
            editorLayout.Controls.Add(editorTitle, 0, 0);

            editorActions = new FlowLayoutPanel
            {
                Name = "customerEditorActions",
                Dock = DockStyle.Fill,
                RightToLeft = RightToLeft.No,
                FlowDirection = leftToRight
                    ? FlowDirection.LeftToRight
                    : FlowDirection.RightToLeft,
                WrapContents = true,
                AutoScroll = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            // Buttons added later, including the recovery buttons, rerun the row measurement when
            // their visibility, text or font changes, since the action row may wrap onto more
            // lines.
            editorActions.ControlAdded += (_, args) =>
            {
                args.Control.VisibleChanged += (_, _) => FitCustomerStatus();
                args.Control.TextChanged += (_, _) => FitCustomerStatus();
                args.Control.FontChanged += (_, _) => FitCustomerStatus();
                FitCustomerStatus();
            };

            chooseButton = DesktopComponents.Action(
                "chooseCustomer",
                "اختيار العميل",
                AppIcon.Confirm,
                primary: true);
            chooseButton.Size = new Size(132, 44);
            chooseButton.Visible = picker;
            chooseButton.Margin = Padding.Empty;
            chooseButton.AccessibleName = UiLanguageCatalog.GetDisplayText("اختيار العميل المحدد");
            // In selection mode the choose button stays disabled until a row is selected.
            if (picker) chooseButton.Enabled = false;
            chooseButton.Click += (_, _) => ChooseSelectedCustomer();
            editorActions.Controls.Add(chooseButton);

            // Selection mode stops here, so in that mode editorFields, the field panels, addButton
            // and saveButton all stay null.
            if (picker)
            {
                editorLayout.Controls.Add(editorActions, 0, 1);
                return;
            }

            editorFields = new TableLayoutPanel
            {
                Name = "customerEditorFields",
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            nameField = CreateEditorField("customerNameField", "اسم العميل", name);
            phoneField = CreateEditorField("customerPhoneField", "رقم الهاتف", phone);
            addressField = CreateEditorField("customerAddressField", "العنوان", address);
            editorLayout.Controls.Add(editorFields, 0, 1);

            status.Dock = DockStyle.Fill;
            status.Margin = new Padding(0, 2, 0, 0);
            // The vertical padding is scaled once, at build time, from the current DPI.
            status.Padding = new Padding(0, Scale(4), 0, Scale(4));
            // No ellipsis, because LayoutCustomerEditorRows measures the wrapped text and grows
            // the row to show all of it.
            status.AutoEllipsis = false;
            status.UseMnemonic = false;
            status.ForeColor = UiTheme.MutedText;
            status.Font = AppFonts.Create(9);
            status.TextAlign = ContentAlignment.MiddleRight;
            status.AccessibleName = UiLanguageCatalog.GetDisplayText("حالة حفظ العميل");
            status.TextChanged += (_, _) => FitCustomerStatus();
            status.FontChanged += (_, _) => FitCustomerStatus();
            editorLayout.Controls.Add(status, 0, 2);

            addButton = DesktopComponents.Action("newCustomer", "جديد", AppIcon.Add, primary: false);
            saveButton = DesktopComponents.Action("saveCustomer", "حفظ", AppIcon.Save, primary: true);
            addButton.Size = new Size(96, 44);
            saveButton.Size = new Size(96, 44);
            addButton.Margin = saveButton.Margin = new Padding(4, 0, 4, 0);
            addButton.AccessibleName = UiLanguageCatalog.GetDisplayText("عميل جديد");
            saveButton.AccessibleName = UiLanguageCatalog.GetDisplayText("حفظ بيانات العميل");
            addButton.Click += (_, _) => ClearEditor();
            saveButton.Click += async (_, _) => await SaveCustomer();
            editorActions.Controls.Add(addButton);
            editorActions.Controls.Add(saveButton);
            editorLayout.Controls.Add(editorActions, 0, 3);
        }

        /// <summary>
        /// Builds a label-over-input panel whose label is named fieldName + "Label", the name
        /// ApplyPresentation looks up. Native TextBoxes are wrapped in a bordered frame, which
        /// becomes the input cell and is kept for theming. The AntdUI phone input goes into the
        /// cell directly.
        /// </summary>
        private TableLayoutPanel CreateEditorField(
            string fieldName,
            string labelText,
            Control input)
        {
            var field = new TableLayoutPanel
            {
                Name = fieldName,
                ColumnCount = 1,
                RowCount = 2,
                Dock = DockStyle.Fill,
                Margin = new Padding(3, 0, 3, 0),
                Padding = Padding.Empty,
                BackColor = UiTheme.Surface
            };
            field.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            field.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
            field.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            field.Controls.Add(
                new Label
                {
                    Name = fieldName + "Label",
                    Text = UiLanguageCatalog.GetDisplayText(labelText),
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleRight,
                    Font = AppFonts.Create(9),
                    ForeColor = UiTheme.MutedText
                },
                0,
                0);
            input.Dock = DockStyle.Fill;
            input.AccessibleName = UiLanguageCatalog.GetDisplayText(labelText);
            input.Margin = Padding.Empty;
            if (fieldName == "customerPhoneField")
                input.AccessibleDescription = UiLanguageCatalog.GetDisplayText("أدخل رقم الهاتف بأرقام متصلة.");
            if (input is TextBox textBox)
            {
                textBox.BorderStyle = BorderStyle.None;
                textBox.AutoSize = true;
                textBox.Dock = DockStyle.None;
                var frame = DesktopComponents.NativeTextFrame(
                    textBox,
                    ReferenceEquals(input, name) ? "customerNameFrame" : "customerAddressFrame");
                frame.Dock = DockStyle.Fill;
                frame.Margin = Padding.Empty;
                if (ReferenceEquals(input, name)) nameFrame = frame;
                else addressFrame = frame;
                field.Controls.Add(frame, 0, 1);
            }
            else
            {
                field.Controls.Add(input, 0, 1);
            }
            return field;
        }

        /// <summary>
        /// Rebuilds the workspace placement from scratch on each call. Selection mode always stacks
        /// the table over a 90-pixel picker row. Otherwise, a width at or above the breakpoint puts
        /// the editor in a 36% column beside the table. A narrower width puts the table above an
        /// editor row of CompactEditorHeight. Field and status layout run afterwards because they
        /// depend on which arrangement was chosen.
        /// </summary>
        private void RefreshResponsiveLayout()
        {
            // Returns without any work until the workspace and the editor card have been built.
            if (workspace is null || editorSurface is null) return;
            LayoutHeader();
            editorActions.RightToLeft = RightToLeft.No;
            editorActions.FlowDirection = leftToRight
                ? FlowDirection.LeftToRight
                : FlowDirection.RightToLeft;
            var wide = ClientSize.Width >= Scale(WideLayoutBreakpoint);
            workspace.SuspendLayout();
            // Clearing and re-adding the controls avoids stale cell positions when switching
            // between one and two columns.
            workspace.Controls.Clear();
            workspace.ColumnStyles.Clear();
            workspace.RowStyles.Clear();
            workspace.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
            customers.RightToLeft = workspace.RightToLeft;
            if (selectionMode)
            {
                workspace.ColumnCount = 1;
                workspace.RowCount = 2;
                workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                workspace.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                workspace.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
                workspace.Controls.Add(customers, 0, 0);
                workspace.Controls.Add(editorSurface, 0, 1);
                workspace.ResumeLayout(true);
                ApplyCustomerInputDirections();
                return;
            }
            if (wide)
            {
                workspace.ColumnCount = 2;
                workspace.RowCount = 1;
                workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36));
                workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64));
                workspace.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                workspace.Controls.Add(editorSurface, 0, 0);
                workspace.Controls.Add(customers, 1, 0);
            }
            else
            {
                workspace.ColumnCount = 1;
                workspace.RowCount = 2;
                workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                workspace.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                workspace.RowStyles.Add(new RowStyle(SizeType.Absolute, CompactEditorHeight));
                workspace.Controls.Add(customers, 0, 0);
                workspace.Controls.Add(editorSurface, 0, 1);
            }
            workspace.ResumeLayout(true);
            LayoutEditorFields();
            FitCustomerStatus();
            ApplyCustomerInputDirections();
        }

        /// <summary>
        /// Places the suppliers button by hand at the trailing edge, 12 logical pixels in: right
        /// for left-to-right, left for right-to-left. It is centred vertically but never closer
        /// than 12 to the top. Its width plus 24 is reserved in the header through ScreenChrome.
        /// The reload column is widened to the measured button plus its margins; for example, 104
        /// with 4 and 4 margins gives 112.
        /// </summary>
        private void LayoutHeader()
        {
            if (Controls.Find("customerManagementHeader", true).FirstOrDefault() is not Panel header) return;
            if (suppliersButton is not null)
            {
                suppliersButton.Dock = DockStyle.None;
                suppliersButton.Size = MeasureCustomerActionSize(suppliersButton, 180);
                int left = leftToRight
                    ? Math.Max(Scale(12), header.ClientSize.Width - suppliersButton.Width - Scale(12))
                    : Scale(12);
                int top = Math.Max(Scale(12), (header.ClientSize.Height - suppliersButton.Height) / 2);
                suppliersButton.Bounds = new Rectangle(left, top, suppliersButton.Width, suppliersButton.Height);
                ScreenChrome.SetTrailingReserve(header, suppliersButton.Width + Scale(24));
            }

            if (reloadButton is not null)
            {
                reloadButton.Size = MeasureCustomerActionSize(reloadButton, 104);
                var host = Controls.Find("customerSearchHost", true).OfType<TableLayoutPanel>().FirstOrDefault();
                if (host is not null && host.ColumnStyles.Count > 1)
                    host.ColumnStyles[1].Width = reloadButton.Width + reloadButton.Margin.Horizontal;
            }
            ScreenChrome.Relayout(header);
        }

        /// <summary>
        /// Chooses the field arrangement from the same breakpoint. In the wide layout the editor
        /// sits in a narrow column, so the three fields stack in one column. In the compact layout
        /// they sit side by side in three equal columns. Example: an editor 400 wide with 12
        /// padding per side leaves 376, so each compact column is 125. After the 3+3 field margin,
        /// each field is measured at 119.
        /// </summary>
        private void LayoutEditorFields()
        {
            if (editorFields is null || editorLayout is null || editorLayout.ClientSize.Width <= 0) return;
            bool stacked = ClientSize.Width >= Scale(WideLayoutBreakpoint);
            var fieldWidth = Math.Max(1, editorLayout.ClientSize.Width - editorLayout.Padding.Horizontal);
            var columnWidth = stacked ? fieldWidth : Math.Max(1, fieldWidth / 3);
            editorFields.SuspendLayout();
            try
            {
                editorFields.Controls.Clear();
                editorFields.ColumnStyles.Clear();
                editorFields.RowStyles.Clear();
                editorFields.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
                editorFields.ColumnCount = stacked ? 1 : 3;
                editorFields.RowCount = stacked ? 3 : 1;
                var fields = new[] { nameField, phoneField, addressField };
                var fieldHeights = new int[fields.Length];
                // Each field is measured at its column width so that wrapped labels get enough
                // height.
                for (int index = 0; index < fields.Length; index++)
                {
                    var field = fields[index];
                    field.Dock = stacked ? DockStyle.Top : DockStyle.Fill;
                    fieldHeights[index] = LayoutEditorField(field, Math.Max(1, columnWidth - field.Margin.Horizontal));
                    field.Height = fieldHeights[index];
                }
                if (stacked)
                {
                    editorFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                    for (int index = 0; index < 3; index++)
                        editorFields.RowStyles.Add(new RowStyle(SizeType.Absolute, fieldHeights[index]));
                    editorFields.Controls.Add(nameField, 0, 0);
                    editorFields.Controls.Add(phoneField, 0, 1);
                    editorFields.Controls.Add(addressField, 0, 2);
                }
                else
                {
                    for (int index = 0; index < 3; index++)
                        editorFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333333F));
                    // When the fields sit side by side, the single row takes the tallest field's
                    // height so all inputs line up.
                    editorFields.RowStyles.Add(new RowStyle(SizeType.Absolute, fieldHeights.Max()));
                    editorFields.Controls.Add(nameField, 0, 0);
                    editorFields.Controls.Add(phoneField, 1, 0);
                    editorFields.Controls.Add(addressField, 2, 0);
                }
                // The height is the sum of the rounded-up row heights plus padding, the same sum
                // that LayoutCustomerEditorRows reads.
                editorFields.Height = editorFields.RowStyles
                                              .Cast<RowStyle>()
                                              .Sum(row => (int)Math.Ceiling(row.Height))
                                      + editorFields.Padding.Vertical;
            }
            finally { editorFields.ResumeLayout(true); }
        }

        /// <summary>
        /// Returns the height a field needs. The label gets at least 25 logical pixels, or its
        /// wrapped text plus 6 if larger. The input gets at least 44, or its font height plus 24
        /// for the AntdUI input and plus 16 for framed boxes. For framed boxes the input found is
        /// the frame, the first non-label child. At 96 DPI with a 16-pixel font, a framed box gets
        /// max(44, 32) = 44.
        /// </summary>
        private int LayoutEditorField(TableLayoutPanel field, int width)
        {
            if (field is null) return Scale(69);
            var label = field.Controls.OfType<Label>().FirstOrDefault();
            var input = field.Controls.Cast<Control>().FirstOrDefault(control => control is not Label);
            int requiredLabelHeight = label is null
                ? Scale(25)
                : Math.Max(Scale(25), MeasureWrappedTextHeight(label, width) + Scale(6));
            int inputHeight = input is null ? Scale(44) : Math.Max(Scale(44), input.Font.Height + Scale(input is AntdUI.Input ? 24 : 16));
            if (label is not null)
            {
                label.AutoEllipsis = false;
                label.UseMnemonic = false;
                label.TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
                label.Height = requiredLabelHeight;
            }
            if (input is not null) input.Height = inputHeight;
            field.RowStyles[0].Height = requiredLabelHeight;
            field.RowStyles[1].Height = inputHeight;
            return requiredLabelHeight + inputHeight;
        }

        /// <summary>
        /// Event handlers call this name; it forwards to LayoutCustomerEditorRows.
        /// </summary>
        private void FitCustomerStatus() => LayoutCustomerEditorRows();

        /// <summary>
        /// Sizes the four editor rows from measured content. Title and status wrap at the content
        /// width, the fields reuse editorFields' row heights, and the actions come from
        /// LayoutCustomerEditorActions. In the compact layout, the workspace's editor row becomes
        /// the larger of CompactEditorHeight and the card's required height. Otherwise the scroll
        /// host gets a minimum scroll size so a taller editor can scroll.
        /// </summary>
        private void LayoutCustomerEditorRows()
        {
            if (selectionMode || !customerPresentationReady || layingOutCustomerEditor
                || editorLayout is null || editorFields is null || editorActions is null
                || editorScrollHost is null || editorSurface is null || workspace is null
                || status.Parent is null || editorLayout.ClientSize.Width <= 0) return;
            // Setting heights and calling PerformLayout below can lead back here; the flag makes
            // any nested call return at once.
            layingOutCustomerEditor = true;
            try
            {
                var contentWidth = Math.Max(1, editorLayout.ClientSize.Width - editorLayout.Padding.Horizontal);
                var statusTextWidth = Math.Max(1, contentWidth - status.Margin.Horizontal);
                // The status row is at least 38 scaled. For example, two wrapped 15-pixel lines at
                // 96 DPI give 30 + 8 padding + 8 = 46.
                var statusHeight = Math.Max(Scale(38), MeasureWrappedTextHeight(status, statusTextWidth) + status.Padding.Vertical + Scale(8));
                var titleHeight = Math.Max(Scale(28), MeasureWrappedTextHeight(editorTitle, contentWidth) + Scale(6));
                var fieldsHeight = editorFields.RowStyles.Cast<RowStyle>().Sum(row => (int)Math.Ceiling(row.Height)) + editorFields.Padding.Vertical;
                var actionsHeight = LayoutCustomerEditorActions(contentWidth);
                editorLayout.RowStyles[0].Height = titleHeight;
                editorLayout.RowStyles[1].Height = fieldsHeight;
                editorLayout.RowStyles[2].Height = statusHeight;
                editorLayout.RowStyles[3].Height = actionsHeight;
                status.Height = statusHeight;
                status.TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
                editorTitle.TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
                editorLayout.Height = titleHeight + fieldsHeight + statusHeight + actionsHeight + editorLayout.Padding.Vertical;
                editorLayout.PerformLayout();
                // The card's border width is counted on both sides and rounded up.
                var surfaceBorder = (int)Math.Ceiling(editorSurface.BorderWidth * 2);
                var requiredSurfaceHeight = editorLayout.Height + editorSurface.Padding.Vertical + surfaceBorder;
                // A row count of 2 identifies the compact arrangement built by
                // RefreshResponsiveLayout.
                if (ClientSize.Width < Scale(WideLayoutBreakpoint) && workspace.RowCount == 2)
                {
                    workspace.RowStyles[1].Height = Math.Max(Scale(CompactEditorHeight), requiredSurfaceHeight);
                    workspace.PerformLayout();
                }
                else
                {
                    editorScrollHost.AutoScrollMinSize = new Size(0, Math.Max(0, editorLayout.Bottom + editorScrollHost.Padding.Bottom));
                    editorScrollHost.PerformLayout();
                }
            }
            finally { layingOutCustomerEditor = false; }
        }

        /// <summary>
        /// Measures each visible button, then counts rows the way a wrapping flow panel would,
        /// clamping any button wider than the row to the row width. Example at 96 DPI: New and Save
        /// are 96 wide with 4+4 margins, so 104 each. With 200 available, the second starts a new
        /// row: two rows of 44, or 88 plus panel padding. Every control in editorActions must be an
        /// AntdUI.Button, or the cast throws.
        /// </summary>
        private int LayoutCustomerEditorActions(int contentWidth)
        {
            var actions = editorActions.Controls.Cast<AntdUI.Button>().Where(button => button.Visible).ToList();
            int actionHeight = Scale(44);
            var actionWidths = new int[actions.Count];
            for (int index = 0; index < actions.Count; index++)
            {
                var action = actions[index];
                var size = MeasureCustomerActionSize(
                    action,
                    action.Name == "chooseCustomer" ? 132
                        : action.Name is "newCustomer" or "saveCustomer" ? 96 : 144);
                actionWidths[index] = size.Width;
                actionHeight = Math.Max(actionHeight, size.Height);
            }

            int availableWidth = Math.Max(1, contentWidth - editorActions.Padding.Horizontal);
            // With no visible buttons the area still keeps one row of height.
            int rowCount = actions.Count == 0 ? 1 : 0;
            int currentRowWidth = 0;
            for (int index = 0; index < actions.Count; index++)
            {
                var itemWidth = Math.Min(actionWidths[index], availableWidth)
                                + actions[index].Margin.Horizontal;
                // A button that does not fit after at least one item starts a new row; the first
                // item of a row never wraps.
                if (currentRowWidth > 0 && currentRowWidth + itemWidth > availableWidth)
                {
                    rowCount++;
                    currentRowWidth = 0;
                }
                if (currentRowWidth == 0) rowCount++;
                currentRowWidth += itemWidth;
            }
            var rowHeight = actions.Count == 0
                ? actionHeight
                : actions.Max(button => actionHeight + button.Margin.Vertical);
            for (int index = 0; index < actions.Count; index++)
                actions[index].Size = new Size(Math.Min(actionWidths[index], availableWidth), actionHeight);
            editorActions.WrapContents = true;
            int requiredHeight = editorActions.Padding.Vertical + rowCount * rowHeight;
            editorActions.Height = requiredHeight;
            return requiredHeight;
        }

        /// <summary>
        /// Width is the larger of the logical minimum and text plus icon plus 32. Height is at
        /// least 44, and at least the text or icon height plus 16. Example at 96 DPI: text 40 wide
        /// with an 18-pixel icon gives 90, so a minimum of 96 wins. MinimumSize is cleared first so
        /// it cannot keep the button larger than the size returned here.
        /// </summary>
        private Size MeasureCustomerActionSize(AntdUI.Button button, int logicalMinimum)
        {
            button.MinimumSize = Size.Empty;
            var text = TextRenderer.MeasureText(
                button.Text ?? string.Empty,
                button.Font,
                Size.Empty,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            int width = Math.Max(Scale(logicalMinimum), text.Width + button.IconSize.Width + Scale(32));
            int height = Math.Max(Scale(44), Math.Max(button.Font.Height, text.Height) + Scale(16));
            height = Math.Max(height, button.IconSize.Height + Scale(16));
            return new Size(width, height);
        }

        /// <summary>
        /// Height of the control's text wrapped at the given width, measured without prefix
        /// handling so an ampersand counts literally. A null control measures 0.
        /// </summary>
        private static int MeasureWrappedTextHeight(Control control, int width)
        {
            if (control is null) return 0;
            return TextRenderer.MeasureText(
                control.Text ?? string.Empty,
                control.Font,
                new Size(Math.Max(1, width), int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
        }

        /// <summary>
        /// Text boxes keep HorizontalAlignment.Left and get their side from RightToLeft, which
        /// WinForms mirrors to the right edge for right-to-left. The phone input is always
        /// left-to-right because it holds digits.
        /// </summary>
        private void ApplyCustomerInputDirections()
        {
            bool left = leftToRight;
            search.RightToLeft = left ? RightToLeft.No : RightToLeft.Yes;
            search.TextAlign = HorizontalAlignment.Left;
            name.RightToLeft = left ? RightToLeft.No : RightToLeft.Yes;
            name.TextAlign = HorizontalAlignment.Left;
            phone.RightToLeft = RightToLeft.No;
            phone.TextAlign = HorizontalAlignment.Left;
            address.RightToLeft = left ? RightToLeft.No : RightToLeft.Yes;
            address.TextAlign = HorizontalAlignment.Left;
            if (status is not null)
                status.TextAlign = left ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            if (editorTitle is not null)
                editorTitle.TextAlign = left ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
        }

        /// <summary>
        /// Builds a new column collection for the direction instead of reordering the existing
        /// columns.
        /// </summary>
        private void ApplyCustomerTableDirection(bool leftToRight)
        {
            customers.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
            customers.Columns = CreateCustomerColumns(leftToRight);
        }

        /// <summary>
        /// Reapplies palette colours and button icons. It runs after each direction change because
        /// the icon variant and the icon position depend on leftToRight.
        /// </summary>
        private void ApplyFormTheme()
        {
            AntdThemeAdapter.Apply(editorSurface);
            AntdThemeAdapter.Apply(phone);
            DesktopComponents.StyleNativeTextFrame(searchFrame, search);
            searchHint.ForeColor = UiTheme.MutedText;
            editorTitle.ForeColor = UiTheme.Text;
            editorTitle.BackColor = UiTheme.Surface;
            editorActions.BackColor = UiTheme.Surface;
            UiTheme.ApplyStatusStripPresentation(this, leftToRight);
            rootLayout.BackColor = UiTheme.Background;
            if (Controls.Find("customerManagementHeader", true).FirstOrDefault() is Panel customerHeader)
                ScreenChrome.Relayout(customerHeader);
            workspace.BackColor = UiTheme.Background;
            editorLayout.BackColor = UiTheme.Surface;
            status.ForeColor = UiTheme.MutedText;
            customers.BackColor = UiTheme.Surface;
            customers.ForeColor = UiTheme.Text;
            foreach (var item in new[] { (Frame: nameFrame, Input: name), (Frame: addressFrame, Input: address) })
            {
                item.Input.BackColor = UiTheme.Surface;
                item.Input.ForeColor = UiTheme.Text;
                if (item.Frame is not null) DesktopComponents.StyleNativeTextFrame(item.Frame, item.Input);
            }
            if (editorFields is not null)
                foreach (Control field in editorFields.Controls)
                {
                    field.BackColor = UiTheme.Surface;
                    foreach (Control child in field.Controls)
                        if (child is Label label)
                        {
                            label.BackColor = Color.Transparent;
                            label.ForeColor = UiTheme.MutedText;
                        }
                }

            // Buttons that do not exist in the current mode are null and skipped.
            foreach (var button in new[] { addButton, saveButton, chooseButton, suppliersButton, reloadButton, verifyCustomerWriteButton, cancelCustomerWriteButton })
            {
                if (button is null) continue;
                // Suppliers gets User, reload and verify get Refresh, save gets Save, and choose
                // and close-attempt get Confirm. The remaining button, addButton, gets Add.
                var icon = ReferenceEquals(button, suppliersButton) ? AppIcon.User : ReferenceEquals(button, reloadButton) || ReferenceEquals(button, verifyCustomerWriteButton) ? AppIcon.Refresh : ReferenceEquals(button, saveButton) ? AppIcon.Save : ReferenceEquals(button, chooseButton) || ReferenceEquals(button, cancelCustomerWriteButton) ? AppIcon.Confirm : AppIcon.Add;
                button.IconSvg = OutlinedIcons.Svg(icon, !leftToRight);
                DesktopComponents.StyleOutlinedFooterAction(button, destructive: false);
                button.IconPosition = leftToRight ? AntdUI.TAlignMini.Left : AntdUI.TAlignMini.Right;
                button.IconSize = new Size(Scale(18), Scale(18));
            }
        }

        /// <summary>
        /// Fills the table with two fixed rows and disables every write action, so the layout can
        /// be seen without a database.
        /// </summary>
        private void PopulatePreviewData()
        {
            allCustomers.Clear();
            allCustomers.Add(new SalesCustomer
            {
                CustomerId = "preview-1",
                CustomerName = "أحمد Pharma 500 mg",
                PhoneNumber = "777123456",
                Address = "صنعاء",
                TotalSpent = 1250.50m
            });
            allCustomers.Add(new SalesCustomer
            {
                CustomerId = "preview-2",
                CustomerName = "ليلى",
                PhoneNumber = "733456789",
                Address = "تعز",
                TotalSpent = 340m
            });
            // BindCustomers goes ahead here because EnsureCurrentCustomerList always returns true
            // in preview mode.
            BindCustomers();
            // Index 1 selects the first row; the table's selection index is one-based here.
            if (!selectionMode) customers.SelectedIndex = 1;
            if (addButton is not null) addButton.Enabled = false;
            if (saveButton is not null) saveButton.Enabled = false;
            if (suppliersButton is not null) suppliersButton.Enabled = false;
            status.Text = Present("معاينة تخطيطية فقط؛ لم تُقرأ قاعدة البيانات ولن تُحفظ بيانات.");
        }

        /// <summary>
        /// Reloads while keeping unsaved editor text. Binding the new list resets the editor, so
        /// the id and field values are captured first and written back afterwards. That happens
        /// only in edit mode and only if the session and connection are unchanged. If the list had
        /// already gone stale, it just loads and leaves the editor reset.
        /// </summary>
        private async Task ReloadCustomerList()
        {
            if (savingCustomer) return;
            // Recovery state is opened first so that a stored attempt keeps its lock through the
            // reload.
            InitializeCustomerRecovery();
            // EnsureCurrentCustomerList clears a stale list; a plain load then runs without
            // putting the old editor text back.
            if (customerListContextIsCurrent is not null && !EnsureCurrentCustomerList())
            {
                await LoadCustomers();
                return;
            }
            var readActor = new OperationActor
            {
                UserName = SessionContext.CurrentUser,
                UserRole = SessionContext.CurrentRole
            };
            var readEmployeeId = SessionContext.CurrentEmployeeId;
            var readContextIsCurrent = CaptureCustomerReadContext(readActor, readEmployeeId);
            var currentId = editingCustomerId;
            var currentName = name.Text;
            var currentPhone = phone.Text;
            var currentAddress = address.Text;
            // Passing the id reselects the same row after the load.
            await LoadCustomers(currentId);
            if (selectionMode || !readContextIsCurrent())
                return;
            editingCustomerId = currentId;
            name.Text = currentName;
            phone.Text = currentPhone;
            address.Text = currentAddress;
            // If a recovery attempt is pending, its request overrides the text just restored.
            RestoreCustomerRecoveryEditor();
        }

        /// <summary>
        /// Cancels any earlier load, increments the read version and captures the version and
        /// session context. After the await, the result is dropped if the token was cancelled, the
        /// version moved, the context changed or the permission was lost. Returns true only when
        /// the list was bound; selectedId, if given, is reselected. The finally block restores UI
        /// state only for the latest load, so a late older load cannot re-enable search.
        /// </summary>
        private async Task<bool> LoadCustomers(string selectedId = null)
        {
            // Without permission the form closes and no read is started.
            if (!EnsureCanOpen()) { Close(); return false; }
            CancelCustomerRead();
            var cancellation = new CancellationTokenSource();
            readCancellation = cancellation;
            var version = readVersion;
            var actor = new OperationActor
            {
                UserName = SessionContext.CurrentUser,
                UserRole = SessionContext.CurrentRole
            };
            var actorEmployeeId = SessionContext.CurrentEmployeeId;
            var readContextIsCurrent = CaptureCustomerReadContext(actor, actorEmployeeId);
            // The default service gets a new read session per load; an injected service is used as
            // is.
            var readSession = useDefaultCustomerRead ? ApplicationServices.CreateSalesCustomerReadSession() : null;
            loadingCustomers = true;
            // Cleared before the read so that any event fired during loading sees no valid list.
            customerListContextIsCurrent = null;
            allCustomers.Clear();
            visibleCustomers.Clear();
            customers.DataSource = new DataTable();
            SelectedCustomer = null;
            chooseButton.Enabled = false;
            search.Enabled = false;
            ApplyWritePermissionState();
            status.Text = Present("جارٍ تحميل العملاء…");
            try
            {
                var result = await (readSession is null ? customerService : readSession.Service).GetAllAsync(actor, cancellation.Token);
                // Any of these means the result belongs to an older load or a lost context.
                // Returning false leaves the cleared list in place.
                if (cancellation.IsCancellationRequested || version != readVersion
                    || !readContextIsCurrent() || !PermissionService.CanOpen(RequiredPermission(selectionMode)))
                    return false;
                // The context is stored only after it passes these checks, which is what lets
                // BindCustomers below go ahead.
                customerListContextIsCurrent = readContextIsCurrent;
                allCustomers.AddRange(result);
                BindCustomers();
                if (!string.IsNullOrWhiteSpace(selectedId))
                {
                    var index = visibleCustomers.FindIndex(c => c.CustomerId ==
                        selectedId);
                    // The table index is the list index plus one.
                    if (index >= 0) customers.SelectedIndex = index + 1;
                }
                // Reports the total loaded, replacing the filtered-count message that
                // BindCustomers has just written.
                status.Text = allCustomers.Count == 0
                    ? Present("لا يوجد عملاء مسجلون بعد.")
                    : $"{Present("إجمالي العملاء")}: {allCustomers.Count} — "
                    + Present("السجل محفوظ للمحافظة على أثر الفواتير.");
                ApplyWritePermissionState();
                return true;
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception ex)
            {
                // A stale load swallows its error without logging or touching the UI.
                if (version != readVersion || !readContextIsCurrent()) return false;
                AppDiagnostics.Log("CustomerListRead", ex);
                allCustomers.Clear();
                customers.DataSource = new DataTable();
                visibleCustomers.Clear();
                // Without a target id the editor is reset. With one (a reload or a save), only the
                // selection is dropped, so the typed values stay for the caller.
                if (string.IsNullOrWhiteSpace(selectedId))
                {
                    ResetEditorValues();
                }
                else
                {
                    SelectedCustomer = null;
                    chooseButton.Enabled = false;
                }
                status.Text = Present("تعذر تحميل العملاء. تحقق من الاتصال ثم أعد تحميل القائمة.");
                return false;
            }
            finally
            {
                // Only the latest load restores the flags; a superseded load still disposes its
                // own token source below.
                if (version == readVersion && !IsDisposed && !Disposing)
                {
                    readCancellation = null;
                    loadingCustomers = false;
                    search.Enabled = true;
                    // A context change during the read clears the editor and asks for a reload.
                    if (!readContextIsCurrent())
                    {
                        ResetEditorValues();
                        status.Text = Present("تغيرت جلسة المستخدم. أعد تحميل القائمة.");
                    }
                    ApplyWritePermissionState();
                    RestoreCustomerRecoveryEditor();
                }
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// User and role are compared case-insensitively and the employee id exactly; a disposing
        /// or disposed form is never current.
        /// </summary>
        private bool IsSessionCurrent(OperationActor actor, string employeeId)
            => !IsDisposed && !Disposing
                && SessionContext.IsAuthenticated
                && string.Equals(actor.UserName, SessionContext.CurrentUser, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actor.UserRole, SessionContext.CurrentRole, StringComparison.OrdinalIgnoreCase)
                && string.Equals(employeeId, SessionContext.CurrentEmployeeId, StringComparison.Ordinal);

        /// <summary>
        /// Returns a check that stays true only while the session revision, the runtime connection
        /// captured here and the user identity all match their values at capture time.
        /// </summary>
        private Func<bool> CaptureCustomerReadContext(OperationActor actor, string employeeId)
        {
            long revision = SessionContext.CurrentSessionRevision;
            var connectionIsCurrent = ApplicationServices.CaptureRuntimeConnectionContext();
            return () =>
                SessionContext.CurrentSessionRevision == revision
                && connectionIsCurrent()
                && IsSessionCurrent(actor, employeeId);
        }

        /// <summary>
        /// Returns true when the list belongs to the current context and the permission still
        /// holds; preview is always current. Otherwise it clears the list, table, selection and
        /// editor, shows a reload message and returns false. Before the first successful load the
        /// context is null, so calls from search typing or row selection clear the list and refuse.
        /// </summary>
        private bool EnsureCurrentCustomerList()
        {
            if (previewMode) return true;
            if (invalidatingCustomerList) return false;
            if (customerListContextIsCurrent is not null && customerListContextIsCurrent()
                && PermissionService.CanOpen(RequiredPermission(selectionMode)))
                return true;
            invalidatingCustomerList = true;
            try
            {
                customerListContextIsCurrent = null;
                allCustomers.Clear();
                visibleCustomers.Clear();
                SelectedCustomer = null;
                customers.DataSource = new DataTable();
                ResetEditorValues();
                status.Text = Present("تغيرت جلسة المستخدم. أعد تحميل القائمة.");
            }
            finally { invalidatingCustomerList = false; }
            return false;
        }

        private void CancelCustomerRead()
        {
            // The version is incremented first, so every pending load becomes stale even when no
            // token source is held.
            readVersion++;
            var cancellation = readCancellation;
            readCancellation = null;
            if (cancellation is null) return;
            cancellation.Cancel();
        }

        /// <summary>
        /// Enables the editor only when nothing is loading or saving, the user may manage sales
        /// customers, and no recovery attempt locks the editor. ApplyCustomerRecoveryButtons runs
        /// afterwards and, in recovery mode, replaces saveButton's state. The view-only message
        /// appears only outside recovery mode, where recovery messages own the status line.
        /// </summary>
        private void ApplyWritePermissionState()
        {
            if (selectionMode || previewMode) return;
            // Drops recovery state first if its session has expired, so the lock computed below
            // reflects that.
            EnsureCustomerRecoveryVisibility();
            bool canManage = !loadingCustomers && !savingCustomer
                && PermissionService.CanExecute(AppOperation.ManageSalesCustomers)
                && !CustomerRecoveryLocksEditor;
            name.ReadOnly = !canManage;
            phone.Enabled = canManage;
            address.ReadOnly = !canManage;
            addButton.Enabled = canManage;
            saveButton.Enabled = canManage;
            ApplyCustomerRecoveryButtons();
            if (!canManage && !loadingCustomers && !savingCustomer && !CustomerRecoveryEnabled)
                status.Text = Present("عرض بيانات العملاء فقط؛ لا تملك صلاحية تعديلها.");
        }

        /// <summary>
        /// Filters allCustomers by the trimmed search text, matching anywhere in the name
        /// (culture-aware, case-insensitive) or the phone (ordinal). Empty text matches everything;
        /// for example, "77" matches phone 777123456. Rows go into a fresh DataTable with totals
        /// formatted N2, and visibleCustomers is replaced in the same order. Selection goes to 0
        /// and the editor is reset, so each rebind discards the current row and typed values unless
        /// a recovery attempt is restored instead.
        /// </summary>
        private void BindCustomers()
        {
            if (!EnsureCurrentCustomerList()) return;
            var query = (search.Text ?? string.Empty).Trim();
            var filtered = allCustomers.Where(customer =>
                    query.Length == 0
                    || (customer.CustomerName ?? string.Empty)
                        .IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || (customer.PhoneNumber ?? string.Empty)
                        .IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();

            var table = new DataTable();
            table.Columns.Add("CustomerName", typeof(string));
            table.Columns.Add("PhoneNumber", typeof(string));
            table.Columns.Add("Address", typeof(string));
            table.Columns.Add("TotalSpent", typeof(string));
            foreach (var customer in filtered)
            {
                table.Rows.Add(
                    customer.CustomerName,
                    customer.PhoneNumber,
                    customer.Address,
                    customer.TotalSpent.ToString("N2"));
            }
            visibleCustomers.Clear();
            visibleCustomers.AddRange(filtered);
            customers.DataSource = table;
            if (filtered.Count == 0)
            {
                customers.SelectedIndex = 0;
                ResetEditorValues();
                status.Text = query.Length == 0
                    ? Present("لا يوجد عملاء مسجلون بعد.")
                    : Present("لا توجد نتائج تطابق البحث.");
                return;
            }
            customers.SelectedIndex = 0;
            ResetEditorValues();
            status.Text = Present("إجمالي العملاء") + ": " + filtered.Count + " — " + Present("اختر عميلاً من القائمة أولاً.");
        }

        /// <summary>
        /// Copies the selected row into the editor, or in selection mode marks it as chosen. Does
        /// nothing while a recovery attempt locks the editor, while the list is stale, or when the
        /// index is 0 or out of range.
        /// </summary>
        private void LoadSelectedCustomer()
        {
            if (CustomerRecoveryLocksEditor) return;
            if (!EnsureCurrentCustomerList()) return;
            var index = customers.SelectedIndex - 1;
            if (index < 0 || index >= visibleCustomers.Count) return;
            var selected = visibleCustomers[index];
            if (selectionMode)
            {
                SelectedCustomer = selected;
                chooseButton.Enabled = true;
                editorTitle.Text = Present("تم تحديد العميل");
                return;
            }
            editingCustomerId = selected.CustomerId;
            name.Text = selected.CustomerName ?? string.Empty;
            phone.Text = selected.PhoneNumber ?? string.Empty;
            address.Text = selected.Address ?? string.Empty;
            status.Text = $"{Present("العميل")}: {selected.CustomerName}  •  "
                          + $"{Present("إجمالي مشتريات مسجل")}: {selected.TotalSpent:N2}";
            // The status text is also set as the label's accessible name, so the selected customer
            // is announced.
            status.AccessibleName = status.Text;
        }

        /// <summary>
        /// Starts a new customer. The empty id this leaves means the next direct save creates a
        /// record.
        /// </summary>
        private void ClearEditor()
        {
            if (CustomerRecoveryLocksEditor || savingCustomer) return;
            ResetEditorValues();
            status.Text = Present("أدخل بيانات العميل ثم احفظها قبل إصدار الفاتورة.");
            name.Focus();
        }

        /// <summary>
        /// If a pending attempt can be shown, the editor is refilled from it instead of being
        /// cleared, so a reset never hides unresolved data. Otherwise the id, selection and fields
        /// are emptied.
        /// </summary>
        private void ResetEditorValues()
        {
            if (CanRevealCustomerAttempt)
            {
                RestoreCustomerRecoveryEditor();
                return;
            }
            editingCustomerId = string.Empty;
            SelectedCustomer = null;
            if (selectionMode)
            {
                if (chooseButton is not null) chooseButton.Enabled = false;
                if (editorTitle is not null) editorTitle.Text = Present("اختيار العميل");
            }
            name?.Clear();
            phone?.Clear();
            address?.Clear();
        }

        /// <summary>
        /// Delegates to the recoverable path whenever recovery is enabled. Otherwise Create returns
        /// the new id, and an Update that returns false becomes an exception shown to the user. The
        /// list then reloads with the saved id selected, and the outcome message is shown only if
        /// the session context is unchanged.
        /// </summary>
        private async Task SaveCustomer()
        {
            if (CustomerRecoveryEnabled) { await SaveCustomerRecoverably(); return; }
            if (previewMode || savingCustomer || loadingCustomers) return;
            // A stale list blocks saving; a list that was never loaded (null context) does not.
            if (customerListContextIsCurrent is not null && !EnsureCurrentCustomerList()) return;
            if (!EnsureCanOpen()) return;
            if (!PermissionService.EnsureAllowed(AppOperation.ManageSalesCustomers, this)) return;
            savingCustomer = true;
            ApplyWritePermissionState();
            // Reload stays off during the save so the editor is not rebound under it.
            reloadButton.Enabled = false;
            try
            {
                var editingCustomer = new SalesCustomer
                {
                    CustomerId = editingCustomerId,
                    CustomerName = name.Text,
                    PhoneNumber = phone.Text,
                    Address = address.Text
                };
                var actor = new OperationActor
                {
                    UserName = SessionContext.CurrentUser,
                    UserRole = SessionContext.CurrentRole
                };
                string customerId;
                if (string.IsNullOrWhiteSpace(editingCustomerId))
                    customerId = customerService.Create(editingCustomer, actor);
                else
                {
                    if (!customerService.Update(editingCustomer, actor))
                        throw new InvalidOperationException(
                            "لم يعد سجل العميل موجودًا. حدّث القائمة ثم حاول مجددًا.");
                    customerId = editingCustomerId;
                }
                editingCustomerId = customerId;
                var reloadEmployeeId = SessionContext.CurrentEmployeeId;
                var reloadContextIsCurrent = CaptureCustomerReadContext(actor, reloadEmployeeId);
                var reloaded = await LoadCustomers(customerId);
                // If the session changed during the reload, no save message is shown.
                if (!reloadContextIsCurrent()) return;
                status.Text = Present(reloaded
                    ? "تم حفظ بيانات العميل. أصبح متاحًا الآن للاختيار في فاتورة البيع."
                    : "تم حفظ العميل، لكن تعذر تحديث القائمة. أعد تحميل القائمة.");
            }
            catch (Exception ex)
            {
                // Errors are shown only while the form is still alive.
                if (!IsDisposed && !Disposing)
                    UiTheme.ShowOperationFailure(this, Present("حفظ بيانات العميل"), ex);
            }
            finally
            {
                savingCustomer = false;
                if (!IsDisposed && !Disposing)
                {
                    reloadButton.Enabled = true;
                    ApplyWritePermissionState();
                }
            }
        }

        /// <summary>
        /// Confirms the highlighted row and closes the dialog; in every other case it only shows a
        /// hint in the status line.
        /// </summary>
        private void ChooseSelectedCustomer()
        {
            if (!EnsureCurrentCustomerList()) return;
            var index = customers.SelectedIndex - 1;
            if (!selectionMode || index < 0 || index >= visibleCustomers.Count)
            {
                status.Text = Present("اختر عميلاً من القائمة أولاً.");
                return;
            }
            SelectedCustomer = visibleCustomers[index];
            // DialogResult is set before Close so the caller can take SelectedCustomer as the
            // chosen customer.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Opens the supplier dialog modally and then reloads customers with the current id
        /// selected, whether or not the dialog failed.
        /// </summary>
        private async Task OpenSuppliers()
        {
            if (previewMode) return;
            if (!EnsureCanOpen()) return;
            try
            {
                using var suppliers = new Manufacturer();
                suppliers.ShowDialog(this);
            }
            catch (Exception ex) { UiTheme.ShowOperationIssue(this, Present("إدارة الموردين"), ex); }
            await LoadCustomers(editingCustomerId);
        }

        /// <summary>
        /// Optional factory for the write session. When it is set, recovery runs even with an
        /// injected customer service.
        /// </summary>
        internal Func<CustomerMasterWriteSession> CustomerMasterWriteSessionFactory { get; set; }
        /// <summary>
        /// When null, pending attempts are kept under the local application data folder in
        /// PharmacyManagement/PendingCustomers.
        /// </summary>
        internal string CustomerPendingDirectoryOverride { get; set; }
        /// <summary>
        /// Recovery applies only in edit mode, and only with the default service or a supplied
        /// session factory.
        /// </summary>
        private bool CustomerRecoveryEnabled => !selectionMode && !previewMode && (useDefaultCustomerRead || CustomerMasterWriteSessionFactory is not null);
        /// <summary>
        /// The editor is locked when recovery is enabled and either its state could not be opened
        /// or an attempt exists that may not yet be discarded.
        /// </summary>
        private bool CustomerRecoveryLocksEditor => CustomerRecoveryEnabled && (customerRecoveryBlocked || (customerWriteAttempt is not null && !customerWriteAttempt.CanDiscard));
        /// <summary>
        /// A stored attempt is shown only if its source identity and owner match the current live
        /// session; otherwise it stays hidden in the store.
        /// </summary>
        private bool CanRevealCustomerAttempt => CustomerRecoveryEnabled && customerWriteAttempt is not null && customerWriteSession is not null && customerWriteSession.IsCurrent && customerWriteAttempt.SourceIdentity == customerWriteSession.SourceIdentity && customerWriteAttempt.Request.MatchesOwner(customerWriteSession.Actor, false);

        /// <summary>
        /// Adds the verify and close-attempt buttons, hidden until an attempt needs them. Recovery
        /// state is released on disposal and on a session change.
        /// </summary>
        private void ConfigureCustomerRecovery()
        {
            if (selectionMode || previewMode) return;
            verifyCustomerWriteButton = DesktopComponents.Action("verifyCustomerWrite", "تحقق من الحفظ", AppIcon.Refresh, primary: false);
            cancelCustomerWriteButton = DesktopComponents.Action("cancelCustomerWrite", "إغلاق المحاولة", AppIcon.Confirm, primary: false);
            verifyCustomerWriteButton.Size = cancelCustomerWriteButton.Size = new Size(144, 44);
            verifyCustomerWriteButton.Visible = cancelCustomerWriteButton.Visible = false;
            verifyCustomerWriteButton.Click += async (_, _) => await ResolveCustomerWrite(false);
            cancelCustomerWriteButton.Click += async (_, _) => await ResolveCustomerWrite(true);
            editorActions.Controls.Add(verifyCustomerWriteButton);
            editorActions.Controls.Add(cancelCustomerWriteButton);
            Disposed += (_, _) => ReleaseCustomerRecovery();
            UiSessionSubscription.Attach(this, ReleaseCustomerRecovery);
        }

        /// <summary>
        /// Incrementing customerWriteVersion makes any in-flight write drop its UI updates. The
        /// store is disposed, and recovery stays blocked until InitializeCustomerRecovery reopens
        /// it.
        /// </summary>
        private void ReleaseCustomerRecovery()
        {
            customerWriteVersion++;
            customerPendingStore?.Dispose();
            customerPendingStore = null;
            customerWriteSession = null;
            customerWriteAttempt = null;
            customerRecoveryBlocked = true;
        }

        /// <summary>
        /// When the write session has expired, recovery is released and the editor reset. With the
        /// attempt gone, ResetEditorValues clears the fields instead of restoring them.
        /// </summary>
        private void EnsureCustomerRecoveryVisibility()
        {
            if (CustomerRecoveryEnabled && customerWriteSession is not null && !customerWriteSession.IsCurrent)
            {
                ReleaseCustomerRecovery();
                ResetEditorValues();
                status.Text = Present("تغيرت جلسة المستخدم. أعد تحميل القائمة.");
            }
        }

        /// <summary>
        /// Opens the write session and the pending store, loads any stored attempt and shows it.
        /// Returns true at once when recovery is off or already open for a live session, and false
        /// while saving. Any failure, including a null or expired session, leaves recovery blocked,
        /// so the editor stays locked and nothing is sent.
        /// </summary>
        private bool InitializeCustomerRecovery()
        {
            if (!CustomerRecoveryEnabled) return true;
            if (savingCustomer) return false;
            if (!customerRecoveryBlocked && customerPendingStore is not null && customerWriteSession?.IsCurrent == true) return true;
            ReleaseCustomerRecovery();
            try
            {
                var session = CustomerMasterWriteSessionFactory is null
                    ? ApplicationServices.CreateCustomerMasterWriteSession(null)
                    : CustomerMasterWriteSessionFactory();
                // A missing or expired session is turned into an exception so that the catch below
                // blocks recovery.
                if (session is null || !session.IsCurrent) throw new UnauthorizedAccessException();
                var directory = CustomerPendingDirectoryOverride
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "PharmacyManagement", "PendingCustomers");
                // The store is keyed by the session's source identity and user name.
                var pending = new CustomerMasterPendingStore(directory, session.SourceIdentity, session.Actor.UserName);
                customerPendingStore = pending;
                customerWriteSession = session;
                customerWriteAttempt = pending.Load();
                customerRecoveryBlocked = false;
                RestoreCustomerRecoveryEditor();
                ApplyWritePermissionState();
                return true;
            }
            catch (Exception ex)
            {
                customerRecoveryBlocked = true;
                AppDiagnostics.Log("CustomerWriteRecoveryLoad", ex);
                status.Text = Present("تعذر فتح استعادة العميل. أعد التحديث؛ لم يُرسل حفظ جديد.");
                ApplyWritePermissionState();
                return false;
            }
        }

        /// <summary>
        /// The buttons show while an attempt exists that cannot be discarded. Verify is enabled for
        /// Unknown, Conflict, and Ready with unknown history; close is enabled whenever the buttons
        /// are usable. When the attempt is Ready and its request matches the owner in the strict
        /// form, Save becomes a resend of the same attempt and is enabled even though the editor is
        /// locked.
        /// </summary>
        private void ApplyCustomerRecoveryButtons()
        {
            if (verifyCustomerWriteButton is null) return;
            bool visible = CustomerRecoveryEnabled && customerWriteAttempt is not null && !customerWriteAttempt.CanDiscard;
            bool enabled = visible && !savingCustomer && !loadingCustomers && CanRevealCustomerAttempt && !customerRecoveryBlocked;
            verifyCustomerWriteButton.Visible = cancelCustomerWriteButton.Visible = visible;
            verifyCustomerWriteButton.Enabled = enabled && (customerWriteAttempt.Phase == CustomerMasterWritePhase.Unknown || customerWriteAttempt.Phase == CustomerMasterWritePhase.Conflict || (customerWriteAttempt.Phase == CustomerMasterWritePhase.Ready && customerWriteAttempt.HasUnknownHistory));
            cancelCustomerWriteButton.Enabled = enabled;
            verifyCustomerWriteButton.Text = Present("تحقق من الحفظ");
            cancelCustomerWriteButton.Text = Present("إغلاق المحاولة");
            verifyCustomerWriteButton.AccessibleName = verifyCustomerWriteButton.Text;
            cancelCustomerWriteButton.AccessibleName = cancelCustomerWriteButton.Text;
            bool resend = enabled && customerWriteAttempt.Phase == CustomerMasterWritePhase.Ready && customerWriteAttempt.Request.MatchesOwner(customerWriteSession.Actor, true);
            if (CustomerRecoveryEnabled)
            {
                saveButton.Enabled = resend || (!CustomerRecoveryLocksEditor && !savingCustomer && !loadingCustomers && PermissionService.CanExecute(AppOperation.ManageSalesCustomers));
                saveButton.Text = Present(resend ? "إعادة نفس الحفظ" : "حفظ");
            }
        }

        /// <summary>
        /// Puts the attempt's request back into the editor and picks one of three status messages
        /// from its phase: Ready with unknown history, Conflict, or any other phase.
        /// </summary>
        private void RestoreCustomerRecoveryEditor()
        {
            if (!CanRevealCustomerAttempt) return;
            var request = customerWriteAttempt.Request;
            editingCustomerId = request.TargetCustomerId;
            name.Text = request.CustomerName;
            phone.Text = request.PhoneNumber;
            address.Text = request.Address;
            status.Text = Present(customerWriteAttempt.Phase == CustomerMasterWritePhase.Ready && customerWriteAttempt.HasUnknownHistory
                ? "لم يظهر إثبات للحفظ. أعد نفس المحاولة أو أغلقها قبل إدخال عميل آخر."
                : customerWriteAttempt.Phase == CustomerMasterWritePhase.Conflict
                    ? "إثبات المحاولة مختلف. لم تُحفظ هذه البيانات؛ تحقق قبل إجراء جديد."
                    : "نتيجة حفظ العميل غير مؤكدة. تحقق من الحفظ قبل إجراء جديد.");
            ApplyCustomerRecoveryButtons();
        }

        /// <summary>
        /// A new attempt with a fresh Guid is saved to the pending store before submission, so
        /// InitializeCustomerRecovery can find it again if the result is lost. An existing attempt
        /// is reused, which is how a Ready attempt is resent under the same id. The submit ignores
        /// form closing. Results are recorded on the attempt first, and reach the UI only while
        /// CustomerWriteUiCurrent holds.
        /// </summary>
        private async Task SaveCustomerRecoverably()
        {
            if (savingCustomer || loadingCustomers || IsDisposed || Disposing) return;
            if (!InitializeCustomerRecovery()) return;
            var session = customerWriteSession;
            var request = new SalesCustomer { CustomerId = editingCustomerId, CustomerName = name.Text, PhoneNumber = phone.Text, Address = address.Text };
            if (customerWriteAttempt is null)
            {
                // If preparing or storing the attempt fails, recovery is blocked and no request is
                // sent.
                try { customerWriteAttempt = new CustomerMasterWriteAttempt(new CustomerMasterWriteRequest(Guid.NewGuid(), request, session.Actor), session.SourceIdentity); customerPendingStore.Save(customerWriteAttempt); }
                catch (Exception ex) { customerRecoveryBlocked = true; AppDiagnostics.Log("CustomerWritePendingSave", ex); status.Text = Present("تعذر تجهيز حفظ العميل. راجع البيانات والاستعادة؛ لم يُرسل طلب."); ApplyWritePermissionState(); return; }
            }
            var attempt = customerWriteAttempt;
            var version = customerWriteVersion;
            // A throw from BeginSubmit is logged and the editor shows the stored request again;
            // nothing is sent.
            try { attempt.BeginSubmit(session.SourceIdentity, session.Actor, request); }
            catch (Exception ex) { AppDiagnostics.Log("CustomerWriteAttemptGuard", ex); RestoreCustomerRecoveryEditor(); return; }
            savingCustomer = true;
            reloadButton.Enabled = false;
            ApplyWritePermissionState();
            status.Text = Present("جارٍ حفظ بيانات العميل…");
            try
            {
                var receipt = await session.SubmitAsync(attempt, CancellationToken.None);
                // The receipt is recorded on the attempt even if the UI has moved on.
                attempt.ObserveReceipt(receipt);
                if (!CustomerWriteUiCurrent(version, session, attempt)) return;
                await CompleteCustomerWrite(attempt, session, version);
            }
            catch (CustomerMasterWriteRejectedException ex)
            {
                // The rejection is recorded. If the attempt may then be discarded it is removed
                // from the store, and a failed removal blocks recovery.
                attempt.ObserveRejected();
                if (!CustomerWriteUiCurrent(version, session, attempt)) return;
                if (attempt.CanDiscard)
                {
                    try { customerPendingStore.RemoveResolved(attempt); customerWriteAttempt = null; }
                    catch (Exception cleanupEx) { customerRecoveryBlocked = true; AppDiagnostics.Log("CustomerWriteRejectedCleanup", cleanupEx); }
                }
                AppDiagnostics.Log("CustomerWriteRejected", ex);
                status.Text = Present("لم يُحفظ العميل. راجع البيانات أو تهيئة قاعدة البيانات ثم أعد المحاولة.");
            }
            catch (CustomerMasterWriteContentConflictException ex)
            {
                // A conflict or any other failure during submission leaves the outcome unknown, so
                // the attempt stays stored and the verify button is offered.
                if (attempt.Phase == CustomerMasterWritePhase.Submitting) attempt.ObserveUnknown();
                if (CustomerWriteUiCurrent(version, session, attempt)) { AppDiagnostics.Log("CustomerWriteConflict", ex); RestoreCustomerRecoveryEditor(); }
            }
            catch (Exception ex)
            {
                if (attempt.Phase == CustomerMasterWritePhase.Submitting) attempt.ObserveUnknown();
                if (CustomerWriteUiCurrent(version, session, attempt)) { AppDiagnostics.Log("CustomerWriteUnknown", ex); RestoreCustomerRecoveryEditor(); }
            }
            finally { savingCustomer = false; if (!IsDisposed && !Disposing) { reloadButton.Enabled = true; ApplyWritePermissionState(); } }
        }

        /// <summary>
        /// True only while the form is alive, recovery has not been released since the write began,
        /// and the same attempt and live session are still in place.
        /// </summary>
        private bool CustomerWriteUiCurrent(long version, CustomerMasterWriteSession session, CustomerMasterWriteAttempt attempt)
            => !IsDisposed && !Disposing && version == customerWriteVersion && ReferenceEquals(attempt, customerWriteAttempt) && ReferenceEquals(session, customerWriteSession) && session.IsCurrent;

        /// <summary>
        /// Verifies (cancel false) or closes (cancel true) the pending attempt through the session.
        /// If the attempt may then be discarded, CompleteCustomerWrite finishes it; otherwise the
        /// editor shows its updated state. A failure while Resolving marks resolution as failed,
        /// and a failure while Submitting marks the outcome unknown.
        /// </summary>
        private async Task ResolveCustomerWrite(bool cancel)
        {
            if (savingCustomer || loadingCustomers || !InitializeCustomerRecovery() || !CanRevealCustomerAttempt) return;
            var attempt = customerWriteAttempt;
            var session = customerWriteSession;
            var version = customerWriteVersion;
            try { if (cancel) attempt.BeginCancel(session.SourceIdentity, session.Actor); else attempt.BeginResolve(session.SourceIdentity, session.Actor); }
            catch (Exception ex) { AppDiagnostics.Log("CustomerWriteRecoveryGuard", ex); return; }
            savingCustomer = true;
            reloadButton.Enabled = false;
            ApplyWritePermissionState();
            status.Text = Present("جارٍ التحقق من محاولة حفظ العميل…");
            try
            {
                // Closing uses CancelAsync and records a receipt; verifying uses ResolveAsync and
                // records a status.
                if (cancel) attempt.ObserveReceipt(await session.CancelAsync(attempt, CancellationToken.None));
                else attempt.ObserveStatus(await session.ResolveAsync(attempt, CancellationToken.None));
                if (!CustomerWriteUiCurrent(version, session, attempt)) return;
                if (attempt.CanDiscard) await CompleteCustomerWrite(attempt, session, version);
                else RestoreCustomerRecoveryEditor();
            }
            catch (Exception ex)
            {
                if (attempt.Phase == CustomerMasterWritePhase.Resolving) attempt.ResolutionFailed(); else if (attempt.Phase == CustomerMasterWritePhase.Submitting) attempt.ObserveUnknown();
                if (CustomerWriteUiCurrent(version, session, attempt)) { AppDiagnostics.Log("CustomerWriteRecovery", ex); RestoreCustomerRecoveryEditor(); }
            }
            finally { savingCustomer = false; if (!IsDisposed && !Disposing) { reloadButton.Enabled = true; ApplyWritePermissionState(); } }
        }

        /// <summary>
        /// Removes the attempt from the store before touching the UI; a throw from RemoveResolved
        /// reaches the caller's catch with the attempt still set. A committed receipt reloads the
        /// list with its customer selected. The message then depends on whether the current record
        /// still matches and whether the reload worked.
        /// </summary>
        private async Task CompleteCustomerWrite(CustomerMasterWriteAttempt attempt, CustomerMasterWriteSession session, long version)
        {
            customerPendingStore.RemoveResolved(attempt);
            var receipt = attempt.Receipt;
            customerWriteAttempt = null;
            // Any outcome other than a committed receipt falls through to clearing the editor.
            if (receipt is not null && receipt.Outcome == CustomerMasterWriteOutcome.Committed)
            {
                editingCustomerId = receipt.CustomerId;
                bool loaded = await LoadCustomers(receipt.CustomerId);
                if (IsDisposed || Disposing || version != customerWriteVersion || !ReferenceEquals(session, customerWriteSession) || !session.IsCurrent) return;
                status.Text = Present(!receipt.CurrentCustomerMatches ? "ثبت حفظ المحاولة سابقًا وتغير سجل العميل لاحقًا. راجع بيانات القائمة الحالية." : loaded ? "تم حفظ بيانات العميل. أصبح متاحًا الآن للاختيار في فاتورة البيع." : "تم حفظ العميل، لكن تعذر تحديث القائمة. أعد تحميل القائمة.");
                return;
            }
            // customerWriteAttempt is already null here, so ResetEditorValues clears the fields
            // instead of restoring them.
            ResetEditorValues();
            status.Text = Present("أُغلقت المحاولة دون حفظ عميل جديد. يمكنك إدخال بيانات جديدة.");
        }
    }
}
