/*
 * Drives the customer/supplier management form through its non-public handlers and fields, using
 * reflection, to check four things. A committed save survives a failed list refresh, and results
 * or selections from an earlier login are dropped. Async reads cancel, ignore late replies and
 * recover after failure. It also renders preview images for the customer and active-ingredient
 * screens and checks field direction on the bootstrap manager form. Every verify method saves the
 * shared ThemeMode setting, loops over Light/Dark and Arabic/English, and restores the setting and
 * clears the session in a finally block. Stub services either fail reads on demand or hold each
 * read pending, so the test decides when and in what order replies arrive. A failure is reported
 * by throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using PharmacyManagement.Application;

namespace telvitia;

internal static partial class ResponsiveLayoutSelfTests
{
    /// <summary>
    /// Checks what happens when a customer save commits but the list read after it fails. The form
    /// must keep the input and show a partial-success status. A retry must then update the same
    /// record rather than create a second one.
    /// </summary>
    private static void VerifyCustomerSaveRecovery()
    {
        // ThemeMode is a shared setting, so the value is captured for the finally block to restore
        // whatever the loops leave behind.
        string original = Properties.Setings.Default.ThemeMode;
        // Instance|NonPublic lets GetMethod and GetField reach the form's private members by name;
        // if a member is renamed the lookup returns null and the null-forgiving call that follows
        // throws.
        BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
        try
        {
            // Four combinations: each theme with Arabic (false) and English (true).
            foreach (string mode in new[] { "Light", "Dark" })
            foreach (bool english in new[] { false, true })
            {
                Properties.Setings.Default.ThemeMode = mode;
                SessionContext.Start("customer-recovery-test", "Manager", null);
                // A fresh service per combination so the Creates and Updates counters start at
                // zero for each pass.
                var service = new CustomerRecoveryService();
                using (var form = new CustomerSupplierManagementForm(false, false, english, service))
                {
                    Prepare(form, new Size(960, 640));
                    // Mixed Arabic and Latin text with diacritics is compared verbatim later, so
                    // any normalisation or trimming of the name would fail the check.
                    Require<TextBox>(form, "customerName").Text = "مُستَلزمات Pharma 500 mg";
                    Require<AntdUI.Input>(form, "customerPhone").Text = "077123";
                    Require<TextBox>(form, "customerAddress").Text = "صنعاء - Main 12";
                    // With FailRead set, the write is still counted by the service but the list
                    // read that follows it fails.
                    service.FailRead = true;
                    ((Task)form.GetType().GetMethod("SaveCustomer", flags)!.Invoke(form, null)!).GetAwaiter().GetResult();
                    Label status = Require<Label>(form, "customerManagementStatus");
                    // The expected status differs only by language and states that the save
                    // succeeded while the refresh did not.
                    string expected = english
                        ? "Customer saved, but the list could not be refreshed. Retry loading the list."
                        : "تم حفظ العميل، لكن تعذر تحديث القائمة. أعد تحميل القائمة.";
                    // One create, zero updates, and unchanged name and phone prove the record was
                    // written once and the editor was not cleared by the failed refresh.
                    if (status.Text != expected || service.Creates != 1 || service.Updates != 0
                        || Require<TextBox>(form, "customerName").Text != "مُستَلزمات Pharma 500 mg"
                        || Require<AntdUI.Input>(form, "customerPhone").Text != "077123")
                    {
                        throw new InvalidOperationException(
                            "Customer save/read failure lost the committed identity, input or truthful status.");
                    }

                    ((Task)form.GetType().GetMethod("SaveCustomer", flags)!.Invoke(form, null)!).GetAwaiter().GetResult();
                    // The second save runs while reads still fail, and it must become an update of
                    // C-RECOVERY. After two saves the counters must read Creates=1 and Updates=1,
                    // which shows the form kept the id returned by the first save.
                    if (service.Creates != 1 || service.Updates != 1 || service.Last.CustomerId != "C-RECOVERY")
                    {
                        throw new InvalidOperationException(
                            "Customer retry created another record after a committed save.");
                    }

                    // Reads succeed again so the explicit reload below can fill the list.
                    service.FailRead = false;
                    // This address is an unsaved draft typed before the reload; the reload must
                    // leave it in the editor.
                    Require<TextBox>(form, "customerAddress").Text = "مسودة عنوان Draft 12";
                    ((Task)form.GetType().GetMethod("ReloadCustomerList", flags)!.Invoke(form, null)!).GetAwaiter().GetResult();
                    if (Require<TextBox>(form, "customerAddress").Text != "مسودة عنوان Draft 12")
                    {
                        throw new InvalidOperationException("Customer list refresh erased an unsaved editor draft.");
                    }

                    ((Task)form.GetType().GetMethod("SaveCustomer", flags)!.Invoke(form, null)!).GetAwaiter().GetResult();
                    // The third save brings Updates to 2, and service.Last must carry the draft
                    // address, so the draft was both kept and saved under the original identity.
                    if (service.Creates != 1 || service.Updates != 2
                        || service.Last.Address != "مسودة عنوان Draft 12")
                    {
                        throw new InvalidOperationException(
                            "Customer recovered save lost its original identity or edited address.");
                    }

                    // The private list is read directly to see exactly what the form exposes after
                    // the refresh.
                    var visible = (List<SalesCustomer>)form.GetType()
                        .GetField("visibleCustomers", flags)!.GetValue(form)!;
                    // Exactly one row with the original Arabic name must be visible.
                    if (visible.Count != 1 || visible[0].CustomerName != "مُستَلزمات Pharma 500 mg")
                    {
                        throw new InvalidOperationException(
                            "Customer refresh did not recover the saved Arabic record.");
                    }
                }

                service.FailRead = false;
                // A second form is built with true as the first constructor argument, named
                // selector here, sharing the same service and its record.
                using (var selector = new CustomerSupplierManagementForm(true, false, english, service))
                {
                    Prepare(selector, new Size(960, 640));
                    ((Task)selector.GetType().GetMethod("LoadCustomers", flags)!.Invoke(selector, new object[] { "C-RECOVERY" })!).GetAwaiter().GetResult();
                    // Index 1 is used for the single loaded row here and in the revision test
                    // below.
                    Require<AntdUI.Table>(selector, "customerMasterTable").SelectedIndex = 1;
                    selector.GetType().GetMethod("LoadSelectedCustomer", flags)!.Invoke(selector, null);
                    // The next load passes null and fails. After it, the earlier selection must be
                    // gone.
                    service.FailRead = true;
                    ((Task)selector.GetType().GetMethod("LoadCustomers", flags)!.Invoke(selector, new object?[] { null })!).GetAwaiter().GetResult();
                    // Search text is set after the failure so that filtering cannot bring the
                    // previously loaded row back.
                    Require<TextBox>(selector, "customerSearch").Text = "Pharma";
                    var visible = (List<SalesCustomer>)selector.GetType()
                        .GetField("visibleCustomers", flags)!.GetValue(selector)!;
                    // No selected customer, a disabled choose button and an empty list together
                    // mean the stale row is not selectable.
                    if (selector.SelectedCustomer != null
                        || Require<AntdUI.Button>(selector, "chooseCustomer").Enabled || visible.Count != 0)
                    {
                        throw new InvalidOperationException(
                            "Failed customer read revived a stale selectable customer.");
                    }
                }
            }
        }
        finally
        {
            // Runs even when an assertion throws, so later tests start with no session and the
            // original theme.
            SessionContext.Clear();
            Properties.Setings.Default.ThemeMode = original;
        }
    }

    /// <summary>
    /// Verifies that reads, selections and drafts from one login are rejected after the same user
    /// logs in again, and that an explicit reload then recovers. There are eight combinations of
    /// theme, language and management versus selector variant.
    /// </summary>
    private static void VerifyCustomerSessionRevisions()
    {
        string original = Properties.Setings.Default.ThemeMode;
        BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
        try
        {
            foreach (string mode in new[] { "Light", "Dark" })
            foreach (bool english in new[] { false, true })
            foreach (bool selector in new[] { false, true })
            {
                Properties.Setings.Default.ThemeMode = mode;
                // The same three arguments are reused on every restart, so only the restart
                // itself, not a change of user or id, separates old data from new.
                SessionContext.Start("customer-revision", "Manager", "CUSTOMER-E");
                // The service leaves each read pending until the test completes Pending[n]; n
                // follows the order of load calls inside this block, 0 through 3.
                var service = new PendingCustomerService();
                using (var form = new CustomerSupplierManagementForm(selector, false, english, service))
                {
                    Prepare(form, new Size(960, 640));
                    // Forces the window handle to be created before any read starts.
                    _ = form.Handle;
                    // Wraps the private LoadCustomers with a null argument and returns its Task
                    // without awaiting, so the test can change the session while the read is still
                    // pending.
                    Func<Task> load = () => (Task)form.GetType().GetMethod("LoadCustomers", flags)!
                        .Invoke(form, [null])!;
                    // The list reference is taken once and checked after later loads, which relies
                    // on the form changing this list in place rather than assigning a new one.
                    var visible = (List<SalesCustomer>)form.GetType()
                        .GetField("visibleCustomers", flags)!.GetValue(form)!;
                    var table = Require<AntdUI.Table>(form, "customerMasterTable");

                    // Read started under the first login; the session is restarted before its
                    // result is supplied.
                    Task oldLogin = load();
                    SessionContext.Clear();
                    SessionContext.Start("customer-revision", "Manager", "CUSTOMER-E");
                    // The OLD result arrives after the restart and must be discarded: list empty,
                    // nothing selected.
                    service.Pending[0].SetResult([
                        new SalesCustomer
                        {
                            CustomerId = "OLD",
                            CustomerName = "جلسة قديمة Pharma 500 mg"
                        }
                    ]);
                    FinishMovementRead(oldLogin);
                    if (visible.Count != 0 || form.SelectedCustomer != null)
                    {
                        throw new Exception("Customer directory accepted a prior login of the same user.");
                    }

                    // A fresh load in the new session is served from Pending[1] and must be
                    // accepted.
                    Task current = load();
                    service.Pending[1].SetResult([
                        new SalesCustomer
                        {
                            CustomerId = "NEW",
                            CustomerName = "جديد Pharma 500 mg",
                            PhoneNumber = "000777"
                        }
                    ]);
                    FinishMovementRead(current);
                    if (visible.Count != 1 || visible[0].CustomerId != "NEW")
                    {
                        throw new Exception("Customer directory failed to recover in the new login.");
                    }

                    // Selects the loaded row, then restarts the session before acting on that
                    // selection.
                    table.SelectedIndex = 1;
                    SessionContext.Clear();
                    SessionContext.Start("customer-revision", "Manager", "CUSTOMER-E");
                    // The selector variant tries to choose and the management variant tries to
                    // load into the editor. Both must refuse: DialogResult not OK, no selected
                    // customer, the list emptied and the private name text box blank.
                    form.GetType().GetMethod(selector ? "ChooseSelectedCustomer" : "LoadSelectedCustomer", flags)!
                        .Invoke(form, null);
                    if (form.DialogResult == DialogResult.OK || form.SelectedCustomer != null
                        || visible.Count != 0 || ((TextBox)form.GetType().GetField("name", flags)!
                            .GetValue(form)!).Text.Length != 0)
                    {
                        throw new Exception("Loaded customer selection or editor survived an old login.");
                    }

                    // After the refusal, an explicit load served from Pending[2] must fill the
                    // list again with search enabled, so the refusal does not lock the form.
                    Task recovered = load();
                    service.Pending[2].SetResult([
                        new SalesCustomer
                        {
                            CustomerId = "RECOVERED",
                            CustomerName = "استعادة Pharma 500 mg"
                        }
                    ]);
                    FinishMovementRead(recovered);
                    if (visible.Count != 1 || visible[0].CustomerId != "RECOVERED"
                        || !Require<TextBox>(form, "customerSearch").Enabled)
                    {
                        throw new Exception("Customer selection rejection blocked explicit reload.");
                    }

                    // Only the management variant has an editor draft to check.
                    if (!selector)
                    {
                        table.SelectedIndex = 1;
                        // A draft typed under the old login, with a row selected, just before the
                        // session is restarted.
                        Require<TextBox>(form, "customerName").Text = "مسودة جلسة سابقة Pharma 500 mg";
                        SessionContext.Clear();
                        SessionContext.Start("customer-revision", "Manager", "CUSTOMER-E");
                        // The reload starts after the restart. Unlike the same-session reload in
                        // the save recovery test, it must discard the draft from the earlier
                        // login.
                        Task reload = (Task)form.GetType().GetMethod("ReloadCustomerList", flags)!
                            .Invoke(form, null)!;
                        service.Pending[3].SetResult([
                            new SalesCustomer { CustomerId = "CURRENT", CustomerName = "بيانات الجلسة الجديدة" }
                        ]);
                        FinishMovementRead(reload);
                        // Convert.ToString turns a null id into an empty string, so the pattern {
                        // Length: > 0 } only matches a non-empty editingCustomerId left over from
                        // the old login.
                        if (Require<TextBox>(form, "customerName").Text.Length != 0
                            || visible.Count != 1 || visible[0].CustomerId != "CURRENT"
                            || Convert.ToString(form.GetType().GetField("editingCustomerId", flags)!
                                .GetValue(form)) is { Length: > 0 })
                        {
                            throw new Exception("Customer reload restored an editor draft from a previous login.");
                        }
                    }
                }
            }
        }
        finally
        {
            SessionContext.Clear();
            Properties.Setings.Default.ThemeMode = original;
        }

        // Printed only after every combination finished without an exception.
        Console.WriteLine(
            "PASS customer same-user login revision: pending and loaded selection/editor rejected; explicit reload recovers; management/selection, both themes/languages; controlled providers, no SQL/native keys.");
    }

    /// <summary>
    /// Checks the async read path on the management variant. A pending read must not block the UI,
    /// and a newer read cancels the older one. Late replies are ignored, a failure clears data and
    /// an empty reply restores editing. A session change or disposing the form cancels the read in
    /// flight. The revision test runs first.
    /// </summary>
    private static void VerifyCustomerAsyncReads()
    {
        VerifyCustomerSessionRevisions();
        string original = Properties.Setings.Default.ThemeMode;
        BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
        try
        {
            foreach (string mode in new[] { "Light", "Dark" })
            foreach (bool english in new[] { false, true })
            {
                Properties.Setings.Default.ThemeMode = mode;
                SessionContext.Start("customer-async", "Manager", "E-ASYNC");
                var service = new PendingCustomerService();
                using (var form = new CustomerSupplierManagementForm(false, false, english, service))
                {
                    Prepare(form, new Size(960, 640));
                    _ = form.Handle;
                    Func<Task> load = () => (Task)form.GetType().GetMethod("LoadCustomers", flags)!
                        .Invoke(form, [null])!;

                    // The first read is left pending: its task must be incomplete and both save
                    // and choose disabled while it is in flight.
                    Task first = load();
                    if (first.IsCompleted || Require<AntdUI.Button>(form, "saveCustomer").Enabled
                        || Require<AntdUI.Button>(form, "chooseCustomer").Enabled)
                    {
                        throw new Exception("Pending customer read blocks UI or allows stale actions.");
                    }

                    // BeginInvoke queues a callback and DoEvents pumps the queue once, so pumped
                    // becomes true only if the UI thread is free while the read is pending.
                    bool pumped = false;
                    form.BeginInvoke(new Action(() => pumped = true));
                    System.Windows.Forms.Application.DoEvents();
                    if (!pumped) throw new Exception("Pending customer read blocks the message loop.");

                    // Starting a second read must request cancellation through the first read's
                    // token, Tokens[0].
                    Task second = load();
                    if (!service.Tokens[0].IsCancellationRequested)
                    {
                        throw new Exception("New customer read did not cancel the old request.");
                    }

                    // The newer reply is completed first and the older C-OLD reply last. The list
                    // must still be [C-NEW], so a reply that finishes late cannot overwrite a
                    // newer one.
                    service.Pending[1].SetResult([
                        new SalesCustomer { CustomerId = "C-NEW", CustomerName = "حديث Pharma 500 mg" }
                    ]);
                    FinishMovementRead(second);
                    service.Pending[0].SetResult([
                        new SalesCustomer { CustomerId = "C-OLD", CustomerName = "قديم" }
                    ]);
                    FinishMovementRead(first);
                    var visible = (List<SalesCustomer>)form.GetType()
                        .GetField("visibleCustomers", flags)!.GetValue(form)!;
                    if (visible.Count != 1 || visible[0].CustomerId != "C-NEW")
                        throw new Exception("Late customer response replaced the current list.");

                    // Pending[2] fails with an exception, and setting search to Pharma afterwards
                    // must not bring back C-NEW.
                    Task failed = load();
                    service.Pending[2].SetException(new InvalidOperationException("Read failure"));
                    FinishMovementRead(failed);
                    Require<TextBox>(form, "customerSearch").Text = "Pharma";
                    if (visible.Count != 0 || form.SelectedCustomer != null)
                        throw new Exception("Failed read revived stale customer data.");

                    // An empty reply leaves the list empty but must enable save again, so an empty
                    // directory still allows adding customers.
                    Task empty = load();
                    service.Pending[3].SetResult([]);
                    FinishMovementRead(empty);
                    if (visible.Count != 0 || !(Require<AntdUI.Button>(form, "saveCustomer").Enabled))
                        throw new Exception("Empty customer retry did not recover editor access.");
                    // Search is cleared so the following checks are not filtered.
                    Require<TextBox>(form, "customerSearch").Text = string.Empty;

                    // A draft is typed and a read started. Then a different user starts a session
                    // without Clear being called first.
                    Require<TextBox>(form, "customerName").Text = "بيانات الجلسة السابقة";
                    Require<TextBox>(form, "customerAddress").Text = "عنوان حساس";
                    Task beforeChange = load();
                    SessionContext.Start("another-user", "Manager", "E-OTHER");
                    // Checked right after Start and before the read finishes: Tokens[4] is
                    // cancelled, the draft is cleared and save is disabled. The form reacts to the
                    // session change itself, not to the read completing.
                    if (!service.Tokens[4].IsCancellationRequested
                        || Require<TextBox>(form, "customerName").Text.Length != 0
                        || Require<TextBox>(form, "customerAddress").Text.Length != 0
                        || Require<AntdUI.Button>(form, "saveCustomer").Enabled)
                        throw new Exception("Session notification retained customer draft or pending read before completion.");
                    // The late reply from the previous session arrives anyway and must not appear
                    // in the list or the editor.
                    service.Pending[4].SetResult([new SalesCustomer { CustomerId = "PRIVATE", CustomerName = "Previous session" }]);
                    FinishMovementRead(beforeChange);
                    if (visible.Count != 0 || Require<TextBox>(form, "customerName").Text.Length != 0)
                        throw new Exception("User change exposed previous-session customer data.");

                    // The original session is restored, and a load is started and then the form is
                    // disposed mid-read. The dispose must cancel Tokens[5]. The result is still
                    // supplied afterwards so the pending task can finish.
                    SessionContext.Start("customer-async", "Manager", "E-ASYNC");
                    Task disposed = load();
                    form.Dispose();
                    if (!service.Tokens[5].IsCancellationRequested)
                        throw new Exception("Disposing customer form did not cancel SQL read.");
                    service.Pending[5].SetResult([]);
                    FinishMovementRead(disposed);
                }
            }
        }
        finally
        {
            SessionContext.Clear();
            Properties.Setings.Default.ThemeMode = original;
        }
        Console.WriteLine("PASS customer async message loop, cancellation, late response, failure/retry, session change and disposal; no SQL.");
    }

    /// <summary>
    /// Renders preview images through SavePreview for each theme: compact, wide and English compact
    /// customer forms, plus Light-only selector previews in Arabic and English. File names combine
    /// screen, variant and lowercased mode; for example, mode "Dark" gives "customer-wide-dark".
    /// </summary>
    public static void SaveCustomerPreviews(string directory)
    {
        // CreateDirectory does nothing when the folder already exists, so repeated runs write into
        // the same folder.
        Directory.CreateDirectory(directory);
        string original = Properties.Setings.Default.ThemeMode;
        try
        {
            foreach (string mode in new[] { "Light", "Dark" })
            {
                Properties.Setings.Default.ThemeMode = mode;
                // A throwaway Form is themed right after the mode changes; the finally block
                // repeats this after restoring the original mode.
                using (var baseForm = new Form()) UiTheme.Apply(baseForm);
                using (var compact = new CustomerSupplierManagementForm(false, true, null, null))
                    SavePreview(compact, new Size(760, 590), directory, "customer-compact-" + mode.ToLowerInvariant());
                using (var wide = new CustomerSupplierManagementForm(false, true, null, null))
                    SavePreview(wide, new Size(1366, 768), directory, "customer-wide-" + mode.ToLowerInvariant());
                using (var english = new CustomerSupplierManagementForm(false, true, null, null))
                {
                    // Language is switched to English after construction by calling
                    // ApplyPresentation(true).
                    english.ApplyPresentation(true);
                    SavePreview(english, new Size(760, 590), directory, "customer-compact-english-" + mode.ToLowerInvariant());
                }
                // Selector previews are produced only for the Light theme.
                if (mode == "Light")
                {
                    using var selector = new CustomerSupplierManagementForm(true, true, null, null);
                    SavePreview(selector, new Size(760, 590), directory, "customer-selector-arabic-light");
                    using var selectorEnglish = new CustomerSupplierManagementForm(true, true, null, null);
                    selectorEnglish.ApplyPresentation(true);
                    SavePreview(selectorEnglish, new Size(760, 590), directory, "customer-selector-english-light");
                }
            }
        }
        finally
        {
            // The original mode is restored and a throwaway form themed again, even if a preview
            // threw.
            Properties.Setings.Default.ThemeMode = original;
            using var restoredBase = new Form();
            UiTheme.Apply(restoredBase);
        }
    }

    /// <summary>
    /// Same pattern for the active ingredient form at 760x640 and 1240x860, with the English
    /// previews produced only in Light, for example "active-ingredient-wide-english-light".
    /// </summary>
    public static void SaveActiveIngredientPreviews(string directory)
    {
        Directory.CreateDirectory(directory);
        string original = Properties.Setings.Default.ThemeMode;
        try
        {
            foreach (string mode in new[] { "Light", "Dark" })
            {
                Properties.Setings.Default.ThemeMode = mode;
                using (var baseForm = new Form()) UiTheme.Apply(baseForm);
                using (var compact = new ActiveIngredientManagementForm(true))
                    SavePreview(compact, new Size(760, 640), directory, "active-ingredient-compact-" + mode.ToLowerInvariant());
                using (var wide = new ActiveIngredientManagementForm(true))
                    SavePreview(wide, new Size(1240, 860), directory, "active-ingredient-wide-" + mode.ToLowerInvariant());
                if (mode == "Light")
                {
                    using var compactEnglish = new ActiveIngredientManagementForm(true);
                    compactEnglish.ApplyPresentation(true);
                    SavePreview(compactEnglish, new Size(760, 640), directory, "active-ingredient-compact-english-light");
                    using var wideEnglish = new ActiveIngredientManagementForm(true);
                    wideEnglish.ApplyPresentation(true);
                    SavePreview(wideEnglish, new Size(1240, 860), directory, "active-ingredient-wide-english-light");
                }
            }
        }
        finally
        {
            Properties.Setings.Default.ThemeMode = original;
            using var restoredBase = new Form();
            UiTheme.Apply(restoredBase);
        }
    }

    /// <summary>
    /// Checks the bootstrap manager form. The employee id and phone fields must be left-to-right
    /// and left-aligned, while the display name must be right-to-left. The id and name fields must
    /// then lie horizontally inside the form. The failure message is in Arabic.
    /// </summary>
    private static void VerifyBootstrapManagerInputDirection()
    {
        using var form = new BootstrapManagerForm(true, false);
        // Laid out at 540x455 before the direction and bounds checks run.
        Prepare(form, new Size(540, 455));
        var employeeId = Require<TextBox>(form, "bootstrapEmployeeId");
        var displayName = Require<TextBox>(form, "bootstrapEmployeeName");
        var phone = Require<TextBox>(form, "bootstrapEmployeePhone");
        if (employeeId.RightToLeft != RightToLeft.No || employeeId.TextAlign != HorizontalAlignment.Left
            || phone.RightToLeft != RightToLeft.No || phone.TextAlign != HorizontalAlignment.Left
            || displayName.RightToLeft != RightToLeft.Yes)
        {
            throw new InvalidOperationException("شاشة المدير الأول لا تميّز اتجاه الحقول الرقمية والعربية.");
        }
        RequireHorizontallyInside(form, employeeId, "إعداد المدير/رقم الموظف");
        RequireHorizontallyInside(form, displayName, "إعداد المدير/اسم المستخدم");
    }
}
