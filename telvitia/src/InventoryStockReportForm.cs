/*
 * Shows current stock balances, by item or by lot in lotMode, filtered by a search box and a
 * zero-balance option. A refresh builds a request from those filters, reads it through an
 * InventoryStockReadSession created once from the factory, and binds the table with totals; print
 * and export are enabled only when rows came back. CancelStockRead and stockReadGeneration keep
 * one read current. After the first refresh, editing a filter cancels the read and clears the
 * grid, and a reply is dropped if the generation or the filters changed while it ran. A session
 * change discards the read session, so the next refresh uses a new one.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    internal sealed partial class InventoryStockReportForm : InventoryDataForm
    {
        /// <summary>
        /// The public constructor builds the live screen with the application's default read
        /// session.
        /// </summary>
        public InventoryStockReportForm(bool lotMode)
            : this(lotMode, true, null)
        {
        }

        /// <summary>
        /// Without loadData the form is a preview that never reads. The factory is the read session
        /// a refresh uses; the real screen captures the application's session for the signed-in
        /// user.
        /// </summary>
        internal InventoryStockReportForm(bool lotMode, bool loadData,
            Func<InventoryStockReadSession>? stockSessionFactory = null)
            : base(lotMode ? "جرد التشغيلات والصلاحيات" : "كشف جرد المخزن", loadData)
        {
            this.lotMode = lotMode;
            this.loadData = loadData;
            this.stockSessionFactory = stockSessionFactory ?? ApplicationServices.CreateInventoryStockReadSession;
            // The search box lives inside its frame, centred as DesktopComponents.NativeTextFrame
            // places its editor, so the frame draws the border and the box stays borderless.
            search.AccessibleRole = AccessibleRole.Text;
            searchFrame.Controls.Add(search);
            searchFrame.Resize += (s, e) =>
            {
                // Example: a frame with a 280 by 40 client area and a box whose preferred height
                // is 24 puts the box at x 8 and y 8 with width 264. The Max calls keep y at zero
                // or more and the width at least 1 when the frame is small.
                search.SetBounds(8, Math.Max(0, (searchFrame.ClientSize.Height - search.PreferredHeight) / 2), Math.Max(1, searchFrame.ClientSize.Width - 16), search.PreferredHeight);
                // The radius is recomputed from the new height on each resize.
                searchFrame.Radius = DesktopDesignTokens.ActionRadius(searchFrame.Height);
            };
            // Focus colours the frame's border because the box itself has none, and clicking the
            // frame moves focus into the box.
            search.Enter += (s, e) => searchFrame.BorderColor = UiTheme.Primary;
            search.Leave += (s, e) => searchFrame.BorderColor = UiTheme.Border;
            searchFrame.Click += (s, e) => search.Focus();
            // The option is the accessible checkbox the other screens use; zero balances are shown
            // until the user clears it, so a count sheet lists every item.
            includeZero = new AccessibleAntdCheckbox { Name = includeZero.Name, Text = includeZero.Text, Checked = true, AutoFocus = false, Font = includeZero.Font };
            InitializeComponent();
            // Runs after InitializeComponent, which creates the print and export buttons this call
            // disables.
            SetStockOutputReady(false);
            // A session change drops the shown balances and the read session, so the next refresh
            // reads under the new user.
            UiSessionSubscription.Attach(this, () =>
            {
                if (!loadData) return;
                CancelStockRead();
                stockReadSession = null;
                ClearStockResult();
                UiTheme.SetStatus(StatusLabel, Present("تغيرت جلسة المستخدم. أعد تحميل القائمة."), false);
            });
            ApplyPresentation(UiDirection.IsLeftToRight);
        }

        private readonly TextBox search = new() { Name = "inventoryStockSearch", BorderStyle = UiMetrics.HiddenBorder, Font = UiMetrics.BodyFont };
        private readonly AntdUI.Panel searchFrame = new() { Name = "inventoryStockSearchFrame", Radius = UiMetrics.ControlRadius, Padding = new System.Windows.Forms.Padding(2, 0, 2, 0), TabStop = false };
        /// <summary>
        /// The constructor replaces this instance with a checked AccessibleAntdCheckbox that copies
        /// its name, text and font.
        /// </summary>
        private readonly AntdUI.Checkbox includeZero = new() { Name = "inventoryStockIncludeZero", Text = "إظهار الأرصدة الصفرية", Checked = false, AutoFocus = false, Font = UiMetrics.CaptionFont };
        /// <summary>
        /// Created from the factory on the first refresh and set back to null on a session change.
        /// </summary>
        private InventoryStockReadSession? stockReadSession;
        private System.Threading.CancellationTokenSource? stockReadCancellation;
        /// <summary>
        /// Bumped on every cancel; a reply whose captured value differs is discarded.
        /// </summary>
        private int stockReadGeneration;
        /// <summary>
        /// False until the first refresh, so filter edits before then neither cancel a read nor
        /// change the status.
        /// </summary>
        private bool stockReadStarted;
        /// <summary>
        /// Guards the print and export handlers, alongside the buttons' enabled state.
        /// </summary>
        private bool stockResultReady;
        private readonly bool lotMode;
        private readonly bool loadData;
        private readonly Func<InventoryStockReadSession>? stockSessionFactory;

        private void CancelStockRead()
        {
            // Bumping before cancelling makes an in-flight read stale even if it finishes without
            // seeing the token.
            stockReadGeneration++;
            var cancellation = stockReadCancellation;
            stockReadCancellation = null;
            if (cancellation != null) { cancellation.Cancel(); cancellation.Dispose(); }
        }

        private void SetStockOutputReady(bool ready)
        {
            stockResultReady = ready;
            foreach (var button in new[] { "inventoryStockPrint", "inventoryStockExport" })
                foreach (System.Windows.Forms.Control control in Controls.Find(button, true))
                    control.Enabled = ready;
        }

        private void ClearStockResult()
        {
            SetStockOutputReady(false);
            BindGrid(new System.Data.DataTable(), null);
            // The labels follow lotMode, so the cleared summary matches the one a read fills in.
            SetSummary(Metric(lotMode ? "عدد التشغيلات" : "عدد الأصناف", "-"), Metric("إجمالي الكمية", "-"), Metric("قيمة التكلفة", "-"), Metric(lotMode ? "كمية قابلة للصرف" : "قيمة البيع", "-"));
        }

        private void InvalidateStockResult()
        {
            if (!stockReadStarted || IsDisposed || Disposing) return;
            CancelStockRead();
            ClearStockResult();
            UiTheme.SetStatus(StatusLabel, Present(lotMode ? "ابحث أو اضغط تحديث لعرض أرصدة التشغيلات وصلاحياتها." : "ابحث عن صنف أو اضغط تحديث لعرض أرصدة المخزون الحالية."));
        }

        private void RefreshStockReport()
        {
            RefreshStockReportAsync();
        }

        internal async Task RefreshStockReportAsync()
        {
            // A preview form only reports that it read nothing; stockReadStarted stays false, so
            // filter edits never invalidate anything.
            if (!loadData)
            {
                UiTheme.SetStatus(StatusLabel, Present(lotMode ? "معاينة جرد التشغيلات؛ لم تُقرأ قاعدة البيانات." : "معاينة كشف الجرد؛ لم تُقرأ قاعدة البيانات."));
                return;
            }
            stockReadStarted = true;
            CancelStockRead();
            // Taken after the cancel, so this read owns the new generation.
            var generation = stockReadGeneration;
            var cancellation = new System.Threading.CancellationTokenSource();
            stockReadCancellation = cancellation;
            ClearStockResult();
            // Built from the filters at the moment of refresh; the later comparison uses this
            // request to detect edits made during the read.
            var request = new PharmacyManagement.Application.InventoryStockReadRequest(
                lotMode
                    ? PharmacyManagement.Application.InventoryStockReadMode.CommercialLots
                    : PharmacyManagement.Application.InventoryStockReadMode.Basic,
                search.Text,
                includeZero.Checked);
            UiTheme.SetStatus(StatusLabel, Present("جارٍ تحميل بيانات المخزون..."));
            try
            {
                // The factory runs only when no session exists, so one session serves every
                // refresh until a session change.
                var session = stockReadSession ?? (stockReadSession = stockSessionFactory!());
                var result = await session.LoadAsync(request, cancellation.Token);
                // The reply is dropped when the form is closing, a newer read has started, or the
                // search text or zero option no longer matches the request.
                if (IsDisposed || Disposing || generation != stockReadGeneration
                    || request.SearchText != search.Text.Trim()
                    || request.IncludeZero != includeZero.Checked)
                {
                    return;
                }
                // Checked again on the UI thread before binding, in case the session changed after
                // the read returned.
                session.EnsureContext();
                var data = InventoryStockPresentation.ToTable(result);
                SetEmptyGridHint(Present(lotMode ? "لا توجد تشغيلات تطابق البحث وخيارات العرض." : "لا توجد أصناف مطابقة للبحث وخيار العرض المحددين."));
                BindGrid(data, session.EnsureContext);
                // Example: quantities summing to 1234.5 show as 1,234.500 in lot mode (N3) and as
                // 1,234.5 otherwise, under an invariant culture. The fourth metric is a quantity
                // in lot mode and a money value otherwise.
                SetSummary(
                    Metric(lotMode ? "عدد التشغيلات" : "عدد الأصناف", data.Rows.Count.ToString("N0")),
                    Metric("إجمالي الكمية", lotMode ? SumDecimal(data, "الكمية الحالية").ToString("N3") : SumDecimal(data, "الكمية الحالية").ToString("#,##0.###")),
                    Metric("قيمة التكلفة", FormatMoney(SumDecimal(data, "قيمة التكلفة"))),
                    Metric(lotMode ? "كمية قابلة للصرف" : "قيمة البيع", lotMode ? SumDecimal(data, "الكمية القابلة للصرف").ToString("N3") : FormatMoney(SumDecimal(data, "قيمة البيع"))));
                SetLoadedStatus(data, lotMode ? "تم تحميل جرد التشغيلات." : "تم تحميل كشف الجرد.");
                SetStockOutputReady(data.Rows.Count > 0);
            }
            catch (System.OperationCanceledException) { }
            catch (Exception exception)
            {
                // Errors from a stale or closed read are ignored; only the current read reports
                // one.
                if (!IsDisposed && !Disposing && generation == stockReadGeneration)
                    UiTheme.ShowOperationIssue(this, Present(lotMode ? "تحميل جرد التشغيلات" : "تحميل كشف الجرد"), exception, leftToRight, StatusLabel);
            }
        }

        /// <summary>
        /// Sets the search box's accessible name and frame style, the checkbox caption for the mode
        /// with a matching accessible name, its direction and alignment, and the empty-grid hint;
        /// the constructor calls it once.
        /// </summary>
        internal void ApplyPresentation(bool useLeftToRight)
        {
            ApplyInventoryPresentation(useLeftToRight);
            search.AccessibleName = Present("بحث باسم الصنف أو الباركود أو الشركة");
            UiDirection.ApplyContentDirection(search, leftToRight);
            DesktopComponents.StyleNativeTextFrame(searchFrame, search);
            includeZero.Text = Present(lotMode ? "إظهار التشغيلات الصفرية" : "إظهار الأرصدة الصفرية");
            includeZero.AccessibleName = includeZero.Text;
            includeZero.RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
            includeZero.TextAlign = leftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            SetEmptyGridHint(Present(lotMode ? "ابحث أو اضغط تحديث لعرض أرصدة التشغيلات وصلاحياتها." : "ابحث عن صنف أو اضغط تحديث لعرض أرصدة المخزون الحالية."));
        }

        /// <summary>
        /// Awaits the refresh, which handles read errors inside its own try.
        /// </summary>
        private async void RefreshData()
        {
            await RefreshStockReportAsync();
        }

        /// <summary>
        /// Search edits and checkbox changes invalidate the result, closing the form cancels any
        /// read, and Load refreshes only on the live screen.
        /// </summary>
        private void InitializeComponent()
        {
            AddFilter("بحث باسم الصنف / الباركود / الشركة", searchFrame, 280, 76);
            search.RightToLeft = UiDirection.IsLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            search.TextAlign = HorizontalAlignment.Left;
            AddFilter("خيارات العرض", includeZero, 190, 72);
            includeZero.RightToLeft = UiDirection.IsLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            includeZero.TextAlign = UiDirection.IsLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            var footer = AddOutlinedActionFooter("inventoryStockFooter");
            AddOutlinedFooterAction(footer, "inventoryStockRefresh", "تحديث", AppIcon.Refresh, async (s, e) => await RefreshStockReportAsync());
            AddOutlinedFooterAction(footer, "inventoryStockPrint", "طباعة", AppIcon.Print, (s, e) => { if (stockResultReady) PreviewCurrentGrid(); });
            AddOutlinedFooterAction(footer, "inventoryStockExport", "تصدير Excel", AppIcon.Report, (s, e) => { if (stockResultReady) ExportCurrentGrid(); });
            search.TextChanged += (s, e) => InvalidateStockResult();
            includeZero.CheckedChanged += (s, e) => InvalidateStockResult();
            Disposed += (s, e) => CancelStockRead();
            Load += async (s, e) => { if (loadData) await RefreshStockReportAsync(); };
        }
    }
}
