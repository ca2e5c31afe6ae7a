/*
 * Drives the Billing form through reflection, using in-memory repositories whose reads stay
 * pending until a test completes them, so each async step of option loading, customer selection
 * and credit reading can be checked between completions. RunOwned starts the session context,
 * installs a WindowsForms synchronization context, and runs Cases in both languages for each theme
 * mode. Each Cases call builds a Fixture that creates, wires and shows the form. Call, Field and
 * Task reach non-public members by name, while Pump and Tick run the message loop so continuations
 * posted to the form's thread can run. The first failed Check throws, RunOwned prints it and
 * returns 1, and Run turns that into an exception.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PharmacyManagement.Application;
namespace telvitia
{
    // Bounded active-session proof: real Billing constructor/Load-style registration, owned
    // STA message pump, fake repositories, no SQL/connection/write/spool/native keyboard input.
    internal static class BillingCustomerReadSelfTests
    {
        /// <summary>
        /// Covers both instance and static members of every visibility, so private form fields and
        /// methods are found by name alone.
        /// </summary>
        static readonly BindingFlags members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Captured only on the first theme iteration, so the finally block restores the theme that
        /// was set before any mode was forced.
        /// </summary>
        static object? originalSettings; static PropertyInfo? themeProperty; static string? originalTheme;
        static Assembly native = null!; static Type sessionType = null!;
        /// <summary>
        /// checks counts every Check call and dialogs counts every Fixture form shown; both appear
        /// only in the pass line.
        /// </summary>
        static int checks; static int dialogs;
        /// <summary>
        /// Pending is never finished by the repository itself, so the form stays awaiting until the
        /// test calls Complete or SetException on this entry.
        /// </summary>
        sealed class ReadCall { public CustomerReferenceReadRequest Request = null!; public CancellationToken Token; public TaskCompletionSource<CustomerReferenceReadResult> Pending = new(); }
        sealed class References : ICustomerReferenceReadRepository
        {
            public List<ReadCall> Calls = new();
            /// <summary>
            /// Calls grows in call order for the whole Fixture life, across Fresh, so the test's
            /// indices trace reads: options load makes calls 0 and 1, the next two selections make
            /// 2 and 3, and so on up to 15.
            /// </summary>
            public Task<CustomerReferenceReadResult> ReadAsync(CustomerReferenceReadRequest request, CancellationToken token) { var c = new ReadCall { Request = request, Token = token }; Calls.Add(c); return c.Pending.Task; }
            /// <summary>
            /// The result echoes the request's Kind; with no values and a null customer it becomes
            /// an empty "not found" answer.
            /// </summary>
            public void Complete(int index, CustomerReferenceSnapshot? customer = null, params string[] values) { var c = Calls[index]; c.Pending.SetResult(new CustomerReferenceReadResult(c.Request.Kind, values, customer)); }
        }
        sealed class CreditCall { public SalesCustomerCreditReadRequest Request = null!; public CancellationToken Token; public TaskCompletionSource<SalesCustomerCreditSnapshot> Pending = new(); }
        sealed class Credits : ISalesCustomerCreditReadRepository
        { public List<CreditCall> Calls = new(); public Task<SalesCustomerCreditSnapshot> ReadAsync(SalesCustomerCreditReadRequest request, CancellationToken token) { var c = new CreditCall { Request = request, Token = token }; Calls.Add(c); return c.Pending.Task; } public void Complete(int index, decimal balance) { var c = Calls[index]; c.Pending.SetResult(new SalesCustomerCreditSnapshot(c.Request.CustomerId, balance)); } }
        sealed class Fixture : IDisposable
        {
            /// <summary>
            /// Current and Allowed are read live by the closures built in Fresh, so flipping them
            /// later changes how the existing session behaves without rebuilding it.
            /// </summary>
            public Form Form = null!; public References References = new(); public Credits Credits = new(); public bool Current = true; public bool Allowed = true;
            public Fixture(bool english)
            {
                var type = native.GetType("telvitia.Billing", true)!;
                // Single throws unless exactly one constructor takes six parameters; the currency
                // callback always returns the same text.
                Form = (Form)type.GetConstructors(members).Single(c => c.GetParameters().Length == 6).Invoke(new object[] { false, english, null!, new Func<string>(() => "YER"), null!, null! });
                // The new delegate equals the one the constructor subscribed because it has the
                // same target and method, so the removal detaches Billing_Load and Show does not
                // run it.
                var load = (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), Form, type.GetMethod("Billing_Load", members)!);
                Form.Load -= load;
                // The read session must be installed before Show so nothing on the shown form
                // reads through a missing factory.
                Fresh();
                // Opacity 0, no taskbar entry and a far negative manual location keep the form out
                // of sight while it still gets a real handle; Tick lets its creation messages run.
                Form.StartPosition = FormStartPosition.Manual; Form.Location = new Point(-28000, -28000); Form.Opacity = 0; Form.ShowInTaskbar = false; Form.Show(); Tick(); dialogs++;
            }
            public void Fresh()
            {
                // Resetting Current makes each rebuilt session start in a live context.
                Current = true;
                // Reads are allowed only while Allowed is true and the actor is exactly
                // owner/Manager, so setting Allowed false denies the same actor without touching
                // the session.
                var options = new CustomerReferenceReadService(References, actor => Allowed && actor.UserName == "owner" && actor.UserRole == "Manager");
                var credits = new SalesCustomerCreditReadService(Credits, actor => Allowed && actor.UserName == "owner" && actor.UserRole == "Manager");
                var actor = new OperationActor { UserName = "owner", UserRole = "Manager" };
                // Single throws unless exactly one four-parameter constructor exists; the Func
                // lets the session ask whether its context is still current.
                var session = sessionType.GetConstructors(members).Single(c => c.GetParameters().Length == 4).Invoke(new object[] { options, credits, actor, new Func<bool>(() => Current) });
                var factoryProperty = Form.GetType().GetProperty("CustomerReadSessionFactory", members)!;
                // The factory's delegate type is known only at run time, so an expression tree
                // builds a lambda of that type that returns this one session on every call.
                factoryProperty.SetValue(Form, System.Linq.Expressions.Expression.Lambda(factoryProperty.PropertyType, System.Linq.Expressions.Expression.Constant(session, sessionType)).Compile());
            }
            public Task<bool> Select(string value, CustomerReferenceKind kind = CustomerReferenceKind.ByName) => Task(Form, "SelectCustomerAsync", kind, value);
            public bool Ready => (bool)Call(Form, "CanUseCustomerSelection")!;
            public string Id => (string)Field(Form, "_currentCustomerId")!;
            /// <summary>
            /// Tick after disposal lets any posted continuations run against the closed form.
            /// </summary>
            public void Dispose() { Form.Close(); Form.Dispose(); Tick(); }
        }
        /// <summary>
        /// Single matches by name and argument count only, so an overloaded name with equal counts
        /// throws; unwrapping TargetInvocationException surfaces the form's own exception.
        /// </summary>
        static object? Call(object obj, string method, params object?[] args) { try { return obj.GetType().GetMethods(members).Single(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(obj, args); } catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; } }
        static object? Field(object obj, string name) => obj.GetType().GetField(name, members)!.GetValue(obj);
        static void Field(object obj, string name, object? value) => obj.GetType().GetField(name, members)!.SetValue(obj, value);
        static void Check(bool condition, string text) { checks++; if (!condition) throw new Exception(text); }
        static Task<bool> Task(object form, string name, params object[] args) => (Task<bool>)Call(form, name, args)!;
        /// <summary>
        /// Runs DoEvents every 2 ms for at most 10 seconds; a task still incomplete then fails the
        /// Check rather than blocking the thread, whose loop must run for the task to finish.
        /// </summary>
        static bool Pump(Task<bool> task)
        { var deadline = System.DateTime.UtcNow.AddSeconds(10); while (!task.IsCompleted && System.DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(2); } Check(task.IsCompleted, "Owned UI timeout"); return task.GetAwaiter().GetResult(); }
        /// <summary>
        /// Eight DoEvents passes with 2 ms sleeps give already-posted continuations a chance to run
        /// without waiting on any task.
        /// </summary>
        static void Tick() { for (int i = 0; i < 8; i++) { Application.DoEvents(); Thread.Sleep(2); } }
        /// <summary>
        /// The address has leading and trailing spaces and markup-like characters so later checks
        /// can prove it is shown unaltered.
        /// </summary>
        static CustomerReferenceSnapshot Customer(string id, string name = "Arabic Pharma", string phone = "00123") => new(id, name, phone, " عنوان A&B عربي ", 12.3456m);
        static void Cases(bool english)
        {
            using var f = new Fixture(english);
            Check(f.References.Calls.Count == 0 && f.Credits.Calls.Count == 0, "Constructor read source");
            var name = (ComboBox)Field(f.Form, "cmbCustomerName")!; var phone = (ComboBox)Field(f.Form, "cmbCustomerPhone")!; var initial = name.Items.Count;
            // The task must still be running with exactly two reads started: names are call 0 and
            // phones are call 1.
            var options = Task(f.Form, "LoadCustomerOptionsAsync"); Check(!options.IsCompleted && f.References.Calls.Count == 2, "Options did not await both sources");
            // With only names completed, the combo item count must not change, so options are
            // published only after both sources finish.
            f.References.Complete(0, null, "A", "B"); Tick(); Check(!options.IsCompleted && name.Items.Count == initial, "Partial options published");
            f.References.Complete(1, null, "000001", "000002"); Check(Pump(options), "Options rejected");
            Check(name.Items[0].ToString() == "عميل عام" && phone.Items[0].ToString() == "000000000" && phone.DropDownStyle == ComboBoxStyle.DropDownList, "General choice/closed phone contract lost");

            var pending = f.Select("A", CustomerReferenceKind.ByName);
            Check(((Control)Field(f.Form, "lblStockStatus")!).Text == (english ? "Loading customer details…" : "جارٍ تحميل بيانات العميل…"), "Customer pending presentation mismatch");
            Check(!pending.IsCompleted && !f.Ready && !((Control)Field(f.Form, "btnSaveOnly")!).Enabled, "Pending customer ready/save enabled");
            // A false result shows the save path stopped before any write while the customer is
            // still loading.
            Check(!Pump(Task(f.Form, "SaveInvoiceToDatabaseAsync")), "Pending customer reached asynchronous write path");
            var second = f.Select("B", CustomerReferenceKind.ByName);
            // Call 2 belongs to the first selection; starting "B" must cancel its token.
            Check(f.References.Calls[2].Token.IsCancellationRequested, "Old lookup not canceled");
            f.References.Complete(2, Customer("A", "A", "000001")); // older-after-newer.
            // Completing the older lookup after the newer one began must yield false and leave the
            // id untouched.
            Check(!Pump(pending) && f.Id != "A", "Old lookup applied");
            f.References.Complete(3, Customer("B", "B", "000002")); Tick();
            // After the lookup (call 3) returns, the selection still waits on credit call 0, so it
            // is neither complete nor ready.
            Check(f.Credits.Calls.Count == 1 && !second.IsCompleted && !f.Ready, "Credit did not gate selection");
            Check(((Control)Field(f.Form, "lblStockStatus")!).Text == (english ? "Reading customer credit…" : "جارٍ قراءة رصيد العميل…"), "Credit pending presentation mismatch");
            Check(!Pump(Task(f.Form, "SaveInvoiceToDatabaseAsync")), "Pending credit reached asynchronous write path");
            f.Credits.Complete(0, 11.5m);
            Check(Pump(second) && f.Ready && f.Id == "B" && ((Control)Field(f.Form, "btnSaveOnly")!).Enabled, "Current customer not accepted/save disabled");
            // Four reference calls in total means setting the combo text programmatically did not
            // start another read.
            Check(name.Text == "B" && phone.Text == "000002" && f.References.Calls.Count == 4, "Programmatic selection recursively read source");
            Check((decimal)Field(f.Form, "_displayedCustomerCreditBalance")! == 11.5m, "Credit value changed");
            Check(((Control)Field(f.Form, "txtCustomerAddress")!).Text == " عنوان A&B عربي ", "Raw customer address changed");
            // The saved flag is set only around this check and then cleared so later selections
            // run with an unsaved invoice.
            Field(f.Form, "_isInvoiceSaved", true);
            Check((bool)Call(f.Form, "CanProceedWithSalesSave")!, "Known accepted invoice unexpectedly requires a fresh customer selection");
            Field(f.Form, "_isInvoiceSaved", false);

            // Repeated selection races the query text; the newest credit read also beats the prior balance.
            var first = f.Select("A", CustomerReferenceKind.ByName); f.References.Complete(4, Customer("A", "A", "000001")); Tick();
            Check(f.Credits.Calls.Count == 2, "Second credit read missing");
            var latest = f.Select("B", CustomerReferenceKind.ByName);
            Check(f.Credits.Calls[1].Token.IsCancellationRequested, "Old credit token not canceled");
            // Credit call 1 was canceled when "B" began, so its 999 must not show; the displayed
            // balance reads 0 instead.
            f.Credits.Complete(1, 999m); Check(!Pump(first) && (decimal)Field(f.Form, "_displayedCustomerCreditBalance")! == 0, "Late credit applied");
            f.References.Complete(5, Customer("B", "B", "000002")); Tick(); f.Credits.Complete(2, -0.125m);
            Check(Pump(latest) && f.Ready && (decimal)Field(f.Form, "_displayedCustomerCreditBalance")! == -0.125m, "Negative/raw credit changed");

            // Options load racing a newer selection keeps the selected values.
            var optionsRace = Task(f.Form, "LoadCustomerOptionsAsync"); var lateLookup = f.Select("Latest", CustomerReferenceKind.ByName);
            f.References.Complete(8, Customer("C", "Latest", "000003")); Tick(); f.Credits.Complete(3, 5.75m); Check(Pump(lateLookup), "Concurrent latest lookup failed");
            f.References.Complete(6, null, "A", "B"); f.References.Complete(7, null, "000001", "000002"); Check(Pump(optionsRace), "Late options failed");
            Check(f.Id == "C" && name.Text == "Latest" && phone.Text == "000003", "Late options replaced selected values");

            // A captured old selection finishes after withdrawal and is not offered.
            var old = f.Select("private"); f.Current = false; f.References.Complete(9, Customer("private")); Check(!Pump(old) && !f.Ready && f.Id != "private", "Withdrawn context delivered private customer");
            f.Current = true; Check(!f.Ready, "Context reversal revived selection");
            // A fresh session is built so the later checks start from a live context rather than
            // the withdrawn one.
            f.Fresh();
            // With Allowed false the authorization predicate rejects the actor before any
            // repository call, so the call count stays unchanged.
            var beforeDeny = f.References.Calls.Count; f.Allowed = false; Check(!Pump(f.Select("denied")) && f.References.Calls.Count == beforeDeny && !f.Ready, "Denied identity reached repository");
            f.Allowed = true; f.Fresh();
            // Call 10 returns no customer for the general-customer name, which must still be
            // accepted with an empty id and the general phone value.
            var general = f.Select("عميل عام"); f.References.Complete(10, null);
            Check(Pump(general) && f.Ready && f.Id == string.Empty && name.Text == "عميل عام" && phone.Text == "000000000", "General customer fallback lost");
            var fail = f.Select("fail"); f.References.Calls[11].Pending.SetException(new InvalidOperationException("Owned simulated source failure"));
            Check(!Pump(fail) && !f.Ready, "Read failure kept save ready");
            Check(((Control)Field(f.Form, "lblStockStatus")!).Text == (english ? "Could not load the customer. Choose it again." : "تعذر تحميل العميل. أعد اختياره."), "Failure presentation mismatch");
            // Call 12 and credit call 4 show that a fresh selection recovers after the failed read
            // of call 11.
            var retry = f.Select("retry"); f.References.Complete(12, Customer("R", "retry", "000004")); Tick(); f.Credits.Complete(4, 0m); Check(Pump(retry) && f.Ready, "Recovery failed");
            var missing = f.Select("missing"); f.References.Complete(13); Check(!Pump(missing) && !f.Ready, "Unknown customer accepted");
            // A ById lookup for "expected" answered with id "other" must be rejected, not adopted.
            var wrongId = f.Select("expected", CustomerReferenceKind.ById); f.References.Complete(14, Customer("other")); Check(!Pump(wrongId) && !f.Ready && f.Id != "other", "ById result identity mismatch accepted");
            // The form is closed and disposed before call 15 completes, so the lookup must yield
            // false and its token must be canceled.
            var aging = f.Select("closing"); f.Form.Close(); f.Form.Dispose(); f.References.Complete(15, Customer("secret")); Check(!Pump(aging) && f.References.Calls[15].Token.IsCancellationRequested, "Disposed form published result");
        }
        /// <summary>
        /// Any failure is already printed by RunOwned; this only turns the exit code into an
        /// exception.
        /// </summary>
        internal static void Run() { if (RunOwned() != 0) throw new InvalidOperationException("Billing customer read self-tests failed."); }
        static int RunOwned()
        {
            try
            {
                // Cross-thread checking is enabled so any control touched off the owning thread
                // throws during the run.
                checks = dialogs = 0; Application.EnableVisualStyles(); Control.CheckForIllegalCrossThreadCalls = true;
                native = typeof(Billing).Assembly; sessionType = native.GetType("telvitia.SalesCustomerReferenceReadSession", true)!;
                // Starts the session as owner/Manager, matching the actor and predicate used in
                // Fresh; both the end of the run and the finally block clear it.
                var session = native.GetType("telvitia.SessionContext", true)!; session.GetMethod("Start", members)!.Invoke(null, new object[] { "owner", "Manager", "EMP" });
                using (var host = new Form())
                {
                    // The host handle is created before the WindowsForms synchronization context
                    // is installed, so awaited continuations post back to this thread and Pump and
                    // Tick can run them.
                    host.CreateControl(); var _ = host.Handle;
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    var theme = native.GetType("telvitia.UiTheme", true)!;
                    foreach (var mode in new[] { "Light", "Dark" })
                    {
                        // Settings are read on every iteration, but the original theme is captured
                        // only once.
                        var type = native.GetType("telvitia.Properties.Setings", true)!; var settings = type.GetProperty("Default", members)!.GetValue(null, null)!;
                        if (originalSettings == null) { originalSettings = settings; themeProperty = type.GetProperty("ThemeMode", members); originalTheme = (string)themeProperty!.GetValue(settings, null)!; }
                        // The forced mode must round-trip through LoadMode before the cases run
                        // under it.
                        themeProperty!.SetValue(settings, mode, null); Check((string)theme.GetMethod("LoadMode", members)!.Invoke(null, null)! == mode, "Actual theme mode mismatch");
                        // Each mode runs the Arabic cases first and the English cases second, each
                        // with its own form.
                        Cases(false); Cases(true);
                    }
                    session.GetMethod("Clear", members)!.Invoke(null, null);
                }
                Console.WriteLine("PASS Billing customer native forms: checks=" + checks + "; dialogs=" + dialogs + "; owned STA/context, async options/selection/credit, cancellation, stale/options race, raw credit, save guard, recovery/denial/general and disposal; no SQL/write/spool/native keyboard.");
                return 0;
            }
            catch (Exception ex) { Console.Error.WriteLine(ex); return 1; }
            finally { if (originalSettings != null) themeProperty!.SetValue(originalSettings, originalTheme, null); if (native != null) native.GetType("telvitia.SessionContext", true)!.GetMethod("Clear", members)!.Invoke(null, null); }
        }
    }
}
