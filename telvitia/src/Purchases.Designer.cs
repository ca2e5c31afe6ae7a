namespace telvitia
{
    public partial class Purchases : System.Windows.Forms.Form, ICommerceShortcutHints
    {
        private void InitializeComponent()
        {
            System.Windows.Forms.DataGridViewCellStyle purchaseItemsAlternatingStyle = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle purchaseItemsHeaderStyle = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle purchaseItemsCellStyle = new System.Windows.Forms.DataGridViewCellStyle();

            pnlPurchasesHeader = new System.Windows.Forms.Panel();
            lblTabHistory = new System.Windows.Forms.Label();
            lblTabCart = new System.Windows.Forms.Label();
            btnClosePurchases = new System.Windows.Forms.Label();
            lblPurchasesSubtitle = new System.Windows.Forms.Label();
            lblPurchasesTitle = new System.Windows.Forms.Label();
            pnlPurchasesMain = new System.Windows.Forms.Panel();
            pnlPurchaseHistory = new System.Windows.Forms.Panel();
            btnBackToPurchase = new AccessibleAntdButton();
            lblHistoryTitle = new System.Windows.Forms.Label();
            PurchaseHistoryGV = new System.Windows.Forms.DataGridView();
            lblHistorySubtitle = new System.Windows.Forms.Label();
            pnlPurchaseCartHost = new System.Windows.Forms.Panel();
            PurchasesGV = new System.Windows.Forms.DataGridView();
            pnlPurchaseTotals = new System.Windows.Forms.Panel();
            lblPurchaseTiming = new BusinessValueLabel();
            lblPurchaseSupplier = new BusinessValueLabel();
            lblPurchaseEmployee = new BusinessValueLabel();
            PriceADLabel = new System.Windows.Forms.Label();
            PriceBDLabel = new System.Windows.Forms.Label();
            lblCartTitle = new System.Windows.Forms.Label();
            pnlPurchasesSidebar = new System.Windows.Forms.Panel();
            btnConfirmPurchase = new AccessibleAntdButton();
            txtPurchaseNotesInput = new System.Windows.Forms.TextBox();
            cmbSupplier = new AntdUI.Select();
            SelectEmployee = new AntdUI.Select();
            lblNotes = new System.Windows.Forms.Label();
            lblSupplier = new System.Windows.Forms.Label();
            lblCashier = new System.Windows.Forms.Label();
            btnAddToPurchase = new AccessibleAntdButton();
            txtQuantity = new AntdUI.Input();
            lblQuantity = new System.Windows.Forms.Label();
            lblStockInfo = new System.Windows.Forms.Label();
            MediComboCb = new MedicineSearchComboBox();
            txtBarcode = new AntdUI.Input();
            lblBarcode = new System.Windows.Forms.Label();
            lblProductSection = new System.Windows.Forms.Label();
            lblSidebarTitle = new System.Windows.Forms.Label();
            pnlPurchasesActions = new System.Windows.Forms.Panel();
            flowFooterButtons = new System.Windows.Forms.FlowLayoutPanel();
            btnPreviewPrint = new AccessibleAntdButton();
            btnPrintA4 = new AccessibleAntdButton();
            btnSaveOnly = new AccessibleAntdButton();
            btnClearPurchase = new AccessibleAntdButton();
            btnBack = new AccessibleAntdButton();
            pnlPurchasesFooter = new System.Windows.Forms.Panel();
            lblPurchasesFooterText = new System.Windows.Forms.Label();

            pnlPurchasesHeader.SuspendLayout();
            pnlPurchasesMain.SuspendLayout();
            pnlPurchaseHistory.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)PurchaseHistoryGV).BeginInit();
            pnlPurchaseCartHost.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)PurchasesGV).BeginInit();
            pnlPurchaseTotals.SuspendLayout();
            pnlPurchasesSidebar.SuspendLayout();
            pnlPurchasesActions.SuspendLayout();
            flowFooterButtons.SuspendLayout();
            pnlPurchasesFooter.SuspendLayout();
            SuspendLayout();
            // 
            // pnlPurchasesHeader
            // 
            pnlPurchasesHeader.BackColor = System.Drawing.Color.FromArgb(33, 105, 92);
            pnlPurchasesHeader.Controls.Add(lblTabHistory);
            pnlPurchasesHeader.Controls.Add(lblTabCart);
            pnlPurchasesHeader.Controls.Add(btnClosePurchases);
            pnlPurchasesHeader.Controls.Add(lblPurchasesSubtitle);
            pnlPurchasesHeader.Controls.Add(lblPurchasesTitle);
            pnlPurchasesHeader.Dock = System.Windows.Forms.DockStyle.Top;
            pnlPurchasesHeader.Location = new System.Drawing.Point(0, 0);
            pnlPurchasesHeader.Name = "pnlPurchasesHeader";
            pnlPurchasesHeader.Padding = new System.Windows.Forms.Padding(16, 8, 48, 8);
            pnlPurchasesHeader.Size = new System.Drawing.Size(1180, 72);
            pnlPurchasesHeader.TabIndex = 2;
            // 
            // lblTabHistory
            // 
            lblTabHistory.AutoSize = true;
            lblTabHistory.Cursor = System.Windows.Forms.Cursors.Hand;
            lblTabHistory.Font = AppFonts.Create(10.2f);
            lblTabHistory.ForeColor = System.Drawing.Color.FromArgb(200, 230, 220);
            lblTabHistory.Location = new System.Drawing.Point(720, 14);
            lblTabHistory.Name = "lblTabHistory";
            lblTabHistory.Padding = new System.Windows.Forms.Padding(12, 6, 12, 6);
            lblTabHistory.Size = new System.Drawing.Size(132, 35);
            lblTabHistory.TabIndex = 7;
            lblTabHistory.Text = "سجل المشتريات";
            lblTabHistory.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            lblTabHistory.Click += new System.EventHandler(lblTabHistory_Click);
            // 
            // lblTabCart
            // 
            lblTabCart.AutoSize = true;
            lblTabCart.Cursor = System.Windows.Forms.Cursors.Hand;
            lblTabCart.Font = AppFonts.Create(10.2f, System.Drawing.FontStyle.Bold);
            lblTabCart.ForeColor = System.Drawing.Color.White;
            lblTabCart.Location = new System.Drawing.Point(858, 14);
            lblTabCart.Name = "lblTabCart";
            lblTabCart.Padding = new System.Windows.Forms.Padding(12, 6, 12, 6);
            lblTabCart.Size = new System.Drawing.Size(137, 35);
            lblTabCart.TabIndex = 6;
            lblTabCart.Text = "الفاتورة الحالية";
            lblTabCart.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            lblTabCart.Click += new System.EventHandler(lblTabCart_Click);
            // 
            // btnClosePurchases
            // 
            btnClosePurchases.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            btnClosePurchases.AutoSize = true;
            btnClosePurchases.Cursor = System.Windows.Forms.Cursors.Hand;
            btnClosePurchases.Font = AppFonts.Create(18f, System.Drawing.FontStyle.Bold);
            btnClosePurchases.ForeColor = System.Drawing.Color.WhiteSmoke;
            btnClosePurchases.Location = new System.Drawing.Point(1132, 4);
            btnClosePurchases.Name = "btnClosePurchases";
            btnClosePurchases.Size = new System.Drawing.Size(39, 41);
            btnClosePurchases.TabIndex = 5;
            btnClosePurchases.Text = "×";
            btnClosePurchases.Click += new System.EventHandler(btnClosePurchases_Click);
            // 
            // lblPurchasesSubtitle
            // 
            lblPurchasesSubtitle.AutoSize = true;
            lblPurchasesSubtitle.Font = AppFonts.Create(10.2f);
            lblPurchasesSubtitle.ForeColor = System.Drawing.Color.FromArgb(220, 240, 235);
            lblPurchasesSubtitle.Location = new System.Drawing.Point(20, 40);
            lblPurchasesSubtitle.Name = "lblPurchasesSubtitle";
            lblPurchasesSubtitle.Size = new System.Drawing.Size(121, 23);
            lblPurchasesSubtitle.TabIndex = 4;
            lblPurchasesSubtitle.Text = "إدارة المشتريات";
            // 
            // lblPurchasesTitle
            // 
            lblPurchasesTitle.AutoSize = true;
            lblPurchasesTitle.Font = AppFonts.Create(15.75f, System.Drawing.FontStyle.Bold);
            lblPurchasesTitle.ForeColor = System.Drawing.Color.WhiteSmoke;
            lblPurchasesTitle.Location = new System.Drawing.Point(18, 6);
            lblPurchasesTitle.Name = "lblPurchasesTitle";
            lblPurchasesTitle.Size = new System.Drawing.Size(135, 37);
            lblPurchasesTitle.TabIndex = 3;
            lblPurchasesTitle.Text = "المشتريات";
            // 
            // pnlPurchasesMain
            // 
            pnlPurchasesMain.Controls.Add(pnlPurchaseHistory);
            pnlPurchasesMain.Controls.Add(pnlPurchaseCartHost);
            pnlPurchasesMain.Controls.Add(pnlPurchasesSidebar);
            pnlPurchasesMain.Dock = System.Windows.Forms.DockStyle.Fill;
            pnlPurchasesMain.Location = new System.Drawing.Point(0, 72);
            pnlPurchasesMain.Name = "pnlPurchasesMain";
            pnlPurchasesMain.Padding = new System.Windows.Forms.Padding(0, 8, 0, 0);
            pnlPurchasesMain.Size = new System.Drawing.Size(1180, 626);
            pnlPurchasesMain.TabIndex = 0;
            // 
            // pnlPurchaseHistory — full-canvas purchase history
            // 
            pnlPurchaseHistory.BackColor = System.Drawing.Color.White;
            pnlPurchaseHistory.Controls.Add(btnBackToPurchase);
            pnlPurchaseHistory.Controls.Add(lblHistoryTitle);
            pnlPurchaseHistory.Controls.Add(PurchaseHistoryGV);
            pnlPurchaseHistory.Controls.Add(lblHistorySubtitle);
            pnlPurchaseHistory.Dock = System.Windows.Forms.DockStyle.Fill;
            pnlPurchaseHistory.Location = new System.Drawing.Point(400, 8);
            pnlPurchaseHistory.Name = "pnlPurchaseHistory";
            pnlPurchaseHistory.Padding = new System.Windows.Forms.Padding(24, 16, 24, 16);
            pnlPurchaseHistory.Size = new System.Drawing.Size(780, 618);
            pnlPurchaseHistory.TabIndex = 51;
            pnlPurchaseHistory.Visible = false;
            // 
            // btnBackToPurchase
            // 
            btnBackToPurchase.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            btnBackToPurchase.BackColor = new System.Nullable<System.Drawing.Color>(System.Drawing.Color.FromArgb(33, 105, 92));
            btnBackToPurchase.Cursor = System.Windows.Forms.Cursors.Hand;
            btnBackToPurchase.Font = AppFonts.Create(10f, System.Drawing.FontStyle.Bold);
            btnBackToPurchase.ForeColor = new System.Nullable<System.Drawing.Color>(System.Drawing.Color.White);
            btnBackToPurchase.Location = new System.Drawing.Point(646, 20);
            btnBackToPurchase.Name = "btnBackToPurchase";
            btnBackToPurchase.MinimumSize = new System.Drawing.Size(104, 0);
            btnBackToPurchase.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnBackToPurchase.Size = new System.Drawing.Size(118, 36);
            btnBackToPurchase.TabIndex = 2;
            btnBackToPurchase.Text = "العودة";
            btnBackToPurchase.Click += new System.EventHandler(btnBackToPurchase_Click);
            // 
            // lblHistoryTitle
            // 
            lblHistoryTitle.AutoSize = true;
            lblHistoryTitle.Font = AppFonts.Create(14f, System.Drawing.FontStyle.Bold);
            lblHistoryTitle.ForeColor = System.Drawing.Color.FromArgb(33, 105, 92);
            lblHistoryTitle.Location = new System.Drawing.Point(24, 16);
            lblHistoryTitle.Name = "lblHistoryTitle";
            lblHistoryTitle.Size = new System.Drawing.Size(172, 32);
            lblHistoryTitle.TabIndex = 0;
            lblHistoryTitle.Text = "سجل المشتريات";
            // 
            // PurchaseHistoryGV
            // 
            PurchaseHistoryGV.AllowUserToAddRows = false;
            PurchaseHistoryGV.AllowUserToDeleteRows = false;
            PurchaseHistoryGV.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            PurchaseHistoryGV.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            PurchaseHistoryGV.BackgroundColor = System.Drawing.Color.FromArgb(245, 247, 246);
            PurchaseHistoryGV.BorderStyle = System.Windows.Forms.BorderStyle.None;
            PurchaseHistoryGV.ColumnHeadersHeight = 36;
            PurchaseHistoryGV.Location = new System.Drawing.Point(24, 80);
            PurchaseHistoryGV.MultiSelect = false;
            PurchaseHistoryGV.Name = "PurchaseHistoryGV";
            PurchaseHistoryGV.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            PurchaseHistoryGV.ReadOnly = true;
            PurchaseHistoryGV.RowHeadersVisible = false;
            PurchaseHistoryGV.RowHeadersWidth = 51;
            PurchaseHistoryGV.RowTemplate.Height = 30;
            PurchaseHistoryGV.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            PurchaseHistoryGV.Size = new System.Drawing.Size(732, 522);
            PurchaseHistoryGV.TabIndex = 3;
            PurchaseHistoryGV.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(PurchaseHistoryGV_CellDoubleClick);
            // 
            // lblHistorySubtitle
            // 
            lblHistorySubtitle.AutoSize = true;
            lblHistorySubtitle.Font = AppFonts.Create(9f);
            lblHistorySubtitle.ForeColor = System.Drawing.Color.Gray;
            lblHistorySubtitle.Location = new System.Drawing.Point(24, 52);
            lblHistorySubtitle.Name = "lblHistorySubtitle";
            lblHistorySubtitle.Size = new System.Drawing.Size(324, 20);
            lblHistorySubtitle.TabIndex = 1;
            lblHistorySubtitle.Text = "جميع فواتير المشتريات — انقر مرتين لعرض التفاصيل";
            // 
            // pnlPurchaseCartHost
            // 
            pnlPurchaseCartHost.Controls.Add(PurchasesGV);
            pnlPurchaseCartHost.Controls.Add(pnlPurchaseTotals);
            pnlPurchaseCartHost.Controls.Add(lblCartTitle);
            pnlPurchaseCartHost.Dock = System.Windows.Forms.DockStyle.Fill;
            pnlPurchaseCartHost.Location = new System.Drawing.Point(400, 8);
            pnlPurchaseCartHost.Name = "pnlPurchaseCartHost";
            pnlPurchaseCartHost.Padding = new System.Windows.Forms.Padding(12, 0, 12, 8);
            pnlPurchaseCartHost.Size = new System.Drawing.Size(780, 618);
            pnlPurchaseCartHost.TabIndex = 1;
            // 
            // PurchasesGV
            // 
            purchaseItemsAlternatingStyle.BackColor = System.Drawing.Color.White;
            PurchasesGV.AlternatingRowsDefaultCellStyle = purchaseItemsAlternatingStyle;
            purchaseItemsHeaderStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            purchaseItemsHeaderStyle.BackColor = System.Drawing.Color.FromArgb(33, 105, 92);
            purchaseItemsHeaderStyle.Font = AppFonts.Create(9f);
            purchaseItemsHeaderStyle.ForeColor = System.Drawing.Color.White;
            purchaseItemsHeaderStyle.SelectionBackColor = System.Drawing.Color.FromArgb(56, 142, 125);
            purchaseItemsHeaderStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            purchaseItemsHeaderStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            PurchasesGV.ColumnHeadersDefaultCellStyle = purchaseItemsHeaderStyle;
            PurchasesGV.ColumnHeadersHeight = 32;
            purchaseItemsCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            purchaseItemsCellStyle.BackColor = System.Drawing.Color.White;
            purchaseItemsCellStyle.Font = AppFonts.Create(10.2f);
            purchaseItemsCellStyle.ForeColor = System.Drawing.Color.Black;
            purchaseItemsCellStyle.SelectionBackColor = System.Drawing.Color.FromArgb(212, 235, 224);
            purchaseItemsCellStyle.SelectionForeColor = System.Drawing.Color.FromArgb(44, 62, 58);
            purchaseItemsCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            PurchasesGV.DefaultCellStyle = purchaseItemsCellStyle;
            PurchasesGV.Dock = System.Windows.Forms.DockStyle.Fill;
            PurchasesGV.GridColor = System.Drawing.Color.FromArgb(197, 217, 208);
            PurchasesGV.Location = new System.Drawing.Point(12, 40);
            PurchasesGV.Name = "PurchasesGV";
            PurchasesGV.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            PurchasesGV.RowHeadersVisible = false;
            PurchasesGV.RowHeadersWidth = 51;
            PurchasesGV.RowTemplate.Height = 28;
            PurchasesGV.Size = new System.Drawing.Size(756, 316);
            PurchasesGV.TabIndex = 47;
            PurchasesGV.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(PurchasesGV_CellContentClick);
            // 
            // pnlPurchaseTotals
            // 
            pnlPurchaseTotals.BackColor = System.Drawing.Color.Yellow;
            pnlPurchaseTotals.Controls.Add(lblPurchaseTiming);
            pnlPurchaseTotals.Controls.Add(lblPurchaseSupplier);
            pnlPurchaseTotals.Controls.Add(lblPurchaseEmployee);
            pnlPurchaseTotals.Controls.Add(PriceADLabel);
            pnlPurchaseTotals.Controls.Add(PriceBDLabel);
            pnlPurchaseTotals.Dock = System.Windows.Forms.DockStyle.Bottom;
            pnlPurchaseTotals.Location = new System.Drawing.Point(12, 356);
            pnlPurchaseTotals.Name = "pnlPurchaseTotals";
            pnlPurchaseTotals.Padding = new System.Windows.Forms.Padding(12, 10, 12, 8);
            pnlPurchaseTotals.Size = new System.Drawing.Size(756, 234);
            pnlPurchaseTotals.TabIndex = 48;
            // 
            // lblPurchaseTiming
            // 
            lblPurchaseTiming.AutoSize = true;
            lblPurchaseTiming.Font = AppFonts.Create(9f);
            lblPurchaseTiming.Location = new System.Drawing.Point(16, 178);
            lblPurchaseTiming.Name = "lblPurchaseTiming";
            lblPurchaseTiming.Size = new System.Drawing.Size(58, 20);
            lblPurchaseTiming.TabIndex = 65;
            lblPurchaseTiming.Text = "التوقيت";
            // 
            // lblPurchaseSupplier
            // 
            lblPurchaseSupplier.AutoSize = true;
            lblPurchaseSupplier.Font = AppFonts.Create(9f);
            lblPurchaseSupplier.Location = new System.Drawing.Point(16, 148);
            lblPurchaseSupplier.Name = "lblPurchaseSupplier";
            lblPurchaseSupplier.Size = new System.Drawing.Size(51, 20);
            lblPurchaseSupplier.TabIndex = 63;
            lblPurchaseSupplier.Text = "المورد:";
            // 
            // lblPurchaseEmployee
            // 
            lblPurchaseEmployee.AutoSize = true;
            lblPurchaseEmployee.Font = AppFonts.Create(9f);
            lblPurchaseEmployee.Location = new System.Drawing.Point(16, 118);
            lblPurchaseEmployee.Name = "lblPurchaseEmployee";
            lblPurchaseEmployee.Size = new System.Drawing.Size(66, 20);
            lblPurchaseEmployee.TabIndex = 62;
            lblPurchaseEmployee.Text = "الموظف:";
            // 
            // PriceADLabel
            // 
            PriceADLabel.AutoSize = true;
            PriceADLabel.Font = AppFonts.Create(13.8f, System.Drawing.FontStyle.Bold);
            PriceADLabel.ForeColor = System.Drawing.Color.FromArgb(33, 105, 92);
            PriceADLabel.Location = new System.Drawing.Point(14, 56);
            PriceADLabel.Name = "PriceADLabel";
            PriceADLabel.Size = new System.Drawing.Size(148, 31);
            PriceADLabel.TabIndex = 68;
            PriceADLabel.Text = "الصافي: 0 ج.م";
            // 
            // PriceBDLabel
            // 
            PriceBDLabel.AutoSize = true;
            PriceBDLabel.Font = AppFonts.Create(11f, System.Drawing.FontStyle.Bold);
            PriceBDLabel.Location = new System.Drawing.Point(14, 14);
            PriceBDLabel.Name = "PriceBDLabel";
            PriceBDLabel.Size = new System.Drawing.Size(127, 25);
            PriceBDLabel.TabIndex = 48;
            PriceBDLabel.Text = "الإجمالي: 0 ج.م";
            // 
            // lblCartTitle
            // 
            lblCartTitle.Dock = System.Windows.Forms.DockStyle.Top;
            lblCartTitle.Font = AppFonts.Create(11f, System.Drawing.FontStyle.Bold);
            lblCartTitle.ForeColor = System.Drawing.Color.FromArgb(44, 62, 58);
            lblCartTitle.Location = new System.Drawing.Point(12, 0);
            lblCartTitle.Name = "lblCartTitle";
            lblCartTitle.Padding = new System.Windows.Forms.Padding(0, 4, 0, 8);
            lblCartTitle.Size = new System.Drawing.Size(756, 40);
            lblCartTitle.TabIndex = 49;
            lblCartTitle.Text = "بنود المشتريات — استخدم زر إزالة لحذف الصنف";
            lblCartTitle.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // pnlPurchasesSidebar
            // 
            pnlPurchasesSidebar.AutoScroll = true;
            pnlPurchasesSidebar.BackColor = System.Drawing.Color.White;
            pnlPurchasesSidebar.Controls.Add(btnConfirmPurchase);
            pnlPurchasesSidebar.Controls.Add(txtPurchaseNotesInput);
            pnlPurchasesSidebar.Controls.Add(cmbSupplier);
            pnlPurchasesSidebar.Controls.Add(SelectEmployee);
            pnlPurchasesSidebar.Controls.Add(lblNotes);
            pnlPurchasesSidebar.Controls.Add(lblSupplier);
            pnlPurchasesSidebar.Controls.Add(lblCashier);
            pnlPurchasesSidebar.Controls.Add(btnAddToPurchase);
            pnlPurchasesSidebar.Controls.Add(txtQuantity);
            pnlPurchasesSidebar.Controls.Add(lblQuantity);
            pnlPurchasesSidebar.Controls.Add(dtpExpDate);
            pnlPurchasesSidebar.Controls.Add(dtpProdDate);
            pnlPurchasesSidebar.Controls.Add(lblExpDate);
            pnlPurchasesSidebar.Controls.Add(lblProdDate);
            pnlPurchasesSidebar.Controls.Add(lblStockInfo);
            pnlPurchasesSidebar.Controls.Add(MediComboCb);
            pnlPurchasesSidebar.Controls.Add(txtBarcode);
            pnlPurchasesSidebar.Controls.Add(lblBarcode);
            pnlPurchasesSidebar.Controls.Add(lblProductSection);
            pnlPurchasesSidebar.Controls.Add(lblSidebarTitle);
            pnlPurchasesSidebar.Dock = System.Windows.Forms.DockStyle.Left;
            pnlPurchasesSidebar.Location = new System.Drawing.Point(0, 8);
            pnlPurchasesSidebar.Name = "pnlPurchasesSidebar";
            pnlPurchasesSidebar.Padding = new System.Windows.Forms.Padding(16, 12, 16, 16);
            pnlPurchasesSidebar.Size = new System.Drawing.Size(400, 618);
            pnlPurchasesSidebar.TabIndex = 0;
            // 
            // btnConfirmPurchase
            // 
            btnConfirmPurchase.Font = AppFonts.Create(10f);
            btnConfirmPurchase.Location = new System.Drawing.Point(19, 570);
            btnConfirmPurchase.Name = "btnConfirmPurchase";
            btnConfirmPurchase.MinimumSize = new System.Drawing.Size(104, 0);
            btnConfirmPurchase.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnConfirmPurchase.Size = new System.Drawing.Size(350, 40);
            btnConfirmPurchase.TabIndex = 66;
            btnConfirmPurchase.Text = "اعتماد بيانات المشتريات";

            btnConfirmPurchase.Click += new System.EventHandler(btnConfirmPurchase_Click);
            // 
            // txtPurchaseNotesInput
            // 
            txtPurchaseNotesInput.Font = AppFonts.Create(9f);
            txtPurchaseNotesInput.Location = new System.Drawing.Point(19, 530);
            txtPurchaseNotesInput.Multiline = true;
            txtPurchaseNotesInput.Name = "txtPurchaseNotesInput";
            txtPurchaseNotesInput.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            txtPurchaseNotesInput.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            txtPurchaseNotesInput.WordWrap = true;
            txtPurchaseNotesInput.Size = new System.Drawing.Size(350, 30);
            txtPurchaseNotesInput.TabIndex = 57;
            // 
            // cmbSupplier
            // 
            cmbSupplier.Font = AppFonts.Create(9f);
            cmbSupplier.List = false;
            cmbSupplier.AccessibleRole = System.Windows.Forms.AccessibleRole.ComboBox;
            cmbSupplier.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            cmbSupplier.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            cmbSupplier.Location = new System.Drawing.Point(19, 88);
            cmbSupplier.Name = "cmbSupplier";
            cmbSupplier.Size = new System.Drawing.Size(350, 28);
            cmbSupplier.TabIndex = 59;
            cmbSupplier.SelectedIndexChanged += new AntdUI.IntEventHandler(SupplierSelectionChanged);
            // 
            // SelectEmployee
            // 
            SelectEmployee.Font = AppFonts.Create(10.2f, System.Drawing.FontStyle.Bold);
            SelectEmployee.Location = new System.Drawing.Point(19, 464);
            SelectEmployee.Name = "SelectEmployee";
            SelectEmployee.Size = new System.Drawing.Size(350, 31);
            SelectEmployee.TabIndex = 49;
            SelectEmployee.List = true;
            SelectEmployee.SelectedIndexChanged += new AntdUI.IntEventHandler((sender, index) => SelectEmployee_SelectedIndexChanged(sender, System.EventArgs.Empty));
            // 
            // lblNotes
            // 
            lblNotes.AutoSize = true;
            lblNotes.Font = AppFonts.Create(9.5f);
            lblNotes.ForeColor = System.Drawing.Color.FromArgb(44, 62, 58);
            lblNotes.Location = new System.Drawing.Point(19, 506);
            lblNotes.Name = "lblNotes";
            lblNotes.Size = new System.Drawing.Size(69, 21);
            lblNotes.TabIndex = 56;
            lblNotes.Text = "ملاحظات";
            // 
            // lblSupplier
            // 
            lblSupplier.AutoSize = true;
            lblSupplier.Font = AppFonts.Create(9.5f);
            lblSupplier.ForeColor = System.Drawing.Color.FromArgb(44, 62, 58);
            lblSupplier.Location = new System.Drawing.Point(19, 62);
            lblSupplier.Name = "lblSupplier";
            lblSupplier.Size = new System.Drawing.Size(50, 21);
            lblSupplier.TabIndex = 54;
            lblSupplier.Text = "المورد";
            // 
            // lblCashier
            // 
            lblCashier.AutoSize = true;
            lblCashier.Font = AppFonts.Create(9.5f);
            lblCashier.ForeColor = System.Drawing.Color.FromArgb(44, 62, 58);
            lblCashier.Location = new System.Drawing.Point(19, 438);
            lblCashier.Name = "lblCashier";
            lblCashier.Size = new System.Drawing.Size(65, 21);
            lblCashier.TabIndex = 50;
            lblCashier.Text = "الموظف";
            // 
            // btnAddToPurchase
            // 
            btnAddToPurchase.Font = AppFonts.Create(9.5f);
            btnAddToPurchase.Location = new System.Drawing.Point(254, 320);
            btnAddToPurchase.Name = "btnAddToPurchase";
            btnAddToPurchase.MinimumSize = new System.Drawing.Size(104, 0);
            btnAddToPurchase.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnAddToPurchase.Size = new System.Drawing.Size(118, 36);
            btnAddToPurchase.TabIndex = 33;
            btnAddToPurchase.Text = "إضافة للقائمة";

            btnAddToPurchase.Click += new System.EventHandler(btnAddToPurchase_Click);
            // 
            // lblProdDate / dtpProdDate / lblExpDate / dtpExpDate
            // 
            lblProdDate = new System.Windows.Forms.Label();
            lblProdDate.AutoSize = true;
            lblProdDate.Font = AppFonts.Create(9.5f);
            lblProdDate.ForeColor = System.Drawing.Color.FromArgb(44, 62, 58);
            lblProdDate.Location = new System.Drawing.Point(19, 370);
            lblProdDate.Name = "lblProdDate";
            lblProdDate.Size = new System.Drawing.Size(104, 21);
            lblProdDate.TabIndex = 67;
            lblProdDate.Text = "تاريخ الإنتاج";

            dtpProdDate = DesktopComponents.DatePicker("dtpProdDate", "تاريخ الإنتاج", System.DateTime.Today);
            dtpProdDate.Location = new System.Drawing.Point(19, 394);
            dtpProdDate.Name = "dtpProdDate";
            dtpProdDate.Size = new System.Drawing.Size(160, 32);
            dtpProdDate.TabIndex = 68;

            lblExpDate = new System.Windows.Forms.Label();
            lblExpDate.AutoSize = true;
            lblExpDate.Font = AppFonts.Create(9.5f);
            lblExpDate.ForeColor = System.Drawing.Color.FromArgb(44, 62, 58);
            lblExpDate.Location = new System.Drawing.Point(209, 370);
            lblExpDate.Name = "lblExpDate";
            lblExpDate.Size = new System.Drawing.Size(110, 21);
            lblExpDate.TabIndex = 69;
            lblExpDate.Text = "تاريخ الانتهاء";

            dtpExpDate = DesktopComponents.DatePicker("dtpExpDate", "تاريخ الانتهاء", System.DateTime.Today.AddYears(1));
            dtpExpDate.Location = new System.Drawing.Point(209, 394);
            dtpExpDate.Name = "dtpExpDate";
            dtpExpDate.Size = new System.Drawing.Size(160, 32);
            dtpExpDate.TabIndex = 70;

            pnlPurchasesSidebar.Controls.Add(dtpExpDate);
            pnlPurchasesSidebar.Controls.Add(dtpProdDate);
            pnlPurchasesSidebar.Controls.Add(lblExpDate);
            pnlPurchasesSidebar.Controls.Add(lblProdDate);
            // 
            // txtQuantity
            // 
            txtQuantity.Font = AppFonts.Create(10f);
            txtQuantity.Location = new System.Drawing.Point(19, 324);
            txtQuantity.Name = "txtQuantity";
            txtQuantity.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            txtQuantity.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            txtQuantity.Size = new System.Drawing.Size(220, 30);
            txtQuantity.TabIndex = 32;
            txtQuantity.TextChanged += new System.EventHandler(txtQuantity_TextChanged);
            // 
            // lblQuantity
            // 
            lblQuantity.AutoSize = true;
            lblQuantity.Font = AppFonts.Create(9.5f);
            lblQuantity.ForeColor = System.Drawing.Color.FromArgb(44, 62, 58);
            lblQuantity.Location = new System.Drawing.Point(19, 298);
            lblQuantity.Name = "lblQuantity";
            lblQuantity.Size = new System.Drawing.Size(49, 21);
            lblQuantity.TabIndex = 31;
            lblQuantity.Text = "الكمية";
            // 
            // lblStockInfo
            // 
            lblStockInfo.Font = AppFonts.Create(9f);
            lblStockInfo.ForeColor = System.Drawing.Color.FromArgb(106, 125, 120);
            lblStockInfo.Location = new System.Drawing.Point(19, 258);
            lblStockInfo.Name = "lblStockInfo";
            lblStockInfo.Size = new System.Drawing.Size(350, 32);
            lblStockInfo.TabIndex = 40;
            lblStockInfo.Text = "المخزون الحالي —";
            // 
            // MediComboCb
            // 
            MediComboCb.Font = AppFonts.Create(10.2f);
            MediComboCb.Location = new System.Drawing.Point(19, 222);
            MediComboCb.Name = "MediComboCb";
            MediComboCb.Size = new System.Drawing.Size(350, 31);
            MediComboCb.TabIndex = 39;
            MediComboCb.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            MediComboCb.SelectedIndexChanged += new System.EventHandler(MediComboCb_SelectedIndexChanged);
            // 
            // txtBarcode
            // 
            txtBarcode.Font = AppFonts.Create(10f);
            txtBarcode.Location = new System.Drawing.Point(19, 150);
            txtBarcode.Name = "txtBarcode";
            txtBarcode.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            txtBarcode.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            txtBarcode.Size = new System.Drawing.Size(350, 30);
            txtBarcode.TabIndex = 80;
            txtBarcode.KeyDown += new System.Windows.Forms.KeyEventHandler(txtBarcode_KeyDown);
            // 
            // lblBarcode
            // 
            lblBarcode.AutoSize = true;
            lblBarcode.Font = AppFonts.Create(9.5f);
            lblBarcode.ForeColor = System.Drawing.Color.FromArgb(44, 62, 58);
            lblBarcode.Location = new System.Drawing.Point(19, 124);
            lblBarcode.Name = "lblBarcode";
            lblBarcode.Size = new System.Drawing.Size(65, 21);
            lblBarcode.TabIndex = 81;
            lblBarcode.Text = "الباركود";
            // 
            // lblProductSection
            // 
            lblProductSection.AutoSize = true;
            lblProductSection.Font = AppFonts.Create(9.5f, System.Drawing.FontStyle.Bold);
            lblProductSection.ForeColor = System.Drawing.Color.FromArgb(33, 105, 92);
            lblProductSection.Location = new System.Drawing.Point(19, 196);
            lblProductSection.Name = "lblProductSection";
            lblProductSection.Size = new System.Drawing.Size(94, 21);
            lblProductSection.TabIndex = 1;
            lblProductSection.Text = "اختيار الصنف";
            // 
            // lblSidebarTitle
            // 
            lblSidebarTitle.AutoSize = true;
            lblSidebarTitle.Font = AppFonts.Create(10.8f, System.Drawing.FontStyle.Bold);
            lblSidebarTitle.ForeColor = System.Drawing.Color.FromArgb(44, 62, 58);
            lblSidebarTitle.Location = new System.Drawing.Point(19, 12);
            lblSidebarTitle.Name = "lblSidebarTitle";
            lblSidebarTitle.Size = new System.Drawing.Size(122, 25);
            lblSidebarTitle.TabIndex = 0;
            lblSidebarTitle.Text = "الإدخال السريع";
            // 
            // pnlPurchasesActions
            // 
            pnlPurchasesActions.Controls.Add(flowFooterButtons);
            pnlPurchasesActions.Dock = System.Windows.Forms.DockStyle.Bottom;
            pnlPurchasesActions.Location = new System.Drawing.Point(0, 698);
            pnlPurchasesActions.Name = "pnlPurchasesActions";
            pnlPurchasesActions.Padding = new System.Windows.Forms.Padding(12, 8, 12, 8);
            pnlPurchasesActions.Size = new System.Drawing.Size(1180, 64);
            pnlPurchasesActions.TabIndex = 1;
            // 
            // flowFooterButtons
            // 
            flowFooterButtons.BackColor = System.Drawing.Color.Transparent;
            flowFooterButtons.Controls.Add(btnSaveOnly);
            flowFooterButtons.Controls.Add(btnPreviewPrint);
            flowFooterButtons.Controls.Add(btnPrintA4);
            flowFooterButtons.Controls.Add(btnClearPurchase);
            flowFooterButtons.Controls.Add(btnBack);
            flowFooterButtons.Dock = System.Windows.Forms.DockStyle.Fill;
            flowFooterButtons.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flowFooterButtons.Location = new System.Drawing.Point(12, 8);
            flowFooterButtons.Name = "flowFooterButtons";
            flowFooterButtons.Padding = new System.Windows.Forms.Padding(0, 4, 0, 4);
            flowFooterButtons.Size = new System.Drawing.Size(1156, 48);
            flowFooterButtons.TabIndex = 0;
            flowFooterButtons.WrapContents = false;
            // 
            // btnPreviewPrint
            // 
            btnPreviewPrint.Font = AppFonts.Create(10.2f, System.Drawing.FontStyle.Bold);
            btnPreviewPrint.Location = new System.Drawing.Point(993, 4);
            btnPreviewPrint.Margin = new System.Windows.Forms.Padding(10, 0, 10, 0);
            btnPreviewPrint.Name = "btnPreviewPrint";
            btnPreviewPrint.MinimumSize = new System.Drawing.Size(104, 0);
            btnPreviewPrint.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnPreviewPrint.Size = new System.Drawing.Size(160, 42);
            btnPreviewPrint.TabIndex = 35;
            btnPreviewPrint.Text = "طباعة كاشير";
            btnPreviewPrint.Click += new System.EventHandler(btnSaveAndPrint_Click);
            // 
            // btnPrintA4
            // 
            btnPrintA4.Font = AppFonts.Create(10.2f, System.Drawing.FontStyle.Bold);
            btnPrintA4.Location = new System.Drawing.Point(822, 4);
            btnPrintA4.Margin = new System.Windows.Forms.Padding(10, 0, 10, 0);
            btnPrintA4.Name = "btnPrintA4";
            btnPrintA4.MinimumSize = new System.Drawing.Size(104, 0);
            btnPrintA4.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnPrintA4.Size = new System.Drawing.Size(160, 42);
            btnPrintA4.TabIndex = 75;
            btnPrintA4.Text = "طباعة A4";

            btnPrintA4.Click += new System.EventHandler(btnSaveAndPrintA4_Click);
            // 
            // btnSaveOnly
            // 
            btnSaveOnly.Font = AppFonts.Create(10f);
            btnSaveOnly.Location = new System.Drawing.Point(1164, 4);
            btnSaveOnly.Margin = new System.Windows.Forms.Padding(10, 0, 10, 0);
            btnSaveOnly.Name = "btnSaveOnly";
            btnSaveOnly.MinimumSize = new System.Drawing.Size(104, 0);
            btnSaveOnly.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnSaveOnly.Size = new System.Drawing.Size(160, 42);
            btnSaveOnly.TabIndex = 74;
            btnSaveOnly.Text = "حفظ فقط";
            btnSaveOnly.Click += new System.EventHandler(btnSaveOnly_Click);
            // 
            // btnClearPurchase
            // 
            btnClearPurchase.Font = AppFonts.Create(10f);
            btnClearPurchase.Location = new System.Drawing.Point(822, 4);
            btnClearPurchase.Margin = new System.Windows.Forms.Padding(10, 0, 10, 0);
            btnClearPurchase.Name = "btnClearPurchase";
            btnClearPurchase.MinimumSize = new System.Drawing.Size(104, 0);
            btnClearPurchase.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnClearPurchase.Size = new System.Drawing.Size(160, 42);
            btnClearPurchase.TabIndex = 73;
            btnClearPurchase.Text = "مسح القائمة";
            btnClearPurchase.Click += new System.EventHandler(btnClearPurchase_Click);
            // 
            // btnBack
            // 
            btnBack.Font = AppFonts.Create(10f);
            btnBack.Location = new System.Drawing.Point(651, 4);
            btnBack.Margin = new System.Windows.Forms.Padding(10, 0, 10, 0);
            btnBack.Name = "btnBack";
            btnBack.MinimumSize = new System.Drawing.Size(104, 0);
            btnBack.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            btnBack.Size = new System.Drawing.Size(160, 42);
            btnBack.TabIndex = 34;
            btnBack.Text = "رجوع";
            btnBack.Click += new System.EventHandler(btnBack_Click);
            // 
            // pnlPurchasesFooter
            // 
            pnlPurchasesFooter.BackColor = System.Drawing.Color.FromArgb(33, 105, 92);
            pnlPurchasesFooter.Controls.Add(lblPurchasesFooterText);
            pnlPurchasesFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            pnlPurchasesFooter.Location = new System.Drawing.Point(0, 762);
            pnlPurchasesFooter.Name = "pnlPurchasesFooter";
            pnlPurchasesFooter.Size = new System.Drawing.Size(1180, 26);
            pnlPurchasesFooter.TabIndex = 36;
            // 
            // lblPurchasesFooterText
            // 
            lblPurchasesFooterText.AutoSize = true;
            lblPurchasesFooterText.Font = AppFonts.Create(9f);
            lblPurchasesFooterText.ForeColor = System.Drawing.Color.WhiteSmoke;
            lblPurchasesFooterText.Location = new System.Drawing.Point(16, 4);
            lblPurchasesFooterText.Name = "lblPurchasesFooterText";
            lblPurchasesFooterText.Size = new System.Drawing.Size(0, 20);
            lblPurchasesFooterText.TabIndex = 6;
            // 
            // Purchases
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1180, 788);
            Controls.Add(pnlPurchasesMain);
            Controls.Add(pnlPurchasesActions);
            Controls.Add(pnlPurchasesFooter);
            Controls.Add(pnlPurchasesHeader);
            MinimumSize = new System.Drawing.Size(960, 640);
            Name = "Purchases";
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;

            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "المشتريات";
            WindowState = System.Windows.Forms.FormWindowState.Normal;
            FormClosing += new System.Windows.Forms.FormClosingEventHandler(Purchases_FormClosing);
            Load += new System.EventHandler(Purchases_Load);

            // ResumeLayout order
            pnlPurchasesHeader.ResumeLayout(false);
            pnlPurchasesHeader.PerformLayout();
            pnlPurchasesMain.ResumeLayout(false);
            pnlPurchaseHistory.ResumeLayout(false);
            pnlPurchaseHistory.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)PurchaseHistoryGV).EndInit();
            pnlPurchaseCartHost.ResumeLayout(false);
            pnlPurchaseCartHost.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)PurchasesGV).EndInit();
            pnlPurchaseTotals.ResumeLayout(false);
            pnlPurchaseTotals.PerformLayout();
            pnlPurchasesSidebar.ResumeLayout(false);
            pnlPurchasesSidebar.PerformLayout();
            pnlPurchasesActions.ResumeLayout(false);
            flowFooterButtons.ResumeLayout(false);
            pnlPurchasesFooter.ResumeLayout(false);
            pnlPurchasesFooter.PerformLayout();
            ResumeLayout(false);
        }
    }
}
