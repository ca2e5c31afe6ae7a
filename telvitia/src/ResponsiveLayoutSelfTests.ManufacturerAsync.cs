/*
 * Runs self-checks of the supplier screen's asynchronous reads against a
 * PendingManufacturerService whose results the test completes by hand through Pending[n], while
 * Tokens[n] exposes each read's cancellation token. VerifyManufacturerAsyncReads first runs
 * VerifyManufacturerSessionRevisions. It then drives the classic grid, for each theme and layout,
 * through overlapping reads, a save whose refresh fails, an empty retry, a session change and
 * disposal. VerifyManufacturerModernTable repeats the async checks for the AntdUI Table and adds
 * column order, direction, injected row copy and footer geometry. Each method restores ThemeMode
 * and clears SessionContext in finally, and throws on the first failed check.
 */
using AntdUI;
using PharmacyManagement.Application;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    internal static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// Throws on the first broken expectation, so the PASS line is printed only after all four
        /// theme and layout variants succeed.
        /// </summary>
        private static void VerifyManufacturerAsyncReads()
        {
            // Runs before the classic checks, so a failure there stops this method before any of
            // its own variants run.
            VerifyManufacturerSessionRevisions();
            // Kept so the finally block can put back the user's theme after the loops change it.
            string original = Properties.Setings.Default.ThemeMode;
            // Used for reflection on private members such as button4_Click and the saving field,
            // which have no public entry point.
            var privateInstance = BindingFlags.NonPublic | BindingFlags.Instance;
            try
            {
                // Two themes times two layouts gives four variants. Each builds a fresh service
                // and form, so the Pending and Tokens indices start again at 0.
                foreach (string themeMode in new[] { "Light", "Dark" })
                foreach (bool compactLayout in new[] { false, true })
                {
                    Properties.Setings.Default.ThemeMode = themeMode;
                    // A session is started before each form, so later SessionContext.Start calls
                    // in the loop act as a change of login.
                    SessionContext.Start("supplier-test", "Manager", "SUP-E");
                    var service = new PendingManufacturerService();
                    // The fourth argument false selects the classic DataGridView, where the modern
                    // test passes true. With compactLayout true, the expected status text is
                    // English.
                    using (var supplier = new Manufacturer(false, compactLayout, service, false))
                    {
                        Prepare(supplier, new Size(960, 640));
                        // Reading Handle creates the window handle, which BeginInvoke needs before
                        // it can post to the form.
                        _ = supplier.Handle;
                        var grid = Require<DataGridView>(supplier, "CompanyGV");
                        // Read 0 must still be pending after the call returns, with the save
                        // button disabled and the grid empty, so no old rows are offered during
                        // the wait.
                        Task<bool> first = supplier.ReloadGridAsync();
                        if (first.IsCompleted || ((IControl)Require<AntdUI.Button>(supplier, "button4")).Enabled
                            || grid.Rows.Count != 0)
                            throw new Exception("Pending supplier read blocks UI or exposes stale data.");
                        bool pumped = false;
                        // The posted delegate only runs if DoEvents can process the message queue,
                        // which proves the pending read does not hold the UI thread.
                        supplier.BeginInvoke(new Action(() => { pumped = true; }));
                        Application.DoEvents();
                        if (!pumped) throw new Exception("Supplier SQL wait blocks message loop.");
                        // Starting read 1 while read 0 is pending must cancel token 0.
                        Task<bool> second = supplier.ReloadGridAsync();
                        if (!service.Tokens[0].IsCancellationRequested)
                            throw new Exception("New supplier request did not cancel old read.");
                        // The newer read completes first and the older one afterwards. The grid
                        // must end with only the NEW row, so a late response cannot overwrite
                        // current data.
                        service.Pending[1].SetResult(new[]
                        {
                            new ManufacturerRecord { CompId="NEW", CompName="شركة Pharma 500 mg", CompPhone="077012", CompAddress="عدن Main 12" }
                        });
                        FinishMovementRead(second);
                        service.Pending[0].SetResult(new[]
                        {
                            new ManufacturerRecord { CompId="OLD", CompName="قديم" }
                        });
                        FinishMovementRead(first);
                        if (grid.Rows.Count != 1
                            || ((ManufacturerRecord)grid.Rows[0].DataBoundItem).CompId != "NEW")
                            throw new Exception("Late supplier response replaced current data.");

                        // The editor gets Arabic mixed with Latin text and digits so the checks
                        // can tell whether the text survives a failed refresh byte for byte.
                        Require<Input>(supplier, "tb1").Text = "S-NEW";
                        Require<TextBox>(supplier, "tb2").Text = "مُستَلزمات Pharma 500 mg";
                        Require<Input>(supplier, "tb3").Text = "077012";
                        Require<Input>(supplier, "tb4").Text = "عدن Main 12";
                        // The save handler runs twice in a row while its refresh is pending.
                        // service.Creates must stay at 1, and refreshManufacturers must be
                        // disabled until the refresh ends.
                        supplier.GetType().GetMethod("button4_Click", privateInstance)
                            .Invoke(supplier, new object[] { null, EventArgs.Empty });
                        supplier.GetType().GetMethod("button4_Click", privateInstance)
                            .Invoke(supplier, new object[] { null, EventArgs.Empty });
                        if (service.Creates != 1
                            || ((IControl)Require<AntdUI.Button>(supplier, "refreshManufacturers")).Enabled)
                            throw new Exception("Supplier save can repeat while awaiting its refresh.");
                        // Pending[2] is the refresh started by the save. Failing it should leave
                        // the save done but the list stale.
                        service.Pending[2].SetException(new InvalidOperationException("Read failure"));
                        DateTime feedbackDeadline = DateTime.UtcNow.AddSeconds(10);
                        // The private saving flag clears only after continuations posted to the UI
                        // thread run, so the loop pumps messages with DoEvents and Sleep(1), with
                        // a 10 second deadline so a hang fails instead of spinning forever.
                        while ((bool)supplier.GetType().GetField("saving", privateInstance).GetValue(supplier))
                        {
                            if (DateTime.UtcNow > feedbackDeadline)
                                throw new Exception("Supplier save feedback did not complete.");
                            Application.DoEvents();
                            Thread.Sleep(1);
                        }
                        // The status item is found through the form's Controls and the strip's
                        // Items by name.
                        ToolStripItem status = ((StatusStrip)supplier.Controls["__UiStatusStrip"]).Items["__UiStatusInfo"];
                        // The wording follows the layout flag: English when compactLayout is true,
                        // Arabic otherwise.
                        string expected = compactLayout
                            ? "Change saved, but the list could not be refreshed. Choose Refresh."
                            : "تم حفظ التغيير، لكن تعذر تحديث القائمة. اضغط تحديث.";
                        // After the failed refresh the typed name must be unchanged and the grid
                        // empty. The NEW row shown earlier is cleared rather than kept as if
                        // refreshed.
                        if (status.Text != expected
                            || Require<TextBox>(supplier, "tb2").Text != "مُستَلزمات Pharma 500 mg"
                            || grid.Rows.Count != 0)
                            throw new Exception("Supplier save/read failure erased input or claimed a successful refresh.");
                        // An empty result counts as a successful read: the grid stays at 0 rows
                        // but button4 must be enabled again.
                        Task<bool> retry = supplier.ReloadGridAsync();
                        service.Pending[3].SetResult(new ManufacturerRecord[0]);
                        FinishMovementRead(retry);
                        if (grid.Rows.Count != 0 || !((IControl)Require<AntdUI.Button>(supplier, "button4")).Enabled)
                            throw new Exception("Empty supplier retry did not recover actions.");
                        // A draft plus a pending read 4, then a different user logs in. Before the
                        // read completes, token 4 must be cancelled, the draft cleared and the
                        // save button disabled.
                        Require<TextBox>(supplier, "tb2").Text = "بيانات المورد السابق";
                        Task<bool> privateRead = supplier.ReloadGridAsync();
                        SessionContext.Start("another-user", "Manager", "OTHER");
                        if (!service.Tokens[4].IsCancellationRequested
                            || Require<TextBox>(supplier, "tb2").Text.Length != 0
                            || ((IControl)Require<AntdUI.Button>(supplier, "button4")).Enabled)
                            throw new Exception("Supplier session notification retained draft or pending read before completion.");
                        // Delivering a row to the cancelled read must not bring it into the grid
                        // or the editor.
                        service.Pending[4].SetResult(new[]
                        {
                            new ManufacturerRecord { CompId="PRIVATE", CompName="Previous session" }
                        });
                        FinishMovementRead(privateRead);
                        if (grid.Rows.Count != 0 || Require<TextBox>(supplier, "tb2").Text.Length != 0)
                            throw new Exception("Supplier list exposed the previous user's data.");
                        // The test user's session is restored, then read 5 is left pending while
                        // the form is disposed. Disposal must cancel token 5.
                        SessionContext.Start("supplier-test", "Manager", "SUP-E");
                        Task<bool> disposed = supplier.ReloadGridAsync();
                        supplier.Dispose();
                        if (!service.Tokens[5].IsCancellationRequested)
                            throw new Exception("Supplier disposal did not cancel read.");
                        // The read is completed and awaited after disposal, so a result arriving
                        // at a disposed form is exercised as well.
                        service.Pending[5].SetResult(new ManufacturerRecord[0]);
                        FinishMovementRead(disposed);
                    }
                }
            }
            finally
            {
                // Runs even when a check throws, so the next test does not inherit the last
                // variant's theme or session.
                Properties.Setings.Default.ThemeMode = original;
                SessionContext.Clear();
            }
            Console.WriteLine("PASS supplier async message loop, late response, cancellation, failure/retry, save gate, Arabic preservation, session and disposal.");
        }

        /// <summary>
        /// Runs the same async rules against the AntdUI Table variant and adds checks on raw cell
        /// values, column order and direction, keyboard copy through an injected callback, and
        /// layout at three viewport sizes.
        /// </summary>
        private static void VerifyManufacturerModernTable()
        {
            string original = Properties.Setings.Default.ThemeMode;
            var privateInstance = BindingFlags.NonPublic | BindingFlags.Instance;
            try
            {
                foreach (string themeMode in new[] { "Light", "Dark" })
                foreach (bool compactLayout in new[] { false, true })
                {
                    Properties.Setings.Default.ThemeMode = themeMode;
                    // UiTheme.Apply runs on a throwaway form under the new ThemeMode before the
                    // supplier screen is built.
                    using (var apply = new System.Windows.Forms.Form()) UiTheme.Apply(apply);
                    SessionContext.Start("supplier-test", "Manager", "SUP-E");
                    var service = new PendingManufacturerService();
                    string copied = null;
                    // The fifth argument receives the text of a row copy. The test captures it in
                    // copied instead of using the system clipboard.
                    using (var supplier = new Manufacturer(false, compactLayout, service, true,
                        text => copied = text))
                    {
                        Prepare(supplier, new Size(960, 640));
                        _ = supplier.Handle;
                        Table table = Require<Table>(supplier, "manufacturerTable");
                        // The table must be the active company grid, with both of AntdUI's own
                        // clipboard paths turned off, so Ctrl+C can only reach the injected
                        // callback.
                        if (!ReferenceEquals(supplier.ActiveCompanyGrid, table)
                            || table.ClipboardCopy || table.ClipboardCopyFocusedCell)
                            throw new Exception("Modern supplier table is not active or copies through an uncontrolled path.");
                        Task<bool> first = supplier.ReloadGridAsync();
                        bool pumped = false;
                        supplier.BeginInvoke(new Action(() => { pumped = true; }));
                        Application.DoEvents();
                        // During read 0 the message loop must still run, the task must be
                        // incomplete, and the table must be disabled so no stale row can be
                        // selected.
                        if (!pumped || first.IsCompleted || ((IControl)table).Enabled)
                            throw new Exception("Modern supplier read blocks or accepts stale selection.");
                        Task<bool> second = supplier.ReloadGridAsync();
                        if (!service.Tokens[0].IsCancellationRequested)
                            throw new Exception("Modern supplier read does not cancel obsolete SQL.");
                        // The id has leading zeros and the phone has a plus sign and spaces, so
                        // any numeric conversion or reformatting would show up as a mismatch.
                        var ready = new ManufacturerRecord
                        {
                            CompId = "0007", CompName = "مُستَلزمات Pharma 500 mg",
                            CompPhone = "+967 077 012 345", CompAddress = "عدن Main 12"
                        };
                        service.Pending[1].SetResult(new[] { ready });
                        FinishMovementRead(second);
                        service.Pending[0].SetResult(new[]
                        {
                            new ManufacturerRecord { CompId = "OLD" }
                        });
                        FinishMovementRead(first);
                        // DataSource must be a DataTable whose cells hold the record's strings
                        // unchanged, for example "0007" rather than 7.
                        if (!(table.DataSource is DataTable raw) || raw.Rows.Count != 1
                            || (string)raw.Rows[0]["CompId"] != "0007"
                            || (string)raw.Rows[0]["CompPhone"] != ready.CompPhone
                            || (string)raw.Rows[0]["CompName"] != ready.CompName)
                            throw new Exception("Modern supplier table changes raw Arabic, phone or identity.");
                        // The compact layout lists Id, Name, Phone, Address from left to right.
                        // The other layout reverses the physical order and sets RightToLeft.Yes,
                        // so Id still appears at the reading start.
                        string[] order = compactLayout
                            ? new[] { "CompId", "CompName", "CompPhone", "CompAddress" }
                            : new[] { "CompAddress", "CompPhone", "CompName", "CompId" };
                        if (table.Columns.Count != 4
                            || table.RightToLeft != (compactLayout ? RightToLeft.No : RightToLeft.Yes))
                            throw new Exception("Modern supplier direction or columns incorrect.");
                        // Each of the four columns must also carry a non-empty MinWidth string.
                        for (int index = 0; index < order.Length; index++)
                            if (table.Columns[index].Key != order[index]
                                || string.IsNullOrEmpty(table.Columns[index].MinWidth))
                                throw new Exception("Modern supplier physical column order or minimum width incorrect.");

                        // The test uses SelectedIndex 1 for the only data row. The four editor
                        // inputs must then hold the record's values exactly.
                        table.SelectedIndex = 1;
                        if (Require<Input>(supplier, "tb1").Text != ready.CompId
                            || Require<TextBox>(supplier, "tb2").Text != ready.CompName
                            || Require<Input>(supplier, "tb3").Text != ready.CompPhone
                            || Require<Input>(supplier, "tb4").Text != ready.CompAddress)
                            throw new Exception("Modern supplier row selection changes editable fields.");
                        // The copied row is tab-joined in the fixed field order Id, Name, Phone,
                        // Address, whatever the displayed column order.
                        string expectedRow = string.Join("\t",
                            ready.CompId, ready.CompName, ready.CompPhone, ready.CompAddress);
                        // OnKeyDown is protected, so reflection calls it with Ctrl+C. The event
                        // must come back Handled and SuppressKeyPress, and the callback text must
                        // match SelectedCompanyText.
                        var key = new KeyEventArgs(Keys.C | Keys.Control);
                        table.GetType().GetMethod("OnKeyDown", privateInstance).Invoke(table, new object[] { key });
                        if (copied != expectedRow || !key.Handled || !key.SuppressKeyPress
                            || supplier.SelectedCompanyText() != expectedRow)
                            throw new Exception("Modern supplier copy changes raw field order/text.");

                        // Each viewport is applied through Prepare and then the private
                        // LayoutResponsiveScreen. The table must stay inside the content host's
                        // width and must not overlap the editor card.
                        foreach (Size viewport in new[] {
                            new Size(760, 640), new Size(1024, 768), new Size(1366, 768)
                        })
                        {
                            Prepare(supplier, viewport);
                            supplier.GetType().GetMethod("LayoutResponsiveScreen", privateInstance).Invoke(supplier, null);
                            var editor = Require<AntdUI.Panel>(supplier, "manufacturerEditorCard");
                            var content = Require<System.Windows.Forms.Panel>(supplier, "manufacturerContentHost");
                            var footer = Require<System.Windows.Forms.Panel>(supplier, "manufacturerActionBar");
                            if (table.Bounds.IntersectsWith(editor.Bounds) || table.Left < 0
                                || table.Right > content.ClientSize.Width)
                                throw new Exception("Modern supplier table overlaps editor or viewport.");
                            // All six footer actions must fit inside the footer's client area, and
                            // the nested loop checks every pair of buttons, 15 pairs, for overlap.
                            var buttons = new[] { "button4", "button3", "button1", "button5",
                                "refreshManufacturers", "button2" }
                                .Select(name => Require<AntdUI.Button>(footer, name)).ToArray();
                            foreach (AntdUI.Button button in buttons)
                                if (button.Left < 0 || button.Right > footer.ClientSize.Width
                                    || button.Top < 0 || button.Bottom > footer.ClientSize.Height)
                                    throw new Exception("Modern supplier footer clips an action.");
                            for (int index = 0; index < buttons.Length; index++)
                                for (int pair = index + 1; pair < buttons.Length; pair++)
                                    if (buttons[index].Bounds.IntersectsWith(buttons[pair].Bounds))
                                        throw new Exception("Modern supplier actions overlap.");
                        }

                        // While read 2 is pending, Ctrl+C must produce nothing and
                        // SelectedCompanyText must be null, so the row from the previous load
                        // cannot be copied.
                        Task<bool> third = supplier.ReloadGridAsync();
                        copied = null;
                        table.GetType().GetMethod("OnKeyDown", privateInstance)
                            .Invoke(table, new object[] { new KeyEventArgs(Keys.C | Keys.Control) });
                        if (copied != null || supplier.SelectedCompanyText() != null)
                            throw new Exception("Modern supplier copies a stale row during refresh.");
                        // After a failed read the table must hold no rows yet be enabled again, so
                        // Refresh can be tried.
                        service.Pending[2].SetException(new InvalidOperationException("read failure"));
                        FinishMovementRead(third);
                        if (((DataTable)table.DataSource).Rows.Count != 0 || !((IControl)table).Enabled)
                            throw new Exception("Modern supplier failed read leaves stale rows or blocks recovery.");
                        // An empty successful retry leaves no rows and no selection to copy.
                        Task<bool> retry = supplier.ReloadGridAsync();
                        service.Pending[3].SetResult(new ManufacturerRecord[0]);
                        FinishMovementRead(retry);
                        if (((DataTable)table.DataSource).Rows.Count != 0
                            || supplier.SelectedCompanyText() != null)
                            throw new Exception("Modern supplier empty retry has a selection.");
                        // Same session rule as the classic grid. A new login cancels the pending
                        // read and clears the draft at once, and the late result for read 4 is
                        // discarded.
                        Require<TextBox>(supplier, "tb2").Text = "بيانات المورد السابق";
                        Task<bool> privateRead = supplier.ReloadGridAsync();
                        SessionContext.Start("another-user", "Manager", "OTHER");
                        if (!service.Tokens[4].IsCancellationRequested
                            || Require<TextBox>(supplier, "tb2").Text.Length != 0
                            || ((IControl)Require<AntdUI.Button>(supplier, "button4")).Enabled)
                            throw new Exception("Supplier session notification retained draft or pending read before completion.");
                        service.Pending[4].SetResult(new[] { ready });
                        FinishMovementRead(privateRead);
                        if (((DataTable)table.DataSource).Rows.Count != 0
                            || Require<TextBox>(supplier, "tb2").Text.Length != 0)
                            throw new Exception("Modern supplier exposes previous session rows.");
                        // Disposal during read 5 must cancel it. Completing it afterwards covers a
                        // late result reaching a disposed form.
                        SessionContext.Start("supplier-test", "Manager", "SUP-E");
                        Task<bool> disposed = supplier.ReloadGridAsync();
                        supplier.Dispose();
                        if (!service.Tokens[5].IsCancellationRequested)
                            throw new Exception("Modern supplier disposal does not cancel read.");
                        service.Pending[5].SetResult(new ManufacturerRecord[0]);
                        FinishMovementRead(disposed);
                    }
                }
            }
            finally
            {
                Properties.Setings.Default.ThemeMode = original;
                SessionContext.Clear();
            }
            Console.WriteLine("PASS AntdUI supplier raw Arabic/phone/identity, selection, injected row copy, RTL/LTR, footer/table geometry, async stale/session/failure/disposal; no clipboard or SQL writes.");
        }

        /// <summary>
        /// Two themes, two languages and two table kinds give eight variants. Each checks that a
        /// new SessionContext.Start, even with the same user, role and code, invalidates pending
        /// reads, selection, copy and editor state.
        /// </summary>
        private static void VerifyManufacturerSessionRevisions()
        {
            string original = Properties.Setings.Default.ThemeMode;
            var privateInstance = BindingFlags.NonPublic | BindingFlags.Instance;
            try
            {
                foreach (string themeMode in new[] { "Light", "Dark" })
                foreach (bool english in new[] { false, true })
                foreach (bool modernTable in new[] { false, true })
                {
                    Properties.Setings.Default.ThemeMode = themeMode;
                    SessionContext.Start("supplier-test", "Manager", "SUP-E");
                    var service = new PendingManufacturerService();
                    // When set, the confirmation callback starts a new login while the user is
                    // being asked to confirm.
                    bool reloginOnConfirm = false;
                    int confirmations = 0;
                    string copiedRow = null;
                    // The sixth argument is the confirmation callback. It counts calls, may
                    // re-login, and always answers true, so only the session guard can stop a
                    // mutation.
                    using (var supplier = new Manufacturer(false, english, service, modernTable,
                        text => copiedRow = text,
                        () => { confirmations++;
                            if (reloginOnConfirm) SessionContext.Start("supplier-test", "Manager", "SUP-E");
                            return true; }))
                    {
                        Prepare(supplier, new Size(960, 640));
                        _ = supplier.Handle;
                        var ready = new ManufacturerRecord
                        {
                            CompId = "0007",
                            CompName = "شركة Pharma 500 mg",
                            CompPhone = "077012",
                            CompAddress = "عدن Main 12"
                        };
                        // The same user, role and code logs in again while read 0 is pending. Its
                        // row must be dropped because it belongs to the earlier login.
                        Task<bool> oldLogin = supplier.ReloadGridAsync();
                        SessionContext.Start("supplier-test", "Manager", "SUP-E");
                        service.Pending[0].SetResult(new[] { ready });
                        FinishMovementRead(oldLogin);
                        // companyRows is read once. The later count checks rely on the form
                        // filling this same list instance rather than assigning a new one.
                        var rows = (List<ManufacturerRecord>)typeof(Manufacturer)
                            .GetField("companyRows", privateInstance).GetValue(supplier);
                        if (rows.Count != 0)
                            throw new Exception("Supplier accepts pending rows from a prior login generation.");

                        Task<bool> fresh = supplier.ReloadGridAsync();
                        service.Pending[1].SetResult(new[] { ready });
                        FinishMovementRead(fresh);
                        if (rows.Count != 1)
                            throw new Exception("Supplier fresh login read does not recover.");
                        // The modern table is selected through SelectedIndex 1. The classic grid
                        // is selected by calling its cell-click handler for column 0, row 0.
                        if (modernTable) Require<Table>(supplier, "manufacturerTable").SelectedIndex = 1;
                        else supplier.GetType().GetMethod("CompanyGV_CellContentClick", privateInstance)
                            .Invoke(supplier, new object[] { null, new DataGridViewCellEventArgs(0, 0) });
                        if (Require<TextBox>(supplier, "tb2").Text != ready.CompName)
                            throw new Exception("Supplier fresh selection changed raw Arabic.");
                        string expectedRow = string.Join("\t",
                            ready.CompId, ready.CompName, ready.CompPhone, ready.CompAddress);
                        // Both table kinds must produce the same tab-joined raw row from
                        // SelectedCompanyText.
                        if (supplier.SelectedCompanyText() != expectedRow)
                            throw new Exception("Supplier table variants do not expose the same raw row copy contract.");
                        // Ctrl+C is sent through ActiveCompanyGrid, so the same call reaches
                        // whichever control is active. It must be Handled and reach the injected
                        // callback with the raw row.
                        var copyKey = new KeyEventArgs(Keys.C | Keys.Control);
                        supplier.ActiveCompanyGrid.GetType().GetMethod("OnKeyDown", privateInstance)
                            .Invoke(supplier.ActiveCompanyGrid, new object[] { copyKey });
                        if (copiedRow != expectedRow || !copyKey.Handled)
                            throw new Exception("Supplier table Ctrl+C does not route through guarded injected copy.");
                        // With the name cleared, Enter on the table must reload the selected row
                        // into the editor and mark the key Handled.
                        Require<TextBox>(supplier, "tb2").Clear();
                        var enterKey = new KeyEventArgs(Keys.Enter);
                        supplier.ActiveCompanyGrid.GetType().GetMethod("OnKeyDown", privateInstance)
                            .Invoke(supplier.ActiveCompanyGrid, new object[] { enterKey });
                        if (Require<TextBox>(supplier, "tb2").Text != ready.CompName || !enterKey.Handled)
                            throw new Exception("Supplier table Enter does not load current selection.");
                        // A new login with no reload in between. The earlier selection must no
                        // longer copy or report a row.
                        SessionContext.Start("supplier-test", "Manager", "SUP-E");
                        copiedRow = null;
                        var expiredCopy = new KeyEventArgs(Keys.C | Keys.Control);
                        supplier.ActiveCompanyGrid.GetType().GetMethod("OnKeyDown", privateInstance)
                            .Invoke(supplier.ActiveCompanyGrid, new object[] { expiredCopy });
                        if (copiedRow != null || supplier.SelectedCompanyText() != null)
                            throw new Exception("Supplier copies previous login rows.");
                        // button3 and button1 are checked against the service's Updates and
                        // Deletes counters. After the new login neither may reach the service or
                        // ask for confirmation, and the editor must be empty.
                        supplier.GetType().GetMethod("button3_Click", privateInstance)
                            .Invoke(supplier, new object[] { null, EventArgs.Empty });
                        supplier.GetType().GetMethod("button1_Click", privateInstance)
                            .Invoke(supplier, new object[] { null, EventArgs.Empty });
                        if (service.Updates != 0 || service.Deletes != 0
                            || confirmations != 0 || Require<TextBox>(supplier, "tb2").Text.Length != 0)
                            throw new Exception("Supplier stale editor reaches mutation/confirmation or remains populated.");

                        // A fresh read and selection put the form back into a valid state before
                        // testing the confirmation path.
                        Task<bool> afterEditor = supplier.ReloadGridAsync();
                        service.Pending[2].SetResult(new[] { ready });
                        FinishMovementRead(afterEditor);
                        if (modernTable) Require<Table>(supplier, "manufacturerTable").SelectedIndex = 1;
                        else supplier.GetType().GetMethod("CompanyGV_CellContentClick", privateInstance)
                            .Invoke(supplier, new object[] { null, new DataGridViewCellEventArgs(0, 0) });
                        // The login changes inside the confirmation. Deletes must stay 0 with
                        // exactly one confirmation, so the session is checked again after the user
                        // confirms.
                        reloginOnConfirm = true;
                        supplier.GetType().GetMethod("button1_Click", privateInstance)
                            .Invoke(supplier, new object[] { null, EventArgs.Empty });
                        if (confirmations != 1 || service.Deletes != 0)
                            throw new Exception("Supplier confirmation relogin reaches deletion.");

                        // The draft was typed under the login replaced during confirmation. The
                        // next reload must clear it, not carry it over.
                        Require<TextBox>(supplier, "tb2").Text = "old editor draft";
                        Task<bool> afterLogout = supplier.ReloadGridAsync();
                        service.Pending[3].SetResult(new[] { ready });
                        FinishMovementRead(afterLogout);
                        if (Require<TextBox>(supplier, "tb2").Text.Length != 0)
                            throw new Exception("Supplier reload preserves previous login editor draft.");
                    }
                }
            }
            finally
            {
                Properties.Setings.Default.ThemeMode = original;
                SessionContext.Clear();
            }
            Console.WriteLine("PASS supplier login generation: pending rows, selection/copy/editor, mutation and confirmation guards; 8 theme/language/table variants; no SQL/native input.");
        }
    }
}
