/*
 * Shows a medicine lookup dialog that searches by name, barcode or company, and offers
 * best-selling or personal frequent suggestions when the box is blank. Text and mode changes go
 * through QueueSearch, which bumps a version counter, cancels the in-flight token, clears the grid
 * and restarts a 250 ms timer whose tick runs RunSearchAsync. RunSearchAsync binds results only if
 * its captured version is still the latest and both sessions are still current. A stale session at
 * any step goes to RejectInvalidSearchContext, which disables input. Picking a row sets
 * SelectedMedicine and closes with OK. Preview mode shows one fixed row and never uses a session.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;
using AppButton = AntdUI.Button;
using AppPanel = AntdUI.Panel;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;
using Timer = System.Windows.Forms.Timer;

namespace telvitia
{
    internal sealed class MedicineQuickSearchForm : Form
    {
        /// <summary>
        /// Debounce timer: each QueueSearch stops and restarts it, so a search runs only after 250
        /// ms without another change.
        /// </summary>
        private readonly Timer searchDelay = new Timer { Interval = 250 };
        /// <summary>
        /// Token source of the search in flight. Each RunSearchAsync replaces it, and its finally
        /// clears the field only while it still holds that same instance.
        /// </summary>
        private CancellationTokenSource pendingSearch;
        /// <summary>
        /// Incremented by every queue, run, rejection and dispose. A finished search binds its
        /// results only when its captured copy still equals this value, so late responses from
        /// older requests are dropped.
        /// </summary>
        private int searchVersion;
        private readonly bool previewMode;
        private readonly MedicineQuickSearchSession searchSession;
        private readonly bool presentationLeftToRight;
        private readonly FrequentMedicineDesktopSession frequentSession;
        /// <summary>
        /// Raised while ApplyPresentation rebuilds the combo items, so the programmatic index reset
        /// does not queue a search.
        /// </summary>
        private bool updatingSuggestionMode;
        /// <summary>
        /// Personal mode needs both the second combo entry and a blank box; typing any text falls
        /// back to a normal search even with that entry selected.
        /// </summary>
        private bool PersonalSuggestions => suggestionMode.SelectedIndex == 1 && string.IsNullOrWhiteSpace(searchBox.Text);
        /// <summary>
        /// A null frequent session counts as current, so without suggestions only the search
        /// session decides.
        /// </summary>
        private bool CurrentContext => searchSession.IsCurrent && (frequentSession == null || frequentSession.IsCurrent);
        private TextBox searchBox;
        private ComboBox suggestionMode;
        private AppPanel suggestionFrame;
        private AppPanel searchFrame;
        private DataGridView resultsGrid;
        private Label statusLabel;
        private AppButton selectButton;
        private AppButton closeButton;
        /// <summary>
        /// Set only by SelectResult just before closing with OK; RejectInvalidSearchContext resets
        /// it to null.
        /// </summary>
        internal MedicineLookupResult SelectedMedicine { get; private set; }

        internal MedicineQuickSearchForm(string initialSearch = "")
            : this(initialSearch, false, UiLanguageCatalog.IsEnglishActive)
        {
        }

        internal MedicineQuickSearchForm(string initialSearch, bool previewMode)
            : this(initialSearch, previewMode, UiLanguageCatalog.IsEnglishActive)
        {
        }

        internal MedicineQuickSearchForm(
            string initialSearch,
            bool previewMode,
            bool presentationLeftToRight,
            MedicineQuickSearchSession searchSession = null)
            : this(initialSearch, previewMode, presentationLeftToRight, searchSession, null)
        {
        }

        /// <summary>
        /// Preview mode leaves both sessions null. Otherwise a missing search session is created. A
        /// frequent session is created only when neither session was passed in, so a caller that
        /// supplies only a search session gets no personal suggestions and a permanently disabled
        /// mode combo.
        /// </summary>
        internal MedicineQuickSearchForm(
            string initialSearch,
            bool previewMode,
            bool presentationLeftToRight,
            MedicineQuickSearchSession searchSession,
            FrequentMedicineDesktopSession frequentSession)
        {
            this.previewMode = previewMode;
            this.searchSession = previewMode ? null : searchSession ?? ApplicationServices.CreateMedicineQuickSearchSession();
            this.presentationLeftToRight = presentationLeftToRight;
            this.frequentSession = previewMode
                ? null
                : frequentSession ?? (searchSession == null ? ApplicationServices.CreateFrequentMedicineSession() : null);
            InitializeComponent();
            // The tag is set before UiTheme.Apply(this), so it is already in place when the theme
            // pass styles the form.
            resultsGrid.Tag = UiTheme.PreserveLocalizedCustomGridColumns;
            UiTheme.Apply(this);
            UiTheme.ApplyDataGridQuality(resultsGrid, "اكتب عبارة بحث لعرض الأصناف");
            resultsGrid.AutoGenerateColumns = false;
            // Header visual styles must be off, or the header back and fore colors set below are
            // not used.
            resultsGrid.EnableHeadersVisualStyles = false;
            resultsGrid.ColumnHeadersDefaultCellStyle.BackColor = UiTheme.Surface;
            resultsGrid.ColumnHeadersDefaultCellStyle.ForeColor = UiTheme.Text;
            resultsGrid.ColumnHeadersDefaultCellStyle.SelectionBackColor = UiTheme.Surface;
            resultsGrid.ColumnHeadersDefaultCellStyle.SelectionForeColor = UiTheme.Text;
            // These lookups depend on the control names given in InitializeComponent; renaming a
            // control there makes these lookups return null.
            var layout = Controls["quickSearchLayout"];
            layout.BackColor = UiTheme.Background;
            foreach (Control control in layout.Controls)
            {
                if (control is Label)
                {
                    control.BackColor = UiTheme.Background;
                    control.ForeColor = UiTheme.Text;
                }
            }
            var footer = layout.Controls["quickSearchFooter"];
            footer.BackColor = UiTheme.Background;
            var actions = (FlowLayoutPanel)footer.Controls["quickSearchActions"];
            actions.BackColor = UiTheme.Background;
            // Mirroring is switched off on the button row and the order is set explicitly instead.
            // With right-to-left flow the select button sits at the right edge, and with
            // left-to-right flow it sits at the left edge.
            actions.RightToLeft = RightToLeft.No;
            actions.FlowDirection = presentationLeftToRight
                ? FlowDirection.LeftToRight
                : FlowDirection.RightToLeft;
            DesktopComponents.StyleOutlinedFooterAction(selectButton, false);
            DesktopComponents.StyleOutlinedFooterAction(closeButton, false);
            DesktopComponents.StyleNativeTextFrame(searchFrame, searchBox);
            // This runs before any handler below is attached, so the combo rebuild here cannot
            // queue a search.
            ApplyPresentation();
            suggestionMode.SelectedIndexChanged += (sender, args) =>
            {
                if (!updatingSuggestionMode) QueueSearch();
            };
            // KeyPreview is set in InitializeComponent, so the form sees Escape even while the
            // grid or the box has focus.
            KeyDown += (sender, args) =>
            {
                if (args.KeyCode == Keys.Escape)
                {
                    args.SuppressKeyPress = true;
                    Close();
                }
            };
            // The initial text is assigned before TextChanged is subscribed, so it queues nothing;
            // the first search is queued from Shown instead.
            searchBox.Text = initialSearch ?? string.Empty;
            ApplySearchTextDirection();
            searchBox.TextChanged += (sender, args) =>
            {
                ApplySearchTextDirection();
                QueueSearch();
            };
            searchDelay.Tick += (sender, args) => RunSearch();
            // Enter picks the current row when selection is enabled and a row is current;
            // otherwise it searches at once, skipping the debounce. Down moves into the grid only
            // when results exist, since selectButton is enabled only when rows are bound.
            searchBox.KeyDown += (sender, args) =>
            {
                if (args.KeyCode == Keys.Return)
                {
                    args.SuppressKeyPress = true;
                    if (selectButton.Enabled && resultsGrid.CurrentRow != null) SelectResult();
                    else RunSearch();
                }
                else if (args.KeyCode == Keys.Down && selectButton.Enabled)
                {
                    args.SuppressKeyPress = true;
                    resultsGrid.Focus();
                }
            };
            resultsGrid.KeyDown += (sender, args) =>
            {
                // Up on the first row hands focus back to the search box, pairing with Down in the
                // box.
                if (args.KeyCode == Keys.Up && resultsGrid.CurrentRow != null && resultsGrid.CurrentRow.Index == 0)
                {
                    args.SuppressKeyPress = true;
                    searchBox.Focus();
                }
                else if (args.KeyCode == Keys.Return)
                {
                    args.SuppressKeyPress = true;
                    SelectResult();
                }
            };
            // A RowIndex of -1 is a header double-click and is ignored.
            resultsGrid.CellDoubleClick += (sender, args) => { if (args.RowIndex >= 0) SelectResult(); };
            selectButton.Click += (sender, args) => SelectResult();
            // Two Shown handlers run in subscription order. This one focuses the box and starts
            // the first search; the next one redoes presentation and column widths once the final
            // size is known.
            Shown += (sender, args) =>
            {
                searchBox.Focus();
                if (!previewMode)
                {
                    searchBox.SelectAll();
                    QueueSearch();
                }
                else
                {
                    // In preview the caret goes to the end with nothing selected, and no search is
                    // queued.
                    searchBox.SelectionStart = searchBox.TextLength;
                    searchBox.SelectionLength = 0;
                }
            };
            Resize += (sender, args) => ApplyResponsiveColumns();
            Shown += (sender, args) =>
            {
                ApplyPresentation();
                ApplyResponsiveColumns();
            };
            if (previewMode)
            {
                PopulatePreviewResults();
            }
            else
            {
                // When the session notification fires and either session is no longer current, the
                // dialog shuts search down.
                UiSessionSubscription.Attach(this, () =>
                {
                    if (!CurrentContext) RejectInvalidSearchContext();
                });
            }
        }

        /// <summary>
        /// Arabic is the source text; it is translated only for left-to-right presentation.
        /// </summary>
        private string Present(string arabicText)
        {
            return presentationLeftToRight ? UiLanguageCatalog.Translate(arabicText) : arabicText;
        }

        /// <summary>
        /// Rewrites every label, accessible name, alignment and direction from the current
        /// presentation flag. It runs from the constructor and again on Shown.
        /// </summary>
        private void ApplyPresentation()
        {
            Text = Present("البحث السريع عن الأصناف");
            if (Controls.Find("quickSearchTitle", true).FirstOrDefault() is Label title) title.Text = Present("البحث السريع عن الأصناف");
            if (Controls.Find("quickSearchResultsTitle", true).FirstOrDefault() is Label resultsTitle)
                resultsTitle.Text = Present("نتائج الأصناف");
            // Clearing Items resets the selection, so the old index is saved (a missing selection
            // of -1 becomes 0) and restored while the flag suppresses QueueSearch.
            updatingSuggestionMode = true;
            var selectedMode = Math.Max(0, suggestionMode.SelectedIndex);
            suggestionMode.Items.Clear();
            suggestionMode.Items.Add(Present("الأكثر بيعًا"));
            suggestionMode.Items.Add(Present("اختياراتي المتكررة"));
            suggestionMode.SelectedIndex = selectedMode;
            updatingSuggestionMode = false;
            suggestionMode.AccessibleName = Present("نوع الاقتراحات");
            // Mode switching is offered only outside preview, with a frequent session, a current
            // context and a blank box.
            suggestionMode.Enabled = !previewMode && frequentSession != null && CurrentContext && string.IsNullOrWhiteSpace(searchBox.Text);
            DesktopComponents.StyleNativeSelectFrame(suggestionFrame, suggestionMode, presentationLeftToRight);
            searchBox.AccessibleName = Present("الاسم أو الباركود أو الشركة");
            resultsGrid.AccessibleName = Present("نتائج البحث السريع عن الأصناف");
            resultsGrid.AccessibleDescription = Present("استخدم سهم لأسفل ثم Enter لاختيار الصنف المحدد.");
            statusLabel.AccessibleName = Present("حالة البحث السريع");
            selectButton.Text = Present("اختيار الصنف");
            selectButton.AccessibleName = Present("اختيار الصنف المحدد");
            selectButton.AccessibleDescription = Present("يفتح الصنف المحدد في البيع أو الشراء.");
            closeButton.Text = Present("إغلاق");
            closeButton.AccessibleName = Present("إغلاق البحث السريع");
            selectButton.IconPosition = closeButton.IconPosition = presentationLeftToRight
                ? TAlignMini.Right
                : TAlignMini.Left;
            statusLabel.Text = previewMode
                ? Present("معاينة البحث دون اتصال بقاعدة البيانات.")
                : Present("ابحث بالاسم أو الباركود أو الشركة. Enter للاختيار، Esc للإغلاق.");
            // Direction is applied to the whole form first; the title and status alignments below
            // are then set explicitly afterwards.
            UiDirection.Apply(this, presentationLeftToRight);
            if (Controls.Find("quickSearchTitle", true).FirstOrDefault() is Label panelTitle)
                panelTitle.TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            if (Controls.Find("quickSearchResultsTitle", true).FirstOrDefault() is Label gridTitle)
                gridTitle.TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            statusLabel.TextAlign = presentationLeftToRight ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
            ApplySearchTextDirection();
            if (Controls.Find("quickSearchActions", true).FirstOrDefault() is FlowLayoutPanel actions)
            {
                actions.RightToLeft = RightToLeft.No;
                actions.FlowDirection = presentationLeftToRight
                    ? FlowDirection.LeftToRight
                    : FlowDirection.RightToLeft;
            }
            // Also called on every ApplyResponsiveColumns pass, so column order and header text
            // are reassigned after each resize or rebind.
            UiTheme.ApplyStatusStripPresentation(this, presentationLeftToRight);
            ApplyGridPresentation();
        }

        private void ApplySearchTextDirection()
        {
            UiDirection.ApplyContentDirection(searchBox, presentationLeftToRight);
        }

        private void ApplyGridPresentation()
        {
            // Mirror the whole grid instead of mixing RTL headers with LTR rows.
            resultsGrid.RightToLeft = presentationLeftToRight
                ? RightToLeft.No
                : RightToLeft.Yes;
            var alignment = presentationLeftToRight
                ? DataGridViewContentAlignment.MiddleLeft
                : DataGridViewContentAlignment.MiddleRight;
            resultsGrid.ColumnHeadersDefaultCellStyle.Alignment = alignment;
            resultsGrid.DefaultCellStyle.Alignment = alignment;
            resultsGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            // A fixed header height, since height resizing is disabled just above.
            resultsGrid.ColumnHeadersHeight = 58;
            var columnOrder = new[]
            {
                "MedName", "Barcode", "CompName", "MedQty", "Sprice", "ExpDate",
                "NetSold", "ChoiceCount"
            };
            // DisplayIndex is assigned in list order, so the on-screen order follows this array
            // regardless of how the columns were added.
            for (var index = 0; index < columnOrder.Length; index++)
                resultsGrid.Columns[columnOrder[index]].DisplayIndex = index;
            SetHeader("MedName", "الصنف");
            SetHeader("Barcode", "الباركود");
            SetHeader("CompName", "الشركة/المورد");
            SetHeader("MedQty", "الرصيد المسجل");
            SetHeader("Sprice", "سعر البيع");
            SetHeader("ExpDate", "انتهاء الصنف");
            SetHeader("NetSold", "صافي المباع (30 يومًا)");
            resultsGrid.Columns["ChoiceCount"].HeaderText = Present("مرات الإضافة");
        }

        private void SetHeader(string columnName, string arabicText)
        {
            // A missing column is skipped here, unlike the direct ChoiceCount assignment below.
            if (resultsGrid.Columns.Contains(columnName))
                resultsGrid.Columns[columnName].HeaderText = Present(arabicText);
        }

        /// <summary>
        /// Splits the usable width among visible columns by fixed percentages. Example: a client
        /// width of 800 with a 17-pixel scrollbar gives 781, which is wide with six columns. The
        /// widths are 195, 140, 140, 78 and 93, and the last column takes the remaining 135.
        /// </summary>
        private void ApplyResponsiveColumns()
        {
            // Skipped before the grid exists or while it has no width, such as when the form is
            // minimized.
            if (resultsGrid == null || resultsGrid.ClientSize.Width <= 0) return;
            var available = resultsGrid.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2;
            // Below 500 pixels the barcode and company columns hide, and so do both count columns.
            // That leaves four columns split 38/17/19/26; at 400 that is 152, 68 and 76, with 104
            // for the last.
            var compact = available < 500;
            var medium = available >= 500 && available < 760;
            resultsGrid.Columns["MedName"].Visible = true;
            resultsGrid.Columns["Barcode"].Visible = !compact;
            resultsGrid.Columns["CompName"].Visible = !compact;
            resultsGrid.Columns["MedQty"].Visible = true;
            resultsGrid.Columns["Sprice"].Visible = true;
            resultsGrid.Columns["ExpDate"].Visible = true;
            resultsGrid.Columns["NetSold"].Visible = !previewMode && !compact
                && string.IsNullOrWhiteSpace(searchBox.Text) && !PersonalSuggestions;
            resultsGrid.Columns["ChoiceCount"].Visible = !previewMode && !compact && PersonalSuggestions;
            var visibleColumns = resultsGrid.Columns.Cast<DataGridViewColumn>().Where(column => column.Visible).ToArray();
            resultsGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            var percentages = compact ? new[] { 38, 17, 19, 26 }
                : visibleColumns.Length == 7 ? new[] { 22, 16, 16, 9, 10, 14, 13 }
                : medium ? new[] { 25, 19, 19, 11, 12, 14 }
                : new[] { 25, 18, 18, 10, 12, 17 };
            var used = 0;
            for (var index = 0; index < visibleColumns.Length; index++)
            {
                visibleColumns[index].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                visibleColumns[index].MinimumWidth = 48;
                var width = index == visibleColumns.Length - 1
                    ? Math.Max(48, available - used)
                    : Math.Max(48, available * percentages[Math.Min(index, percentages.Length - 1)] / 100);
                visibleColumns[index].Width = width;
                used += width;
            }
            // ISO dates must not truncate in any supported locale/DPI.
            var expiry = resultsGrid.Columns["ExpDate"];
            // The minimum is the rendered width of a sample ISO date plus cell padding plus 12.
            // Any shortfall is taken from the name column, down to its 48-pixel minimum.
            var minimumExpiry = TextRenderer.MeasureText(
                "2099-12-31",
                resultsGrid.DefaultCellStyle.Font ?? resultsGrid.Font).Width
                + resultsGrid.DefaultCellStyle.Padding.Horizontal + 12;
            if (expiry.Width < minimumExpiry)
            {
                var extra = minimumExpiry - expiry.Width;
                var name = resultsGrid.Columns["MedName"];
                name.Width = Math.Max(name.MinimumWidth, name.Width - extra);
                expiry.Width = minimumExpiry;
            }
            // After the expiry adjustment the total can exceed the available width, and then a
            // horizontal scrollbar is turned on.
            resultsGrid.ScrollBars = visibleColumns.Sum(column => column.Width) > available
                ? ScrollBars.Both
                : ScrollBars.Vertical;
            ApplyGridPresentation();
        }

        /// <summary>
        /// Binds one hard-coded item directly as MedicineSearchItem rather than SuggestionRow.
        /// Selection stays disabled, and SelectResult also returns early in preview.
        /// </summary>
        private void PopulatePreviewResults()
        {
            resultsGrid.DataSource = new BindingList<MedicineSearchItem>(new List<MedicineSearchItem>
            {
                new MedicineSearchItem
                {
                    MedName = "باراسيتامول 500 mg",
                    Barcode = "6290000000001",
                    CompName = "Pharma — شركة محلية",
                    MedQty = 24m,
                    Sprice = 1000m,
                    ExpDate = new DateTime(2028, 1, 1),
                    NetSold = 18m
                }
            });
            selectButton.Enabled = false;
            ApplyResponsiveColumns();
        }

        /// <summary>
        /// Called on each text or mode change. It only schedules; the search itself runs from the
        /// timer tick.
        /// </summary>
        private void QueueSearch()
        {
            if (previewMode) return;
            suggestionMode.Enabled = frequentSession != null && CurrentContext && string.IsNullOrWhiteSpace(searchBox.Text);
            // Invalidate any slower response before it is queued; otherwise its
            // version can match while this request waits behind the debounce.
            searchVersion++;
            // Cancelling the old token makes its await end early or its result be discarded, and
            // clearing the grid now keeps stale rows from being chosen during the debounce.
            pendingSearch?.Cancel();
            searchDelay.Stop();
            ClearResults();
            // Shows a loading message that matches the mode the coming search will use.
            statusLabel.Text = PersonalSuggestions
                ? Present("جارٍ تحميل اختياراتك…")
                : (string.IsNullOrWhiteSpace(searchBox.Text)
                    ? Present("جارٍ تحميل الأكثر مبيعًا…")
                    : Present("جارٍ البحث…"));
            searchDelay.Start();
        }

        /// <summary>
        /// Async void bridge for the timer tick and the Enter key; failures of the lookup calls are
        /// caught inside RunSearchAsync.
        /// </summary>
        private async void RunSearch()
        {
            await RunSearchAsync();
        }

        /// <summary>
        /// Runs one search immediately. It stops the debounce, cancels and supersedes any earlier
        /// request, fetches from the frequent session or the search service, then rechecks
        /// freshness and session validity before binding.
        /// </summary>
        internal async Task RunSearchAsync()
        {
            if (previewMode || IsDisposed || Disposing) return;
            if (!CurrentContext)
            {
                RejectInvalidSearchContext();
                return;
            }
            searchDelay.Stop();
            pendingSearch?.Cancel();
            var version = ++searchVersion;
            // Row and scroll position are read before ClearResults, because unbinding resets both.
            var previousRow = resultsGrid.CurrentRow?.Index ?? -1;
            var previousTop = resultsGrid.FirstDisplayedScrollingRowIndex;
            ClearResults();
            var query = searchBox.Text.Trim();
            var showPersonal = PersonalSuggestions;
            // The query is trimmed, so whitespace-only text counts as blank and gets popular or
            // personal suggestions.
            var showPopular = query.Length == 0 && !showPersonal;
            var cancellation = new CancellationTokenSource();
            pendingSearch = cancellation;
            statusLabel.Text = Present("جارٍ البحث…");
            try
            {
                IReadOnlyList<MedicineSearchItem> results;
                IReadOnlyDictionary<string, int> counts = null;
                if (showPersonal)
                {
                    // Reaching personal mode without a session is reported through the general
                    // failure branch below.
                    if (frequentSession == null) throw new InvalidOperationException("Frequent suggestions unavailable.");
                    var snapshot = await frequentSession.ReadAsync(cancellation.Token);
                    results = snapshot.Items;
                    counts = snapshot.Counts;
                }
                else
                {
                    results = await searchSession.Service.SearchAsync(query, searchSession.Actor, cancellation.Token);
                }
                // After the await, a disposed form, a cancelled token or a newer version means
                // another search or a close owns the grid, so this result is dropped.
                if (IsDisposed || Disposing || cancellation.IsCancellationRequested || version != searchVersion)
                    return;
                // The session may have changed during the await, so it is checked again before
                // showing anything.
                if (!CurrentContext)
                {
                    RejectInvalidSearchContext();
                    return;
                }
                // ApplyResponsiveColumns, called right after, recomputes this from the live box
                // text and width, so in compact layouts the column hides again.
                resultsGrid.Columns["NetSold"].Visible = showPopular;
                // Every item is wrapped so the grid can show a choice count; the count is looked
                // up by medicine name only in personal mode and is null otherwise.
                resultsGrid.DataSource = new BindingList<SuggestionRow>(results
                    .Select(item => new SuggestionRow(item, counts?[item.MedName])).ToList());
                ApplyResponsiveColumns();
                // The previous row and scroll position are restored only when they are still
                // within the new row count.
                if (previousRow >= 0 && previousRow < resultsGrid.Rows.Count)
                {
                    resultsGrid.CurrentCell = resultsGrid.Rows[previousRow].Cells[0];
                    if (previousTop >= 0 && previousTop < resultsGrid.Rows.Count)
                        resultsGrid.FirstDisplayedScrollingRowIndex = previousTop;
                }
                // This flag is the gate that Enter, Down and SelectResult all check.
                selectButton.Enabled = results.Count > 0;
                // Status text follows the mode. In plain search, exactly 100 results shows a
                // narrowing hint instead of the count.
                if (showPersonal)
                    statusLabel.Text = results.Count == 0
                        ? Present("لا توجد اختيارات متكررة متاحة. اكتب للبحث عن أي صنف.")
                        : Present("اختياراتك المتكررة؛ الرصيد والسعر الحاليان. تحقق الصلاحية عند الإضافة.");
                else if (showPopular)
                    statusLabel.Text = results.Count == 0
                        ? Present("لا توجد اقتراحات من حركة آخر 30 يومًا. اكتب للبحث عن أي صنف.")
                        : Present("الأكثر مبيعًا: صافي حركة آخر 30 يومًا بعد الإلغاءات. تحقق الصلاحية عند الإضافة.");
                else
                    statusLabel.Text = results.Count == 0
                        ? Present("لا توجد أصناف مطابقة. عدّل عبارة البحث.")
                        : (results.Count == 100
                            ? Present("أول 100 نتيجة؛ ضيّق البحث. الرصيد وتاريخ الصنف لا يثبتان صلاحية الدفعات.")
                            : Present("النتائج: ") + results.Count + Present(". الرصيد وتاريخ الصنف لا يثبتان صلاحية الدفعات."));
            }
            catch (OperationCanceledException)
            {
                // A newer search owns the status text.
            }
            catch (Exception ex)
            {
                // Only the latest search reports an error. The support code returned by the logger
                // is appended to the status.
                if (!IsDisposed && version == searchVersion)
                {
                    if (!CurrentContext)
                    {
                        RejectInvalidSearchContext();
                        return;
                    }
                    var code = AppDiagnostics.Log("MedicineQuickSearch", ex);
                    UiTheme.SetStatus(statusLabel, (presentationLeftToRight
                        ? "Search failed. Retry with Enter. Support code: "
                        : "تعذر البحث. أعد المحاولة بـ Enter. رمز الدعم: ") + code, false);
                }
            }
            finally
            {
                // A newer search may already have replaced the field; clearing it only on a match
                // keeps that newer source reachable for cancellation.
                if (ReferenceEquals(pendingSearch, cancellation)) pendingSearch = null;
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Stops the timer, cancels the request and bumps the version so any in-flight result is
        /// dropped, then clears selection and results. Nothing in this class sets searchBox.Enabled
        /// back to true, so the window stays unusable until reopened.
        /// </summary>
        private void RejectInvalidSearchContext()
        {
            searchDelay.Stop();
            pendingSearch?.Cancel();
            searchVersion++;
            SelectedMedicine = null;
            ClearResults();
            searchBox.Enabled = false;
            suggestionMode.Enabled = false;
            UiTheme.SetStatus(statusLabel, presentationLeftToRight
                ? "Your session or search access changed. Reopen this window."
                : "تغيرت الجلسة أو صلاحية البحث. أعد فتح النافذة.", false);
        }

        /// <summary>
        /// Rechecks the sessions whenever the window regains focus, catching changes that happened
        /// while it was in the background.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            if (!previewMode && !IsDisposed && !Disposing && !CurrentContext)
                RejectInvalidSearchContext();
        }

        /// <summary>
        /// Disabling selection first keeps Enter and double-click from acting on rows while the
        /// data source is detached.
        /// </summary>
        private void ClearResults()
        {
            selectButton.Enabled = false;
            resultsGrid.DataSource = null;
        }

        /// <summary>
        /// Checks the session before anything else, even with results on screen. It accepts both
        /// bound row types: SuggestionRow from live searches and MedicineSearchItem from preview.
        /// Only the name and company are passed on.
        /// </summary>
        private void SelectResult()
        {
            if (previewMode) return;
            if (!CurrentContext)
            {
                RejectInvalidSearchContext();
                return;
            }
            if (!selectButton.Enabled || resultsGrid.CurrentRow == null) return;
            var row = resultsGrid.CurrentRow.DataBoundItem as SuggestionRow;
            var item = row == null ? resultsGrid.CurrentRow.DataBoundItem as MedicineSearchItem : row.Item;
            if (item == null) return;
            SelectedMedicine = new MedicineLookupResult(item.MedName, item.CompName);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Bumping the version makes a search still awaiting its result drop it when it resumes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !IsDisposed)
            {
                searchVersion++;
                searchDelay.Stop();
                searchDelay.Dispose();
                pendingSearch?.Cancel();
                ClearResults();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a six-row table: title, search frame, list header holding the results title and
        /// mode combo, the grid filling the remaining height, status and the footer buttons. Text
        /// starts in Arabic right-to-left form and is rewritten by ApplyPresentation. The control
        /// names are what the constructor and ApplyPresentation look up.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "البحث السريع عن الأصناف";
            Name = "MedicineQuickSearchForm";
            ClientSize = new Size(760, 480);
            MinimumSize = new Size(380, 400);
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            KeyPreview = true;
            ShowInTaskbar = false;

            var layout = new TableLayoutPanel
            {
                Name = "quickSearchLayout",
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6,
                Padding = new Padding(16, 10, 16, 10),
                BackColor = UiTheme.Background
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64f));

            var title = new Label
            {
                Name = "quickSearchTitle",
                Text = "البحث السريع عن الأصناف",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                Font = AppFonts.Create(16f, FontStyle.Bold)
            };

            searchBox = new TextBox
            {
                Name = "quickSearchText",
                Dock = DockStyle.None,
                MaxLength = 200,
                AccessibleName = "الاسم أو الباركود أو الشركة",
                TabIndex = 0,
                Margin = new Padding(0, 5, 0, 5)
            };
            searchFrame = DesktopComponents.NativeTextFrame(searchBox, "quickSearchTextFrame", false);
            searchFrame.Dock = DockStyle.Fill;
            searchFrame.Margin = new Padding(0, 2, 0, 2);
            var resultsTitle = new Label
            {
                Name = "quickSearchResultsTitle",
                Text = "نتائج الأصناف",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                Font = AppFonts.Create(10f, FontStyle.Bold)
            };
            var listHeader = new TableLayoutPanel
            {
                Name = "quickSearchSuggestionsHeader",
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                BackColor = UiTheme.Background
            };
            listHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35f));
            listHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65f));
            suggestionMode = new ComboBox
            {
                Name = "quickSearchSuggestionMode",
                DropDownStyle = ComboBoxStyle.DropDownList,
                TabIndex = 1,
                IntegralHeight = true
            };
            suggestionFrame = DesktopComponents.NativeSelectFrame(
                suggestionMode,
                "quickSearchSuggestionFrame",
                "نوع الاقتراحات",
                false,
                false);
            suggestionFrame.Dock = DockStyle.Fill;
            suggestionFrame.Margin = Padding.Empty;
            listHeader.Controls.Add(resultsTitle, 0, 0);
            listHeader.Controls.Add(suggestionFrame, 1, 0);

            resultsGrid = new DataGridView
            {
                Name = "quickSearchResults",
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoGenerateColumns = false,
                RowHeadersVisible = false,
                TabIndex = 2,
                Margin = new Padding(0, 2, 0, 0)
            };
            var columnNames = new[] { "MedName", "Barcode", "CompName", "MedQty", "Sprice", "ExpDate" };
            var headers = new[] { "الصنف", "الباركود", "الشركة/المورد", "الرصيد المسجل", "سعر البيع", "انتهاء الصنف" };
            for (var index = 0; index < columnNames.Length; index++)
            {
                resultsGrid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = columnNames[index],
                    DataPropertyName = columnNames[index],
                    HeaderText = headers[index],
                    Width = index == 0 ? 180 : 120,
                    SortMode = DataGridViewColumnSortMode.NotSortable
                });
            }
            resultsGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "NetSold",
                DataPropertyName = "NetSold",
                HeaderText = "صافي المباع (30 يومًا)",
                Width = 150,
                Visible = false,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            resultsGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "ChoiceCount",
                DataPropertyName = "ChoiceCount",
                HeaderText = "مرات الإضافة",
                Width = 150,
                Visible = false,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            resultsGrid.Columns["ExpDate"].DefaultCellStyle.Format = "yyyy-MM-dd";

            statusLabel = new Label
            {
                Name = "quickSearchStatus",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                Text = "ابحث بالاسم أو الباركود أو الشركة. Enter للاختيار، Esc للإغلاق."
            };
            var footer = new Panel { Name = "quickSearchFooter", Dock = DockStyle.Fill };
            var actions = new FlowLayoutPanel
            {
                Name = "quickSearchActions",
                Dock = DockStyle.Fill,
                WrapContents = false,
                AutoScroll = false,
                Padding = new Padding(0, 7, 0, 0)
            };
            selectButton = DesktopComponents.Action("quickSearchSelect", "اختيار الصنف", AppIcon.Confirm, false);
            selectButton.Size = new Size(150, 44);
            selectButton.Enabled = false;
            selectButton.TabIndex = 3;
            closeButton = DesktopComponents.Action("quickSearchClose", "إغلاق", AppIcon.Close, false);
            closeButton.Size = new Size(106, 44);
            closeButton.TabIndex = 4;
            closeButton.Click += (sender, args) => Close();
            actions.Controls.Add(selectButton);
            actions.Controls.Add(closeButton);
            footer.Controls.Add(actions);

            layout.Controls.Add(title, 0, 0);
            layout.Controls.Add(searchFrame, 0, 1);
            layout.Controls.Add(listHeader, 0, 2);
            layout.Controls.Add(resultsGrid, 0, 3);
            layout.Controls.Add(statusLabel, 0, 4);
            layout.Controls.Add(footer, 0, 5);
            Controls.Add(layout);
        }

        /// <summary>
        /// The public properties match the grid columns' DataPropertyName values, so binding fills
        /// them, including the extra ChoiceCount.
        /// </summary>
        private sealed class SuggestionRow
        {
            /// <summary>
            /// A field rather than a public property, so the binding ignores it; SelectResult reads
            /// the original item from it.
            /// </summary>
            internal readonly MedicineSearchItem Item;

            internal SuggestionRow(MedicineSearchItem item, int? count)
            {
                Item = item;
                ChoiceCount = count;
            }

            public string MedName => Item.MedName;
            public string Barcode => Item.Barcode;
            public string CompName => Item.CompName;
            public decimal? MedQty => Item.MedQty;
            public decimal? Sprice => Item.Sprice;
            public DateTime? ExpDate => Item.ExpDate;
            public decimal? NetSold => Item.NetSold;
            public int? ChoiceCount { get; }
        }
    }
}
