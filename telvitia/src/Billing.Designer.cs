using System.Drawing;
using System.Windows.Forms;
using AntdUI;
using Panel = System.Windows.Forms.Panel;

namespace telvitia
{
    public partial class Billing
    {
        private void InitializeComponent()
        {
            pnlBillingHeader = new Panel();
            lblTabHistory = new Label();
            lblTabCart = new Label();
            btnCloseBilling = new Label();
            lblBillingSubtitle = new Label();
            lblBillingTitle = new Label();
            pnlBillingMain = new Panel();
            pnlInvoiceHistory = new Panel();
            btnBackToCart = new AntdUI.Button();
            lblHistoryTitle = new Label();
            InvoiceHistoryGV = new DataGridView();
            lblHistorySubtitle = new Label();
            pnlCartHost = new Panel();
            BillingGV = new DataGridView();
            pnlTotals = new Panel();
            TimingLabel = new BusinessValueLabel();
            CustomerIdLabel = new BusinessValueLabel();
            EmployeeIdLabel = new BusinessValueLabel();
            EmployeeLabel = new BusinessValueLabel();
            CustomerAddressLabel = new BusinessValueLabel();
            CustomerPhoneLabel = new BusinessValueLabel();
            CustomerNameLabel = new BusinessValueLabel();
            PriceADLabel = new Label();
            PriceBDLabel = new Label();
            lblCartTitle = new Label();
            txtInvoiceNotes = new AntdUI.Input();
            pnlBillingSidebar = new Panel();
            btnConfirmCustomer = new AntdUI.Button();
            txtCustomerAddress = new TextBox();
            cmbCustomerName = new ComboBox();
            cmbCustomerPhone = new ComboBox();
            lblCustomerAddress = new Label();
            lblCustomerPhone = new Label();
            lblCustomerName = new Label();
            SelectEmployee = new AntdUI.Select();
            lblCashier = new Label();
            btnApplyDiscount = new AntdUI.Button();
            txtDiscountPercent = new AntdUI.Input();
            lblDiscountPercent = new Label();
            btnAddToCart = new AntdUI.Button();
            txtQuantity = new AntdUI.Input();
            lblQuantity = new Label();
            lblStockStatus = new Label();
            MediComboCb = new MedicineSearchComboBox();
            txtBarcode = new AntdUI.Input();
            lblBarcode = new Label();
            lblProductSection = new Label();
            pnlBillingActions = new Panel();
            flowFooterButtons = new FlowLayoutPanel();
            btnSaveOnly = new AntdUI.Button();
            btnPreviewPrint = new AntdUI.Button();
            btnPrintA4 = new AntdUI.Button();
            btnClearInvoice = new AntdUI.Button();
            btnBack = new AntdUI.Button();
            pnlBillingFooter = new Panel();
            lblBillingFooterText = new Label();
            pnlBillingHeader.SuspendLayout();
            pnlBillingMain.SuspendLayout();
            pnlInvoiceHistory.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)InvoiceHistoryGV).BeginInit();
            pnlCartHost.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)BillingGV).BeginInit();
            pnlTotals.SuspendLayout();
            pnlBillingSidebar.SuspendLayout();
            pnlBillingActions.SuspendLayout();
            flowFooterButtons.SuspendLayout();
            pnlBillingFooter.SuspendLayout();
            SuspendLayout();
            // 
            // pnlBillingHeader
            // 
            pnlBillingHeader.BackColor = Color.FromArgb(33, 105, 92);
            pnlBillingHeader.Controls.Add(lblTabHistory);
            pnlBillingHeader.Controls.Add(lblTabCart);
            pnlBillingHeader.Controls.Add(btnCloseBilling);
            pnlBillingHeader.Controls.Add(lblBillingSubtitle);
            pnlBillingHeader.Controls.Add(lblBillingTitle);
            pnlBillingHeader.Dock = DockStyle.Top;
            pnlBillingHeader.Location = new Point(0, 0);
            pnlBillingHeader.Name = "pnlBillingHeader";
            pnlBillingHeader.Padding = new Padding(16, 8, 48, 8);
            pnlBillingHeader.Size = new Size(1442, 72);
            pnlBillingHeader.TabIndex = 2;
            // 
            // lblTabHistory
            // 
            lblTabHistory.AutoSize = true;
            lblTabHistory.Cursor = Cursors.Hand;
            lblTabHistory.Font = new Font("IBM Plex Sans Arabic", 10.2F);
            lblTabHistory.ForeColor = Color.FromArgb(200, 230, 220);
            lblTabHistory.Location = new Point(1007, 23);
            lblTabHistory.Name = "lblTabHistory";
            lblTabHistory.Padding = new Padding(12, 6, 12, 6);
            lblTabHistory.Size = new Size(120, 41);
            lblTabHistory.TabIndex = 7;
            lblTabHistory.Text = "سجل الفواتير";
            lblTabHistory.TextAlign = ContentAlignment.MiddleCenter;
            lblTabHistory.Click += lblTabHistory_Click;
            // 
            // lblTabCart
            // 
            lblTabCart.AutoSize = true;
            lblTabCart.Cursor = Cursors.Hand;
            lblTabCart.Font = new Font("IBM Plex Sans Arabic", 10.2F, FontStyle.Bold);
            lblTabCart.ForeColor = Color.White;
            lblTabCart.Location = new Point(1135, 23);
            lblTabCart.Name = "lblTabCart";
            lblTabCart.Padding = new Padding(12, 6, 12, 6);
            lblTabCart.Size = new Size(134, 41);
            lblTabCart.TabIndex = 6;
            lblTabCart.Text = "الفاتورة الحالية";
            lblTabCart.TextAlign = ContentAlignment.MiddleCenter;
            lblTabCart.Click += lblTabCart_Click;
            // 
            // btnCloseBilling
            // 
            btnCloseBilling.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnCloseBilling.AutoSize = true;
            btnCloseBilling.Cursor = Cursors.Hand;
            btnCloseBilling.Font = new Font("IBM Plex Sans Arabic", 18F, FontStyle.Bold);
            btnCloseBilling.ForeColor = Color.WhiteSmoke;
            btnCloseBilling.Location = new Point(1394, 4);
            btnCloseBilling.Name = "btnCloseBilling";
            btnCloseBilling.Size = new Size(40, 52);
            btnCloseBilling.TabIndex = 5;
            btnCloseBilling.Text = "×";
            btnCloseBilling.Click += btnCloseBilling_Click;
            // 
            // lblBillingSubtitle
            // 
            lblBillingSubtitle.AutoSize = true;
            lblBillingSubtitle.Font = new Font("IBM Plex Sans Arabic", 10.2F);
            lblBillingSubtitle.ForeColor = Color.FromArgb(220, 240, 235);
            lblBillingSubtitle.Location = new Point(20, 44);
            lblBillingSubtitle.Name = "lblBillingSubtitle";
            lblBillingSubtitle.Size = new Size(125, 29);
            lblBillingSubtitle.TabIndex = 4;
            lblBillingSubtitle.Text = "إتمام البيع والدفع";
            // 
            // lblBillingTitle
            // 
            lblBillingTitle.AutoSize = true;
            lblBillingTitle.Font = new Font("IBM Plex Sans Arabic", 15.75F, FontStyle.Bold);
            lblBillingTitle.ForeColor = Color.WhiteSmoke;
            lblBillingTitle.Location = new Point(18, 6);
            lblBillingTitle.Name = "lblBillingTitle";
            lblBillingTitle.Size = new Size(141, 46);
            lblBillingTitle.TabIndex = 3;
            lblBillingTitle.Text = "نقطة الدفع";
            // 
            // pnlBillingMain
            // 
            pnlBillingMain.Controls.Add(pnlInvoiceHistory);
            pnlBillingMain.Controls.Add(pnlCartHost);
            pnlBillingMain.Controls.Add(pnlBillingSidebar);
            pnlBillingMain.Dock = DockStyle.Fill;
            pnlBillingMain.Location = new Point(0, 72);
            pnlBillingMain.Name = "pnlBillingMain";
            pnlBillingMain.Padding = new Padding(0, 8, 0, 0);
            pnlBillingMain.Size = new Size(1442, 620);
            pnlBillingMain.TabIndex = 0;
            // 
            // pnlInvoiceHistory
            // 
            pnlInvoiceHistory.BackColor = Color.White;
            pnlInvoiceHistory.Controls.Add(btnBackToCart);
            pnlInvoiceHistory.Controls.Add(lblHistoryTitle);
            pnlInvoiceHistory.Controls.Add(InvoiceHistoryGV);
            pnlInvoiceHistory.Controls.Add(lblHistorySubtitle);
            pnlInvoiceHistory.Dock = DockStyle.Fill;
            pnlInvoiceHistory.Location = new Point(400, 8);
            pnlInvoiceHistory.Name = "pnlInvoiceHistory";
            pnlInvoiceHistory.Padding = new Padding(24, 16, 24, 16);
            pnlInvoiceHistory.Size = new Size(1042, 612);
            pnlInvoiceHistory.TabIndex = 51;
            pnlInvoiceHistory.Visible = false;
            // 
            // btnBackToCart
            // 
            btnBackToCart.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnBackToCart.BackColor = Color.FromArgb(33, 105, 92);
            btnBackToCart.Cursor = Cursors.Hand;
            btnBackToCart.Font = new Font("IBM Plex Sans Arabic", 10F, FontStyle.Bold);
            btnBackToCart.ForeColor = Color.White;
            btnBackToCart.Location = new Point(910, 20);
            btnBackToCart.Name = "btnBackToCart";
            btnBackToCart.MinimumSize = new Size(104, 0);
            btnBackToCart.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnBackToCart.Size = new Size(118, 36);
            btnBackToCart.TabIndex = 2;
            btnBackToCart.Text = "العودة";
            btnBackToCart.Click += btnBackToCart_Click;
            // 
            // lblHistoryTitle
            // 
            lblHistoryTitle.AutoSize = true;
            lblHistoryTitle.Font = new Font("IBM Plex Sans Arabic", 14F, FontStyle.Bold);
            lblHistoryTitle.ForeColor = Color.FromArgb(33, 105, 92);
            lblHistoryTitle.Location = new Point(24, 16);
            lblHistoryTitle.Name = "lblHistoryTitle";
            lblHistoryTitle.Size = new Size(216, 41);
            lblHistoryTitle.TabIndex = 0;
            lblHistoryTitle.Text = "سجل الفواتير المباعة";
            // 
            // InvoiceHistoryGV
            // 
            InvoiceHistoryGV.AllowUserToAddRows = false;
            InvoiceHistoryGV.AllowUserToDeleteRows = false;
            InvoiceHistoryGV.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            InvoiceHistoryGV.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            InvoiceHistoryGV.BackgroundColor = Color.FromArgb(245, 247, 246);
            InvoiceHistoryGV.BorderStyle = BorderStyle.None;
            InvoiceHistoryGV.ColumnHeadersHeight = 36;
            InvoiceHistoryGV.Location = new Point(24, 80);
            InvoiceHistoryGV.MultiSelect = false;
            InvoiceHistoryGV.Name = "InvoiceHistoryGV";
            InvoiceHistoryGV.RightToLeft = RightToLeft.Yes;
            InvoiceHistoryGV.ReadOnly = true;
            InvoiceHistoryGV.RowHeadersVisible = false;
            InvoiceHistoryGV.RowHeadersWidth = 51;
            InvoiceHistoryGV.RowTemplate.Height = 30;
            InvoiceHistoryGV.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            InvoiceHistoryGV.Size = new Size(994, 516);
            InvoiceHistoryGV.TabIndex = 3;
            InvoiceHistoryGV.CellDoubleClick += InvoiceHistoryGV_CellDoubleClick;
            // 
            // lblHistorySubtitle
            // 
            lblHistorySubtitle.AutoSize = true;
            lblHistorySubtitle.Font = new Font("IBM Plex Sans Arabic", 9F);
            lblHistorySubtitle.ForeColor = Color.Gray;
            lblHistorySubtitle.Location = new Point(24, 52);
            lblHistorySubtitle.Name = "lblHistorySubtitle";
            lblHistorySubtitle.Size = new Size(292, 26);
            lblHistorySubtitle.TabIndex = 1;
            lblHistorySubtitle.Text = "جميع الفواتير التي تم بيعها — انقر لعرض التفاصيل";
            // 
            // pnlCartHost
            // 
            pnlCartHost.Controls.Add(BillingGV);
            pnlCartHost.Controls.Add(pnlTotals);
            pnlCartHost.Controls.Add(lblCartTitle);
            pnlCartHost.Controls.Add(txtInvoiceNotes);
            pnlCartHost.Dock = DockStyle.Fill;
            pnlCartHost.Location = new Point(400, 8);
            pnlCartHost.Name = "pnlCartHost";
            pnlCartHost.Padding = new Padding(12, 0, 12, 8);
            pnlCartHost.Size = new Size(1042, 612);
            pnlCartHost.TabIndex = 1;
            // 
            // BillingGV
            // 
            BillingGV.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.White };
            BillingGV.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleLeft, BackColor = Color.FromArgb(33, 105, 92), Font = new Font("IBM Plex Sans Arabic", 9F), ForeColor = Color.White, SelectionBackColor = Color.FromArgb(56, 142, 125), SelectionForeColor = SystemColors.HighlightText, WrapMode = DataGridViewTriState.True };
            BillingGV.ColumnHeadersHeight = 32;
            BillingGV.DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleLeft, BackColor = Color.White, Font = new Font("IBM Plex Sans Arabic", 10.2F), ForeColor = Color.Black, SelectionBackColor = Color.FromArgb(212, 235, 224), SelectionForeColor = Color.FromArgb(44, 62, 58), WrapMode = DataGridViewTriState.False };
            BillingGV.Dock = DockStyle.Fill;
            BillingGV.GridColor = Color.FromArgb(197, 217, 208);
            BillingGV.Location = new Point(12, 40);
            BillingGV.Name = "BillingGV";
            BillingGV.RightToLeft = RightToLeft.Yes;
            BillingGV.RowHeadersVisible = false;
            BillingGV.RowHeadersWidth = 51;
            BillingGV.RowTemplate.Height = 28;
            BillingGV.Size = new Size(1018, 310);
            BillingGV.TabIndex = 47;
            BillingGV.CellContentClick += BillingGV_CellContentClick;
            // 
            // pnlTotals
            // 
            pnlTotals.BackColor = Color.White;
            pnlTotals.Controls.Add(TimingLabel);
            pnlTotals.Controls.Add(CustomerIdLabel);
            pnlTotals.Controls.Add(EmployeeIdLabel);
            pnlTotals.Controls.Add(EmployeeLabel);
            pnlTotals.Controls.Add(CustomerAddressLabel);
            pnlTotals.Controls.Add(CustomerPhoneLabel);
            pnlTotals.Controls.Add(CustomerNameLabel);
            pnlTotals.Controls.Add(PriceADLabel);
            pnlTotals.Controls.Add(PriceBDLabel);
            pnlTotals.Dock = DockStyle.Bottom;
            pnlTotals.Location = new Point(12, 350);
            pnlTotals.Name = "pnlTotals";
            pnlTotals.Padding = new Padding(12, 10, 12, 8);
            pnlTotals.Size = new Size(1018, 234);
            pnlTotals.TabIndex = 48;
            // 
            // TimingLabel
            // 
            TimingLabel.AutoSize = true;
            TimingLabel.Font = new Font("IBM Plex Sans Arabic", 9F);
            TimingLabel.Location = new Point(16, 218);
            TimingLabel.Name = "TimingLabel";
            TimingLabel.Size = new Size(57, 26);
            TimingLabel.TabIndex = 65;
            TimingLabel.Text = "التوقيت";
            // 
            // CustomerIdLabel
            // 
            CustomerIdLabel.AutoSize = true;
            CustomerIdLabel.Font = new Font("IBM Plex Sans Arabic", 9F);
            CustomerIdLabel.Location = new Point(520, 178);
            CustomerIdLabel.Name = "CustomerIdLabel";
            CustomerIdLabel.Size = new Size(87, 26);
            CustomerIdLabel.TabIndex = 77;
            CustomerIdLabel.Text = "معرّف العميل";
            // 
            // EmployeeIdLabel
            // 
            EmployeeIdLabel.AutoSize = true;
            EmployeeIdLabel.Font = new Font("IBM Plex Sans Arabic", 9F);
            EmployeeIdLabel.Location = new Point(520, 148);
            EmployeeIdLabel.Name = "EmployeeIdLabel";
            EmployeeIdLabel.Size = new Size(87, 26);
            EmployeeIdLabel.TabIndex = 67;
            EmployeeIdLabel.Text = "معرّف الكاشير";
            // 
            // EmployeeLabel
            // 
            EmployeeLabel.AutoSize = true;
            EmployeeLabel.Font = new Font("IBM Plex Sans Arabic", 9F);
            EmployeeLabel.Location = new Point(520, 118);
            EmployeeLabel.Name = "EmployeeLabel";
            EmployeeLabel.Size = new Size(78, 26);
            EmployeeLabel.TabIndex = 63;
            EmployeeLabel.Text = "اسم الكاشير";
            // 
            // CustomerAddressLabel
            // 
            CustomerAddressLabel.AutoSize = true;
            CustomerAddressLabel.Font = new Font("IBM Plex Sans Arabic", 9F);
            CustomerAddressLabel.Location = new Point(16, 178);
            CustomerAddressLabel.MaximumSize = new Size(480, 0);
            CustomerAddressLabel.Name = "CustomerAddressLabel";
            CustomerAddressLabel.Size = new Size(90, 26);
            CustomerAddressLabel.TabIndex = 62;
            CustomerAddressLabel.Text = "عنوان العميل:";
            // 
            // CustomerPhoneLabel
            // 
            CustomerPhoneLabel.AutoSize = true;
            CustomerPhoneLabel.Font = new Font("IBM Plex Sans Arabic", 9F);
            CustomerPhoneLabel.Location = new Point(16, 148);
            CustomerPhoneLabel.Name = "CustomerPhoneLabel";
            CustomerPhoneLabel.Size = new Size(89, 26);
            CustomerPhoneLabel.TabIndex = 61;
            CustomerPhoneLabel.Text = "هاتف العميل:";
            // 
            // CustomerNameLabel
            // 
            CustomerNameLabel.AutoSize = true;
            CustomerNameLabel.Font = new Font("IBM Plex Sans Arabic", 9F);
            CustomerNameLabel.Location = new Point(16, 118);
            CustomerNameLabel.Name = "CustomerNameLabel";
            CustomerNameLabel.Size = new Size(82, 26);
            CustomerNameLabel.TabIndex = 60;
            CustomerNameLabel.Text = "اسم العميل:";
            // 
            // PriceADLabel
            // 
            PriceADLabel.AutoSize = true;
            PriceADLabel.Font = new Font("IBM Plex Sans Arabic", 13.8F, FontStyle.Bold);
            PriceADLabel.ForeColor = Color.FromArgb(33, 105, 92);
            PriceADLabel.Location = new Point(14, 56);
            PriceADLabel.Name = "PriceADLabel";
            PriceADLabel.Size = new Size(137, 40);
            PriceADLabel.TabIndex = 68;
            PriceADLabel.Text = "الصافي: 0 ج.م";
            // 
            // PriceBDLabel
            // 
            PriceBDLabel.AutoSize = true;
            PriceBDLabel.Font = new Font("IBM Plex Sans Arabic", 11F, FontStyle.Bold);
            PriceBDLabel.Location = new Point(14, 14);
            PriceBDLabel.Name = "PriceBDLabel";
            PriceBDLabel.Size = new Size(125, 32);
            PriceBDLabel.TabIndex = 48;
            PriceBDLabel.Text = "الإجمالي: 0 ج.م";

            // 
            // lblCartTitle
            // 
            lblCartTitle.Dock = DockStyle.Top;
            lblCartTitle.Font = new Font("IBM Plex Sans Arabic", 11F, FontStyle.Bold);
            lblCartTitle.ForeColor = Color.FromArgb(44, 62, 58);
            lblCartTitle.Location = new Point(12, 0);
            lblCartTitle.Name = "lblCartTitle";
            lblCartTitle.Padding = new Padding(0, 4, 0, 8);
            lblCartTitle.Size = new Size(1018, 40);
            lblCartTitle.TabIndex = 49;
            lblCartTitle.Text = "بنود الفاتورة — انقر على صف لإزالته";
            lblCartTitle.TextAlign = ContentAlignment.MiddleRight;
            // 
            // txtInvoiceNotes
            // 
            txtInvoiceNotes.Dock = DockStyle.Bottom;
            txtInvoiceNotes.Font = new Font("IBM Plex Sans Arabic", 9F);
            txtInvoiceNotes.Location = new Point(12, 584);
            txtInvoiceNotes.Multiline = true;
            txtInvoiceNotes.WordWrap = true;
            txtInvoiceNotes.Name = "txtInvoiceNotes";
            txtInvoiceNotes.TextAlign = HorizontalAlignment.Right;
            txtInvoiceNotes.RightToLeft = RightToLeft.Yes;
            txtInvoiceNotes.Size = new Size(1018, 20);
            txtInvoiceNotes.TabIndex = 50;
            // 
            // pnlBillingSidebar
            // 
            pnlBillingSidebar.AutoScroll = true;
            pnlBillingSidebar.BackColor = Color.White;
            pnlBillingSidebar.Controls.Add(btnConfirmCustomer);
            pnlBillingSidebar.Controls.Add(txtCustomerAddress);
            pnlBillingSidebar.Controls.Add(cmbCustomerName);
            pnlBillingSidebar.Controls.Add(cmbCustomerPhone);
            pnlBillingSidebar.Controls.Add(lblCustomerAddress);
            pnlBillingSidebar.Controls.Add(lblCustomerPhone);
            pnlBillingSidebar.Controls.Add(lblCustomerName);
            pnlBillingSidebar.Controls.Add(SelectEmployee);
            pnlBillingSidebar.Controls.Add(lblCashier);
            pnlBillingSidebar.Controls.Add(btnApplyDiscount);
            pnlBillingSidebar.Controls.Add(txtDiscountPercent);
            pnlBillingSidebar.Controls.Add(lblDiscountPercent);
            pnlBillingSidebar.Controls.Add(btnAddToCart);
            pnlBillingSidebar.Controls.Add(txtQuantity);
            pnlBillingSidebar.Controls.Add(lblQuantity);
            pnlBillingSidebar.Controls.Add(lblStockStatus);
            pnlBillingSidebar.Controls.Add(MediComboCb);
            pnlBillingSidebar.Controls.Add(txtBarcode);
            pnlBillingSidebar.Controls.Add(lblBarcode);
            pnlBillingSidebar.Controls.Add(lblProductSection);
            pnlBillingSidebar.Dock = DockStyle.Left;
            pnlBillingSidebar.Location = new Point(0, 8);
            pnlBillingSidebar.Name = "pnlBillingSidebar";
            pnlBillingSidebar.Padding = new Padding(16, 12, 16, 16);
            pnlBillingSidebar.Size = new Size(400, 612);
            pnlBillingSidebar.TabIndex = 0;
            // 
            // btnConfirmCustomer
            // 
            btnConfirmCustomer.Font = new Font("IBM Plex Sans Arabic", 10F);
            btnConfirmCustomer.Location = new Point(25, 576);
            btnConfirmCustomer.Name = "btnConfirmCustomer";
            btnConfirmCustomer.MinimumSize = new Size(104, 0);
            btnConfirmCustomer.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnConfirmCustomer.Size = new Size(350, 40);
            btnConfirmCustomer.TabIndex = 66;
            btnConfirmCustomer.Text = "اعتماد بيانات العميل على الفاتورة";
            btnConfirmCustomer.Click += btnConfirmCustomer_Click;
            // 
            // txtCustomerAddress
            // 
            txtCustomerAddress.Font = new Font("IBM Plex Sans Arabic", 9F);
            txtCustomerAddress.Location = new Point(25, 540);
            txtCustomerAddress.Name = "txtCustomerAddress";
            txtCustomerAddress.TextAlign = HorizontalAlignment.Center;
            txtCustomerAddress.RightToLeft = RightToLeft.Yes;
            txtCustomerAddress.Size = new Size(350, 30);
            txtCustomerAddress.TabIndex = 57;
            // 
            // cmbCustomerName
            // 
            cmbCustomerName.Font = new Font("IBM Plex Sans Arabic", 9F);
            cmbCustomerName.FormattingEnabled = true;
            cmbCustomerName.Location = new Point(25, 418);
            cmbCustomerName.Name = "cmbCustomerName";
            cmbCustomerName.Size = new Size(350, 34);
            cmbCustomerName.TabIndex = 59;
            cmbCustomerName.SelectedIndexChanged += cmbCustomerName_SelectedIndexChanged;
            // 
            // cmbCustomerPhone
            // 
            cmbCustomerPhone.Font = new Font("IBM Plex Sans Arabic", 10.2F, FontStyle.Bold);
            cmbCustomerPhone.FormattingEnabled = true;
            cmbCustomerPhone.Location = new Point(25, 476);
            cmbCustomerPhone.Name = "cmbCustomerPhone";
            cmbCustomerPhone.Size = new Size(350, 37);
            cmbCustomerPhone.TabIndex = 79;
            cmbCustomerPhone.SelectedIndexChanged += cmbCustomerPhone_SelectedIndexChanged;
            // 
            // lblCustomerAddress
            // 
            lblCustomerAddress.AutoSize = true;
            lblCustomerAddress.Font = new Font("IBM Plex Sans Arabic", 9.5F);
            lblCustomerAddress.ForeColor = Color.FromArgb(44, 62, 58);
            lblCustomerAddress.Location = new Point(25, 516);
            lblCustomerAddress.Name = "lblCustomerAddress";
            lblCustomerAddress.Size = new Size(91, 28);
            lblCustomerAddress.TabIndex = 56;
            lblCustomerAddress.Text = "عنوان العميل";
            // 
            // lblCustomerPhone
            // 
            lblCustomerPhone.AutoSize = true;
            lblCustomerPhone.Font = new Font("IBM Plex Sans Arabic", 9.5F);
            lblCustomerPhone.ForeColor = Color.FromArgb(44, 62, 58);
            lblCustomerPhone.Location = new Point(25, 452);
            lblCustomerPhone.Name = "lblCustomerPhone";
            lblCustomerPhone.Size = new Size(89, 28);
            lblCustomerPhone.TabIndex = 55;
            lblCustomerPhone.Text = "هاتف العميل";
            // 
            // lblCustomerName
            // 
            lblCustomerName.AutoSize = true;
            lblCustomerName.Font = new Font("IBM Plex Sans Arabic", 9.5F);
            lblCustomerName.ForeColor = Color.FromArgb(44, 62, 58);
            lblCustomerName.Location = new Point(25, 394);
            lblCustomerName.Name = "lblCustomerName";
            lblCustomerName.Size = new Size(82, 28);
            lblCustomerName.TabIndex = 54;
            lblCustomerName.Text = "اسم العميل";
            // 
            // SelectEmployee
            // 
            SelectEmployee.Font = new Font("IBM Plex Sans Arabic", 10.2F, FontStyle.Bold);
            SelectEmployee.List = true;
            SelectEmployee.AccessibleName = "الكاشير";
            SelectEmployee.AccessibleRole = AccessibleRole.ComboBox;
            SelectEmployee.RightToLeft = RightToLeft.Yes;
            SelectEmployee.TextAlign = HorizontalAlignment.Right;
            SelectEmployee.Location = new Point(25, 350);
            SelectEmployee.Name = "SelectEmployee";
            SelectEmployee.Size = new Size(350, 37);
            SelectEmployee.TabIndex = 49;
            // 
            // lblCashier
            // 
            lblCashier.AutoSize = true;
            lblCashier.Font = new Font("IBM Plex Sans Arabic", 9.5F);
            lblCashier.ForeColor = Color.FromArgb(44, 62, 58);
            lblCashier.Location = new Point(25, 324);
            lblCashier.Name = "lblCashier";
            lblCashier.Size = new Size(52, 28);
            lblCashier.TabIndex = 50;
            lblCashier.Text = "الكاشير";
            // 
            // btnApplyDiscount
            // 
            btnApplyDiscount.Font = new Font("IBM Plex Sans Arabic", 9.5F);
            btnApplyDiscount.Location = new Point(282, 280);
            btnApplyDiscount.Name = "btnApplyDiscount";
            btnApplyDiscount.MinimumSize = new Size(104, 0);
            btnApplyDiscount.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnApplyDiscount.Size = new Size(118, 36);
            btnApplyDiscount.TabIndex = 72;
            btnApplyDiscount.Text = "تطبيق";
            btnApplyDiscount.Click += btnApplyDiscount_Click;
            // 
            // txtDiscountPercent
            // 
            txtDiscountPercent.Font = new Font("IBM Plex Sans Arabic", 9F);
            txtDiscountPercent.Location = new Point(27, 288);
            txtDiscountPercent.Name = "txtDiscountPercent";
            txtDiscountPercent.TextAlign = HorizontalAlignment.Left;
            txtDiscountPercent.RightToLeft = RightToLeft.No;
            txtDiscountPercent.Size = new Size(240, 30);
            txtDiscountPercent.TabIndex = 70;
            // 
            // lblDiscountPercent
            // 
            lblDiscountPercent.AutoSize = true;
            lblDiscountPercent.Font = new Font("IBM Plex Sans Arabic", 9.5F);
            lblDiscountPercent.ForeColor = Color.FromArgb(44, 62, 58);
            lblDiscountPercent.Location = new Point(27, 260);
            lblDiscountPercent.Name = "lblDiscountPercent";
            lblDiscountPercent.Size = new Size(108, 28);
            lblDiscountPercent.TabIndex = 69;
            lblDiscountPercent.Text = "نسبة الخصم %";
            // 
            // btnAddToCart
            // 
            btnAddToCart.Font = new Font("IBM Plex Sans Arabic", 9.5F);
            btnAddToCart.Location = new Point(262, 216);
            btnAddToCart.Name = "btnAddToCart";
            btnAddToCart.MinimumSize = new Size(104, 0);
            btnAddToCart.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnAddToCart.Size = new Size(118, 36);
            btnAddToCart.TabIndex = 33;
            btnAddToCart.Text = "إضافة للسلة";
            btnAddToCart.Click += btnAddToCart_Click;
            // 
            // txtQuantity
            // 
            txtQuantity.Font = new Font("IBM Plex Sans Arabic", 10F);
            txtQuantity.Location = new Point(27, 218);
            txtQuantity.Name = "txtQuantity";
            txtQuantity.TextAlign = HorizontalAlignment.Left;
            txtQuantity.RightToLeft = RightToLeft.No;
            txtQuantity.Size = new Size(220, 32);
            txtQuantity.TabIndex = 32;
            txtQuantity.TextChanged += txtQuantity_TextChanged;
            // 
            // lblQuantity
            // 
            lblQuantity.AutoSize = true;
            lblQuantity.Font = new Font("IBM Plex Sans Arabic", 9.5F);
            lblQuantity.ForeColor = Color.FromArgb(44, 62, 58);
            lblQuantity.Location = new Point(35, 192);
            lblQuantity.Name = "lblQuantity";
            lblQuantity.Size = new Size(48, 28);
            lblQuantity.TabIndex = 31;
            lblQuantity.Text = "الكمية";
            // 
            // lblStockStatus
            // 
            lblStockStatus.Font = new Font("IBM Plex Sans Arabic", 9F);
            lblStockStatus.ForeColor = Color.FromArgb(106, 125, 120);
            lblStockStatus.Location = new Point(27, 152);
            lblStockStatus.Name = "lblStockStatus";
            lblStockStatus.Size = new Size(350, 27);
            lblStockStatus.TabIndex = 40;
            lblStockStatus.Text = "المخزون المتاح —";
            // 
            // MediComboCb
            // 
            MediComboCb.Font = new Font("IBM Plex Sans Arabic", 10.2F);
            MediComboCb.DropDownStyle = ComboBoxStyle.DropDownList;
            MediComboCb.AccessibleName = "اختيار الصنف";
            MediComboCb.AccessibleRole = System.Windows.Forms.AccessibleRole.ComboBox;
            MediComboCb.RightToLeft = RightToLeft.Yes;
            MediComboCb.Location = new Point(27, 116);
            MediComboCb.Name = "MediComboCb";
            MediComboCb.Size = new Size(350, 37);
            MediComboCb.TabIndex = 39;
            MediComboCb.SelectedIndexChanged += MedicineSelectionChanged;
            // 
            // txtBarcode
            // 
            txtBarcode.Font = new Font("IBM Plex Sans Arabic", 10F);
            txtBarcode.Location = new Point(27, 54);
            txtBarcode.Name = "txtBarcode";
            txtBarcode.TextAlign = HorizontalAlignment.Left;
            txtBarcode.RightToLeft = RightToLeft.No;
            txtBarcode.Size = new Size(350, 32);
            txtBarcode.TabIndex = 80;
            txtBarcode.KeyDown += txtBarcode_KeyDown;
            // 
            // lblBarcode
            // 
            lblBarcode.AutoSize = true;
            lblBarcode.Font = new Font("IBM Plex Sans Arabic", 9.5F);
            lblBarcode.ForeColor = Color.FromArgb(44, 62, 58);
            lblBarcode.Location = new Point(27, 28);
            lblBarcode.Name = "lblBarcode";
            lblBarcode.Size = new Size(72, 28);
            lblBarcode.TabIndex = 81;
            lblBarcode.Text = "الباركود";
            // 
            // lblProductSection
            // 
            lblProductSection.AutoSize = true;
            lblProductSection.Font = new Font("IBM Plex Sans Arabic", 9.5F, FontStyle.Bold);
            lblProductSection.ForeColor = Color.FromArgb(33, 105, 92);
            lblProductSection.Location = new Point(27, 90);
            lblProductSection.Name = "lblProductSection";
            lblProductSection.Size = new Size(97, 28);
            lblProductSection.TabIndex = 1;
            lblProductSection.Text = "اختيار الصنف";
            // 
            // pnlBillingActions
            // 
            pnlBillingActions.Controls.Add(flowFooterButtons);
            pnlBillingActions.Dock = DockStyle.Bottom;
            pnlBillingActions.Location = new Point(0, 692);
            pnlBillingActions.Name = "pnlBillingActions";
            pnlBillingActions.Padding = new Padding(12, 8, 12, 8);
            pnlBillingActions.Size = new Size(1442, 64);
            pnlBillingActions.TabIndex = 1;
            // 
            // flowFooterButtons
            // 
            flowFooterButtons.BackColor = Color.Transparent;
            flowFooterButtons.Controls.Add(btnSaveOnly);
            flowFooterButtons.Controls.Add(btnPreviewPrint);
            flowFooterButtons.Controls.Add(btnPrintA4);
            flowFooterButtons.Controls.Add(btnClearInvoice);
            flowFooterButtons.Controls.Add(btnBack);
            flowFooterButtons.Dock = DockStyle.Fill;
            flowFooterButtons.FlowDirection = FlowDirection.RightToLeft;
            flowFooterButtons.Location = new Point(12, 8);
            flowFooterButtons.Name = "flowFooterButtons";
            flowFooterButtons.Padding = new Padding(0, 4, 0, 4);
            flowFooterButtons.Size = new Size(1418, 48);
            flowFooterButtons.TabIndex = 0;
            flowFooterButtons.WrapContents = false;
            // 
            // btnSaveOnly
            // 
            btnSaveOnly.Font = new Font("IBM Plex Sans Arabic", 10F);
            btnSaveOnly.Location = new Point(1255, 4);
            btnSaveOnly.Margin = new Padding(10, 0, 10, 0);
            btnSaveOnly.Name = "btnSaveOnly";
            btnSaveOnly.MinimumSize = new Size(104, 0);
            btnSaveOnly.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnSaveOnly.Size = new Size(160, 42);
            btnSaveOnly.TabIndex = 74;
            btnSaveOnly.Text = "حفظ فقط";
            btnSaveOnly.Click += btnSaveOnly_Click;
            // 
            // btnPreviewPrint
            // 
            btnPreviewPrint.Font = new Font("IBM Plex Sans Arabic", 10.2F, FontStyle.Bold);
            btnPreviewPrint.Location = new Point(1084, 4);
            btnPreviewPrint.Margin = new Padding(10, 0, 10, 0);
            btnPreviewPrint.Name = "btnPreviewPrint";
            btnPreviewPrint.MinimumSize = new Size(104, 0);
            btnPreviewPrint.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnPreviewPrint.Size = new Size(160, 42);
            btnPreviewPrint.TabIndex = 35;
            btnPreviewPrint.Text = "طباعة كاشير";
            btnPreviewPrint.Click += btnSaveAndPrint_Click;
            // 
            // btnPrintA4
            // 
            btnPrintA4.Font = new Font("IBM Plex Sans Arabic", 10.2F, FontStyle.Bold);
            btnPrintA4.Location = new Point(913, 4);
            btnPrintA4.Margin = new Padding(10, 0, 10, 0);
            btnPrintA4.Name = "btnPrintA4";
            btnPrintA4.MinimumSize = new Size(104, 0);
            btnPrintA4.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnPrintA4.Size = new Size(160, 42);
            btnPrintA4.TabIndex = 75;
            btnPrintA4.Text = "طباعة A4";
            btnPrintA4.Click += btnSaveAndPrintA4_Click;
            // 
            // btnClearInvoice
            // 
            btnClearInvoice.Font = new Font("IBM Plex Sans Arabic", 10F);
            btnClearInvoice.Location = new Point(742, 4);
            btnClearInvoice.Margin = new Padding(10, 0, 10, 0);
            btnClearInvoice.Name = "btnClearInvoice";
            btnClearInvoice.MinimumSize = new Size(104, 0);
            btnClearInvoice.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnClearInvoice.Size = new Size(160, 42);
            btnClearInvoice.TabIndex = 73;
            btnClearInvoice.Text = "مسح الفاتورة";
            btnClearInvoice.Click += btnClearInvoice_Click;
            // 
            // btnBack
            // 
            btnBack.Font = new Font("IBM Plex Sans Arabic", 10F);
            btnBack.Location = new Point(571, 4);
            btnBack.Margin = new Padding(10, 0, 10, 0);
            btnBack.Name = "btnBack";
            btnBack.MinimumSize = new Size(104, 0);
            btnBack.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnBack.Size = new Size(160, 42);
            btnBack.TabIndex = 34;
            btnBack.Text = "رجوع";
            btnBack.Click += btnBack_Click;
            // 
            // pnlBillingFooter
            // 
            pnlBillingFooter.BackColor = Color.FromArgb(33, 105, 92);
            pnlBillingFooter.Controls.Add(lblBillingFooterText);
            pnlBillingFooter.Dock = DockStyle.Bottom;
            pnlBillingFooter.Location = new Point(0, 756);
            pnlBillingFooter.Name = "pnlBillingFooter";
            pnlBillingFooter.Size = new Size(1442, 26);
            pnlBillingFooter.TabIndex = 36;
            // 
            // lblBillingFooterText
            // 
            lblBillingFooterText.AutoSize = true;
            lblBillingFooterText.Font = new Font("IBM Plex Sans Arabic", 9F);
            lblBillingFooterText.ForeColor = Color.WhiteSmoke;
            lblBillingFooterText.Location = new Point(16, 4);
            lblBillingFooterText.Name = "lblBillingFooterText";
            lblBillingFooterText.Size = new Size(0, 26);
            lblBillingFooterText.TabIndex = 6;
            // 
            // Billing
            // 
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1442, 782);
            Controls.Add(pnlBillingMain);
            Controls.Add(pnlBillingActions);
            Controls.Add(pnlBillingFooter);
            Controls.Add(pnlBillingHeader);
            MinimumSize = new Size(960, 640);
            Name = "Billing";
            RightToLeft = RightToLeft.Yes;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "نقطة البيع";
            WindowState = FormWindowState.Normal;
            FormClosing += Billing_FormClosing;
            Load += Billing_Load;
            pnlBillingHeader.ResumeLayout(false);
            pnlBillingHeader.PerformLayout();
            pnlBillingMain.ResumeLayout(false);
            pnlInvoiceHistory.ResumeLayout(false);
            pnlInvoiceHistory.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)InvoiceHistoryGV).EndInit();
            pnlCartHost.ResumeLayout(false);
            pnlCartHost.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)BillingGV).EndInit();
            pnlTotals.ResumeLayout(false);
            pnlTotals.PerformLayout();
            pnlBillingSidebar.ResumeLayout(false);
            pnlBillingSidebar.PerformLayout();
            pnlBillingActions.ResumeLayout(false);
            flowFooterButtons.ResumeLayout(false);
            pnlBillingFooter.ResumeLayout(false);
            pnlBillingFooter.PerformLayout();
            ResumeLayout(false);
        }
    }
}
