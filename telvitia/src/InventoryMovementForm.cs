/*
 * Builds the single-medicine movement screen: a medicine list, a date range that defaults to the
 * last month, and refresh, print and export buttons, with reads done by the class's operations
 * part. The loadData flag separates the live screen from a preview that never reads. On the live
 * screen, a user session change drops the session and the list, so the next refresh reloads both.
 */
using PharmacyManagement.Domain;

namespace telvitia
{
    internal sealed partial class InventoryMovementForm : InventoryDataForm
    {
        /// <summary>
        /// The public constructor always builds the live screen that reads data.
        /// </summary>
        public InventoryMovementForm()
            : this(true)
        {
        }

        private readonly System.Windows.Forms.ComboBox medicine = new() { Name = "inventoryMovementMedicine", DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList };
        private readonly AntdUI.DatePicker fromDate = DesktopComponents.DatePicker("inventoryMovementFromDate", "من تاريخ", System.DateTime.Today.AddMonths(-1));
        private readonly AntdUI.DatePicker toDate = DesktopComponents.DatePicker("inventoryMovementToDate", "إلى تاريخ", System.DateTime.Today);

        internal InventoryMovementForm(bool loadData)
            : base("حركة صنف محددة", loadData)
        {
            this.loadData = loadData;
            InitializeComponent();
            // Starts with print and export disabled; those buttons exist only after
            // InitializeComponent, so this call comes second.
            SetMovementOutputReady(false);
            UiSessionSubscription.Attach(this, () =>
            {
                if (!loadData) return;
                CancelMovementRead();
                movementSession = null;
                movementLookupReady = false;
                // Clearing the list fires SelectedIndexChanged; the flag stops that from
                // invalidating the results.
                bindingMovementMedicine = true;
                try
                {
                    medicine.DataSource = null;
                    medicine.Items.Clear();
                    medicine.SelectedIndex = -1;
                }
                finally { bindingMovementMedicine = false; }
                ClearMovementResults();
                // Filters stay enabled so the user can press refresh, which reloads the list
                // because movementLookupReady is now false.
                EnableMovementFilters(true);
                UiTheme.SetStatus(StatusLabel, Present("تغيرت جلسة المستخدم. أعد تحميل القائمة."), false);
            });
            ApplyPresentation(UiDirection.IsLeftToRight);
        }

        internal void ApplyPresentation(bool useLeftToRight)
        {
            ApplyInventoryPresentation(useLeftToRight);
            medicine.AccessibleName = Present("الصنف");
            medicine.RightToLeft = useLeftToRight ? System.Windows.Forms.RightToLeft.No : System.Windows.Forms.RightToLeft.Yes;
            if (medicineFrame != null) DesktopComponents.StyleNativeSelectFrame(medicineFrame, medicine, useLeftToRight);
            fromDate.AccessibleName = Present("من تاريخ");
            toDate.AccessibleName = Present("إلى تاريخ");
            SetEmptyGridHint(Present("اختر الصنف والفترة، ثم اضغط تحديث لعرض حركات المخزون."));
        }

        private string SelectedMedicine()
        {
            return InventoryMedicineSelection.SelectedName(medicine);
        }

        private async void RefreshData()
        {
            await RefreshMovementAsync();
        }

        /// <summary>
        /// Example of the summary formatting: a column summing to 1234.5 shows as 1,234.5 and one
        /// summing to 2.0 shows as 2 under an invariant culture, while the row count uses N0. Print
        /// and export are enabled only when at least one row came back.
        /// </summary>
        internal void PresentMovementTable(
            System.Data.DataTable table,
            System.Action? validateContext = null)
        {
            SetEmptyGridHint(Present("لا توجد حركات مخزون للصنف والفترة المحددين."));
            BindGrid(table, validateContext);
            SetSummary(
                Metric("عدد الحركات", table.Rows.Count.ToString("N0")),
                Metric("إجمالي الوارد", SumDecimal(table, "الوارد").ToString("#,##0.###")),
                Metric("إجمالي الصادر", SumDecimal(table, "الصادر").ToString("#,##0.###")),
                Metric("صافي الحركة", SumDecimal(table, "صافي الحركة").ToString("#,##0.###")));
            SetLoadedStatus(table, "تم تحميل حركة الصنف.");
            SetMovementOutputReady(table.Rows.Count > 0);
        }

        /// <summary>
        /// Every medicine or date change invalidates the shown result, closing the form cancels any
        /// read, and the Load handler fetches the list only on the live screen. The print and
        /// export handlers also check movementResultReady before acting.
        /// </summary>
        private void InitializeComponent()
        {
            fromDate.MinDate = new System.DateTime(1753, 1, 1);
            toDate.MinDate = new System.DateTime(1753, 1, 1);
            fromDate.MaxDate = new System.DateTime(9998, 12, 31);
            toDate.MaxDate = new System.DateTime(9998, 12, 31);
            medicineFrame = DesktopComponents.NativeSelectFrame(
                medicine,
                "inventoryMovementMedicineFrame",
                Present("الصنف"),
                true,
                false);
            AddFilter("الصنف", medicineFrame, 290, 64);
            medicine.AccessibleName = "الصنف";
            medicine.AccessibleRole = System.Windows.Forms.AccessibleRole.ComboBox;
            medicine.RightToLeft = UiDirection.IsLeftToRight ? System.Windows.Forms.RightToLeft.No : System.Windows.Forms.RightToLeft.Yes;
            AddFilter("من تاريخ", fromDate, 180, 64);
            AddFilter("إلى تاريخ", toDate, 180, 64);
            var footer = AddOutlinedActionFooter("inventoryMovementFooter");
            AddOutlinedFooterAction(footer, "inventoryMovementRefresh", "تحديث", AppIcon.Refresh, async (s, e) => await RefreshMovementOrLookupAsync());
            AddOutlinedFooterAction(footer, "inventoryMovementPrint", "طباعة", AppIcon.Print, (s, e) =>
            {
                if (movementResultReady) PreviewCurrentGrid();
            });
            AddOutlinedFooterAction(footer, "inventoryMovementExport", "تصدير Excel", AppIcon.Report, (s, e) =>
            {
                if (movementResultReady) ExportCurrentGrid();
            });
            medicine.SelectedIndexChanged += (s, e) => InvalidateMovementResults();
            fromDate.TextChanged += (s, e) => InvalidateMovementResults();
            toDate.TextChanged += (s, e) => InvalidateMovementResults();
            Disposed += (s, e) => CancelMovementRead();
            Load += async (s, e) =>
            {
                if (!loadData) return;
                await LoadMovementAsync();
            };
        }
    }
}
