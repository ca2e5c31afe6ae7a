/*
 * Opens a fixed list of screens one by one and records each screen's client size, bounds and
 * window state. It then shows a short-lived modal dialog owned by that screen and checks that all
 * three values are unchanged. Next it repeats the dialog, forces a layout pass and checks again
 * against the first snapshot. Every screen and dialog is placed at -20000,-20000, and each dialog
 * is closed by a UI timer, with a background timer as a fallback. Every screen in the list is
 * disposed at the end, even when a check fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// Proves that no screen changes its client size, position or window state after a modal
    /// dialog closes or after a layout pass. Every screen is shown off screen with null
    /// collaborators.
    /// </summary>
    internal static class WindowStabilitySelfTests
    {
        /// <summary>
        /// Prints the failing exception type, message and stack trace to standard output, then
        /// rethrows with throw; so the caller still gets the original exception and stack.
        /// </summary>
        internal static void RunAll()
        {
            try
            {
                RunChecks();
            }
            catch (Exception error)
            {
                Console.Out.WriteLine("Window stability failure: " + error.GetType().Name + ": " + error.Message);
                Console.Out.WriteLine(error.StackTrace);
                throw;
            }
        }

        private static void RunChecks()
        {
            // Forms are collected as they are built, so the finally block disposes every form
            // created before any failure.
            var forms = new List<Form>();
            try
            {
                forms.Add(new Billing(true, true, null, null, null, null));
                forms.Add(new Purchases(true, true, null, null));
                forms.Add(new Medicine(true, true, null, null, null, null));
                forms.Add(new Manufacturer(true, true, null, true, null, null));
                forms.Add(new ChartOfAccountsForm(true, true, null));
                forms.Add(new VoucherForm("نقد", true, true));
                forms.Add(new ReceiptVoucherForm("نقد", true));
                forms.Add(new AccountingPeriodManagementForm(true));
                forms.Add(new CustomerSupplierManagementForm(false, true, true, null));
                forms.Add(new Login(false, true, true, null, true));
                forms.Add(new ReportColumnLayoutDialog(new DataGridViewColumn[0], true));
                forms.Add(new ReportTemplateNameDialog("تقرير تجريبي", true));

                int verified = 0;
                foreach (Form form in forms)
                {
                    // Each form is shown off screen, and DoEvents lets pending messages settle
                    // before the first snapshot is taken.
                    Prepare(form);
                    Application.DoEvents();
                    Size size = form.ClientSize;
                    Rectangle bounds = form.Bounds;
                    FormWindowState state = form.WindowState;

                    ShowDialogAndClose(form);
                    Application.DoEvents();

                    Require(form.ClientSize == size,
                        form.GetType().Name + " changed its client size after a modal dialog: "
                        + size + " -> " + form.ClientSize);
                    Require(form.Bounds == bounds,
                        form.GetType().Name + " moved after a modal dialog: "
                        + bounds + " -> " + form.Bounds);
                    Require(form.WindowState == state,
                        form.GetType().Name + " changed its window state after a modal dialog.");

                    // An explicit layout pass must not move the window either.
                    ShowDialogAndClose(form);
                    form.PerformLayout();
                    Application.DoEvents();
                    Require(form.ClientSize == size,
                        form.GetType().Name + " changed its client size after the layout pass: "
                        + size + " -> " + form.ClientSize);
                    Require(form.Bounds == bounds,
                        form.GetType().Name + " moved after the layout pass: "
                        + bounds + " -> " + form.Bounds);
                    Require(form.WindowState == state,
                        form.GetType().Name + " changed its window state after the layout pass.");
                    // Counts only screens that passed both rounds. The pass message reports this
                    // number.
                    verified++;
                }

                Console.WriteLine(
                    "PASS window stability: " + verified
                    + " screens kept their client size, bounds and window state across modal dialogs and a layout pass; no SQL, no printing.");
            }
            finally
            {
                foreach (Form form in forms)
                {
                    // Each Dispose is isolated, so one failure does not stop the remaining forms
                    // from being released.
                    try { form.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// Setting StartPosition to Manual makes the Location far off screen take effect, and
        /// ShowInTaskbar=false keeps the form out of the taskbar.
        /// </summary>
        private static void Prepare(Form form)
        {
            form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(-20000, -20000);
            form.Show();
            Application.DoEvents();
        }

        private static void ShowDialogAndClose(Form owner)
        {
            using (var dialog = new Form())
            {
                dialog.Text = "اختبار";
                dialog.ClientSize = new Size(240, 160);
                dialog.StartPosition = FormStartPosition.Manual;
                dialog.Location = new Point(-20000, -20000);

                // Closes the modal loop on the UI thread.
                var timer = new global::System.Windows.Forms.Timer { Interval = 120 };
                try
                {
                    timer.Tick += delegate
                    {
                        timer.Stop();
                        dialog.Close();
                    };
                    timer.Start();
                    // If the dialog is still open, a background timer closes it on the UI thread.
                    using (var safety = new System.Threading.Timer(_ =>
                    {
                        try
                        {
                            if (!dialog.IsDisposed && dialog.Visible)
                            {
                                dialog.BeginInvoke(new Action(delegate
                                {
                                    if (!dialog.IsDisposed && dialog.Visible)
                                    {
                                        dialog.Close();
                                    }
                                }));
                            }
                        }
                        catch
                        {
                        }
                    }, dialog, TimeSpan.FromSeconds(5), TimeSpan.FromMilliseconds(250)))
                    {
                        // Blocks until one of the timers closes the dialog. The background timer
                        // is disposed right after ShowDialog returns.
                        dialog.ShowDialog(owner);
                    }
                }
                finally
                {
                    // Disposed in finally, so the UI timer is released even if ShowDialog throws.
                    timer?.Dispose();
                }
            }
        }

        private static void Require(bool condition, string message)
        {
            if (!condition)
            {
                Console.Error.WriteLine("WINDOW_STABILITY_ASSERT: " + message);
                throw new InvalidOperationException(message);
            }
        }
    }
}
