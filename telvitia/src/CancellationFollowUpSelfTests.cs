/*
 * Runs an off-screen self-test of how the sales history, purchase history and current-sale billing
 * screens behave after a cancellation request returns, using fake read and cancellation delegates
 * instead of SQL. Run opens a fixed session and saves the theme and maximize settings. It then
 * loops over themes, languages, form kinds and scenarios, and calls VerifyHistory or
 * VerifyCurrentSale for each combination. Those methods build a real form, call its private
 * handlers by reflection, and use CaptureDialogs to answer or record every notification. Each
 * scenario's closure counters (calls, reads, committed) are shared between the fake boundaries and
 * the assertions, while the static counters only feed the final PASS line.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// Formats its message with the current culture when constructed, and also keeps the raw
    /// template and a copy of the arguments. DisplayMessage can then render the same template again
    /// in the language the form asks for. Cloning means later edits to the caller's array do not
    /// change what is displayed.
    /// </summary>
    internal sealed class UiValidationException : InvalidOperationException
    {
        private readonly string template;
        private readonly object[] values;

        internal UiValidationException(string template, params object[] values)
            : base(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                template,
                values))
        {
            this.template = template;
            this.values = (object[])values.Clone();
        }

        /// <summary>
        /// Leaves the choice between the stored template and its English rendering entirely to
        /// UiLanguageCatalog.Format, based on the english flag.
        /// </summary>
        internal string DisplayMessage(bool english)
        {
            return UiLanguageCatalog.Format(english, template, values);
        }
    }

    internal static class CancellationFollowUpSelfTests
    {
        /// <summary>
        /// Serves as both the sales invoice reference and the purchase id. Both fake boundaries
        /// check that requests carry it, and follow-up messages must contain it. It is never passed
        /// to string.Format, so the "{0}" stays literal and the Contains checks match it exactly.
        /// </summary>
        private const string Reference = "QA-{0}-شركة Save";
        /// <summary>
        /// Thrown as an IOException message once a cancellation has committed. The assertions
        /// require that this text never reaches a user-visible notification.
        /// </summary>
        private const string Technical = "QA_REFRESH_DETAIL_MUST_STAY_IN_LOG";
        /// <summary>
        /// Incremented by every Assert call, passing or not, and reset at the start of each run.
        /// </summary>
        private static int assertions;
        private static int cases;

        /// <summary>
        /// With 2 themes × 2 languages × (2 history kinds × 5 scenarios + 4 current-sale
        /// scenarios), one run executes 4 × 14 = 56 cases.
        /// </summary>
        internal static void Run()
        {
            string originalTheme = telvitia.Properties.Setings.Default.ThemeMode;
            bool originalMaximized = telvitia.Properties.Setings.Default.OpenScreensMaximized;
            // The finally block clears the session, so starting with an existing one would discard
            // it.
            if (SessionContext.IsAuthenticated) throw new InvalidOperationException("Owned test process must begin without a session.");
            assertions = 0;
            cases = 0;
            // The fake cancellations assert this actor name, and the purchase fake also asserts
            // the "Manager" role.
            SessionContext.Start("QA_CANCEL_UI_ONLY", "Manager", null);
            try
            {
                // Keeps any saved maximize preference out of the run. The original value is put
                // back in finally.
                telvitia.Properties.Setings.Default.OpenScreensMaximized = false;
                foreach (string theme in new[] { "Light", "Dark" })
                    foreach (bool english in new[] { false, true })
                    {
                        telvitia.Properties.Setings.Default.ThemeMode = theme;
                        foreach (bool purchase in new[] { false, true })
                            foreach (string scenario in new[] { "readFailure", "bindFailure", "success", "validation", "dismiss" })
                            {
                                VerifyHistory(purchase, english, scenario);
                                cases++;
                            }
                        foreach (string scenario in new[] { "statusFailure", "success", "validation", "dismiss" })
                        {
                            VerifyCurrentSale(english, scenario);
                            cases++;
                        }
                    }
            }
            catch (Exception exception)
            {
                // Writes the full exception to standard error and rethrows it, so the caller still
                // fails. The finally block restores the session and settings either way.
                System.Console.Error.WriteLine("Cancellation follow-up verification failed: " + exception);
                throw;
            }
            finally
            {
                SessionContext.Clear();
                telvitia.Properties.Setings.Default.ThemeMode = originalTheme;
                telvitia.Properties.Setings.Default.OpenScreensMaximized = originalMaximized;
            }
            // Reached only when every case passed, because any failed Assert throws before this
            // point.
            System.Console.WriteLine("PASS cancellation follow-up: cases=" + cases +
                "; assertions=" + assertions +
                "; real history/cancel handlers with injected application boundaries; no SQL, financial writes or desktop input.");
        }

        /// <summary>
        /// For readFailure and bindFailure, the cancellation commits and then the refresh throws.
        /// The screen must show a single no-repeat follow-up, disable cancellation, block re-entry,
        /// and recover on a later successful reload. For validation, the fake rejects the request
        /// before commit. For dismiss, the confirmation is answered No. For success, the form
        /// follows its ordinary path with one refresh.
        /// </summary>
        private static void VerifyHistory(bool purchase, bool english, string scenario)
        {
            int calls = 0;
            int reads = 0;
            bool committed = false;
            // Armed only in readFailure, where it makes post-commit reads throw. It is cleared
            // later so the retry reload can succeed.
            bool failRefresh = scenario == "readFailure";
            // Throws the validation exception before setting committed. In every other scenario
            // that reaches it, it flips committed, which changes the status the reads report and
            // arms the failure hooks.
            Action submit = delegate
                                {
                                    calls++;
                                    if (scenario == "validation") throw new UiValidationException("سبب الإلغاء يتجاوز الحد المسموح (500).");
                                    committed = true;
                                };
            // Ignores the legacy argument and always returns one record carrying Reference. Its
            // status depends on whether the cancellation has committed.
            Func<bool, SalesHistoryPage> salesRead = delegate(bool legacy)
                                {
                                    reads++;
                                    if (committed && failRefresh) throw new System.IO.IOException(Technical);
                                    return new SalesHistoryPage
                                    {
                                        Mode = SalesHistoryMode.LegacyInvoice,
                                        HasLegacyArchive = true,
                                        Records = new[]
                                        {
                                            new SalesHistoryRecord
                                            {
                                                InvoiceReference = Reference,
                                                CustomerName = "QA customer",
                                                TotalAmount = 12.50m,
                                                IssuedAt = new DateTime(2026, 10, 18),
                                                Status = committed ? "ملغاة" : "معتمدة"
                                            }
                                        }
                                    };
                                };
            // Same pattern as salesRead. Here the purchase record's IsCancelled mirrors committed.
            Func<IReadOnlyList<PurchaseHistoryRecord>> purchaseRead = delegate
                                {
                                    reads++;
                                    if (committed && failRefresh) throw new System.IO.IOException(Technical);
                                    return new[]
                                        {
                                            new PurchaseHistoryRecord
                                            {
                                                PurchaseId = Reference,
                                                SupplierName = "QA supplier",
                                                PurchaseDate = new DateTime(2026, 10, 18),
                                                TotalAmount = 12.50m,
                                                IsCancelled = committed,
                                                SystemCurrencyCode = "SAR"
                                            }
                                        };
                                };
            // Billing receives null for every dependency except the history reader and the
            // cancellation operation under test.
            Form form = purchase
                ? new Purchases(true, english, purchaseRead, new PurchaseCancellation(submit))
                : (Form)new Billing(true, english, null, null, null, null, null, salesRead, new SalesCancellation(submit));
            using (form)
            {
                form.StartPosition = FormStartPosition.Manual;
                // Places the form off-screen and fully transparent, with no taskbar entry, so the
                // test needs no visible desktop.
                form.Location = new Point(-20000, -20000);
                form.ShowInTaskbar = false;
                form.Opacity = 0;
                form.MaximizeBox = false;
                // Sets the private flag to select the legacy-mapped invoice history path, which
                // matches the LegacyInvoice page the fake returns.
                if (!purchase) Field(form, "isLegacyMappedInvoiceHistory").SetValue(form, true);
                form.Show();
                // Processes pending window messages so the form finishes showing before its
                // private methods are called.
                System.Windows.Forms.Application.DoEvents();
                // Performs the initial load, so reads is 1 before any cancellation attempt.
                Invoke(form, purchase ? "LoadPurchaseHistory" : "LoadInvoiceHistory");
                DataGridView grid = (DataGridView)Field(form, purchase ? "PurchaseHistoryGV" : "InvoiceHistoryGV").GetValue(form);
                // Gives the grid the form's binding context so the bound data source produces
                // rows, which the count assertion depends on.
                grid.BindingContext = form.BindingContext;
                Assert(grid.Rows.Count == 1, "History fixture must bind one real row without SQL.");
                // Selects the single row so the cancel handler has a target.
                grid.CurrentCell = grid.Rows[0].Cells[0];
                grid.Rows[0].Selected = true;
                // Throws only after commit. Attached to DataSourceChanged in bindFailure, it makes
                // the rebind fail while the read itself succeeds.
                EventHandler afterCancel = delegate
                                    {
                                        if (committed) throw new System.IO.IOException(Technical);
                                    };
                if (scenario == "bindFailure") grid.DataSourceChanged += afterCancel;

                string handler = purchase ? "btnCancelPurchaseHistory_Click" : "btnCancelHistoryInvoice_Click";
                // Answers the confirmation Yes in every scenario except dismiss. Only
                // non-confirmation notifications are collected.
                List<string> first = CaptureDialogs(delegate { Invoke(form, handler, null, EventArgs.Empty); }, scenario != "dismiss");
                Console.WriteLine("History cancellation: " + (purchase ? "Purchase" : "Sale") +
                    "/" + english + "/" + scenario + "; calls=" + calls + "; reads=" + reads + "; messages=" + first.Count);
                if (scenario == "readFailure" || scenario == "bindFailure")
                {
                    // Shows that a failed refresh is not treated as a failed cancellation: the
                    // boundary ran once and committed.
                    Assert(calls == 1 && committed, "Cancellation application boundary must return exactly once.");
                    Assert(first.Count == 1, "A failed refresh after completed cancellation must show one follow-up, not failure then success.");
                    string message = first.Single();
                    Assert(message.Contains(Reference) && !message.Contains(Technical) &&
                        message.Contains(english ? "Do not repeat the operation" : "لا تكرر العملية"),
                        "Committed cancellation must retain reference and explicit no-repeat guidance without technical details.");
                    string actionName = purchase ? "btnCancelPurchaseHistory" : "btnCancelHistoryInvoice";
                    Assert(!form.Controls.Find(actionName, true).Single().Enabled, "Stale history cancellation must be disabled.");
                    // Replays the selection and action repaint methods, which must not re-enable
                    // cancellation on stale history.
                    Invoke(form, purchase ? "UpdatePurchaseHistoryActions" : "UpdateInvoiceHistoryActions", true);
                    if (!purchase) Invoke(form, "UpdateLegacyInvoiceHistoryActions", true, true);
                    Assert(!form.Controls.Find(actionName, true).Single().Enabled, "Selection/action repaint must not enable cancellation on stale history.");
                    Assert(form.Controls.Find(actionName, true).Single().AccessibleDescription ==
                        (english ? "The history could not be refreshed. Reopen it before taking another action." : "تعذر تحديث السجل. أعد فتحه قبل تنفيذ إجراء آخر."),
                        "Stale history actions need a truthful localized accessible reason.");

                    CaptureDialogs(delegate { Invoke(form, handler, null, EventArgs.Empty); }, true);
                    Assert(calls == 1, "Direct re-entry on stale history must not repeat cancellation.");
                    // Snapshots reads so the double-click check can require exactly one extra
                    // read.
                    int guardedReads = reads;
                    CaptureDialogs(delegate
                    {
                        Invoke(form, purchase ? "PurchaseHistoryGV_CellDoubleClick" : "InvoiceHistoryGV_CellDoubleClick",
                            null, new DataGridViewCellEventArgs(0, 0));
                    }, true);
                    Assert(calls == 1 && reads == guardedReads + 1,
                        "Double-click on stale history must reload before opening details, with no cancellation re-entry.");
                    // Disarms both failure hooks so the next reload succeeds and shows the
                    // cancelled status.
                    failRefresh = false;
                    grid.DataSourceChanged -= afterCancel;
                    Invoke(form, purchase ? "LoadPurchaseHistory" : "LoadInvoiceHistory");
                    // The status column must hold the cancelled value: "Cancelled" for English
                    // purchases, and the Arabic status text in the other three combinations.
                    Assert(grid.Rows.Count == 1 && Convert.ToString(grid.Rows[0].Cells["الحالة"].Value) == (purchase && english ? "Cancelled" : "ملغاة"),
                        "Successful retry must reload the cancelled record.");
                    Assert(form.Controls.Find(purchase ? "btnPreviewPurchaseHistory" : "btnPreviewInvoiceHistory", true).Single().Enabled,
                        "Successful refresh must restore access to invoice review.");
                    CaptureDialogs(delegate { Invoke(form, handler, null, EventArgs.Empty); }, true);
                    Assert(calls == 1, "Reloaded cancelled record must not repeat the operation.");
                }
                else if (scenario == "validation")
                {
                    // reads == 1 means only the initial load ran, so a rejected request triggers
                    // no refresh.
                    Assert(calls == 1 && !committed && reads == 1 && first.Count == 1,
                        "Rejected cancellation must not reload history or claim completion.");
                    Assert(first[0].Contains(english ? "The cancellation reason exceeds the allowed length (500)." : "سبب الإلغاء يتجاوز الحد المسموح (500).") &&
                        !first[0].Contains("Do not repeat the operation"),
                        "Pre-completion validation must preserve the localized validation path.");
                }
                else if (scenario == "dismiss")
                {
                    // A No answer records no message, because confirmations are clicked through
                    // without being collected.
                    Assert(calls == 0 && reads == 1 && first.Count == 0, "Dismissed confirmation must not submit or refresh.");
                }
                else
                {
                    // reads == 2 is the initial load plus one refresh. The sale screen is expected
                    // to show one notification here, and the purchase screen none.
                    Assert(calls == 1 && committed && reads == 2 && first.Count == (purchase ? 0 : 1),
                        "Successful cancellation must keep its ordinary status/confirmation and one refresh.");
                }
                // Closes the form before the using block disposes it.
                form.Close();
            }
        }

        /// <summary>
        /// Drives the billing screen's saved-invoice cancel button directly. Private fields are
        /// forced to describe a saved, uncancelled invoice with no commercial number. statusFailure
        /// makes the stock status label throw once the cancellation has committed.
        /// </summary>
        private static void VerifyCurrentSale(bool english, string scenario)
        {
            int calls = 0;
            bool committed = false;
            SalesCancellation cancellation = new SalesCancellation(delegate
                {
                    calls++;
                    if (scenario == "validation") throw new UiValidationException("سبب الإلغاء يتجاوز الحد المسموح (500).");
                    committed = true;
                });
            // The history reader is null because only the cancel button is exercised here.
            using (Billing form = new Billing(true, english, null, null, null, null, null, null, cancellation))
            {
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-20000, -20000);
                form.ShowInTaskbar = false;
                form.Opacity = 0;
                form.MaximizeBox = false;
                form.Show();
                System.Windows.Forms.Application.DoEvents();
                DataGridView grid = (DataGridView)Field(form, "BillingGV").GetValue(form);
                // Guarantees at least one row, then tags each real row, for example row 0 becomes
                // "QA-LINE-0". These ids are what the fake's by-lines check requires.
                if (grid.Rows.Count == 0) grid.Rows.Add();
                foreach (DataGridViewRow row in grid.Rows)
                    if (!row.IsNewRow) row.Cells["BillId"].Value = "QA-LINE-" + row.Index;
                Field(form, "_isInvoiceSaved").SetValue(form, true);
                Field(form, "_isInvoiceCancelled").SetValue(form, false);
                // Clears the commercial number because the fake's by-lines check also requires a
                // blank invoice reference.
                Field(form, "_currentCommercialInvoiceNumber").SetValue(form, null);
                Control status = (Control)Field(form, "lblStockStatus").GetValue(form);
                EventHandler afterCancel = delegate
                    {
                        if (committed) throw new System.IO.IOException(Technical);
                    };
                // Throws from the status label's TextChanged once committed, so the failure
                // happens after the boundary returns.
                if (scenario == "statusFailure") status.TextChanged += afterCancel;
                List<string> messages = CaptureDialogs(delegate
                    {
                        Invoke(form, "btnCancelSavedInvoice_Click", null, EventArgs.Empty);
                    }, scenario != "dismiss");
                Console.WriteLine("Current sale cancellation: " + english + "/" + scenario + "; calls=" + calls +
                    "; messages=" + messages.Count);
                if (scenario == "dismiss")
                {
                    Assert(calls == 0 && !committed && !(bool)Field(form, "_isInvoiceCancelled").GetValue(form),
                        "Dismissed current sale must remain unchanged.");
                }
                else if (scenario == "validation")
                {
                    // The single message is the rejection notice, and the cancelled flag must stay
                    // false.
                    Assert(calls == 1 && !committed && messages.Count == 1 && !(bool)Field(form, "_isInvoiceCancelled").GetValue(form),
                        "Rejected current sale cancellation must not claim completion.");
                }
                else
                {
                    // One message appears on either path: the ordinary confirmation on success, or
                    // the follow-up on statusFailure.
                    Assert(calls == 1 && committed && messages.Count == 1 && (bool)Field(form, "_isInvoiceCancelled").GetValue(form),
                        "Returned current sale cancellation must keep its committed UI state.");
                    // The follow-up can contain Reference even though the request went by bill
                    // lines, because the fake outcome returns Reference as the original invoice
                    // reference.
                    if (scenario == "statusFailure")
                        Assert(messages[0].Contains(Reference) && !messages[0].Contains(Technical) &&
                            messages[0].Contains(english ? "Do not repeat the operation" : "لا تكرر العملية"),
                            "A post-cancellation status error must show completion guidance.");
                    // Detaches the hook before forcing the button back on, so later label updates
                    // do not throw.
                    status.TextChanged -= afterCancel;
                    Assert(!form.Controls.Find("btnCancelSavedInvoice", true).Single().Enabled, "Completed current sale must disable cancellation.");
                    // Re-enables the button through the form's own setter to prove that the click
                    // handler itself refuses a second cancellation.
                    Invoke(form, "SetCancelSavedInvoiceEnabled", true);
                    CaptureDialogs(delegate { Invoke(form, "btnCancelSavedInvoice_Click", null, EventArgs.Empty); }, true);
                    Assert(calls == 1, "Committed current sale must reject direct or re-enabled re-entry.");
                }
                form.Close();
            }
        }

        /// <summary>
        /// Polls every 10 ms with a Windows Forms timer, whose ticks still run inside a modal
        /// dialog's message loop while action is blocked. Yes/No notifications are answered
        /// according to approve and are not recorded. Any other notification has its copy text
        /// recorded and is closed with OK. Errors raised inside a tick are stored and rethrown
        /// after action returns.
        /// </summary>
        private static List<string> CaptureDialogs(Action action, bool approve)
        {
            List<string> messages = new List<string>();
            Exception failure = null;
            using (Timer timer = new Timer { Interval = 10 })
            {
                timer.Tick += delegate
                {
                    AppNotificationForm notification = System.Windows.Forms.Application.OpenForms
                        .OfType<AppNotificationForm>().FirstOrDefault();
                    // No notification is open yet, so the timer waits for the next tick.
                    if (notification == null) return;
                    try
                    {
                        // A Yes button marks the notification as a confirmation, and its absence
                        // marks it as an informational message.
                        if (notification.Controls.Find("notificationYes", true).OfType<AntdUI.Button>().FirstOrDefault() != null)
                            notification.Controls.Find(approve ? "notificationYes" : "notificationNo", true)
                                .OfType<AntdUI.Button>().Single().PerformClick();
                        else
                        {
                            messages.Add(notification.BuildCopyText());
                            notification.Controls.Find("notificationOK", true).OfType<AntdUI.Button>().Single().PerformClick();
                        }
                    }
                    catch (Exception exception)
                    {
                        // Closing the notification ends its modal loop, so action can return and
                        // the stored failure can be rethrown.
                        failure = exception;
                        notification.Close();
                    }
                };
                timer.Start();
                try { action(); }
                finally { timer.Stop(); }
            }
            // Wraps the stored failure so the run reports the original exception from the tick.
            if (failure != null) throw new InvalidOperationException("Owned dialog callback failed.", failure);
            return messages;
        }

        /// <summary>
        /// Looks up only non-public instance fields declared on the form's runtime type, and
        /// returns null when none has that name.
        /// </summary>
        private static FieldInfo Field(Form form, string name)
        {
            return form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Unwraps TargetInvocationException so callers and Run see the handler's own exception
        /// type and message.
        /// </summary>
        private static void Invoke(Form form, string name, params object[] args)
        {
            try { form.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, args); }
            catch (TargetInvocationException exception) { throw exception.InnerException ?? exception; }
        }

        private static void Assert(bool value, string message)
        {
            assertions++;
            if (!value) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Accepts two request shapes. A history request comes by Reference with the history
        /// reason. A billing-screen request comes by QA-LINE ids with a blank reference and the
        /// point-of-sale reason. It checks the shape first and then calls submit, so a validation
        /// throw leaves no outcome, and otherwise it returns a fixed outcome.
        /// </summary>
        private sealed class SalesCancellation : ISalesInvoiceCancellationOperation
        {
            private readonly Action submit;
            internal SalesCancellation(Action submit) { this.submit = submit; }

            public SalesInvoiceCancellationOutcome Cancel(SalesInvoiceCancellationRequest request)
            {
                bool byReference = request.InvoiceReference == Reference &&
                    request.Reason == "إلغاء من سجل الفواتير";
                bool byLines = string.IsNullOrWhiteSpace(request.InvoiceReference) &&
                    request.BillLineIds != null &&
                    request.BillLineIds.All(id => id.StartsWith("QA-LINE-", StringComparison.Ordinal)) &&
                    request.Reason == "إلغاء من شاشة نقطة البيع";
                Assert(request.ActorName == "QA_CANCEL_UI_ONLY" && (byReference || byLines),
                    "Sales cancellation must retain the raw target, actor and audit reason.");
                submit();
                return new SalesInvoiceCancellationOutcome
                {
                    OriginalInvoiceReference = Reference,
                    TotalAmount = 12.50m,
                    RestoredQuantity = 2
                };
            }
        }

        /// <summary>
        /// Unlike the sales fake, also checks the actor role and accepts a single request shape:
        /// Reference with the purchase-history reason.
        /// </summary>
        private sealed class PurchaseCancellation : IPurchaseInvoiceCancellationOperation
        {
            private readonly Action submit;
            internal PurchaseCancellation(Action submit) { this.submit = submit; }

            public PurchaseInvoiceCancellationOutcome Cancel(PurchaseInvoiceCancellationRequest request)
            {
                Assert(request.PurchaseId == Reference && request.ActorName == "QA_CANCEL_UI_ONLY" &&
                    request.ActorRole == "Manager" && request.Reason == "إلغاء معتمد من سجل المشتريات",
                    "Purchase cancellation must retain the raw target, actor, role and audit reason.");
                submit();
                return new PurchaseInvoiceCancellationOutcome
                {
                    PurchaseId = Reference,
                    TotalAmount = 12.50m,
                    RemovedQuantity = 2
                };
            }
        }
    }
}
