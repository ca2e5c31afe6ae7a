/*
 * Turns a ComboBox into a search box that shows matches in its own non-activating popup form
 * instead of the native drop-down list. Typing restarts a 140 ms debounce; ShowResults then
 * filters Items with ArabicSearchText.Contains and sizes the popup under the field. It keeps up to
 * 8 recent result lists while Items holds the same string instances and the culture comparison is
 * unchanged. Enter goes to CommitChoice. It raises SearchRequested with the trimmed text when a
 * handler exists and no result was picked explicitly. Otherwise it copies the highlighted row into
 * the combo and raises CommitRequested. Hiding is driven by an application message filter, owner
 * form events and the control's own moves. The flags selecting, showingResults and
 * explicitResultChoice coordinate these paths.
 */
#nullable enable
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using WinFormsApp = System.Windows.Forms.Application;

namespace telvitia;

/// <summary>
/// Compact globally-reachable medicine search with scanning and direct add.
/// </summary>
internal sealed class MedicineSearchComboBox : ComboBox, IMessageFilter
{
    private const int SetCueBannerMessage = 0x1703; // CB_SETCUEBANNER
    // The native banner is text content, not an accessibility label. Apply the
    // English placeholder (or its Arabic translation) every time the handle is
    // recreated.
    private string? cueBanner;
    /// <summary>
    /// Scratch list refilled on every ShowResults call; it is cleared first, so it never mixes two
    /// queries.
    /// </summary>
    private readonly List<object> matchedItems = new();
    /// <summary>
    /// Keyed by the exact trimmed query with ordinal comparison. The empty key holds the unfiltered
    /// list used by F4 and the drop-down button.
    /// </summary>
    private readonly Dictionary<string, object[]> queryResults = new(StringComparer.Ordinal);
    /// <summary>
    /// Insertion order of cached queries. When 8 are held, the oldest is dequeued and removed from
    /// queryResults.
    /// </summary>
    private readonly Queue<string> queryOrder = new();
    /// <summary>
    /// Snapshot of Items at the time the cache was built. It is compared by reference to notice any
    /// replaced, added or removed item.
    /// </summary>
    private object[]? stringSource;
    private CompareInfo? queryComparison;
    private SearchResultsWindow? popup;
    private ListBox? results;
    private Label? emptyResults;
    /// <summary>
    /// Restarted on each text update, so a burst of keystrokes produces one filter pass 140 ms
    /// after the last key.
    /// </summary>
    private readonly System.Windows.Forms.Timer searchDebounce = new() { Interval = 140 };
    private bool searchLeftToRight;
    private Form? owner;
    /// <summary>
    /// True while SelectResult writes SelectedItem. The text-change handlers then do not treat that
    /// write as user typing.
    /// </summary>
    private bool selecting;
    /// <summary>
    /// True only during popup.Show. Owner deactivation or moves raised by showing the popup are
    /// then ignored instead of hiding it again.
    /// </summary>
    private bool showingResults;
    /// <summary>
    /// Field text at the moment the list was last shown. A listed result is accepted only while
    /// Text still equals it.
    /// </summary>
    private string? resultsInputText;
    /// <summary>
    /// Set when the user picks a row by mouse or by navigation keys, and cleared by typing.
    /// CommitChoice uses it to choose between its two paths.
    /// </summary>
    private bool explicitResultChoice;

    internal MedicineSearchComboBox()
    {
        // The tick stops the timer first, so each debounce runs once.
        searchDebounce.Tick += (_, _) =>
        {
            searchDebounce.Stop();
            if (IsDisposed || !Enabled || !Visible)
                return;
            ShowResults(filter: true);
        };
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr showWhenFocused, string? cueBanner);

    internal bool ResultsVisible => popup is { Visible: true };

    private sealed class SearchResultsWindow : Form
    {
        // Selecting a result must keep focus in the search field so the sale
        // scanner is not interrupted by the standard WinForms popup.
        protected override bool ShowWithoutActivation => true;
        protected override CreateParams CreateParams
        {
            get
            {
                var parameters = base.CreateParams;
                parameters.ExStyle |= 0x08000000; // WS_EX_NOACTIVATE
                return parameters;
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x21) // WM_MOUSEACTIVATE
            {
                m.Result = new IntPtr(3); // MA_NOACTIVATE: show, but do not take keyboard focus.
                return;
            }
            base.WndProc(ref m);
        }
    }

