/*
 * Two inventory report forms, one for the movement summary and one for turnover and idle stock,
 * built on the same pattern. A refresh reads and validates the filter controls, cancels any
 * earlier read and clears the grid. It then loads through a report session that is created on
 * first use. Each read carries a generation number and its own cancellation source. Cancelling
 * bumps the generation, so a read that finishes late sees a different number and drops its result.
 * Any filter edit, closing or disposing the form, or a user-session change cancels the read in
 * flight; the session change also discards the cached session. With loadData false, a form only
 * validates its filters and never reads the database.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;
using Domain = PharmacyManagement.Domain;

namespace telvitia
{
    internal sealed class InventoryMovementSummaryForm : InventoryDataForm
    {
        /// <summary>
        /// Created on the first real refresh and reset to null when the user session changes, so
        /// the next refresh builds a session for the new context.
        /// </summary>
        private InventoryOperationalReportReadSession summaryReadSession;
        /// <summary>
        /// Cancellation source of the read currently in flight; null when no read is running.
        /// </summary>
        private CancellationTokenSource summaryReadCancellation;
        /// <summary>
        /// Incremented on every cancel. A finished read compares the value it captured at the start
        /// with this field to tell whether it is still the latest read.
        /// </summary>
        private int summaryReadGeneration;
        /// <summary>
        /// False puts the form in preview mode, where refresh only validates the filters and sets a
        /// status message.
        /// </summary>
        private readonly bool loadData;

        /// <summary>
        /// The field is cleared before the source is cancelled and disposed, so a second call, for
        /// example from both FormClosed and Disposed, finds null and only bumps the generation.
        /// </summary>
        private void CancelSummaryRead()
        {
            summaryReadGeneration++;
            CancellationTokenSource current = summaryReadCancellation;
            summaryReadCancellation = null;
            if (current != null)
            {
                current.Cancel();
                current.Dispose();
            }
        }

        /// <summary>
        /// Binds an empty table with no context check and resets all four metrics to a dash.
        /// </summary>
        private void ClearSummaryResults()
        {
            BindGrid(new DataTable(), null);
            SetSummary(
                Metric("عدد الأصناف", "-"),
                Metric("إجمالي الوارد", "-"),
                Metric("إجمالي الصادر", "-"),
                Metric("صافي الحركة", "-"));
        }

        /// <summary>
        /// Wired to the filter controls' TextChanged events, so any edit cancels the pending read
        /// and empties the grid until the user refreshes again.
        /// </summary>
        private void InvalidateSummaryResults()
        {
            // Do not let status-label updates run after actual form destruction.
            if (IsDisposed || Disposing)
            {
                return;
            }

            CancelSummaryRead();
            ClearSummaryResults();
            UiTheme.SetStatus(StatusLabel, Present("تغيرت المرشحات؛ اضغط تحديث لقراءة التقرير مجددًا."), null);
        }

        /// <summary>
        /// On failure or success, the awaited read only touches the grid if the form is alive, the
        /// generation is unchanged and the filters still equal the values sent in the request.
        /// </summary>
        internal async Task RefreshMovementSummaryAsync()
        {
            DateTime requestedFrom;
            DateTime requestedTo;
            // Invalidating first sets its own neutral status. The error status set right after it
            // replaces that message.
            if (!AntdDateInput.TryRead(fromDate, out requestedFrom)
                || !AntdDateInput.TryRead(toDate, out requestedTo))
            {
                InvalidateSummaryResults();
                UiTheme.SetStatus(
                    StatusLabel,
                    Present("اختر تاريخ البداية والنهاية قبل عرض التقرير."),
                    false);
                return;
            }

            // When the range check fails, the old results are cleared and no read is started.
            if (!TryValidateDateRange(requestedFrom, requestedTo))
            {
                InvalidateSummaryResults();
                return;
            }

            // In preview mode the grid is left as it is and the database is never touched.
            if (!loadData)
            {
                UiTheme.SetStatus(StatusLabel, Present("معاينة ملخص حركة المخزون؛ لم تُقرأ قاعدة البيانات."), null);
                return;
            }

            CancelSummaryRead();
            // The generation is captured after CancelSummaryRead has incremented it, so this read
            // owns the new number until the next cancel.
            int generation = summaryReadGeneration;
            CancellationTokenSource current = new CancellationTokenSource();
            summaryReadCancellation = current;
            // Do not keep the previous aggregate visible while its replacement is loading.
            ClearSummaryResults();
            InventoryMovementSummaryRequest request = new InventoryMovementSummaryRequest(
                requestedFrom,
                requestedTo,
                search.Text);
            UiTheme.SetStatus(StatusLabel, Present("جارٍ تحميل بيانات المخزون..."), null);

            try
            {
                // The session is created lazily and reused across refreshes until a user-session
                // change clears it.
                InventoryOperationalReportReadSession session = summaryReadSession
                    ?? (summaryReadSession = ApplicationServices.CreateInventoryOperationalReportReadSession());
                OperationalReportResult result = await session.LoadMovementSummaryAsync(request, current.Token);
                // A superseded, disposed or filter-changed result is dropped silently. The result
                // is compared against the trimmed text of the search box.
                if (IsDisposed || Disposing || generation != summaryReadGeneration
                    || request.SearchText != search.Text.Trim())
                {
                    return;
                }

                // Dates are compared by their Date part. If either picker is now unreadable or
                // shows a different day, the result is dropped.
                if (!AntdDateInput.TryRead(fromDate, out DateTime currentFrom)
                    || !AntdDateInput.TryRead(toDate, out DateTime currentTo)
                    || currentFrom.Date != request.FromDate
                    || currentTo.Date != request.ToDate)
                {
                    return;
                }

                // The context is checked again on the UI thread, because it may have changed
                // between the session's own check and this continuation.
                session.EnsureContext();
                // The sums below look up columns by name, so these names must match the columns of
                // the table this call builds.
                DataTable table = InventoryStockPresentation.ToTable(result);
                SetEmptyGridHint(Present("لا توجد حركات أصناف مطابقة للفترة والبحث المحددين."));
                // Gives the grid the session's context check together with the table, while the
                // plain clear path passes null.
                BindGrid(table, session.EnsureContext);
                SetSummary(
                    Metric("عدد الأصناف", table.Rows.Count.ToString("N0")),
                    Metric("إجمالي الوارد", SumDecimal(table, "إجمالي الوارد").ToString("#,##0.###")),
                    Metric("إجمالي الصادر", SumDecimal(table, "إجمالي الصادر").ToString("#,##0.###")),
                    Metric("صافي الحركة", SumDecimal(table, "صافي الحركة").ToString("#,##0.###")));
                SetLoadedStatus(table, "تم تحميل التقرير الإجمالي.");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex) // Do not rebind or report a superseded summary failure after a newer load has started.
            {
                // Only the read that is still current reports its failure, so an error from an
                // older, replaced read never overwrites the status of a newer load.
                if (!IsDisposed && !Disposing && generation == summaryReadGeneration)
                {
                    UiTheme.ShowOperationIssue(
                        this,
                        Present("تحميل التقرير الإجمالي"),
                        ex,
                        leftToRight,
                        StatusLabel);
                }
            }
        }

        /// <summary>
        /// The public constructor always creates a form that reads data; the bool overload lets a
        /// caller build a preview form.
        /// </summary>
        public InventoryMovementSummaryForm()
            : this(true)
        {
        }

        /// <summary>
        /// Defaults to the month ending today; InitializeComponent sets the same values again.
        /// </summary>
        private readonly AntdUI.DatePicker fromDate = DesktopComponents.DatePicker(
            "inventorySummaryFromDate",
            "من تاريخ",
            DateTime.Today.AddMonths(-1));

        private readonly AntdUI.DatePicker toDate = DesktopComponents.DatePicker(
            "inventorySummaryToDate",
            "إلى تاريخ",
            DateTime.Today);

        private readonly TextBox search = new TextBox { Name = "inventorySummarySearch" };
        private readonly AntdUI.Panel searchFrame;

        /// <summary>
        /// searchFrame must exist before InitializeComponent, because AddFilter places that frame
        /// in the filter panel.
        /// </summary>
        internal InventoryMovementSummaryForm(bool loadData)
            : base("تقرير إجمالي حركة الصنف", loadData)
        {
            this.loadData = loadData;
            searchFrame = DesktopComponents.NativeTextFrame(search, "inventorySummarySearchFrame", false);
            InitializeComponent();
            // Do not let toolbar input widths partially scroll out of the non-scrollable top band.
            FilterPanel.Resize += (sender, args) => FitSearchWidth();
            // Sizes the search box once up front, because the Resize handler only runs on later
            // size changes.
            FitSearchWidth();
            // Typing also refreshes the box's text direction before the results are invalidated.
            search.TextChanged += (sender, e) =>
            {
                UiDirection.ApplyContentDirection(search, leftToRight);
                InvalidateSummaryResults();
            };
            fromDate.TextChanged += (sender, e) => InvalidateSummaryResults();
            toDate.TextChanged += (sender, e) => InvalidateSummaryResults();
            // Both events call the cancel, and the second call finds the source already null.
            FormClosed += (sender, e) => CancelSummaryRead();
            Disposed += (sender, e) => CancelSummaryRead();
            // Do not retain the baseline reader instance that was captured when the form was constructed.
            UiSessionSubscription.Attach(this, () =>
            {
                // Preview forms hold no session, so a user-session change leaves them untouched.
                if (!loadData)
                {
                    return;
                }

                CancelSummaryRead();
                // Dropping the cached session makes the next refresh create one for the new user
                // and database.
                summaryReadSession = null;
                ClearSummaryResults();
                UiTheme.SetStatus(
                    StatusLabel,
                    Present("تغيرت جلسة المستخدم. أعد تحميل القائمة."),
                    false);
            });
            ApplyPresentation(UiDirection.IsLeftToRight);
        }

        internal void ApplyPresentation(bool useLeftToRight)
        {
            ApplyInventoryPresentation(useLeftToRight);
            search.AccessibleName = Present("بحث عن صنف");
            UiDirection.ApplyContentDirection(search, leftToRight);
            DesktopComponents.StyleNativeTextFrame(searchFrame, search);
            fromDate.AccessibleName = Present("من تاريخ");
            toDate.AccessibleName = Present("إلى تاريخ");
            SetEmptyGridHint(Present("اضغط تحديث لعرض ملخص حركة الأصناف خلال الفترة المحددة."));
        }

        /// <summary>
        /// Sets the width left in the filter panel after the two date pickers, their margins and a
        /// scrollbar allowance, clamped to the range 230 to 280. Example: panel 900, padding 20,
        /// scrollbar 17, pickers 150 plus margin 6 each, search margin 6 gives 545, which is
        /// clamped to 280. An available width of 100 is raised to 230.
        /// </summary>
        private void FitSearchWidth()
        {
            // Before the controls have been placed in their parent cells there is nothing to
            // measure, so the method returns early.
            if (searchFrame.Parent == null || fromDate.Parent == null || toDate.Parent == null)
            {
                return;
            }

            int availableWidth = FilterPanel.Width
                - FilterPanel.Padding.Horizontal
                - SystemInformation.VerticalScrollBarWidth
                - fromDate.Parent.Width
                - fromDate.Parent.Margin.Horizontal
                - toDate.Parent.Width
                - toDate.Parent.Margin.Horizontal
                - searchFrame.Parent.Margin.Horizontal;
            int desiredWidth = Math.Max(230, Math.Min(280, availableWidth));
            if (searchFrame.Parent.Width == desiredWidth)
            {
                return;
            }

            searchFrame.Parent.Width = desiredWidth;
            // The layout is reflowed only when the width actually changes, which avoids repeated
            // reflows on every Resize.
            ReflowTopPanels();
        }

        /// <summary>
        /// An async void handler for the button and the Load event. Any exception that escapes the
        /// refresh is logged and shown in the status label, instead of crashing the form.
        /// </summary>
        private async void RefreshData()
        {
            try
            {
                await RefreshMovementSummaryAsync();
            }
            catch (Exception ex)
            {
                UiTheme.SetStatus(
                    StatusLabel,
                    Present("تعذر تحميل التقرير: ") + AppDiagnostics.Log("InventoryReadOrPreference", ex),
                    false);
            }
        }

        /// <summary>
        /// The Load handler starts the first refresh only in data mode, so a preview form opens
        /// with an empty grid.
        /// </summary>
        private void InitializeComponent()
        {
            fromDate.Value = DateTime.Today.AddMonths(-1);
            toDate.Value = DateTime.Today;
            AddFilter("بحث", searchFrame, 280, 76);
            search.RightToLeft = UiDirection.IsLeftToRight ? RightToLeft.No : RightToLeft.Yes;
            search.TextAlign = HorizontalAlignment.Left;
            AddFilter("من تاريخ", fromDate, 150, 76);
            AddFilter("إلى تاريخ", toDate, 150, 76);
            FlowLayoutPanel footer = AddOutlinedActionFooter("inventorySummaryFooter");
            AddOutlinedFooterAction(
                footer,
                "inventorySummaryRefresh",
                "تحديث",
                AppIcon.Refresh,
                (s, e) => RefreshData());
            AddOutlinedFooterAction(
                footer,
                "inventorySummaryPrint",
                "طباعة",
                AppIcon.Print,
                (s, e) => PreviewCurrentGrid());
            AddOutlinedFooterAction(
                footer,
                "inventorySummaryExport",
                "تصدير Excel",
                AppIcon.Report,
                (s, e) => ExportCurrentGrid());

            Load += (s, e) =>
            {
                if (loadData)
                {
                    RefreshData();
                }
            };
        }
    }

    /// <summary>
    /// Follows the same generation, cancellation and session pattern as the summary form. It adds
    /// an idle-days filter and counts rows classified as idle.
    /// </summary>
    internal sealed class InventoryTurnoverForm : InventoryDataForm
    {
        /// <summary>
        /// Same life cycle as the summary session: created lazily and cleared when the user session
        /// changes.
        /// </summary>
        private InventoryOperationalReportReadSession turnoverReadSession;
        private CancellationTokenSource turnoverReadCancellation;
        private int turnoverReadGeneration;
        private readonly bool loadData;

        private void CancelTurnoverRead()
        {
            turnoverReadGeneration++;
            CancellationTokenSource current = turnoverReadCancellation;
            turnoverReadCancellation = null;
            if (current != null)
            {
                current.Cancel();
                current.Dispose();
            }
        }

        private void ClearTurnoverResults()
        {
            BindGrid(new DataTable(), null);
            SetSummary(
                Metric("عدد الأصناف", "-"),
                Metric("إجمالي الصادر", "-"),
                Metric("إجمالي الوارد", "-"),
                Metric("الأصناف الراكدة", "-"));
        }

        private void InvalidateTurnoverResults()
        {
            if (IsDisposed || Disposing)
            {
                return;
            }

            CancelTurnoverRead();
            ClearTurnoverResults();
            UiTheme.SetStatus(StatusLabel, Present("تغيرت المرشحات؛ اضغط تحديث لقراءة التقرير مجددًا."), null);
        }

        internal async Task RefreshTurnoverAsync()
        {
            DateTime requestedFrom;
            DateTime requestedTo;
            if (!AntdDateInput.TryRead(fromDate, out requestedFrom)
                || !AntdDateInput.TryRead(toDate, out requestedTo))
            {
                InvalidateTurnoverResults();
                UiTheme.SetStatus(
                    StatusLabel,
                    Present("اختر تاريخ البداية والنهاية قبل عرض معدل الدوران."),
                    false);
                return;
            }

            if (!TryValidateDateRange(requestedFrom, requestedTo))
            {
                InvalidateTurnoverResults();
                return;
            }

            // The value must fall between 1 and 3650 inclusive. For example, 0 or 4000 is
            // rejected, which clears the results and moves focus to the box, while the default 60
            // passes.
            int requestedIdleDays = ParseNonNegativeInt(idleDays, "أيام الركود");
            if (requestedIdleDays < 1 || requestedIdleDays > 3650)
            {
                InvalidateTurnoverResults();
                UiTheme.SetStatus(
                    StatusLabel,
                    Present("أيام الركود يجب أن تكون بين 1 و3650 يومًا."),
                    false);
                idleDays.Focus();
                return;
            }

            if (!loadData)
            {
                UiTheme.SetStatus(StatusLabel, Present("معاينة معدل الدوران؛ لم تُقرأ قاعدة البيانات."), null);
                return;
            }

            CancelTurnoverRead();
            int generation = turnoverReadGeneration;
            CancellationTokenSource current = new CancellationTokenSource();
            turnoverReadCancellation = current;
            ClearTurnoverResults();
            InventoryTurnoverRequest request = new InventoryTurnoverRequest(
                requestedFrom,
                requestedTo,
                requestedIdleDays);
            UiTheme.SetStatus(StatusLabel, Present("جارٍ تحميل بيانات المخزون..."), null);

            try
            {
                InventoryOperationalReportReadSession session = turnoverReadSession
                    ?? (turnoverReadSession = ApplicationServices.CreateInventoryOperationalReportReadSession());
                OperationalReportResult result = await session.LoadTurnoverAsync(request, current.Token);

                // Do not rebind a form that was closed or disposed, or whose read was superseded.
                if (IsDisposed || Disposing || generation != turnoverReadGeneration)
                {
                    return;
                }

                // Unlike the summary form, the idle-days box is also parsed again, so editing it
                // during the read makes the result be dropped.
                if (!AntdDateInput.TryRead(fromDate, out DateTime currentFrom)
                    || !AntdDateInput.TryRead(toDate, out DateTime currentTo)
                    || currentFrom.Date != request.FromDate
                    || currentTo.Date != request.ToDate
                    || ParseNonNegativeInt(idleDays, "أيام الركود") != request.IdleDays)
                {
                    return;
                }

                session.EnsureContext();
                DataTable table = InventoryStockPresentation.ToTable(result);
                SetEmptyGridHint(Present("لا توجد أصناف مطابقة لفترة تقرير الدوران."));
                BindGrid(table, session.EnsureContext);
                SetSummary(
                    Metric("عدد الأصناف", table.Rows.Count.ToString("N0")),
                    Metric("إجمالي الصادر", SumDecimal(table, "الصادر خلال الفترة").ToString("#,##0.###")),
                    Metric("إجمالي الوارد", SumDecimal(table, "الوارد خلال الفترة").ToString("#,##0.###")),
                    Metric("الأصناف الراكدة", CountClassification(table, "راكد").ToString("N0")));
                SetLoadedStatus(table, "تم تحميل معدل الدوران والركود.");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (!IsDisposed && !Disposing && generation == turnoverReadGeneration)
                {
                    UiTheme.ShowOperationIssue(
                        this,
                        Present("تحميل معدل الدوران"),
                        ex,
                        leftToRight,
                        StatusLabel);
                }
            }
        }

        public InventoryTurnoverForm()
            : this(true)
        {
        }

        private readonly AntdUI.DatePicker fromDate = DesktopComponents.DatePicker(
            "inventoryTurnoverFromDate",
            "من تاريخ",
            DateTime.Today.AddMonths(-3));

        private readonly AntdUI.DatePicker toDate = DesktopComponents.DatePicker(
            "inventoryTurnoverToDate",
            "إلى تاريخ",
            DateTime.Today);

        /// <summary>
        /// Default threshold is 60 days; the date pickers default to the three months ending today.
        /// </summary>
        private readonly AntdUI.Input idleDays = DesktopComponents.Input(
            "inventoryTurnoverIdleDays",
            "أيام الركود",
            "60");

        internal InventoryTurnoverForm(bool loadData)
            : base("معدل الدوران والركود للأصناف", loadData)
        {
            this.loadData = loadData;
            InitializeComponent();
            fromDate.TextChanged += (sender, e) => InvalidateTurnoverResults();
            toDate.TextChanged += (sender, e) => InvalidateTurnoverResults();
            idleDays.TextChanged += (sender, e) => InvalidateTurnoverResults();
            FormClosed += (sender, e) => CancelTurnoverRead();
            Disposed += (sender, e) => CancelTurnoverRead();
            // Do not retain the baseline reader instance that was captured when the form was constructed.
            UiSessionSubscription.Attach(this, () =>
            {
                if (!loadData)
                {
                    return;
                }

                CancelTurnoverRead();
                turnoverReadSession = null;
                ClearTurnoverResults();
                UiTheme.SetStatus(
                    StatusLabel,
                    Present("تغيرت جلسة المستخدم. أعد تحميل القائمة."),
                    false);
            });
            ApplyPresentation(UiDirection.IsLeftToRight);
        }

        internal void ApplyPresentation(bool useLeftToRight)
        {
            ApplyInventoryPresentation(useLeftToRight);
            fromDate.AccessibleName = Present("من تاريخ");
            toDate.AccessibleName = Present("إلى تاريخ");
            idleDays.PlaceholderText = Present("أيام الركود");
            idleDays.AccessibleName = idleDays.PlaceholderText;
            // Numeric input is kept left-to-right and left-aligned whatever the layout direction.
            idleDays.RightToLeft = RightToLeft.No;
            idleDays.TextAlign = HorizontalAlignment.Left;
            SetEmptyGridHint(Present("حدد الفترة وحدّ أيام الركود، ثم اضغط تحديث لعرض التقرير."));
        }

        /// <summary>
        /// Unlike the summary form, an exception that escapes here is shown through
        /// ShowOperationIssue instead of being logged into the status label.
        /// </summary>
        private async void RefreshData()
        {
            try
            {
                await RefreshTurnoverAsync();
            }
            catch (Exception ex)
            {
                UiTheme.ShowOperationIssue(
                    this,
                    Present("تحميل معدل الدوران"),
                    ex,
                    leftToRight,
                    StatusLabel);
            }
        }

        /// <summary>
        /// Uses an exact, case-sensitive string match. A null cell converts to an empty string, so
        /// it never matches a non-empty classification.
        /// </summary>
        private int CountClassification(DataTable table, string classification)
        {
            int count = 0;
            foreach (DataRow row in table.Rows)
            {
                if (Convert.ToString(row["التصنيف"]) == classification)
                {
                    count++;
                }
            }

            return count;
        }

        private void InitializeComponent()
        {
            fromDate.Value = DateTime.Today.AddMonths(-3);
            toDate.Value = DateTime.Today;
            AddFilter("من تاريخ", fromDate, 150, 72);
            AddFilter("إلى تاريخ", toDate, 150, 72);
            AddFilter("أيام الركود", idleDays, 140, 72);
            idleDays.RightToLeft = RightToLeft.No;
            idleDays.TextAlign = HorizontalAlignment.Left;
            FlowLayoutPanel footer = AddOutlinedActionFooter("inventoryTurnoverFooter");
            AddOutlinedFooterAction(
                footer,
                "inventoryTurnoverRefresh",
                "تحديث",
                AppIcon.Refresh,
                (s, e) => RefreshData());
            AddOutlinedFooterAction(
                footer,
                "inventoryTurnoverPrint",
                "طباعة",
                AppIcon.Print,
                (s, e) => PreviewCurrentGrid());
            AddOutlinedFooterAction(
                footer,
                "inventoryTurnoverExport",
                "تصدير Excel",
                AppIcon.Report,
                (s, e) => ExportCurrentGrid());

            Load += (s, e) =>
            {
                if (loadData)
                {
                    RefreshData();
                }
            };
        }
    }
}
