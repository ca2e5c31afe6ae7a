/*
 * Self-tests for the stock report form that drive it through a Probe service whose reads stay
 * pending until the test completes them, so no database is read. Run loops VerifyScreen over two
 * themes, two text directions and both report modes, then calls VerifyProjection and
 * RunNotification; RunNotification repeats the same eight combinations around session restarts.
 * Finish pumps the WinForms message loop until a refresh task ends, Require finds named controls
 * anywhere in the form, and Fixture supplies one typed row per mode. Tests complete Probe reads by
 * index, so the order of refreshes and the indices used must change together.
 */
using PharmacyManagement.Application;
using System;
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
    internal static class InventoryStockReadSelfTests
    {
        internal static void Run()
        {
            // The saved theme is restored in finally, so a failing combination does not leave the
            // setting changed.
            string originalTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                {
                    foreach (bool leftToRight in new[] { false, true })
                    {
                        foreach (bool lotMode in new[] { false, true })
                        {
                            VerifyScreen(theme, leftToRight, lotMode);
                        }
                    }
                }
            }
            finally
            {
                Properties.Setings.Default.ThemeMode = originalTheme;
            }
            VerifyProjection();
            RunNotification();
            Console.WriteLine("PASS inventory stock async reads: both report schemas, live filter cancellation, late-result rejection, retry, empty output, changed context, disposal, both themes and directions; mock reads only.");
        }

        internal static void RunNotification()
        {
            string originalTheme = Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (string theme in new[] { "Light", "Dark" })
                    foreach (bool leftToRight in new[] { false, true })
                        foreach (bool lotMode in new[] { false, true })
                        {
                            Properties.Setings.Default.ThemeMode = theme;
                            // Each restart changes CurrentSessionRevision. The factory below
                            // captures the revision when it builds a session, so a session built
                            // before a restart reports itself as stale afterwards.
                            SessionContext.Start("stock-notification", "Manager", "fixture");
                            Probe reader = new Probe();
                            int captures = 0;
                            // Passing true together with a factory lets the form build its own
                            // read session; captures counts how many times it did so.
                            using (InventoryStockReportForm form = new InventoryStockReportForm(lotMode, true,
                                () => { captures++; long revision=SessionContext.CurrentSessionRevision; return new InventoryStockReadSession(reader, new OperationActor { UserName = "stock-reader", UserRole = "Administrator" }, () => revision == SessionContext.CurrentSessionRevision); }))
                            {
                                // Placing the form far off screen keeps it out of view while it is
                                // still shown, so its load and event handlers run.
                                form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual; form.Location=new Point(-20000, -20000);
                                form.ApplyPresentation(leftToRight);
                                form.Show(); Application.DoEvents();
                                // Showing the form dispatched read 0. Its result is supplied here,
                                // and Finish waits only for the reader's task, not for the form's
                                // continuation.
                                reader.Pending[0].SetResult(Fixture(lotMode, "باراسيتامول 500 mg")); Finish(reader.Tasks[0]);
                                DataGridView grid=Require<DataGridView>(form, "inventoryDataGrid"); AntdUI.Button print=Require<AntdUI.Button>(form, "inventoryStockPrint"), export=Require<AntdUI.Button>(form, "inventoryStockExport");
                                // The form's continuation reaches the UI thread after the reader's
                                // task completes, so messages are pumped until the rows arrive, for
                                // at most ten seconds.
                                for(DateTime deadline=DateTime.UtcNow.AddSeconds(10); grid.Rows.Count==0&&DateTime.UtcNow<deadline; Thread.Sleep(1)) Application.DoEvents();
                                // The fixture holds one row, so exactly one grid row and an
                                // enabled print button show that the first load arrived.
                                if(grid.Rows.Count!=1||!print.Enabled) throw new Exception("Stock notification fixture was not loaded.");
                                // This restart happens while the form is idle, and it must clear
                                // the grid and disable print and export.
                                SessionContext.Start("stock-notification", "Manager", "fixture");
                                if(grid.Rows.Count!=0||print.Enabled||export.Enabled) throw new Exception("Stock notification retained loaded output.");
                                // The refresh after the restart must build a second session, so
                                // captures reaches 2, and its read 1 must fill the grid again.
                                Task closed=form.RefreshStockReportAsync(); reader.Pending[1].SetResult(Fixture(lotMode, "باراسيتامول 500 mg")); Finish(closed); if(captures!=2||grid.Rows.Count!=1) throw new Exception("Stock notification failed to capture fresh session and recover.");
                                // This restart comes while read 2 is pending. Its token must be
                                // cancelled and the output cleared, and completing that read
                                // afterwards must leave the grid empty.
                                Task pending=form.RefreshStockReportAsync(); SessionContext.Start("stock-notification", "Manager", "fixture");
                                if(!reader.Tokens[2].IsCancellationRequested||grid.Rows.Count!=0||print.Enabled||export.Enabled) throw new Exception("Stock notification retained pending read/output.");
                                reader.Pending[2].SetResult(Fixture(lotMode, "باراسيتامول 500 mg")); Finish(pending); if(grid.Rows.Count!=0) throw new Exception("Stock late result revived old output.");
                                // A third capture shows that the retry did not reuse the session
                                // built before the last restart.
                                Task retry=form.RefreshStockReportAsync(); reader.Pending[3].SetResult(Fixture(lotMode, "باراسيتامول 500 mg")); Finish(retry); if(captures!=3||grid.Rows.Count!=1||!print.Enabled||!export.Enabled) throw new Exception("Stock fresh retry did not recover output.");
                            }
                        }
            }
            finally { SessionContext.Clear(); Properties.Setings.Default.ThemeMode=originalTheme; }
            Console.WriteLine("PASS stock/lot notification: loaded/pending output cleared, cancellation, late rejection, fresh session retry; both themes/directions; no SQL/native keys.");
        }

        private static void VerifyScreen(string theme, bool leftToRight, bool lotMode)
        {
            Properties.Setings.Default.ThemeMode = theme;
            // The form is built without a session factory. The private stockReadSession and
            // loadData fields are then set through reflection, so Show starts a read through the
            // Probe; if either field is renamed, GetField returns null and SetValue throws.
            using (InventoryStockReportForm form = new InventoryStockReportForm(lotMode, false, null))
            {
                form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.ApplyPresentation(leftToRight);
                Probe reader = new Probe();
                // contextMatches is the value returned by the injected session's currency check;
                // changing it later simulates a changed context.
                bool contextMatches = true;
                BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
                typeof(InventoryStockReportForm).GetField("stockReadSession", flags).SetValue(form, new InventoryStockReadSession(reader,
                    new OperationActor { UserName = "stock-reader", UserRole = "Administrator" }, () => contextMatches));
                typeof(InventoryStockReportForm).GetField("loadData", flags).SetValue(form, true);
                form.Show(); Application.DoEvents();
                // Probe indices follow one read per dispatch: 0 for the initial load, 1 and 2 for
                // the two refreshes below, then 3 to 7. The filter edits in between only cancel
                // reads.
                if (reader.Pending.Count != 1) throw new Exception("Initial stock read was not dispatched.");
                DataGridView data = Require<DataGridView>(form, "inventoryDataGrid");
                AntdUI.Button print = Require<AntdUI.Button>(form, "inventoryStockPrint");
                AntdUI.Button export = Require<AntdUI.Button>(form, "inventoryStockExport");
                if (print.Enabled || export.Enabled || data.Rows.Count != 0) throw new Exception("Pending stock read exposed stale output.");
                // A posted delegate that runs during a single DoEvents shows that the pending read
                // is not blocking the UI thread.
                bool pumped = false; form.BeginInvoke((Action)(() => pumped = true)); Application.DoEvents();
                if (!pumped) throw new Exception("Pending stock read blocked the UI message loop.");
                // Editing the search must cancel read 0 at once. The following refresh must send
                // the text trimmed, so "  x  " becomes "x".
                Require<TextBox>(form, "inventoryStockSearch").Text = "  باراسيتامول 500 mg  ";
                if (!reader.Tokens[0].IsCancellationRequested) throw new Exception("Search change did not cancel stock read.");
                Task first = form.RefreshStockReportAsync();
                if (reader.Requests[1].SearchText != "باراسيتامول 500 mg") throw new Exception("Stock read did not trim the visible search.");
                // Unchecking include-zero must cancel read 1 and keep the output hidden. The next
                // request must carry the current mode, 1 for lots and 0 for basic, with
                // IncludeZero set to false.
                Require<AntdUI.Checkbox>(form, "inventoryStockIncludeZero").Checked = false;
                if (!reader.Tokens[1].IsCancellationRequested || print.Enabled || export.Enabled || data.Rows.Count != 0) throw new Exception("Include-zero change retained or failed to cancel stale output.");
                Task second = form.RefreshStockReportAsync();
                if ((int)reader.Requests[2].Mode != (lotMode ? 1 : 0) || reader.Requests[2].IncludeZero) throw new Exception("Stock read ignored the active mode/include-zero filter.");
                // Results are completed newest first: read 2 gets the real name, then reads 0 and
                // 1 get "obsolete", and the grid must keep read 2's row. Finish rethrows, so each
                // superseded refresh task must still end without a fault or a cancellation.
                reader.Pending[2].SetResult(Fixture(lotMode, "باراسيتامول 500 mg"));
                Finish(second);
                reader.Pending[0].SetResult(Fixture(lotMode, "obsolete"));
                Finish(reader.Tasks[0]);
                reader.Pending[1].SetResult(Fixture(lotMode, "obsolete"));
                Finish(first);
                // The grid must show the columns in exactly this order: 17 in lot mode and 12 in
                // basic mode.
                string[] expected = lotMode
                    ? new[] { "الصنف", "الباركود", "الشركة", "رقم التشغيلة", "GTIN", "المورد", "الكمية المستلمة", "الكمية الحالية", "الكمية القابلة للصرف", "تكلفة الوحدة", "سعر البيع", "قيمة التكلفة", "قيمة البيع", "تاريخ الإنتاج", "تاريخ الانتهاء", "حالة التشغيلة", "معرف التشغيلة" }
                    : new[] { "الصنف", "الباركود", "الشركة", "الوحدة", "الكمية الحالية", "سعر التكلفة", "سعر البيع", "قيمة التكلفة", "قيمة البيع", "تاريخ الإنتاج", "تاريخ الانتهاء", "الحالة" };
                if (data.Rows.Count != 1 || data.Columns.Count != expected.Length || !data.Columns.Cast<DataGridViewColumn>().Select(column => column.Name).SequenceEqual(expected)
                    || Convert.ToString(data.Rows[0].Cells["الصنف"].Value) != "باراسيتامول 500 mg" || !print.Enabled || !export.Enabled)
                    throw new Exception("Stock result changed order/schema or accepted an obsolete response.");
                // The fixture leaves the expiry date null, so the cell must hold DBNull rather
                // than a default date.
                if (data.Rows[0].Cells["تاريخ الانتهاء"].Value != DBNull.Value)
                    throw new Exception("Stock result did not preserve SQL NULL.");
                // In lot mode the fixture gives an issueable quantity of 1.125. In basic mode it
                // gives quantity 5 at cost 1.25 with a cost value of 6.25. The grid must show
                // these decimals unchanged.
                if (lotMode && (decimal)data.Rows[0].Cells["الكمية القابلة للصرف"].Value != 1.125m) throw new Exception("Lot issueable quantity lost decimal precision.");
                if (!lotMode && (decimal)data.Rows[0].Cells["قيمة التكلفة"].Value != 6.25m) throw new Exception("Basic inventory money calculation changed.");
                // A failed read must clear the output and show a localized message, English for
                // left-to-right and Arabic otherwise. The message must include a support code but
                // not the exception text.
                Task beforeException = form.RefreshStockReportAsync();
                reader.Pending[3].SetException(new InvalidOperationException("Simulated stock read failure"));
                Finish(beforeException);
                string status = Require<Label>(form, "inventoryDataStatus").Text;
                if (data.Rows.Count != 0 || print.Enabled || export.Enabled || status.Contains("Simulated stock read failure")
                    || (!status.Contains(leftToRight ? "Could not" : "تعذر")) || !status.Contains(leftToRight ? "Support code" : "رمز الدعم"))
                    throw new Exception("Stock read failure retained output, exposed technical text or obscured retry/support status.");
                Task retry = form.RefreshStockReportAsync();
                reader.Pending[4].SetResult(Fixture(lotMode, "باراسيتامول 500 mg"));
                Finish(retry);
                if (data.Rows.Count != 1 || !print.Enabled) throw new Exception("Stock report retry did not restore a valid result.");
                // The context turns stale after read 5 is dispatched but before its result
                // arrives, so its rows must be dropped.
                Task changedContext = form.RefreshStockReportAsync(); contextMatches = false;
                reader.Pending[5].SetResult(Fixture(lotMode, "باراسيتامول 500 mg"));
                Finish(changedContext);
                if (data.Rows.Count != 0 || print.Enabled || export.Enabled) throw new Exception("Changed stock context accepted results.");
                contextMatches = true;
                // An empty result keeps the full column set but has no rows, and print and export
                // must stay disabled.
                Task empty = form.RefreshStockReportAsync(); reader.Pending[6].SetResult(EmptyFixture(lotMode)); Finish(empty);
                if (data.Rows.Count != 0 || print.Enabled || export.Enabled) throw new Exception("Empty stock result enabled output.");
                // The token is read before Dispose because disposal must cancel read 7. Completing
                // that read afterwards must not make the refresh task throw.
                Task disposed = form.RefreshStockReportAsync(); CancellationToken token = reader.Tokens[7]; form.Dispose();
                if (!token.IsCancellationRequested) throw new Exception("Closing stock report did not cancel read.");
                reader.Pending[7].SetResult(Fixture(lotMode, "باراسيتامول 500 mg")); Finish(disposed);
            }
        }

        private static void VerifyProjection()
        {
            foreach (bool lotMode in new[] { false, true })
            {
                // Projects the typed fixture straight to a DataTable, without any form. It checks
                // the column count, a single row, DBNull for the null date and, for lots, that the
                // Guid from Guid.NewGuid is kept.
                DataTable table = InventoryStockPresentation.ToTable(Fixture(lotMode));
                if (table.Columns.Count != (lotMode ? 17 : 12) || table.Rows.Count != 1 || table.Rows[0]["تاريخ الانتهاء"] != DBNull.Value)
                    throw new Exception("Typed report projection changed columns, row count, or NULL values.");
                if (lotMode && (Guid)table.Rows[0]["معرف التشغيلة"] == Guid.Empty) throw new Exception("Lot identity was not retained.");
            }
        }

        private static OperationalReportResult Fixture(bool lotMode, string medicineName = "باراسيتامول 500 mg")
        {
            // names, types and each row value line up by index. The nulls in the row check how a
            // missing GTIN, supplier and dates are carried through.
            string[] names = lotMode ? new[] { "الصنف", "الباركود", "الشركة", "رقم التشغيلة", "GTIN", "المورد", "الكمية المستلمة", "الكمية الحالية", "الكمية القابلة للصرف", "تكلفة الوحدة", "سعر البيع", "قيمة التكلفة", "قيمة البيع", "تاريخ الإنتاج", "تاريخ الانتهاء", "حالة التشغيلة", "معرف التشغيلة" }
                : new[] { "الصنف", "الباركود", "الشركة", "الوحدة", "الكمية الحالية", "سعر التكلفة", "سعر البيع", "قيمة التكلفة", "قيمة البيع", "تاريخ الإنتاج", "تاريخ الانتهاء", "الحالة" };
            Type[] types = lotMode
                ? new[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(decimal), typeof(decimal), typeof(decimal), typeof(decimal), typeof(decimal), typeof(decimal), typeof(decimal), typeof(DateTime), typeof(DateTime), typeof(string), typeof(Guid) }
                : new[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(int), typeof(decimal), typeof(decimal), typeof(decimal), typeof(decimal), typeof(DateTime), typeof(DateTime), typeof(string) };
            object[] row = lotMode
                ? new object[] { medicineName, "123456", "الشركة", "LOT-1", null, null, 2.250m, 2.125m, 1.125m, 1.25m, 2.50m, 2.66m, 5.31m, null, null, "متاحة", Guid.NewGuid() }
                : new object[] { medicineName, "123456", "الشركة", "الرصيد الرئيسي", 5, 1.25m, 2.50m, 6.25m, 12.50m, null, null, "مخزون منخفض" };
            return new OperationalReportResult(names.Select((name, index) => new OperationalReportColumn(name, types[index])), new[] { row });
        }

        /// <summary>
        /// Reuses the fixture's column list with no rows, so an empty result keeps the same schema.
        /// </summary>
        private static OperationalReportResult EmptyFixture(bool lotMode) => new OperationalReportResult(Fixture(lotMode).Columns, Array.Empty<object[]>());

        private static void Finish(Task task)
        {
            // Form continuations run on the UI thread, so messages are pumped until the task ends,
            // failing after ten seconds. GetResult then rethrows any fault or cancellation from
            // the task.
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (!task.IsCompleted)
            {
                if (DateTime.UtcNow > deadline) throw new Exception("Stock read continuation did not complete.");
                Application.DoEvents(); Thread.Sleep(1);
            }
            task.GetAwaiter().GetResult();
        }

        private static T Require<T>(Control root, string name) where T : Control
        {
            // Searches all nested controls and takes the first one with the given name. A control
            // of another type makes the cast throw InvalidCastException.
            Control control = root.Controls.Find(name, true).FirstOrDefault();
            if (control == null) throw new Exception("Missing stock report control: " + name);
            return (T)control;
        }

        /// <summary>
        /// Stands in for the read service. Each call records its request and token and returns a
        /// task that stays pending until a test completes the Pending entry at the same index.
        /// </summary>
        private sealed class Probe : IInventoryStockReadService
        {
            internal readonly List<InventoryStockReadRequest> Requests = new List<InventoryStockReadRequest>();
            internal readonly List<CancellationToken> Tokens = new List<CancellationToken>();
            internal readonly List<TaskCompletionSource<OperationalReportResult>> Pending = new List<TaskCompletionSource<OperationalReportResult>>();
            internal readonly List<Task> Tasks = new List<Task>();
            public Task<OperationalReportResult> LoadAsync(InventoryStockReadRequest request, OperationActor actor, CancellationToken cancellation)
            {
                // Every read must carry the actor the test built; any other actor makes LoadAsync
                // throw synchronously.
                if (actor.UserName != "stock-reader" || actor.UserRole != "Administrator") throw new Exception("Captured stock actor changed.");
                Requests.Add(request); Tokens.Add(cancellation);
                var source = new TaskCompletionSource<OperationalReportResult>(); Pending.Add(source); Tasks.Add(source.Task);
                return source.Task;
            }
        }
    }
}