    /// <summary>
    /// Returns whether the query cache may be used for this call, emptying it whenever it would be
    /// stale. Items are compared to the snapshot with object !=, which is reference equality. A new
    /// string instance with the same text therefore still counts as a change and clears the cache.
    /// </summary>
    private bool CanReuseQueryResults(CompareInfo comparison)
    {
        // Cached results stay valid only while the items are the same strings
        // and the culture comparison has not changed.
        bool sameSource = stringSource is not null && stringSource.Length == Items.Count;
        if (sameSource)
        {
            for (int i = 0; i < stringSource!.Length; i++)
            {
                if (stringSource[i] != Items[i])
                {
                    sameSource = false;
                    break;
                }
            }
        }
        if (!sameSource)
        {
            stringSource = null;
            queryResults.Clear();
            queryOrder.Clear();
            var snapshot = new object[Items.Count];
            for (int i = 0; i < snapshot.Length; i++)
            {
                object item = Items[i];
                // A non-string item leaves stringSource null and the cache empty. Such lists are
                // never cached and are rescanned on every call.
                if (item is not string)
                    return false;
                snapshot[i] = item;
            }
            stringSource = snapshot;
        }
        // A different culture's CompareInfo could match differently, so results built under the
        // old one are dropped.
        if (!ReferenceEquals(queryComparison, comparison))
        {
            queryResults.Clear();
            queryOrder.Clear();
            queryComparison = comparison;
        }
        return true;
    }

    /// <summary>
    /// Direction comes from the argument or UiDirection.IsLeftToRight, and it sets the language of
    /// the banner, description, popup name and empty text. Built-in autocomplete is turned off so
    /// it does not compete with the popup.
    /// </summary>
    internal void ConfigureSearch(bool? leftToRight = null)
    {
        searchLeftToRight = leftToRight ?? UiDirection.IsLeftToRight;
        cueBanner = searchLeftToRight
            ? "Search medicine name or scan barcode"
            : "ابحث باسم الدواء أو امسح الباركود";
        DropDownStyle = ComboBoxStyle.DropDown;
        AutoCompleteMode = AutoCompleteMode.None;
        ApplyCueBanner();
        AccessibleDescription = searchLeftToRight
            ? "Type to search. Up/Down selects a result; Enter adds it to the cart."
            : "اكتب للبحث. الأسهم لاختيار نتيجة، وEnter لإضافتها إلى السلة.";
    }

