/*
 * Each method builds inventory or accounting data screens, drives them through combinations of
 * theme, language and window size, and throws an exception as soon as a layout, theme or
 * accessibility rule is broken. VerifyInventoryActionFooters checks the footer buttons of seven
 * inventory forms, then tests a live theme switch, a longer caption, layout restore and close
 * behaviour on each form. VerifyInventoryCheckboxAccessibility checks the include-zero checkbox on
 * the stock report forms through its accessibility object, a software Space key, pointer clicks
 * and a disabled parent. VerifySharedDataSurfaceLayouts runs VerifyAccountingCloseActions first,
 * then inspects two preview surfaces at two sizes. Both inventory methods write
 * Setings.Default.ThemeMode and put the saved value back in a finally block, so a failed check
 * does not leave another theme active.
 */
using AntdUI;
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using telvitia.Properties;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Throws on the first footer that breaks the rule, naming form type, theme, language flag
        /// and size in the message. Reflection reaches the private ApplyInventoryPresentation, so
        /// presentation can be reapplied after each resize, and Control.OnClick, so a click can be
        /// raised without a mouse.
        /// </summary>
        private static void VerifyInventoryActionFooters()
        {
            // Saved before any change so the finally block can restore it whatever exception ends
            // the loops.
            string originalTheme = Setings.Default.ThemeMode;
            var flags = System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic;
            // GetMethod returns null if this private method is renamed, and the first Invoke below
            // would then throw a NullReferenceException rather than a footer failure.
            var presentation = typeof(InventoryDataForm).GetMethod(
                "ApplyInventoryPresentation",
                flags);
            // OnClick is protected, so Instance plus NonPublic is needed to find it; invoking it
            // through reflection dispatches virtually, so an override in the button type still
            // runs.
            var nativeClick = typeof(Control).GetMethod("OnClick", flags);
            try
            {
                // Two themes times two languages times seven forms gives 28 separate form
                // instances, each checked at four sizes.
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    foreach (bool english in new[] { false, true })
                    {
                        // Factories rather than instances, so every theme and language pair gets a
                        // freshly built form; the two stock report entries differ only in their
                        // first constructor argument.
                        foreach (Func<InventoryDataForm> create in new Func<InventoryDataForm>[]
                        {
                            ()=>new InventoryStockReportForm(false,false),
                            ()=>new InventoryStockReportForm(true,false),
                            ()=>new InventoryMovementForm(false),
                            ()=>new InventoryMovementSummaryForm(false),
                            ()=>new InventoryAlertsForm(false),
                            ()=>new InventoryTurnoverForm(false),
                            ()=>new InventoryOperationForm(
                                InventoryOperationMode.Adjustment,false)
                        })
                        {
                            // Set before create() so the form is constructed under the theme being
                            // tested.
                            Setings.Default.ThemeMode = theme;
                            using (InventoryDataForm form = create())
                            {
                                form.ShowInTaskbar = false;
                                form.StartPosition = FormStartPosition.Manual;
                                // Far off-screen so the forms stay out of view while Show still
                                // creates real handles and runs layout.
                                form.Location = new Point(-20_000, -20_000);
                                form.Show();
                                foreach (Size size in new[]
                                {
                                    new Size(640,480),new Size(960,640),
                                    new Size(1366,768),new Size(1920,1080)
                                })
                                {
                                    // Presentation is reapplied after every resize step; the
                                    // boolean selects English (true) or Arabic (false).
                                    presentation.Invoke(form, new object[] { english });
                                    Prepare(form, size);
                                    Application.DoEvents();
                                    // Single throws if no panel name ends with "Footer" or if more
                                    // than one does, so a duplicated footer fails here too.
                                    FlowLayoutPanel footer = form.Controls
                                        .OfType<FlowLayoutPanel>()
                                        .Single(panel => panel.Name.EndsWith(
                                            "Footer",StringComparison.Ordinal));
                                    AntdUI.Button[] actions = footer.Controls
                                        .OfType<AntdUI.Button>().ToArray();
                                    AntdUI.Button close = Require<AntdUI.Button>(
                                        footer,"inventoryDataCloseButton");
                                    // The operation form must show 2 buttons and every other form
                                    // 4, and the footer may hold nothing but those buttons. It
                                    // must sit flush with the client bottom and keep
                                    // RightToLeft.No, mirroring through FlowDirection instead:
                                    // LeftToRight for English, RightToLeft for Arabic. The close
                                    // caption must match the language, and the grid must keep at
                                    // least 80 px of height.
                                    if (actions.Length != (form is InventoryOperationForm?2:4)
                                        || footer.Controls.Count != actions.Length
                                        || footer.Bottom != form.ClientSize.Height
                                        || footer.RightToLeft != RightToLeft.No
                                        || footer.FlowDirection != (english
                                            ?FlowDirection.LeftToRight
                                            :FlowDirection.RightToLeft)
                                        || close.Text != (english ?"Close":"إغلاق")
                                        || !close.Visible || !close.Enabled
                                        || Require<DataGridView>(form,"inventoryDataGrid").Height < 80)
                                        throw new InvalidOperationException(
                                            "Inventory footer contract failed: "
                                            +form.GetType().Name+"/"+theme+"/"
                                            +english+"/"+size);
                                    foreach (AntdUI.Button action in actions)
                                    {
                                        // Each action must lie fully inside the footer, be 44 px
                                        // high, rounded, carry an SVG icon and use its caption as
                                        // its accessible name. Its width must leave 32 px beyond
                                        // the measured caption, so a 60 px caption needs at least
                                        // 92 px. The icon sits on the left for English and on the
                                        // right otherwise.
                                        if (!footer.ClientRectangle.Contains(action.Bounds)
                                            || action.Height!=44
                                            || action.Radius<=0
                                            || string.IsNullOrWhiteSpace(action.IconSvg)
                                            || action.AccessibleName!=action.Text
                                            || TextRenderer.MeasureText(
                                                action.Text,action.Font).Width+32>action.Width
                                            || action.IconPosition != (english
                                                ? TAlignMini.Left : TAlignMini.Right))
                                            throw new InvalidOperationException(
                                                "Inventory footer action clips or loses presentation: "
                                                +action.Name+"/"+english+"/"+size
                                                +"; bounds="+action.Bounds
                                                +"; footer="+footer.ClientRectangle);
                                        // Pairwise overlap test; the ReferenceEquals check skips
                                        // comparing a button with itself.
                                        foreach (AntdUI.Button other in actions)
                                            if (!ReferenceEquals(action,other)
                                                && action.Bounds.IntersectsWith(other.Bounds))
                                                throw new Exception(
                                                    "Inventory footer actions overlap.");
                                        // Matching on the control name ignores case; the check
                                        // expects these print and export buttons to stay disabled
                                        // because no report rows are loaded here.
                                        if (action.Name.IndexOf(
                                            "Print",StringComparison.OrdinalIgnoreCase)>=0
                                            || action.Name.IndexOf(
                                                "Export",StringComparison.OrdinalIgnoreCase)>=0)
                                        {
                                            if (action.Enabled)
                                                throw new Exception(
                                                    "Inventory output enabled without report rows.");
                                        }
                                    }
                                    // The close button must hold the leading edge: for English its
                                    // Left equals the smallest Left of all actions, and for Arabic
                                    // its Right equals the largest Right.
                                    if (english
                                        ? close.Left!=actions.Min(action=>action.Left)
                                        : close.Right!=actions.Max(action=>action.Right))
                                        throw new Exception(
                                            "Inventory close is not at the language's leading "
                                            +"footer edge.");
                                }
                                // Looked up again after the size loop, and the close button is
                                // kept, so the live theme switch below must update these same
                                // instances rather than build new ones.
                                FlowLayoutPanel sharedFooter = form.Controls
                                    .OfType<FlowLayoutPanel>()
                                    .Single(panel => panel.Name.EndsWith(
                                        "Footer",StringComparison.Ordinal));
                                AntdUI.Button retainedClose = Require<AntdUI.Button>(
                                    sharedFooter,"inventoryDataCloseButton");
                                // Flips to the opposite theme on the open form without recreating
                                // it.
                                Setings.Default.ThemeMode = theme=="Light"
                                    ?"Dark":"Light";
                                UiTheme.Apply(form);
                                presentation.Invoke(form, new object[] { english });
                                Prepare(form, new Size(640, 480));
                                // The footer background must follow the new surface colour, and
                                // exactly one button may carry the close button's name, so
                                // reapplying the theme must not add a second close.
                                if (sharedFooter.BackColor!=UiTheme.Surface
                                    || sharedFooter.Controls.OfType<AntdUI.Button>()
                                        .Count(action=>action.Name==retainedClose.Name)!=1)
                                    throw new Exception(
                                        "Inventory live theme duplicated close or lost footer color.");
                                // Snapshot of the 640x480 layout after the theme flip;
                                // ToDictionary would throw if two footer controls shared a name.
                                int restoredFooterHeight=sharedFooter.Height;
                                var restoredActionBounds=sharedFooter.Controls
                                    .Cast<Control>()
                                    .ToDictionary(action=>action.Name,action=>action.Bounds);
                                // A much longer caption on the retained close button checks that
                                // the footer measures it and wraps instead of clipping; the button
                                // must still fit caption width plus 32 px and every control must
                                // stay inside the footer.
                                retainedClose.Text=english
                                    ?"Close this inventory report safely"
                                    :"إغلاق تقرير المخزون والعودة بأمان";
                                Application.DoEvents();
                                if (TextRenderer.MeasureText(
                                        retainedClose.Text,retainedClose.Font).Width+32
                                    >retainedClose.Width
                                    || sharedFooter.Controls.Cast<Control>()
                                        .Any(action=>!sharedFooter.ClientRectangle
                                            .Contains(action.Bounds)))
                                    throw new Exception(
                                        "Inventory footer did not measure and wrap a "
                                        +"longer action caption.");
                                // Reapplying presentation resets the caption, so footer height and
                                // every button bound must equal the snapshot; a control name
                                // missing from the snapshot makes the dictionary lookup throw
                                // KeyNotFoundException.
                                presentation.Invoke(form,new object[]{english});
                                Application.DoEvents();
                                if (sharedFooter.Height!=restoredFooterHeight
                                    || sharedFooter.Controls.Cast<Control>()
                                        .Any(action=>action.Bounds
                                            !=restoredActionBounds[action.Name]))
                                    throw new Exception(
                                        "Inventory footer did not restore its measured layout: "
                                        +form.GetType().Name+"/"+theme+"/"+english
                                        +"; actual="+sharedFooter.Height
                                        +"; expected="+restoredFooterHeight);
                                // At 960x640 the footer must be exactly 64 px high, a single row,
                                // with all actions inside it.
                                Prepare(form,new Size(960,640));
                                Application.DoEvents();
                                if (sharedFooter.Height!=64
                                    || sharedFooter.Controls.Cast<Control>()
                                        .Any(action=>!sharedFooter.ClientRectangle
                                            .Contains(action.Bounds)))
                                    throw new Exception(
                                        "Inventory footer did not return to a single row at the "
                                        +"supported demo width: "+form.GetType().Name+"/"
                                        +theme+"/"+english);
                                // Only the operation form has a write-in-progress guard, so the
                                // other forms skip straight to the normal close.
                                InventoryOperationForm operation=form
                                    as InventoryOperationForm;
                                if (operation!=null)
                                {
                                    // The private field is set through reflection to simulate an
                                    // active write; a click on close must then leave the form
                                    // undisposed and visible.
                                    var writeBusy=typeof(InventoryOperationForm).GetField(
                                        "inventoryWriteBusy",flags);
                                    writeBusy.SetValue(operation,true);
                                    nativeClick.Invoke(retainedClose,new object[]{EventArgs.Empty});
                                    if (form.IsDisposed || !form.Visible)
                                        throw new Exception(
                                            "Inventory footer close bypassed the active-write guard.");
                                    // Cleared so the next click is allowed to close the form.
                                    writeBusy.SetValue(operation,false);
                                }
                                // Close is shown modelessly, so closing it disposes it; IsDisposed
                                // is the signal that the click went through normal form closure.
                                nativeClick.Invoke(retainedClose,new object[]{EventArgs.Empty});
                                if (!form.IsDisposed)
                                    throw new Exception(
                                        "Inventory footer close did not use normal form closure.");
                                // Puts back the theme of this loop pass before the next factory
                                // runs.
                                Setings.Default.ThemeMode=theme;
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs even when a check throws, so the saved theme is always written back.
                Setings.Default.ThemeMode=originalTheme;
            }
        }

        /// <summary>
        /// Two themes times two languages times two stock report variants give eight forms, each
        /// checked at four sizes, so a full pass counts 32 scenarios.
        /// </summary>
        private static void VerifyInventoryCheckboxAccessibility()
        {
            string originalTheme=Setings.Default.ThemeMode;
            var flags=System.Reflection.BindingFlags.Instance
                |System.Reflection.BindingFlags.NonPublic;
            // OnClick and OnKeyUp are protected, fetched through reflection so pointer clicks and
            // the Space key can be simulated without input events.
            var accessibleClick=typeof(AccessibleAntdCheckbox).GetMethod(
                "OnClick",flags);
            var accessibleKey=typeof(AccessibleAntdCheckbox).GetMethod(
                "OnKeyUp",flags);
            int scenarioCount=0;
            try
            {
                foreach (string theme in new[]{"Light","Dark"})
                foreach (bool english in new[]{false,true})
                foreach (bool stockReport in new[]{false,true})
                {
                    // Unlike the footer test, the theme is set after construction, and
                    // UiTheme.Apply then brings the open form up to date.
                    using (var form=new InventoryStockReportForm(stockReport,false))
                    {
                        Setings.Default.ThemeMode=theme;
                        form.ShowInTaskbar=false;
                        form.StartPosition=FormStartPosition.Manual;
                        form.Location=new Point(-20_000,-20_000);
                        form.Show();
                        UiTheme.Apply(form);
                        form.ApplyPresentation(english);
                        var check=Require<AccessibleAntdCheckbox>(
                            form,"inventoryStockIncludeZero");
                        // Closure counters record how often CheckedChanged and Click fire, so each
                        // path can be shown to toggle exactly once.
                        int changes=0,clicks=0;
                        check.CheckedChanged+=(s,a)=>changes++;
                        check.Click+=(s,a)=>clicks++;
                        foreach (Size size in new[]{new Size(640,480),new Size(960,640),
                            new Size(1366,768),new Size(1920,1080)})
                        {
                            Prepare(form,size);
                            System.Windows.Forms.Application.DoEvents();
                            // Styling must be transparent background, theme text colour and
                            // primary fill. The accessible role is CheckButton with the caption as
                            // its name. Alignment and RightToLeft mirror per language, the box
                            // stays inside its parent, and its width covers caption plus 30 px.
                            if(!check.TabStop || check.BackColor!=System.Drawing.Color.Transparent
                                || check.ForeColor!=UiTheme.Text || check.Fill!=UiTheme.Primary
                                || check.AccessibilityObject.Role!=AccessibleRole.CheckButton
                                || check.AccessibilityObject.Name!=check.Text
                                || (int)check.TextAlign!=(english
                                    ?(int)ContentAlignment.MiddleLeft
                                    :(int)ContentAlignment.MiddleRight)
                                || !check.RightToLeft.Equals(english
                                    ?RightToLeft.No:RightToLeft.Yes)
                                || !check.Parent.ClientRectangle.Contains(check.Bounds)
                                || TextRenderer.MeasureText(check.Text,check.Font).Width+30
                                    >check.Width)
                                throw new InvalidOperationException(
                                    "Stock checkbox presentation/accessibility failed: "
                                    +theme+"/"+english+"/"+stockReport+"/"+size);
                            // Baseline for this size: original checked state plus event counts
                            // before any action.
                            bool before=check.Checked;int b1=changes,c1=clicks;
                            if(check.AccessibilityObject.State.HasFlag(AccessibleStates.Checked)!=before)
                                throw new Exception("Stock checkbox does not expose its checked state.");
                            // The accessible default action must flip Checked, fire CheckedChanged
                            // and Click once each, update the Checked state flag and advertise a
                            // non-empty DefaultAction.
                            check.AccessibilityObject.DoDefaultAction();
                            System.Windows.Forms.Application.DoEvents();
                            if(check.Checked==before||changes!=b1+1||clicks!=c1+1
                                ||check.AccessibilityObject.State.HasFlag(AccessibleStates.Checked)
                                    !=check.Checked
                                ||string.IsNullOrWhiteSpace(check.AccessibilityObject.DefaultAction))
                                throw new Exception("Stock accessibility action does not toggle exactly once.");
                            // Space through OnKeyUp toggles back, so Checked again equals the
                            // baseline after two changes.
                            accessibleKey.Invoke(check,new object[]{new KeyEventArgs(Keys.Space)});
                            if(check.Checked!=before||changes!=b1+2)
                                throw new Exception("Stock software Space does not toggle exactly once.");
                            // The click baseline is reset so the pointer-click count below is
                            // measured on its own.
                            c1=clicks;
                            // A pointer click is the third toggle and must raise Click exactly
                            // once.
                            accessibleClick.Invoke(check,new object[]{EventArgs.Empty});
                            if(check.Checked==before||changes!=b1+3||clicks!=c1+1)
                                throw new Exception("Stock pointer click changed toggle semantics.");
                            // A fourth toggle returns Checked to its baseline, so every size
                            // starts from the same state.
                            check.AccessibilityObject.DoDefaultAction();
                            if(check.Checked!=before||changes!=b1+4)
                                throw new Exception("Stock second accessible action failed.");
                            // Disabling the parent must surface as Unavailable, and the default
                            // action, Space and click must then all leave Checked and the change
                            // count at four.
                            var parent=check.Parent;parent.Enabled=false;
                            if(!check.AccessibilityObject.State.HasFlag(AccessibleStates.Unavailable))
                                throw new Exception("Stock parent disable is not exposed.");
                            check.AccessibilityObject.DoDefaultAction();
                            accessibleKey.Invoke(check,new object[]{new KeyEventArgs(Keys.Space)});
                            accessibleClick.Invoke(check,new object[]{EventArgs.Empty});
                            if(check.Checked!=before||changes!=b1+4)
                                throw new Exception("Disabled stock checkbox can be toggled by user actions.");
                            // Re-enabled so the next size starts with a usable checkbox.
                            parent.Enabled=true;scenarioCount++;
                        }
                        // Switching theme live must not alter the filter state or raise
                        // CheckedChanged, and must keep the shared colours.
                        bool beforeTheme=check.Checked;int changesTheme=changes;
                        Setings.Default.ThemeMode=theme=="Light"?"Dark":"Light";
                        UiTheme.Apply(form);form.ApplyPresentation(english);
                        if(check.Checked!=beforeTheme||changes!=changesTheme
                            ||check.BackColor!=System.Drawing.Color.Transparent
                            ||check.ForeColor!=UiTheme.Text||check.Fill!=UiTheme.Primary)
                            throw new Exception("Live checkbox theme changed the filter "
                                +"or lost shared styling.");
                        // The accessible object is captured so it can still be used after the form
                        // is closed.
                        var accessible=check.AccessibilityObject;
                        // The default action is started on a thread-pool thread; after the task
                        // completes and pending messages are pumped, exactly one toggle must have
                        // reached the checkbox.
                        CompleteUiTask(Task.Run(()=>accessible.DoDefaultAction()));
                        System.Windows.Forms.Application.DoEvents();
                        if(check.Checked==beforeTheme||changes!=changesTheme+1)
                            throw new Exception(
                                "Background accessible action did not dispatch to the UI once.");
                        // After Close the modeless form is disposed, and the stale accessible
                        // object must then report Unavailable when its default action is called.
                        form.Close();accessible.DoDefaultAction();
                        if(!form.IsDisposed||!accessible.State
                            .HasFlag(AccessibleStates.Unavailable))
                            throw new Exception("Disposed checkbox accessibility is not guarded.");
                    }
                }
                // The count reports how many size scenarios passed all checks.
                Console.WriteLine("PASS inventory checkbox: "+scenarioCount
                    +" layouts, check state/default action/Space/click/disable/"
                    +"thread/dispose/live theme; mock screens only.");
            }
            finally
            {
                Setings.Default.ThemeMode=originalTheme;
            }
        }

        /// <summary>
        /// VerifyAccountingCloseActions runs first, then the inventory and accounting previews are
        /// compared at two sizes.
        /// </summary>
        private static void VerifySharedDataSurfaceLayouts()
        {
            VerifyAccountingCloseActions();
            using (var inventory=new InventoryDataPreview())
            using (var accounting=new AccountingDataPreview())
            {
                foreach (Size size in new[]{new Size(860,560),new Size(1120,700)})
                {
                    Prepare(inventory,size); Prepare(accounting,size);
                    FlowLayoutPanel inventoryFilters=Require<FlowLayoutPanel>(
                        inventory,"inventoryDataFilters");
                    FlowLayoutPanel inventorySummary=Require<FlowLayoutPanel>(
                        inventory,"inventoryDataSummary");
                    AntdUI.Button inventoryClose=Require<AntdUI.Button>(
                        inventory,"inventoryDataCloseButton");
                    AntdUI.Button inventoryAction=Require<AntdUI.Button>(
                        inventory,"inventoryPreviewAction");
                    // Filters must stay between 92 and 210 px high, the summary must hold exactly
                    // two cards, and both buttons must be rounded, with an icon and accessible
                    // name on the action.
                    if(inventoryFilters.Height<92 || inventoryFilters.Height>210
                        || inventorySummary.Controls.Count!=2
                        || inventoryClose.Radius<=0 || inventoryAction.Radius<=0
                        || string.IsNullOrWhiteSpace(inventoryAction.IconSvg)
                        || string.IsNullOrWhiteSpace(inventoryAction.AccessibleName))
                        throw new InvalidOperationException(
                            "Inventory shared data surface lost its responsive "
                            +"rounded controls.");
                    foreach (Control card in inventorySummary.Controls)
                    {
                        // Each summary card must be an AntdUI.Panel with radius 12 and no shadow,
                        // and must not extend past the summary's client width.
                        if(!(card is AntdUI.Panel && ((AntdUI.Panel)card).Radius==12
                            && ((AntdUI.Panel)card).Shadow==0)
                            || card.Right>inventorySummary.ClientSize.Width)
                            throw new InvalidOperationException(
                                "Inventory summary card exceeds its responsive surface.");
                    }

                    System.Windows.Forms.Panel accountingEditor=Require<System.Windows.Forms.Panel>(
                        accounting,"accountingDataEditor");
                    AntdUI.Button closeButton=Require<AntdUI.Button>(accounting,"accountingDataCloseButton");
                    System.Windows.Forms.Button accountingAction=Require<System.Windows.Forms.Button>(
                        accountingEditor,"accountingPreviewAction");
                    TextBox accountingField=Require<TextBox>(accountingEditor,"accountingPreviewField");
                    AntdUI.Input accountingAmount=Require<AntdUI.Input>(
                        accountingEditor,"accountingPreviewAmount");
                    // The as cast yields null when the amount's parent is not a Panel, and the
                    // caption is then null as well; both cases fail the next check.
                    System.Windows.Forms.Panel accountingAmountRow=accountingAmount.Parent
                        as System.Windows.Forms.Panel;
                    System.Windows.Forms.Label accountingAmountCaption=accountingAmountRow==null
                        ?null:accountingAmountRow.Controls.OfType<System.Windows.Forms.Label>()
                            .FirstOrDefault();
                    // The amount input must be at least 44 px high, start at or below the
                    // caption's bottom, and end inside its row.
                    if(accountingAmountRow==null || accountingAmountCaption==null
                        || accountingAmount.Height<44
                        || accountingAmountCaption.Bottom>accountingAmount.Top
                        || accountingAmount.Bottom>accountingAmountRow.ClientSize.Height)
                        throw new InvalidOperationException(
                            "Shared accounting field clips its input or overlaps the caption at "
                            +size+".");
                    // When every condition holds the loop moves on to the next size; any failed
                    // condition falls through to the throw. A non-null Region on the action and
                    // the field is taken as their shaped, themed form.
                    if(accountingEditor.Width>=280 && closeButton.Radius>0
                        && closeButton.BorderWidth==1F
                        && closeButton.ForeColor==UiTheme.Primary
                        && accountingAction.Region!=null
                        && accountingField.Region!=null
                        && !string.IsNullOrWhiteSpace(accountingAction.AccessibleName))
                        continue;
                    throw new InvalidOperationException(
                        "Accounting shared data surface lost its themed accessible controls.");
                }
            }
        }
    }
}
