/*
 * Self-tests that drive journal and voucher editing forms through reflection on their private
 * fields and methods, throwing or counting a failure whenever an observed value differs from the
 * expected one. The currency check feeds the journal editor's amount and rate fields and compares
 * the local-value preview, the added rows and the totals label for midpoint, overflow,
 * storage-limit and invalid input. The two preparation checks inject a relogin, a disposal or an
 * exception at the moment an editor locks itself for saving, then assert that no writer ran and
 * the busy flag was released. The print check keeps a saved journal's read pending and asserts
 * that closing or relogin cancels it without printing. Each test method sets the theme per case
 * and restores it in a finally block, and the last three also clear the session there.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    static partial class ResponsiveLayoutSelfTests
    {
        /// <summary>
        /// One form per theme and kind pair runs the whole sequence, and the steps are not
        /// independent. Rows and field values carry over between them, so the debit storage-limit
        /// step expects exactly the one row added after the rate correction.
        /// </summary>
        private static void VerifyJournalCurrencyCalculation()
        {
            // Captured so the finally block can put back the user's theme after the loop has
            // switched it.
            var previousTheme = telvitia.Properties.Setings.Default.ThemeMode;
            try
            {
                foreach (var theme in new[] { "Light", "Dark" })
                foreach (var kind in new[] { "Manual", "OpeningEntry" })
                {
                    telvitia.Properties.Setings.Default.ThemeMode = theme;
                    using (var form = new JournalEntriesForm("معاينة حساب القيد", kind, true))
                    {
                        // Reads a private instance field of the form by name. Setting Text on
                        // these controls is the only input path the test uses, so the preview is
                        // expected to recompute from text changes alone.
                        Func<string, Control> field = name =>
                            (Control)typeof(JournalEntriesForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                        // Live reference to the form's draft rows, so later counts observe what
                        // AddLine and NewEntry did to the same table.
                        var lines = (DataTable)typeof(JournalEntriesForm).GetField("lines", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                        Action reset = () => typeof(JournalEntriesForm).GetMethod("NewEntry", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                        Action addLine = () => typeof(JournalEntriesForm).GetMethod("AddLine", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);

                        // NewEntry clears the draft, so each block starts from an empty table.
                        reset();
                        // A half-unit-of-the-third-decimal debit sits exactly on the two-decimal
                        // midpoint. The preview must show 0, and the added row must hold 0.00.
                        // This means the preview and the stored line round the midpoint the same
                        // way, toward zero in this case.
                        field("debit").Text = 0.005m.ToString();
                        if (field("localValue").Text != "0")
                            throw new InvalidOperationException("Journal midpoint preview differs from posted local calculation.");
                        addLine();
                        // Exactly one row is expected, so a midpoint amount that rounds to zero is
                        // still added as a line.
                        if (lines.Rows.Count != 1 || Convert.ToDecimal(lines.Rows[0]["مدين محلي"]) != 0.00m)
                            throw new InvalidOperationException("Journal midpoint conversion contract changed.");

                        reset();
                        field("debit").Text = "2";
                        // A debit of 2 times decimal.MaxValue cannot be represented in decimal, so
                        // the multiplication overflows. The preview must show the dash placeholder
                        // and explain the failure in its accessible description, which must
                        // contain the Arabic range marker.
                        field("exchangeRate").Text = decimal.MaxValue.ToString();
                        if (field("localValue").Text != "—" ||
                            !field("localValue").AccessibleDescription.Contains("مجال"))
                            throw new InvalidOperationException("Journal preview must safely reject decimal overflow.");
                        // The overflowing line must not be added. The draft stays at zero rows,
                        // and the status label reports the failure.
                        addLine();
                        if (lines.Rows.Count != 0 || !field("statusLabel").Text.Contains("مجال"))
                            throw new InvalidOperationException("Overflowing journal line changed the draft.");
                        // Changing only the rate must recompute the preview: 2 × 3 = 6. This shows
                        // the earlier overflow left no stuck error state.
                        field("exchangeRate").Text = "3";
                        if (field("localValue").Text != "6")
                            throw new InvalidOperationException("Journal preview did not recover after correction.");
                        addLine();
                        // The corrected line becomes the first row with a local debit of 6.
                        if (lines.Rows.Count != 1 || Convert.ToDecimal(lines.Rows[0]["مدين محلي"]) != 6m)
                            throw new InvalidOperationException("Corrected journal conversion was not added.");

                        // At rate 1 the product does not overflow, but decimal.MaxValue is above
                        // the amount the row can store. AddLine must refuse it, and the count
                        // stays at the single row from the step before, with the amount marker in
                        // the status.
                        field("exchangeRate").Text = "1";
                        field("debit").Text = decimal.MaxValue.ToString();
                        addLine();
                        if (lines.Rows.Count != 1 || !field("statusLabel").Text.Contains("مبلغ"))
                            throw new InvalidOperationException("Debit storage limit must be rejected before adding a row.");
                        reset();
                        // 9999999999999999.99 is treated as the largest accepted single amount.
                        // Two such credits must both be added, even though their sum exceeds that
                        // per-line value, so the limit applies per line and not to the total.
                        field("credit").Text = 9999999999999999.99m.ToString();
                        addLine();
                        field("credit").Text = 9999999999999999.99m.ToString();
                        addLine();
                        if (lines.Rows.Count != 2)
                            throw new InvalidOperationException("Valid total above the per-line limit was rejected.");
                        // A MaxValue credit is refused the same way as the debit, leaving the two
                        // rows untouched.
                        field("credit").Text = decimal.MaxValue.ToString();
                        addLine();
                        if (lines.Rows.Count != 2 || !field("statusLabel").Text.Contains("مبلغ"))
                            throw new InvalidOperationException("Credit storage limit must be rejected before adding a row.");

                        // Calls the public calculation directly. For these arguments it must
                        // report failure, and both out values must be zero, so callers never see a
                        // half-computed debit or credit from a failed attempt.
                        decimal previewDebit, previewCredit;
                        if (form.TryCalculateJournalLine(
                            1m, 0m, 0m,
                            out previewDebit, out previewCredit) ||
                            previewDebit != 0m || previewCredit != 0m)
                            throw new InvalidOperationException("Invalid conversion leaked partial calculated values.");

                        // An unparsable rate and a zero rate must both show the dash placeholder
                        // rather than falling back to a rate of one.
                        field("exchangeRate").Text = "invalid";
                        if (field("localValue").Text != "—") throw new InvalidOperationException("Invalid rate was silently treated as one.");
                        field("exchangeRate").Text = "0";
                        if (field("localValue").Text != "—") throw new InvalidOperationException("Zero rate was silently treated as one.");
                        field("exchangeRate").Text = "1";
                        // A negative credit at a valid rate must also show the placeholder.
                        field("credit").Text = "-1";
                        if (field("localValue").Text != "—") throw new InvalidOperationException("Negative amount preview was accepted.");
                        // Adds a row straight to the table, bypassing AddLine's checks, to mimic a
                        // loaded draft. The table already holds two credits of
                        // 9999999999999999.99, so adding decimal.MaxValue to the credit sum
                        // overflows. The totals label must show the Arabic failure marker instead
                        // of a number.
                        var invalidLoaded = lines.NewRow();
                        invalidLoaded["مدين محلي"] = 0m;
                        invalidLoaded["دائن محلي"] = decimal.MaxValue;
                        lines.Rows.Add(invalidLoaded);
                        // UpdateTotals is invoked by hand because adding a row directly to the
                        // table is not expected to refresh the label.
                        typeof(JournalEntriesForm).GetMethod("UpdateTotals", BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(form, null);
                        if (!field("totalsLabel").Text.Contains("تعذر"))
                            throw new InvalidOperationException("Overflowing loaded draft total was displayed as valid.");
                        // Clearing must drop every row, including the overflowing one, and bring
                        // the totals back to 0.00.
                        reset();
                        if (lines.Rows.Count != 0 || !field("totalsLabel").Text.Contains("0.00"))
                            throw new InvalidOperationException("Journal totals did not recover after clearing.");
                    }
                }
            }
            finally
            {
                telvitia.Properties.Setings.Default.ThemeMode = previousTheme;
            }
        }

        /// <summary>
        /// Type.GetField with NonPublic does not return private fields declared on base classes. So
        /// each type in the inheritance chain is queried with DeclaredOnly until one declares the
        /// name. A missing name throws, so a renamed field fails the test loudly rather than
        /// returning null.
        /// </summary>
        private static object AccountingPreparationField(object owner, string name)
        {
            var flags = BindingFlags.Instance |
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var type = owner.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, flags);
                if (field != null) return field.GetValue(owner);
            }
            throw new InvalidOperationException("Missing accounting preparation fixture field: " + name);
        }

        /// <summary>
        /// Runs every combination of 5 form models, 2 themes, 2 layout directions, 2 trigger points
        /// and 3 disruptions, which is 120 cases. Failed cases are counted and printed rather than
        /// stopping the loop, and a single exception at the end reports the total.
        /// </summary>
        public static void VerifyAccountingWritePreparationOnly()
        {
            var previousTheme = telvitia.Properties.Setings.Default.ThemeMode;
            try
            {
                int passed = 0, failures = 0;
                foreach (var model in new[] { "Quick", "LegacyReceipt", "LegacyPayment", "Receipt", "Payment" })
                foreach (var theme in new[] { "Light", "Dark" })
                foreach (bool ltr in new[] { false, true })
                foreach (var boundary in new[] { "disable", "status" })
                foreach (var action in new[] { "relogin", "dispose", "throw" })
                {
                    telvitia.Properties.Setings.Default.ThemeMode = theme;
                    // A fresh session for each case gives each form a known starting context. The
                    // revision captured next is what the quick form's context check compares
                    // against.
                    SessionContext.Start("accounting-preparation", "Manager", "QA-PREPARE");
                    long revision = SessionContext.CurrentSessionRevision;
                    var quick = model == "Quick";
                    var legacy = model.StartsWith("Legacy", StringComparison.Ordinal);
                    Form form;
                    if (!quick)
                    {
                        if (!legacy)
                            form = new ReceiptVoucherForm(
                                model == "Payment" ? "PaymentExternal" : "ReceiptExternal", true);
                        else
                            form = new VoucherForm(model == "LegacyPayment" ? "Payment" : "Receipt", true, ltr);
                    }
                    else
                        form = new JournalEntriesQuickForm(true, _ => () => SessionContext.CurrentSessionRevision == revision, null);
                    using (form)
                    {
                        form.ShowInTaskbar = false;
                        // The direction flags are set before Show so the layout is built in the
                        // direction under test.
                        form.RightToLeft = ltr ? RightToLeft.No : RightToLeft.Yes;
                        form.RightToLeftLayout = !ltr;
                        form.Show(); Application.DoEvents();
                        // Each model keeps its status label, editor, busy flag and grid under
                        // different private field names. The ternaries pick the right set: quick,
                        // then legacy voucher, then receipt voucher. Only the quick and legacy
                        // models have a grid.
                        var status = (Label)AccountingPreparationField(
                            form, quick ? "quickStatus" : legacy ? "voucherStatus" : "statusLabel");
                        var editor = (Control)AccountingPreparationField(form, quick || legacy ? "Editor" : "voucherEditor");
                        string busyName = quick ? "quickWriteBusy" :
                            legacy ? "voucherWriteBusy" : "receiptWriteBusy";
                        var grid = quick || legacy ?
                            (DataGridView)AccountingPreparationField(form, "Grid") : null;
                        using (var history = grid != null && grid.DataSource is DataTable currentHistory ? currentHistory.Copy() : new DataTable())
                        {
                            int writes = 0, reads = 0;
                            bool fired = false;
                            InvalidOperationException injected = new InvalidOperationException("owned-preparation-event");
                            // Fires at most once per case. It then either restarts the session,
                            // disposes the form under the running preparation, or throws a known
                            // exception instance from inside a UI event handler.
                            Action perturb = () =>
                            {
                                if (fired) return;
                                fired = true;
                                if (action == "relogin") SessionContext.Start("accounting-preparation", "Manager", "QA-PREPARE");
                                else if (action == "dispose") form.Dispose();
                                else throw injected;
                            };
                            // The two trigger points are the editor becoming disabled and the
                            // status text switching to its Arabic saving prefix. Both happen while
                            // preparation runs and before any write, so the disruption lands
                            // exactly between the UI lock and the writer.
                            EventHandler enabledHandler = (sender, eventArgs) => { if (!editor.Enabled) perturb(); };
                            EventHandler statusHandler = (sender, eventArgs) => { if (status.Text.StartsWith("جار الحفظ")) perturb(); };
                            if (boundary == "disable") editor.EnabledChanged += enabledHandler; else status.TextChanged += statusHandler;
                            // The fake writer only counts calls and returns 92, so a nonzero
                            // result or a write count above zero reveals that preparation let a
                            // write through.
                            Func<Task<int>> write = () => { writes++; return Task.FromResult(92); };
                            // Finds the model's private preparation method by name and expects it
                            // to return Task<bool>. False means the write must be skipped.
                            Func<Task<bool>> callPreparation = () => (Task<bool>)form.GetType().GetMethod(
                                quick ? "PrepareQuickWriteAsync" : legacy ?
                                "PrepareVoucherWriteAsync" : "PrepareReceiptWriteAsync",
                                BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                            Func<Task<int>> run = async () =>
                            {
                                // Mirrors the expected caller contract: when preparation returns
                                // false, the result is 0 and the writer is never called.
                                if (!await callPreparation()) return 0;
                                return await write();
                            };
                            int result = -1; Exception caught = null;
                            // Blocking on the task keeps the case synchronous. Both handlers are
                            // detached in finally, so a throwing case cannot leak handlers into
                            // the recovery run or the next case.
                            try { result = run().GetAwaiter().GetResult(); } catch (Exception ex) { caught = ex; }
                            finally { editor.EnabledChanged -= enabledHandler; status.TextChanged -= statusHandler; }
                            bool after = (bool)AccountingPreparationField(form, busyName);
                            // Every case must have fired the disruption, made no write and left
                            // the busy flag false. The throw case must also surface the same
                            // exception instance, keep the form alive and re-enable the editor.
                            // The other cases must return 0 without any exception.
                            bool accepted = fired && writes == 0 && reads == 0 && !after;
                            if (action == "throw") accepted &= ReferenceEquals(caught, injected) && !form.IsDisposed && editor.Enabled;
                            else accepted &= caught == null && result == 0;
                            // Recovery check for the throw case. With fired already true no
                            // disruption repeats, so a second run must pass preparation, reach the
                            // writer once, return 92 and clear the busy flag again.
                            if (accepted && action == "throw")
                                accepted = run().GetAwaiter().GetResult() == 92 && writes == 1 &&
                                    !(bool)AccountingPreparationField(form, busyName);
                            Console.WriteLine("CASE model=" + model + " theme=" + theme + " ltr=" + ltr +
                                " boundary=" + boundary + " action=" + action + " fired=" + fired +
                                " writes=" + writes + " reads=" + reads + " result=" + result +
                                " busy=" + after + " disposed=" + form.IsDisposed + " error=" + (caught == null ? "none" : caught.Message) +
                                " accepted=" + accepted);
                            if (!accepted) failures++;
                        }
                        // The dispose disruption already disposed the form, so Close is only
                        // called when it is still alive. DoEvents lets the close messages run
                        // before the next case.
                        if (!form.IsDisposed) form.Close(); Application.DoEvents();
                        passed++;
                    }
                }
                if (failures != 0) throw new InvalidOperationException("Accounting preparation failures: " + failures);
                Console.WriteLine("PASS accounting write preparation cases=" + passed +
                    "; no stale writer, event exception cleanup/recovery; no SQL/native input.");
            }
            finally { SessionContext.Clear(); telvitia.Properties.Setings.Default.ThemeMode = previousTheme; }
        }

        /// <summary>
        /// Runs the same disruption matrix against the journal editor's public
        /// RunJournalWriteAsync, covering 2 themes, 2 kinds, 2 trigger points and 3 disruptions.
        /// Instead of counting failures, it throws on the first one.
        /// </summary>
        public static void VerifyJournalPreWritePreparationOnly()
        {
            var previousTheme = telvitia.Properties.Setings.Default.ThemeMode;
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            try
            {
                int cases = 0;
                foreach (var theme in new[] { "Light", "Dark" })
                foreach (var kind in new[] { "Manual", "OpeningEntry" })
                foreach (var boundary in new[] { "disable", "status" })
                foreach (var action in new[] { "relogin", "dispose", "throw" })
                {
                    telvitia.Properties.Setings.Default.ThemeMode = theme;
                    SessionContext.Start("prewrite-fixture", "Manager", "QA-PREWRITE");
                    using (var form = new JournalEntriesForm("Pre-write lifetime", kind, true))
                    {
                        form.ShowInTaskbar = false; form.Show(); Application.DoEvents();
                        var status = (Label)typeof(JournalEntriesForm).GetField("statusLabel", flags).GetValue(form);
                        // Watches the first enabled top-level control other than the title bar,
                        // the footer and the status label. That control is expected to be disabled
                        // while a save is being prepared.
                        var top = form.Controls.Cast<Control>()
                            .First(c => c.Enabled && c.Name != "journalTitleBar" &&
                                c.Name != "journalFooterInfo" && !ReferenceEquals(c, status));
                        bool fired = false;
                        int writes = 0, reads = 0, printed = 0;
                        var injected = new InvalidOperationException("owned-prewrite-event");
                        Action perturb = () =>
                        {
                            if (fired) return;
                            fired = true;
                            if (action == "relogin")
                                SessionContext.Start("prewrite-fixture", "Manager", "QA-PREWRITE");
                            else if (action == "dispose") form.Dispose();
                            else throw injected;
                        };
                        EventHandler enabledHandler = (sender, eventArgs) =>
                        { if (!top.Enabled) perturb(); };
                        EventHandler statusHandler = (sender, eventArgs) =>
                        { if (status.Text.StartsWith("جار حفظ القيد", StringComparison.Ordinal)) perturb(); };
                        if (boundary == "disable") top.EnabledChanged += enabledHandler;
                        else status.TextChanged += statusHandler;
                        Exception caught = null; int result = -1;
                        try
                        {
                            // The fake writer counts calls and returns 92. The fake reader counts
                            // calls and yields a null snapshot, and the print callback counts
                            // calls. Every counter must stay zero, because the disruption fires
                            // before the write.
                            result = form.RunJournalWriteAsync(
                                () => { writes++; System.Threading.Tasks.Task<int> t = System.Threading.Tasks.Task.FromResult(92);
                                    return t; },
                                true,
                                id => { reads++; System.Threading.Tasks.Task<PharmacyManagement.Application.JournalDocumentSnapshot> t =
                                    System.Threading.Tasks.Task.FromResult<PharmacyManagement.Application.JournalDocumentSnapshot>(null);
                                    return t; },
                                null, _ => printed++, null).GetAwaiter().GetResult();
                        }
                        catch (Exception ex) { caught = ex; }
                        finally { top.EnabledChanged -= enabledHandler; status.TextChanged -= statusHandler; }
                        bool busy = (bool)typeof(JournalEntriesForm).GetField("journalWriteBusy", flags).GetValue(form);
                        Console.WriteLine("CASE theme=" + theme + " kind=" + kind + " boundary=" + boundary +
                            " action=" + action + " fired=" + fired + " writes=" + writes + " reads=" + reads +
                            " printed=" + printed + " result=" + result + " busy=" + busy +
                            " disposed=" + form.IsDisposed + " error=" + (caught == null ? "none" : caught.Message));
                        // After any disruption, the writer, the reader and printing must be
                        // untouched, and the busy flag must be false.
                        if (!fired || writes != 0 || reads != 0 || printed != 0 || busy)
                            throw new Exception("Pre-write UI preparation must not reach a writer after context/disposal or leave the editor busy after an event exception.");
                        if (action == "throw")
                        {
                            if (!ReferenceEquals(caught, injected) || form.IsDisposed || !top.Enabled)
                                throw new Exception("Preparation exception must retain identity and restore enabled controls.");
                            int recoveredWrites = 0;
                            // With fired already true no disruption repeats, so this plain save
                            // must reach its writer exactly once and return 93. This proves the
                            // exception left the editor usable.
                            if (form.RunJournalWriteAsync(
                                () => { recoveredWrites++; System.Threading.Tasks.Task<int> t =
                                        System.Threading.Tasks.Task.FromResult(93); return t; },
                                false, null, null, null, null).GetAwaiter().GetResult() != 93 ||
                                recoveredWrites != 1)
                                throw new Exception("Editor did not recover from failed UI preparation.");
                        }
                        else if (caught != null || result != 0)
                            throw new Exception("Stale/disposed pre-write must return zero without fault.");
                        // A relogin must also discard the old editor's options and draft rows, not
                        // just skip the write.
                        if (action == "relogin")
                        {
                            if ((bool)typeof(JournalEntriesForm).GetField("journalOptionsReady", flags).GetValue(form))
                                throw new Exception("Old editor options survived relogin.");
                            if (((DataTable)typeof(JournalEntriesForm).GetField("lines", flags).GetValue(form)).Rows.Count != 0)
                                throw new Exception("Old draft survived relogin.");
                        }
                        if (!form.IsDisposed) form.Close();
                        Application.DoEvents(); cases++;
                    }
                }
                // The fixed 24 equals 2 themes × 2 kinds × 2 trigger points × 3 disruptions.
                Console.WriteLine("PASS journal pre-write preparation: 24" +
                    " cases; stale/disposed writer denied, event exceptions release busy state and allow a new save; no SQL/native input.");
            }
            finally { SessionContext.Clear(); telvitia.Properties.Setings.Default.ThemeMode = previousTheme; }
        }

        /// <summary>
        /// Covers 8 cases: 2 themes × 2 kinds × close or relogin. In each case the fake save
        /// succeeds, but the follow-up read for printing is held pending. Closing or relogging in
        /// must then cancel that read, keep the save's result and print nothing.
        /// </summary>
        public static void VerifyJournalPrintLifetimeOnly()
        {
            var previousTheme = telvitia.Properties.Setings.Default.ThemeMode;
            const BindingFlags nonPublic = BindingFlags.Instance | BindingFlags.NonPublic;
            try
            {
                var themes = new[] { "Light", "Dark" };
                for (int themeIndex = 0; themeIndex < themes.Length; themeIndex++)
                {
                    string theme = themes[themeIndex];
                    var kinds = new[] { "Manual", "OpeningEntry" };
                    for (int kindIndex = 0; kindIndex < kinds.Length; kindIndex++)
                    {
                        string kind = kinds[kindIndex];
                        foreach (bool relogin in new[] { false, true })
                        {
                            telvitia.Properties.Setings.Default.ThemeMode = theme;
                            SessionContext.Start("print-lifetime-fixture", "Manager", "QA-PRINT");
                            long initialRevision = SessionContext.CurrentSessionRevision;
                            using (var form = new JournalEntriesForm("معاينة قيد", kind, true))
                            {
                                int writes = 0, reads = 0, printed = 0,
                                    closing = 0, closed = 0, destroyed = 0,
                                    deliveredKeys = 0;
                                CloseReason closeReason = CloseReason.None;
                                // These counters and the status snapshot exist only for the
                                // diagnostic string, which makes a failing case show the form's
                                // lifecycle and context at that moment.
                                form.FormClosing += (sender, args) => { closing++; closeReason = args.CloseReason; };
                                form.FormClosed += (sender, args) => closed++;
                                form.HandleDestroyed += (sender, args) => destroyed++;
                                form.KeyDown += (sender, args) => deliveredKeys++;
                                var status = Require<Label>(form, "journalStatus");
                                string statusSnapshot = status.Text;
                                status.TextChanged += (sender, args) => statusSnapshot = status.Text;

                                Func<string> diagnostic = () =>
                                {
                                    bool ready = (bool)typeof(JournalEntriesForm).GetField("journalOptionsReady", nonPublic).GetValue(form);
                                    bool busy = (bool)typeof(JournalEntriesForm).GetField("journalWriteBusy", nonPublic).GetValue(form);
                                    bool draft = (bool)typeof(JournalEntriesForm).GetField("journalDraftAccepted", nonPublic).GetValue(form);
                                    // The journal editor's private context predicate is evaluated
                                    // inside try, so an exception it throws shows up as its type
                                    // name in the diagnostic instead of masking the real failure.
                                    var contextProvider = (Func<bool>)typeof(JournalEntriesForm).GetField("journalEditorCurrent", nonPublic).GetValue(form);
                                    string contextState;
                                    try { contextState = (contextProvider != null && contextProvider()).ToString(); }
                                    catch (Exception ex) { contextState = ex.GetType().Name; }
                                    return "theme=" + theme + "; kind=" + kind + "; relogin=" + relogin +
                                        "; writes=" + writes + "; reads=" + reads +
                                        "; optionsReady=" + ready + "; writeBusy=" + busy +
                                        "; draftAccepted=" + draft + "; contextCurrent=" + contextState +
                                        "; initialRevision=" + initialRevision +
                                        "; currentRevision=" + SessionContext.CurrentSessionRevision +
                                        "; disposed=" + form.IsDisposed + "; disposing=" + form.Disposing +
                                        "; handleCreated=" + form.IsHandleCreated +
                                        "; closing=" + closing + "; closed=" + closed +
                                        "; reason=" + closeReason + "; destroyed=" + destroyed +
                                        "; deliveredKeys=" + deliveredKeys +
                                        "; status=" + statusSnapshot;
                                };

                                form.ShowInTaskbar = false;
                                form.StartPosition = FormStartPosition.Manual;
                                // Places the form far off-screen so it can be shown and receive
                                // messages without appearing over the desktop.
                                form.Location = new Point(-20000, -20000);
                                form.Show();
                                Application.DoEvents();
                                string readyDiagnostic = diagnostic();
                                var readyContext = (Func<bool>)typeof(JournalEntriesForm).GetField("journalEditorCurrent", nonPublic).GetValue(form);
                                // Precondition: the form is alive, its options are loaded, and its
                                // context predicate is true. Without this, a later cancellation
                                // could come from an unready form rather than from close or
                                // relogin.
                                if (form.IsDisposed || form.Disposing ||
                                    !(bool)typeof(JournalEntriesForm).GetField("journalOptionsReady", nonPublic).GetValue(form) ||
                                    readyContext == null || !readyContext())
                                    throw new InvalidOperationException("Journal print fixture not ready before fake save. " + readyDiagnostic);

                                // Nothing ever completes this source except the token
                                // registration, which cancels it. So the save stays pending until
                                // the form cancels the read.
                                var pendingRead = new TaskCompletionSource<JournalDocumentSnapshot>();
                                Task<int> save = null;
                                CancellationToken readToken = default(CancellationToken);
                                CancellationTokenRegistration readRegistration = default(CancellationTokenRegistration);
                                try
                                {
                                    // The read delegate stores the token it receives and registers
                                    // cancellation of the pending task on it. The test can then
                                    // check that the form passed a cancellable token and later
                                    // cancelled it.
                                    save = form.RunJournalWriteAsync(
                                        () => { writes++; Task<int> task = Task.FromResult(92); return task; },
                                        true, null, null,
                                        _ => printed++,
                                        (id, ct) =>
                                        {
                                            reads++;
                                            readToken = ct;
                                            readRegistration = ct.Register(() => pendingRead.TrySetCanceled());
                                            return pendingRead.Task;
                                        });
                                    // Right after the call, the save must still be pending, with
                                    // exactly one write and one read already made. The read must
                                    // have received a token that can be cancelled.
                                    if (!readToken.CanBeCanceled || save.IsCompleted || writes != 1 || reads != 1)
                                        throw new InvalidOperationException("Saved print read does not receive one pending cancellable request. before=[" + readyDiagnostic + "]; after=[" + diagnostic() + "]; task=" + save.Status + "; completed=" + save.IsCompleted + "; canceled=" + save.IsCanceled + "; faulted=" + save.IsFaulted + "; tokenCanBeCanceled=" + readToken.CanBeCanceled + "; tokenCancelled=" + readToken.IsCancellationRequested + "; pendingReadTask=" + pendingRead.Task.Status + "; result=" + (save.Status == TaskStatus.RanToCompletion ? save.Result.ToString() : "pending-or-faulted") + "; exception=" + (save.Exception == null ? "none" : save.Exception.Flatten().ToString()), save.Exception);

                                    if (relogin)
                                    {
                                        // A new session followed by a manual call to the protected
                                        // OnActivated simulates the user returning to the form
                                        // after a relogin.
                                        SessionContext.Start("print-lifetime-fixture", "Manager", "QA-PRINT");
                                        typeof(Form).GetMethod("OnActivated", nonPublic)
                                            .Invoke(form, new object[] { EventArgs.Empty });
                                    }
                                    else
                                    {
                                        form.Close();
                                        Application.DoEvents();
                                        // Closing while the print read is pending must not be
                                        // blocked. DoEvents must finish disposal, which is
                                        // expected to cancel the read.
                                        if (!form.IsDisposed)
                                            throw new InvalidOperationException("Accepted journal print wait blocks closing instead of cancelling read. " + diagnostic());
                                    }

                                    ResponsiveLayoutSelfTests.CompleteUiTask(save);
                                    // The token must have been cancelled, and the save must still
                                    // return the written id 92. One write and one read are
                                    // expected, with no print.
                                    if (!readToken.IsCancellationRequested ||
                                        save.Result != 92 || printed != 0 || writes != 1 || reads != 1)
                                        throw new InvalidOperationException("Close/relogin print cancellation loses known acceptance or prints in invalid context. " + diagnostic());
                                    if (relogin)
                                    {
                                        // After relogin, the id of the journal accepted under the
                                        // old session must be reset to 0.
                                        if ((int)typeof(JournalEntriesForm).GetField("acceptedJournalId", nonPublic).GetValue(form) != 0)
                                            throw new InvalidOperationException("Old accepted print id presented in new login. " + diagnostic());
                                        form.Close();
                                    }
                                }
                                finally { readRegistration.Dispose(); }
                                Console.WriteLine("PASS print lifetime case: " + diagnostic() + "; tokenCancelled=" + readToken.IsCancellationRequested +
                                    "; result=" + save.Result + "; printed=" + printed);
                            }
                        }
                    }
                }
                Console.WriteLine("PASS saved journal print lifetime: both themes/source kinds, close/relogin cancels one read, one fake save, accepted id returned without invalid-context UI/print; no SQL/native input.");
            }
            finally
            {
                SessionContext.Clear();
                telvitia.Properties.Setings.Default.ThemeMode = previousTheme;
            }
        }
    }
}