    /// <summary>
    /// A recreated handle loses the native banner, so it is sent again here.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ApplyCueBanner();
    }

    private void ApplyCueBanner()
    {
        // Before the handle exists there is nothing to send to; OnHandleCreated applies the banner
        // later.
        if (!IsHandleCreated || string.IsNullOrEmpty(cueBanner))
            return;
        // The banner is a Windows edit-control message; Mono's WinForms has no user32 entry for
        // it, and the field works without the banner.
        try { _ = SendMessage(Handle, SetCueBannerMessage, IntPtr.Zero, cueBanner); }
        catch (EntryPointNotFoundException) { }
        catch (DllNotFoundException) { }
    }

    internal event EventHandler? CommitRequested;

    internal event EventHandler<MedicineSearchRequestEventArgs>? SearchRequested;

    /// <summary>
    /// Any text change not made by SelectResult invalidates an explicit pick, including
    /// programmatic assignments.
    /// </summary>
    protected override void OnTextChanged(EventArgs e)
    {
        if (!selecting)
            explicitResultChoice = false;
        base.OnTextChanged(e);
    }

    protected override void OnTextUpdate(EventArgs e)
    {
        base.OnTextUpdate(e);
        if (selecting)
            return;
        explicitResultChoice = false;
        searchDebounce.Stop();
        searchDebounce.Start();
    }

    /// <summary>
    /// The native list is closed at once and the popup is shown unfiltered. The base handler is not
    /// called.
    /// </summary>
    protected override void OnDropDown(EventArgs e)
    {
        DroppedDown = false;
        ShowResults(filter: false);
    }

    protected override void WndProc(ref Message m)
    {
        // A show request with a nonzero wParam is redirected to the popup; a hide request (zero)
        // goes on to the base control.
        if (m.Msg == 0x014F && m.WParam != IntPtr.Zero)  // CB_SHOWDROPDOWN
        {
            ShowResults(filter: false);
            return;
        }
        // A left click on the drop-down button band opens the result popup
        // instead of the native list.
        if (m.Msg == 0x0201 && Enabled)
        {
            // The client x is the signed low 16 bits of lParam. With Width 300 and a 17 px
            // scroll-bar width, any x of 278 or more opens the popup in left-to-right layout.
            int localX = unchecked((short)(long)m.LParam);
            if (RightToLeft == RightToLeft.Yes
                ? localX < SystemInformation.VerticalScrollBarWidth + 5
                : localX >= Width - SystemInformation.VerticalScrollBarWidth - 5)
            {
                _ = Focus();
                ShowResults(filter: false);
                return;
            }
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// With filter false the query is empty, so every item matches. The popup is still only created
    /// once the control is on a form.
    /// </summary>
    internal void ShowResults(bool filter)
    {
        if (!Enabled || !Visible || IsDisposed)
            return;

        EnsurePopup();
        if (owner is null || owner.IsDisposed)
            return;

        if (!results!.Font.Equals(Font)) results.Font = Font;

        results.RightToLeft = RightToLeft;
        string query = filter ? Text.Trim() : string.Empty;
        var comparison = CultureInfo.CurrentCulture.CompareInfo;
        int previousCount = results.Items.Count;
        // This must run before the cache lookup, because it may empty the cache when Items or the
        // culture changed.
        bool reuseResults = CanReuseQueryResults(comparison);
        matchedItems.Clear();
        if (reuseResults && queryResults.TryGetValue(query, out object[]? cachedResults))
        {
            matchedItems.AddRange(cachedResults);
        }
        else
        {
            foreach (object item in Items)
            {
                if (query.Length == 0
                    || ArabicSearchText.Contains(Convert.ToString(item), query))
                    matchedItems.Add(item);
            }
            // Lists over 4096 matches are not stored, so large arrays are not kept. Non-string
            // lists are excluded because reuseResults is false for them.
            if (reuseResults && matchedItems.Count <= 4096)
            {
                // Keep the recent searches responsive.
                const int maximumCachedQueries = 8;
                if (queryResults.Count == maximumCachedQueries)
                    queryResults.Remove(queryOrder.Dequeue());
                queryResults[query] = matchedItems.ToArray();
                queryOrder.Enqueue(query);
            }
        }

        // Preserve the current selection and scroll position when the list
        // is rebuilt.
        string? preservedSelection = results.SelectedItem is null
            ? null : Convert.ToString(results.SelectedItem);
        int preservedTopIndex = results.TopIndex;
        // The list counts as unchanged only when every row is the same string instance in the same
        // order. The ListBox is then left untouched, keeping its selection and scroll position.
        bool unchanged = matchedItems.Count == previousCount;
        if (unchanged)
        {
            for (int i = 0; i < matchedItems.Count; i++)
            {
                if (matchedItems[i] is not string || matchedItems[i] != results.Items[i])
                {
                    unchanged = false;
                    break;
                }
            }
        }

        if (!unchanged)
        {
            results.BeginUpdate();
        }
        try
        {
            if (!unchanged)
            {
                results.Items.Clear();
                results.Items.AddRange(matchedItems.ToArray());
            }
            // Row choice after a rebuild, or when nothing is selected: an exact case-insensitive
            // match of the query first, then the previous selection's text, then row 0. With
            // matches ["Paracetamol", "Para"] and query "para", row 1 is chosen.
            if (results.Items.Count > 0 && (!unchanged || results.SelectedIndex < 0))
            {
                int exact = matchedItems.FindIndex(item =>
                    string.Equals(Convert.ToString(item), query, StringComparison.CurrentCultureIgnoreCase));
                if (exact < 0 && preservedSelection is not null)
                    exact = matchedItems.FindIndex(item =>
                        string.Equals(Convert.ToString(item), preservedSelection, StringComparison.CurrentCultureIgnoreCase));
                results.SelectedIndex = exact >= 0 ? exact : 0;
            }
            // The old top row is clamped to the new count, so a shorter list does not scroll past
            // its end.
            if (!unchanged && results.Items.Count > 0)
                results.TopIndex = Math.Max(0, Math.Min(preservedTopIndex, results.Items.Count - 1));
        }
        finally
        {
            // EndUpdate is paired with the BeginUpdate above and runs only when the list was
            // rebuilt.
            if (!unchanged)
                results!.EndUpdate();
        }

        // Theme colours are reapplied on every call, so the popup uses the current UiTheme values
        // each time it is shown.
        results.BackColor = emptyResults!.BackColor = popup!.BackColor = UiTheme.Surface;
        results.ForeColor = emptyResults.ForeColor = UiTheme.Text;
        results.AccessibleName = AccessibleName + " — "
            + (searchLeftToRight ? "Results" : "نتائج البحث");
        // The list and the empty label both fill the popup, and only one of them is visible.
        bool hasResults = results.Items.Count > 0;
        results.Visible = hasResults;
        emptyResults.Text = searchLeftToRight ? "No matching items." : "لا توجد أصناف مطابقة.";
        emptyResults.Font = Font;
        emptyResults.RightToLeft = RightToLeft;
        emptyResults.Visible = !hasResults;

        Point select = PointToScreen(new(0, Height + 2));
        // Keep at most 8 rows below the field; hide the popup when not even
        // one full row fits on the screen.
        Rectangle desktop = Screen.FromControl(this).WorkingArea;
        // Example: a working area bottom of 1040 and a popup top of 900 give 132 px. With
        // ItemHeight 15, at least 19 px are needed. Twenty matches give min(8, 20) × 15 + 4 = 124
        // px, which fits. With no matches, Max(1, …) still leaves one row for the empty label.
        int spaceBelow = desktop.Bottom - select.Y - 8;
        if (spaceBelow < results.ItemHeight + 4)
        {
            HideResults();
            return;
        }
        int height = Math.Min(spaceBelow,
            Math.Max(1, Math.Min(8, results.Items.Count)) * results.ItemHeight + 4);
        // The width is the field width but at least 260 px, and never wider than the screen less
        // 16 px. X is clamped to keep 8 px from either screen edge.
        int width = Math.Min(Math.Max(Width, 260), desktop.Width - 16);

        popup.SetBounds(
            Math.Max(desktop.Left + 8, Math.Min(select.X, desktop.Right - width - 8)),
            select.Y, width, height);
        resultsInputText = Text;
        // Showing the popup can deactivate or move the owner; do not hide it
        // while it is being shown.
        showingResults = true;
        try
        {
            // The popup is shown with the form as owner only when hidden; later calls just
            // reposition and refill it.
            if (!popup.Visible)
                popup.Show(owner);
        }
        finally
        {
            showingResults = false;
        }
    }

    /// <summary>
    /// Built lazily, once, on the first ShowResults call. If the control is not yet on a form,
    /// nothing is built and ShowResults returns early. The owner captured here is the one whose
    /// events are unhooked in Dispose.
    /// </summary>
    private void EnsurePopup()
    {
        if (popup is not null)
            return;
        owner = FindForm();
        if (owner is null)
            return;

        popup = new SearchResultsWindow
        {
            Name = Name + "SearchResults",
            FormBorderStyle = FormBorderStyle.FixedSingle,
            ControlBox = false,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.Manual,
            AutoScaleMode = AutoScaleMode.None
        };
        results = new ListBox
        {
            Dock = DockStyle.Fill,
            // Use the computed popup height instead of an integral clamp
            // that would crop it again.
            IntegralHeight = false,
            BorderStyle = BorderStyle.None,
            Font = Font,
            BackColor = UiTheme.Surface,
            ForeColor = UiTheme.Text,
            RightToLeft = RightToLeft,
            AccessibleName = AccessibleName + " — " + (searchLeftToRight ? "Results" : "نتائج البحث"),
            TabStop = false
        };
        // A click copies the row into the field and returns keyboard focus to it.
        results.MouseClick += (_, _) => { explicitResultChoice = true; SelectResult(); _ = Focus(); };
        // Marking the pick explicit sends CommitChoice down the direct selection path rather than
        // raising SearchRequested.
        results.MouseDoubleClick += (_, _) => { explicitResultChoice = true; CommitChoice(); };
        results.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = e.SuppressKeyPress = true;
                CommitChoice();
            }
            else if (e.KeyCode == Keys.Escape)
            {
                // PreFilterMessage only watches mouse presses, so Escape in
                // the list hides it and returns focus to the field.
                e.Handled = e.SuppressKeyPress = true;
                HideResults();
                _ = Focus();
            }
        };
        emptyResults = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = UiTheme.Surface,
            ForeColor = UiTheme.Text,
            TabStop = false
        };
        popup.Controls.Add(emptyResults);
        popup.Controls.Add(results);
        owner.Deactivate += OwnerDeactivate;
        owner.Resize += OwnerDeactivate;
        owner.LocationChanged += OwnerDeactivate;
        // Registered once per control and removed in Dispose.
        WinFormsApp.AddMessageFilter(this);
    }

    /// <summary>
    /// One handler serves Deactivate, Resize and LocationChanged on the owner form.
    /// </summary>
    private void OwnerDeactivate(object? sender, EventArgs e)
    {
        if (!showingResults)
            HideResults();
    }

    internal void HideResults()
    {
        if (popup is { IsDisposed: false })
            popup.Visible = false;
    }

    /// <summary>
    /// Returns true only when the highlighted row was written into SelectedItem. If the text
    /// changed since the list was shown, or the row is no longer in Items, the list is refiltered
    /// and false is returned. The popup is hidden in finally whenever the write was attempted.
    /// </summary>
    private bool SelectResult()
    {
        // A result is only taken while the text still matches the query it
        // was listed for.
        if (results is null || results.SelectedItem is null)
            return false;
        if (!string.Equals(Text, resultsInputText, StringComparison.Ordinal) || !Items.Contains(results.SelectedItem))
        {
            ShowResults(filter: true);
            return false;
        }
        selecting = true;
        try
        {
            SelectedItem = results.SelectedItem;
            // Place the caret after the name instead of leaving the text selected.
            SelectionStart = Text.Length;
            SelectionLength = 0;
        }
        finally
        {
            selecting = false;
            HideResults();
        }
        return true;
    }

    /// <summary>
    /// Example: a handler is subscribed and the user types a query and presses Enter without moving
    /// the selection. SearchRequested then carries the trimmed text and the highlighted row, and
    /// the handler decides what to add. After Down, a click or another navigation key, the pick is
    /// explicit. The row is then selected and CommitRequested is raised.
    /// </summary>
    internal void CommitChoice()
    {
        if (!Enabled)
            return;
        // The owner decides whether this sale's catalog is narrowed/ambiguous;
        // unresolved text must not add the first global match to the cart.
        if (SearchRequested is not null && !explicitResultChoice)
        {
            // A list built for older text, or a row since removed from Items, is refreshed instead
            // of being sent.
            if (ResultsVisible && (!string.Equals(Text, resultsInputText, StringComparison.Ordinal) || (results?.SelectedItem is not null && !Items.Contains(results.SelectedItem))))
            {
                ShowResults(filter: true);
                return;
            }
            string query = Text.Trim();
            if (query.Length == 0)
            {
                ShowResults(filter: true);
                return;
            }
            // The candidate is the highlighted popup row when the popup is open, otherwise the
            // combo's own SelectedItem, which may be null.
            object? exact = ResultsVisible ? results!.SelectedItem : SelectedItem;
            HideResults();
            SearchRequested(this, new MedicineSearchRequestEventArgs(query, exact));
            return;
        }
        if (ResultsVisible && !SelectResult())
            return;
        // The direct path requires a selected item whose text equals the field, ignoring case.
        // Otherwise it shows the matches instead of committing.
        if (SelectedIndex < 0 || !string.Equals(Text, Convert.ToString(SelectedItem), StringComparison.CurrentCultureIgnoreCase))
        {
            ShowResults(filter: true);
            return;
        }
        HideResults();
        CommitRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Keys are handled here, before the native combo sees them. Returning true consumes them, so
    /// Enter and the arrows act on the popup rather than the native list.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Enter)
        {
            CommitChoice();
            return true;
        }
        if (keyData == Keys.Escape && ResultsVisible)
        {
            HideResults();
            return true;
        }
        if (keyData == Keys.F4 || keyData == (Keys.Alt | Keys.Down))
        {
            ShowResults(filter: false);
            return true;
        }
        if (keyData == Keys.Down || keyData == Keys.Up)
        {
            // The first arrow press only opens the filtered list; later presses move the
            // highlight.
            if (!ResultsVisible)
            {
                ShowResults(filter: true);
            }
            else if (results is { Items.Count: > 0 })
            {
                explicitResultChoice = true;
                // Clamped at both ends: with 5 rows and row 4 highlighted, Down stays on row 4.
                results.SelectedIndex = Math.Max(0, Math.Min(results.Items.Count - 1,
                    results.SelectedIndex + (keyData == Keys.Down ? 1 : -1)));
            }
            return true;
        }
        if (ResultsVisible && results is { Items.Count: > 0 })
        {
            if (keyData == Keys.PageDown || keyData == Keys.PageUp || keyData == Keys.Home || keyData == Keys.End)
            {
                // One page is the number of whole rows visible. A 124 px list with ItemHeight 15
                // gives 8.
                int pageSize = Math.Max(1, results.Height / Math.Max(1, results.ItemHeight));
                int target = results.SelectedIndex;
                if (keyData == Keys.Home)
                    target = 0;
                else if (keyData == Keys.End)
                    target = results.Items.Count - 1;
                else if (keyData == Keys.PageDown)
                    target = Math.Min(results.Items.Count - 1, target + pageSize);
                else
                    target = Math.Max(0, target - pageSize);
                explicitResultChoice = true;
                results.SelectedIndex = target;
                return true;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Sees left and right button presses for the whole application. It always returns false, so
    /// every message is still delivered. A press in a window that is not a WinForms control (hit is
    /// null) also hides the popup.
    /// </summary>
    public bool PreFilterMessage(ref Message m)
    {
        // Close the popup on a mouse press outside the field and its results.
        if (ResultsVisible && (m.Msg == 0x0201 || m.Msg == 0x0204))
        {
            Control? hit = Control.FromChildHandle(m.HWnd);
            if (!ReferenceEquals(hit, this) && !ReferenceEquals(hit, results) && !ReferenceEquals(hit, popup)
                && (hit is null || !Contains(hit)))
            {
                HideResults();
            }
        }
        return false;
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        if (!Enabled)
            HideResults();
    }

    /// <summary>
    /// Moving or resizing the field would leave the popup misplaced, so it is hidden unless
    /// ShowResults is currently showing it.
    /// </summary>
    protected override void OnLocationChanged(EventArgs e)
    {
        base.OnLocationChanged(e);
        if (!showingResults)
            HideResults();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        if (!showingResults)
            HideResults();
    }

    /// <summary>
    /// The popup is a separate form, not a child in Controls, so it is disposed here explicitly.
    /// The application-wide filter and the owner's events are removed so they no longer reference
    /// this control.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            WinFormsApp.RemoveMessageFilter(this);
            if (owner is not null)
            {
                owner.Deactivate -= OwnerDeactivate;
                owner.Resize -= OwnerDeactivate;
                owner.LocationChanged -= OwnerDeactivate;
            }
            searchDebounce.Stop();
            searchDebounce.Dispose();
            matchedItems.Clear();
            queryResults.Clear();
            queryOrder.Clear();
            stringSource = null;
            queryComparison = null;
            popup?.Dispose();
        }
        base.Dispose(disposing);
    }
}
