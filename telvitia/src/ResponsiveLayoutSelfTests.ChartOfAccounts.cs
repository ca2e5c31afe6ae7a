/*
 * Self-tests for the chart-of-accounts form, run against preview-mode forms shown far off screen,
 * with each failed check throwing InvalidOperationException. VerifyChartOfAccountsLayout first
 * runs VerifyChartSharedSurfaces, then checks the default form at three window sizes.
 * VerifyChartRefreshAndAcceptedPresentation feeds hand-built tables and failing delegates into
 * RefreshChartAsync and CompleteSavedAccountPresentationAsync. It then checks the tree, the status
 * label and the footer. Both methods that loop over Light and Dark themes and both text directions
 * change the shared ThemeMode setting, and each restores it in a finally block.
 */
using PharmacyManagement.Application;
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Four scenarios run for each theme and each direction: a chart with a cycle and an
        /// orphan, a failed read, an out-of-order refresh race, and accepted writes whose follow-up
        /// steps fail. The checks then cover footer and status layout at several sizes, and end
        /// with a refresh that completes after the form is disposed.
        /// </summary>
        private static void VerifyChartRefreshAndAcceptedPresentation()
        {
            // Kept so the finally block can put the user's theme back even when a check throws
            // midway.
            string originalMode = telvitia.Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string mode in new[] { "Light", "Dark" })
                {
                    telvitia.Properties.Setings.Default.ThemeMode = mode;
                    // UiTheme.Apply runs on a throwaway form right after each mode switch, so the
                    // new mode is applied before any chart form is built. The temporary form is
                    // disposed at once.
                    using (Form applyTarget = new Form()) { UiTheme.Apply(applyTarget); }
                    foreach (bool english in new[] { false, true })
                    {
                        // With a null contextFactory the form gets no data source of its own, so
                        // every read in this test is supplied as a delegate passed to
                        // RefreshChartAsync.
                        using (ChartOfAccountsForm form = new ChartOfAccountsForm(
                            previewMode: true,
                            presentationLeftToRight: english,
                            contextFactory: null))
                        {
                            form.ShowInTaskbar = false;
                            form.StartPosition = FormStartPosition.Manual;
                            // The window is really shown, so handles and layout exist, but it sits
                            // far outside any visible screen area.
                            form.Location = new Point(-20000, -20000);
                            form.Show();
                            var tree = Require<TreeView>(form, "accountsTree");
                            var status = Require<Label>(form, "chartOfAccountsStatus");
                            DataTable rows = new DataTable();
                            rows.Columns.Add("AccountCode", typeof(string));
                            rows.Columns.Add("AccountName", typeof(string));
                            rows.Columns.Add("AccountType", typeof(string));
                            rows.Columns.Add("ParentAccountCode", typeof(string));
                            rows.Columns.Add("IsActive", typeof(bool));
                            // A is a root and B is its child. C and D name each other as parent,
                            // forming a cycle. E names a parent code that no row has. The mixed
                            // Arabic, Latin and numeric name exercises bidirectional text.
                            rows.Rows.Add("A", "الأصول Cash 500 mg", "Asset", DBNull.Value, true);
                            rows.Rows.Add("B", "فرعي", "Asset", "A", true);
                            rows.Rows.Add("C", "حلقة1", "Asset", "D", true);
                            rows.Rows.Add("D", "حلقة2", "Asset", "C", true);
                            rows.Rows.Add("E", "يتيم", "Asset", "missing", true);
                            CompleteUiTask(form.RefreshChartAsync(() => Task.FromResult(rows)));
                            // GetNodeCount(true) counts nodes at every depth, so all five accounts
                            // must still appear. Only four may be at top level, meaning exactly
                            // one account is nested. The status must also report invalid links in
                            // the presentation language.
                            if (tree.GetNodeCount(true) != 5 || tree.Nodes.Count != 4 ||
                                !status.AccessibleDescription.Contains(english ? "Invalid" : "غير سليمة"))
                                throw new InvalidOperationException(
                                    "Chart cycle/orphan fallback hid accounts or failed to report invalid links.");
                            // A failing read must leave the tree at exactly this node count and
                            // tell the user that the previous view is kept.
                            int beforeFailed = tree.GetNodeCount(true);
                            CompleteUiTask(form.RefreshChartAsync(() =>
                                { throw new InvalidOperationException("read failure"); }));
                            if (tree.GetNodeCount(true) != beforeFailed || !status.AccessibleDescription.Contains(english ? "previous" : "السابق"))
                                throw new InvalidOperationException("Chart failed read lost its previous view.");
                            // This sets up a race. The first refresh waits on pending, and a newer
                            // refresh completes with fresh, which has six rows. Only then does the
                            // old refresh receive the five-row copy. A final count of six proves
                            // the stale result was discarded instead of overwriting the newer one.
                            TaskCompletionSource<DataTable> pending = new TaskCompletionSource<DataTable>();
                            Task<bool> oldRefresh = form.RefreshChartAsync(() => pending.Task);
                            DataTable fresh = rows.Copy();
                            fresh.Rows.Add("F", "صندوق جديد", "Asset", DBNull.Value, true);
                            CompleteUiTask(form.RefreshChartAsync(() => Task.FromResult(fresh)));
                            // The older read resolves only after the newer refresh has fully
                            // completed, which forces the out-of-order arrival.
                            pending.SetResult(rows.Copy());
                            CompleteUiTask(oldRefresh);
                            if (tree.GetNodeCount(true) != 6)
                                throw new InvalidOperationException("Old chart refresh replaced a newer result.");
                            // acceptedAccountCode is private, so reflection reads it to see which
                            // account the form treats as accepted.
                            FieldInfo acceptedCode = typeof(ChartOfAccountsForm).GetField("acceptedAccountCode",
                                BindingFlags.Instance | BindingFlags.NonPublic);
                            bool clearedEditorSeen = false;
                            int postSaveReads = 0;
                            // This is an accepted save of A whose editor-clear callback throws.
                            // The callback captures acceptedAccountCode, so the form must record A
                            // before it clears the editor. postSaveReads must stay zero, meaning
                            // the read delegate is not called after the clear step fails. The tree
                            // must keep its six nodes, and the status must warn against repeating
                            // the operation.
                            CompleteUiTask(form.CompleteSavedAccountPresentationAsync(
                                new AccountWriteResult("A", true), deletion: false,
                                () => { postSaveReads++; return Task.FromResult(fresh.Copy()); },
                                () =>
                                {
                                    clearedEditorSeen = (string)acceptedCode.GetValue(form) == "A";
                                    throw new InvalidOperationException("editor clear failure");
                                }));
                            if (!clearedEditorSeen || postSaveReads != 0 ||
                                tree.GetNodeCount(true) != 6 ||
                                !status.AccessibleDescription.Contains(english ? "Do not repeat" : "لا تعد تنفيذ"))
                                throw new InvalidOperationException(
                                    "Accepted chart operation became a posting failure after cleanup failed.");
                            // A deletion is accepted even when its later synchronization fails.
                            CompleteUiTask(form.CompleteSavedAccountPresentationAsync(
                                new AccountWriteResult("A", true), deletion: true,
                                () => { throw new InvalidOperationException("after delete read"); }));
                            // Even though the follow-up read threw, the accepted code stays A, the
                            // status mentions the deletion, and the tree keeps the six nodes from
                            // before.
                            if ((string)acceptedCode.GetValue(form) != "A" ||
                                !status.AccessibleDescription.Contains(english ? "deleted" : "حذف") ||
                                tree.GetNodeCount(true) != 6)
                                throw new InvalidOperationException(
                                    "Accepted deletion lost its identity after read failure.");
                            // The result here carries false for an account that does not exist.
                            // The status must say so and must not announce a successful deletion.
                            CompleteUiTask(form.CompleteSavedAccountPresentationAsync(
                                new AccountWriteResult("absent", false), deletion: true,
                                () => Task.FromResult(fresh.Copy())));
                            if (!status.AccessibleDescription.Contains(english ? "does not exist" : "غير موجود"))
                                throw new InvalidOperationException(
                                    "Missing account was reported as a fresh deletion.");
                            // These buttons are looked up by name so the preview-mode write guard
                            // can be checked directly.
                            AntdUI.Button save = Require<AntdUI.Button>(form, "chartSaveAccount");
                            AntdUI.Button delete = Require<AntdUI.Button>(form, "chartDeleteAccount");
                            AntdUI.Button refresh = Require<AntdUI.Button>(form, "chartRefreshAccount");
                            // The form was built in preview mode. Save and delete must stay disabled while refresh
                            // stays enabled and keeps its icon.
                            if (save.Enabled || delete.Enabled || !refresh.Enabled || refresh.IconSvg == null)
                                throw new InvalidOperationException("Chart preview write guard or semantic refresh action failed.");
                            // At each of the three sizes, every footer action must lie wholly
                            // inside the footer's client area. An action with a negative position
                            // or an edge past the client width or height fails the check.
                            foreach (Size viewport in new[] { new Size(760, 560), new Size(960, 640), new Size(1366, 768) })
                            {
                                // OwnedTestWindowViewport sets the window size, and
                                // ApplyResponsiveLayout is then called explicitly so the checks
                                // see the layout for that size.
                                OwnedTestWindowViewport.Resize(form, viewport);
                                form.ApplyResponsiveLayout();
                                // The footer is fetched again for each size instead of once before
                                // the loop.
                                FlowLayoutPanel footer = Require<FlowLayoutPanel>(form, "chartFooterActions");
                                foreach (Control action in footer.Controls)
                                    if (action.Left < 0 || action.Top < 0 ||
                                        action.Right > footer.ClientSize.Width ||
                                        action.Bottom > footer.ClientSize.Height)
                                        throw new InvalidOperationException("Chart footer action is clipped at " + viewport);
                            }
                            // An accepted save with a twenty-character code and a failing read
                            // puts a long message in the status label. The appended text below
                            // makes it longer still, so the next loop tests wrapping.
                            CompleteUiTask(form.CompleteSavedAccountPresentationAsync(
                                new AccountWriteResult("12345678901234567890", true), deletion: false,
                                () => { throw new InvalidOperationException("status wrap fixture"); }));
                            status.Text += english
                                ? " Support code: 20261001-230501-A1B2C3D4"
                                : " رمز الدعم: 20261001-230501-A1B2C3D4";
                            // For each size, the status text is measured with word wrapping at the
                            // label's client width. The measured height must fit inside the
                            // label's client height. The alignment must follow the direction:
                            // middle-left for English, middle-right for Arabic.
                            foreach (Size viewport in new[] { new Size(980, 640), new Size(980, 900), new Size(1024, 640), new Size(1366, 768) })
                            {
                                OwnedTestWindowViewport.Resize(form, viewport);
                                form.ApplyResponsiveLayout();
                                // DoEvents lets queued layout and paint messages run before
                                // measuring, so the label's size reflects the new window size.
                                Application.DoEvents();
                                string measured = status.Text;
                                int textHeight = TextRenderer.MeasureText(
                                    measured,
                                    status.Font,
                                    new Size(status.ClientSize.Width, int.MaxValue),
                                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                                if (textHeight > status.ClientSize.Height ||
                                    status.TextAlign != (english ? ContentAlignment.MiddleLeft
                                        : ContentAlignment.MiddleRight))
                                    throw new InvalidOperationException("Accepted chart status is clipped or misaligned at " + viewport);
                            }

                            // This refresh is still waiting when the form is disposed, and its
                            // data arrives afterwards. CompleteUiTask must finish it without an
                            // exception escaping.
                            TaskCompletionSource<DataTable> late = new TaskCompletionSource<DataTable>();
                            Task<bool> disposedRefresh = form.RefreshChartAsync(() => late.Task);
                            form.Dispose();
                            late.SetResult(fresh.Copy());
                            CompleteUiTask(disposedRefresh);
                        }
                    }
                }
            }
            finally
            {
                // Restores the saved theme mode and reapplies it through a throwaway form, whether
                // the checks passed or threw.
                telvitia.Properties.Setings.Default.ThemeMode = originalMode;
                using (Form restoreTarget = new Form()) { UiTheme.Apply(restoreTarget); }
            }
        }

        /// <summary>
        /// The shared-surface checks across themes and directions run first. A single preview form
        /// built without a direction argument is then checked at three sizes for theme colors,
        /// region sizes, overlap, tool buttons and field direction.
        /// </summary>
        private static void VerifyChartOfAccountsLayout()
        {
            VerifyChartSharedSurfaces();
            using (var form = new ChartOfAccountsForm(previewMode: true))
            {
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.Show();
                foreach (var viewport in new[] { new Size(760, 640), new Size(960, 640), new Size(1280, 760) })
                {
                    Prepare(form, viewport);
                    form.ApplyResponsiveLayout();
                    var treeHost = Require<Panel>(form, "chartOfAccountsTreeHost");
                    var editorHost = Require<Panel>(form, "chartOfAccountsEditorHost");
                    var editorCard = Require<AntdUI.Panel>(form, "chartOfAccountsEditorCard");
                    var contentHost = Require<Panel>(form, "chartOfAccountsContentHost");
                    var tree = Require<TreeView>(form, "accountsTree");
                    var toolbar = Require<Panel>(form, "chartOfAccountsToolbar");
                    var treeTools = Require<FlowLayoutPanel>(form, "chartOfAccountsTreeTools");
                    var typeOptions = Require<FlowLayoutPanel>(form, "chartAccountTypeOptions");
                    var code = Require<AntdUI.Input>(form, "chartAccountCode");
                    var name = Require<TextBox>(form, "chartAccountName");
                    var parent = Require<ComboBox>(form, "chartParentAccount");
                    var nature = Require<AntdUI.Select>(form, "chartAccountNature");
                    var save = Require<AntdUI.Button>(form, "chartSaveAccount");
                    // Widths below 980 count as compact, so 760 and 960 are compact and 1280 is
                    // not. In compact mode the tree host and editor host must each be at least 700
                    // wide and the tree at least 210 tall. In wide mode the minimums are 440 and
                    // 260 wide, with the tree at least 400 tall.
                    bool compact = viewport.Width < 980;
                    // The form itself must not scroll. The toolbar must be visible, at least 60
                    // tall, wholly inside the client area and below the content host. The tree
                    // host and editor host must not overlap.
                    bool semanticLayout =
                        !form.AutoScroll &&
                        contentHost.BackColor == UiTheme.Background &&
                        editorCard.Back == UiTheme.Surface &&
                        Require<Label>(form, "chartOfAccountsStatus").BackColor == UiTheme.Background &&
                        toolbar.BackColor == UiTheme.Background &&
                        treeTools.BackColor == UiTheme.Surface &&
                        treeHost.Width >= (compact ? 700 : 440) &&
                        editorHost.Width >= (compact ? 700 : 260) &&
                        treeHost.Height >= (compact ? 210 : 400) &&
                        tree.RightToLeftLayout &&
                        toolbar.Height >= 60 &&
                        !treeHost.Bounds.IntersectsWith(editorHost.Bounds) &&
                        !contentHost.Bounds.IntersectsWith(toolbar.Bounds) &&
                        contentHost.Bottom <= toolbar.Top &&
                        toolbar.Visible &&
                        new Rectangle(Point.Empty, form.ClientSize).Contains(toolbar.Bounds);
                    if (!semanticLayout)
                        throw new InvalidOperationException("Chart of accounts layout is invalid at " + viewport + ".");
                    // There must be exactly four tree tool buttons. Each must be at least 44 tall
                    // with a 1-pixel border in the primary color.
                    if (treeTools.Controls.OfType<AntdUI.Button>().Count() != 4 ||
                        treeTools.Controls.OfType<AntdUI.Button>().Any(button =>
                            button.Height < 44 || button.BorderWidth != 1F ||
                            button.DefaultBorderColor != UiTheme.Primary))
                        throw new InvalidOperationException("Chart tree actions are not consistent AntdUI outline controls at " + viewport + ".");
                    // Footer buttons sit inside FlowLayoutPanels within the toolbar, so this
                    // flattens those groups before checking each button's outline and height.
                    foreach (AntdUI.Button action in toolbar.Controls.OfType<FlowLayoutPanel>()
                        .SelectMany(group => group.Controls.OfType<AntdUI.Button>()))
                    {
                        if (action.BorderWidth != 1F || action.DefaultBorderColor != UiTheme.Primary || action.Height < 44)
                            throw new InvalidOperationException("Chart footer action lost its green outline: " + action.Name + ".");
                    }
                    if (compact)
                    {
                        // In compact mode the content host must scroll, the editor must sit below
                        // the tree, and the editor card must be at least 290 tall.
                        if (!contentHost.AutoScroll || editorHost.Top < treeHost.Bottom || editorCard.Height < 290)
                            throw new InvalidOperationException("Compact chart of accounts must scroll through complete tree and editor sections.");
                    }
                    // Every type option must be visible and must end within its panel's client
                    // height.
                    if (typeOptions.Controls.Cast<Control>().Any(control =>
                            !control.Visible || control.Bottom > typeOptions.ClientSize.Height))
                        throw new InvalidOperationException("Chart of accounts type options are clipped at " + viewport + ".");
                    // The code field must read left to right, while name, parent and nature read
                    // right to left. Fields must meet minimum heights, the preview tree must show
                    // at least four nodes, and the save button's accessible name must equal its
                    // text.
                    if (code.RightToLeft != RightToLeft.No || name.RightToLeft != RightToLeft.Yes ||
                        parent.RightToLeft != RightToLeft.Yes || nature.RightToLeft != RightToLeft.Yes ||
                        code.Height < 26 || name.Height < name.Font.Height || tree.GetNodeCount(true) < 4 ||
                        string.IsNullOrWhiteSpace(save.AccessibleName) || save.AccessibleName != save.Text)
                    {
                        // The message lists each measured value so a failure shows which condition
                        // broke at which size.
                        throw new InvalidOperationException(
                            "Chart of accounts semantic check failed at " + viewport +
                            ": codeRTL=" + code.RightToLeft +
                            ", nameRTL=" + name.RightToLeft +
                            ", parentRTL=" + parent.RightToLeft +
                            ", natureRTL=" + nature.RightToLeft +
                            ", codeHeight=" + code.Height +
                            ", nameHeight=" + name.Height +
                            ", treeNodes=" + tree.GetNodeCount(true) +
                            ", saveNameMatchesText=" + (save.AccessibleName == save.Text) +
                            ", saveNameLength=" + (save.AccessibleName ?? string.Empty).Length + ".");
                    }
                }
                // Checked once after the size loop, because these window properties do not depend
                // on the viewport.
                if (form.FormBorderStyle != FormBorderStyle.Sizable || !form.MaximizeBox || !form.MinimizeBox)
                    throw new InvalidOperationException("Chart of accounts must support resize, maximize, and minimize.");
            }
        }

        /// <summary>
        /// ChartMixedTextSelfTests.Verify runs before the try block, so it runs under the theme the
        /// user already had. Each theme and direction pair then builds a form with sample editor
        /// values and checks card style, field heights, footer fit, labels, reading order and
        /// direction at five sizes.
        /// </summary>
        private static void VerifyChartSharedSurfaces()
        {
            string originalMode = telvitia.Properties.Setings.Default.ThemeMode;
            ChartMixedTextSelfTests.Verify();
            try
            {
                foreach (string mode in new[] { "Light", "Dark" })
                {
                    telvitia.Properties.Setings.Default.ThemeMode = mode;
                    using (Form applyTarget = new Form()) { UiTheme.Apply(applyTarget); }
                    foreach (bool english in new[] { false, true })
                    {
                        using (var form = new ChartOfAccountsForm(previewMode: true, presentationLeftToRight: english))
                        {
                            form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-20000, -20000); form.Show();
                            // The form starts at its minimum size, so the first entry in the size
                            // list below is the client size at that minimum.
                            OwnedTestWindowViewport.ResizeOuter(form, form.MinimumSize);
                            var code = Require<AntdUI.Input>(form, "chartAccountCode");
                            var name = Require<TextBox>(form, "chartAccountName");
                            var nature = Require<AntdUI.Select>(form, "chartAccountNature");
                            var parent = Require<ComboBox>(form, "chartParentAccount");
                            // These sample values are checked again after every layout pass to
                            // prove that resizing never changes the editor data.
                            code.Text = "105001"; name.Text = "صندوق النقد 500 mg";
                            nature.SelectedIndex = 2;
                            foreach (Size viewport in new[] { form.ClientSize, new Size(760, 560), new Size(960, 640), new Size(1024, 650), new Size(1366, 768) })
                            {
                                Prepare(form, viewport);
                                form.ApplyResponsiveLayout();
                                foreach (string cardName in new[] { "chartOfAccountsTreeCard", "chartOfAccountsEditorCard" })
                                {
                                    var card = Require<AntdUI.Panel>(form, cardName);
                                    // Both cards must keep radius 12, no shadow and the surface
                                    // color in every theme and at every size.
                                    if (card.Radius != 12 || card.Shadow != 0 || card.Back != UiTheme.Surface)
                                        throw new InvalidOperationException("Chart card lost shared AntdUI style: " + cardName);
                                }
                                // The name box is checked through its container and the parent
                                // combo through its container's container. Each field row must be
                                // exactly 44 tall and lie inside its parent's client rectangle.
                                foreach (Control editorField in new Control[] { code, name.Parent, parent.Parent.Parent, nature })
                                    if (editorField.Height != 44 || !editorField.Parent.ClientRectangle.Contains(editorField.Bounds))
                                        throw new InvalidOperationException("Chart editor is clipped or has inconsistent height: " + editorField.Name + " " + viewport);
                                var footer = Require<FlowLayoutPanel>(form, "chartFooterActions");
                                foreach (Control action in footer.Controls)
                                    if (!footer.ClientRectangle.Contains(action.Bounds))
                                        throw new InvalidOperationException("Chart footer clipped an action: " + action.Name + " " + viewport);
                                // Button text must match the presentation language. In English the
                                // code container must lie left of the name row's outer container,
                                // and in Arabic to its right.
                                if (Require<AntdUI.Button>(form, "chartExit").Text != (english ? "Close" : "خروج") ||
                                    Require<AntdUI.Button>(form, "chartDeleteAccount").Text != (english ? "Delete" : "حذف") ||
                                    (english ? code.Parent.Left >= name.Parent.Parent.Left : code.Parent.Left <= name.Parent.Parent.Left))
                                    throw new InvalidOperationException("Chart action language or field reading order changed.");
                                foreach (string headerName in new[] { "chartHeaderTitle", "chartHeaderHint" })
                                {
                                    var header = Require<Label>(form, headerName);
                                    // Each heading's accessible name must equal its text. Its
                                    // height must cover the text's word-wrapped height at the
                                    // label's width.
                                    if (header.AccessibleName != header.Text ||
                                        header.Height < TextRenderer.MeasureText(header.Text, header.Font, new Size(header.Width, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height)
                                        throw new InvalidOperationException("Chart heading is clipped: " + headerName);
                                }
                                // Resizing must not alter the sample values. RightToLeftLayout
                                // must be off for English and on for Arabic on both the form and
                                // the tree, and the footer must flow in the matching direction.
                                if (code.Text != "105001" || name.Text != "صندوق النقد 500 mg" || nature.SelectedIndex != 2 ||
                                    form.RightToLeftLayout == english ||
                                    Require<TreeView>(form, "accountsTree").RightToLeftLayout == english ||
                                    footer.FlowDirection != (english ? FlowDirection.LeftToRight : FlowDirection.RightToLeft))
                                    throw new InvalidOperationException("Chart layout changed data or language direction.");
                            }
                            BindingFlags privateInstance = BindingFlags.Instance | BindingFlags.NonPublic;
                            // Each of the five stored types goes through the private ToDisplayType
                            // and then ToStoredType methods. The round trip must give back the
                            // exact stored value in both languages, so localization never changes
                            // what is saved.
                            foreach (string storedType in new[] { "Asset", "Liability", "Equity", "Revenue", "Expense" })
                            {
                                string displayType = (string)typeof(ChartOfAccountsForm).GetMethod("ToDisplayType", privateInstance).Invoke(form, new object[] { storedType });
                                if ((string)typeof(ChartOfAccountsForm).GetMethod("ToStoredType", privateInstance).Invoke(form, new object[] { displayType }) != storedType)
                                    throw new InvalidOperationException("Chart localization changed stored account type: " + storedType);
                            }
                            // The first parent entry must stay selected and SelectedParentCode
                            // must report no parent code. Save and delete must remain disabled in
                            // preview mode.
                            if (parent.SelectedIndex != 0 || (string)typeof(ChartOfAccountsForm).GetMethod("SelectedParentCode", privateInstance).Invoke(form, null) != string.Empty ||
                                Require<AntdUI.Button>(form, "chartSaveAccount").Enabled || Require<AntdUI.Button>(form, "chartDeleteAccount").Enabled)
                                throw new InvalidOperationException("Chart preview lost its no-parent sentinel or write protection.");
                            // The private save and delete handlers are called directly, bypassing
                            // the disabled buttons. Reflection wraps any exception from them in
                            // TargetInvocationException, so they must return without throwing in
                            // preview mode.
                            typeof(ChartOfAccountsForm).GetMethod("SaveAccount", privateInstance).Invoke(form, null);
                            typeof(ChartOfAccountsForm).GetMethod("DeleteAccount", privateInstance).Invoke(form, null);
                        }
                    }
                }
            }
            finally
            {
                // Restores the saved theme mode and reapplies it so later tests see the user's
                // theme.
                telvitia.Properties.Setings.Default.ThemeMode = originalMode;
                using (Form restoreTarget = new Form()) { UiTheme.Apply(restoreTarget); }
            }
        }
    }
}
