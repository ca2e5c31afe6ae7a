// Purchases: the full constructor, which builds the screen and connects the handlers kept in
// PurchasesForm.cs and the other parts of the class.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PharmacyManagement.Application;

namespace telvitia
{
    public partial class Purchases : Form, ICommerceShortcutHints
    {
        internal Purchases(bool previewMode, bool presentationLeftToRight,
            Func<IReadOnlyList<PurchaseHistoryRecord>> purchaseHistoryLoader = null,
            IPurchaseInvoiceCancellationOperation purchaseCancellationOperation = null)
        {
            this.previewMode = previewMode;
            this.presentationLeftToRight = presentationLeftToRight;
            // The loader is read only when the history opens, so a preview never reaches the
            // workspace service unless it shows its history.
            this.purchaseHistoryLoader = purchaseHistoryLoader ?? (() => ApplicationServices.PurchaseWorkspace.GetHistory());
            this.purchaseCancellationOperation = purchaseCancellationOperation
                ?? (previewMode ? null : ApplicationServices.PurchaseInvoiceCancellations);
            shortcutProfile = LoadShortcutProfile();

            InitializeComponent();
            // The unit picker always exists; CommerceWorkspaceTheme places it in the sidebar.
            medicineUnitPicker = new MedicineUnitPicker("purchaseMedicineUnit", presentationLeftToRight);
            ConfigureAntdPurchaseInputs();
            ConfigureUnifiedMedicineSearch();
            AddSavePdfButton();
            AddPurchaseHistoryPreviewButton();
            AddPurchaseHistoryCancelButton();

            PurchasesGV.ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable;
            PurchasesGV.KeyDown += CartGridKeyDown;
            PurchasesGV.Resize += OnPurchaseGridResized;
            PurchasesGV.VisibleChanged += OnPurchaseGridShown;
            PurchasesGV.RowsAdded += OnPurchaseRowsAdded;
            PurchasesGV.RowsRemoved += OnPurchaseRowsRemoved;
            PurchasesGV.RowsRemoved += PruneRemovedCartUnits;
            PurchaseHistoryGV.SelectionChanged += RefreshPurchaseHistoryActions;
            // Each input cancels the reads that depend on it: the barcode its own read, typing in
            // the item box the selection and quantity reads, and the supplier the names read.
            // TextUpdate is raised only by typing, so a queued direction change of the item box
            // leaves a barcode read running.
            txtBarcode.TextChanged += OnBarcodeInputChanged;
            MediComboCb.TextUpdate += OnSelectionInputChanged;
            cmbSupplier.TextChanged += OnNamesInputChanged;
            lblProductSection.Click += OpenQuickSearch;
            // A close that went ahead, or disposal without a close, stops the reads and releases
            // recovery.
            FormClosed += OnPurchaseFormClosing;
            Disposed += OnPurchaseFormClosing;
            SalesShortcutProfileStore.Changed += OnShortcutProfileChanged;
            Disposed += OnShortcutHintsDisposed;

            UiTheme.Apply(this);
            CommerceWorkspaceTheme.ApplyPurchases(this);
            ApplyPurchaseValueCaptions();
            ApplyPresentation();

            // Preview never loads real data, so the load handler is removed before the form can
            // show; the sample purchase is marked saved so no edit path runs on it.
            if (previewMode)
            {
                Load -= Purchases_Load;
                PopulatePreviewData();
                // The sample supplier and medicine lists stand in for the startup lookups.
                startupLookupsReady = true;
            }
        }

        private SalesShortcutProfile LoadShortcutProfile()
        {
            if (previewMode || !SessionContext.IsAuthenticated) return SalesShortcutProfile.Defaults;
            try
            {
                return new SalesShortcutProfileStore(SalesShortcutProfileStore.DefaultDirectory)
                    .Load(SessionContext.CurrentUser) ?? SalesShortcutProfile.Defaults;
            }
            catch (Exception ex)
            {
                AppDiagnostics.Log("PurchasesShortcutSettingsLoad", ex);
                return SalesShortcutProfile.Defaults;
            }
        }
    }
}
