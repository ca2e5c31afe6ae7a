/*
 * Self-test that drives the voucher editor forms through recovery of a stored voucher request,
 * asserting on their controls and on the recovery state. Each scenario writes a request into a
 * pending store under a fresh key and builds a recovery over a second store with the same key. It
 * then attaches the recovery to a form and checks three things: the frozen values are shown
 * locked, a retry resolves through the status reply without posting, and the lock lifts
 * afterwards. Further scenarios cover a rejection followed by a correction that keeps the request
 * id, and restoring per-payment-method draft inputs into the receipt form. The global theme and
 * session are restored in finally, and the temporary directory is removed there.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AntdUI;
using PharmacyManagement.Application;

namespace telvitia;

internal static class VoucherEditorsRecoverySelfTests
{
    /// <summary>
    /// Counts passed assertions for the final report; Verify resets it to zero.
    /// </summary>
    private static int checks; // mutable state; not ReadOnly
    private static void Check(bool value)
    {
        if (!value) throw new InvalidOperationException("Voucher editor recovery assertion failed.");
        checks++;
    }

    internal static void Verify()
    {
        checks = 0; // mutable assignment
        // The random owner token written into the directory lets the finally block delete only a
        // directory created by this run.
        string owner = Guid.NewGuid().ToString("N");
        string directory = Path.Combine(Path.GetTempPath(), "PharmacyVoucherEditorRecovery-" + owner);
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, "owner"), owner);
        string originalTheme = Properties.Setings.Default.ThemeMode; // mutable state; not ReadOnly
        // Incremented for every store, so each scenario gets its own store key.
        int key = 0; // mutable state; not ReadOnly
        try
        {
            AppFonts.Initialize();
            SessionContext.Start("voucher-editor-recovery-qa", "Manager", "qa");
            foreach (string theme in new[] { "Light", "Dark" })
            foreach (string operation in new[] { "ReceiptExternal", "ReceiptInternal", "ReceiptMulti", "PaymentExternal", "PaymentInternal", "PaymentMulti" })
            {
                Properties.Setings.Default.ThemeMode = theme;
                // Format x64 pads the hexadecimal key to 64 digits; key 1 becomes 63 zeros
                // followed by 1.
                string hash = (++key).ToString("x64");
                Guid id = Guid.NewGuid();
                var request = VoucherPendingRequest.Restore(new VoucherPostRequest(operation, new DateTime(2026, 10, 6, 12, 30, 45), " طرف عربي Cash 500 mg ", "2000", 25.015m, " بيان محفوظ ", "1000", 7, "YER", id));
                int posts = 0;
                // Status reply for a voucher that is already posted with matching content, so
                // recovery must take ids 71 and 72 and never call post.
                Func<VoucherSubmissionStatusRequest, CancellationToken, Task<VoucherSubmissionStatus>> confirmed = (VoucherSubmissionStatusRequest request, CancellationToken cancel) =>
                    Task.FromResult(new VoucherSubmissionStatus(71, 72, true));
                // Saving through a separate, immediately disposed store simulates a request left
                // on disk by an earlier run; the recovery then loads it from a new store with the
                // same key.
                using (var store = new VoucherPendingStore(directory, hash)) store.Save(request);
                var recovery = new VoucherEditorRecovery(new VoucherOperationRecovery(new VoucherPendingStore(directory, hash), () => true,
                    _ => { posts++; return Task.FromResult(new VoucherPostResult(81, 82)); }, confirmed));
                using (var form = new VoucherForm(operation, true, theme == "Dark"))
                {
                    form.AttachVoucherRecovery(recovery);
                    Control amount = form.Controls.Find("legacyVoucherAmount", true)[0];
                    // While the recovered request is pending, the amount box is disabled and shows
                    // the frozen 25.015 as 25.02.
                    Check(!amount.Enabled && amount.Text == "25.02");
                    Check(recovery.Operation.Pending!.HasSameContent(request.Request));
                    Check(form.RunVoucherWriteAsync(() => recovery.ExecuteAsync(), () => Task.FromResult(new DataTable()), null).GetAwaiter().GetResult());
                    // posts stays 0 because the status reply said the voucher was posted. The
                    // accepted id comes from that reply, and the pending request is gone.
                    Check(posts == 0 && recovery.Operation.Accepted!.VoucherId == 71 && recovery.Operation.Pending == null);
                    // Applying the lock again after resolution re-enables editing.
                    form.ApplyVoucherRecoveryLock();
                    Check(amount.Enabled);
                }
                // A new key, so the receipt form scenario starts from its own stored request
                // rather than the resolved one.
                hash = (++key).ToString("x64");
                using (var store = new VoucherPendingStore(directory, hash)) store.Save(request);
                recovery = new VoucherEditorRecovery(new VoucherOperationRecovery(new VoucherPendingStore(directory, hash), () => true,
                    _ => { posts++; return Task.FromResult(new VoucherPostResult(81, 82)); }, confirmed));
                using (var receipt = new ReceiptVoucherForm(operation, true))
                {
                    receipt.AttachReceiptRecovery(recovery);
                    Control amount = receipt.Controls.Find("receiptVoucherAmount", true)[0];
                    Check(!amount.Enabled && amount.Text == "25.02");
                    // Cashier printing stays disabled while the request is unresolved.
                    Check(!receipt.Controls.Find("receiptVoucherAction_Print_طباعة كاشير", true)[0].Enabled);
                    // Invokes the private NewVoucher action to confirm it neither clears the
                    // frozen amount nor replaces the pending request.
                    typeof(ReceiptVoucherForm).GetMethod("NewVoucher", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(receipt, null);
                    Check(amount.Text == "25.02" && recovery.Operation.Pending!.HasSameContent(request.Request));
                    Check(receipt.RunReceiptWriteAsync(() => recovery.ExecuteAsync(), "recovered", () => { }).GetAwaiter().GetResult() == 71);
                    // With no explicit id, print id resolution falls back to the accepted voucher
                    // id 71.
                    Check(posts == 0 && receipt.ResolveVoucherPrintId(null) == 71 && recovery.Operation.Pending == null);
                    receipt.ApplyReceiptRecoveryLock();
                    Check(amount.Enabled);
                }
            }

            string refusalHash = (++key).ToString("x64");
            var refusalRequest = VoucherPendingRequest.Create(new VoucherPostRequest("ReceiptExternal", DateTime.Today, "طرف", "2000", 10m, "ملاحظة", "1000", null, "YER"));
            // The status reply reports no posting, so post runs and throws a rejection that
            // carries the request's own id.
            var refusal = new VoucherOperationRecovery(new VoucherPendingStore(directory, refusalHash), () => true,
                request => throw new VoucherPostRejectedException(request.RequestId!.Value, new Exception("QA refusal")),
                (_, _) => Task.FromResult(new VoucherSubmissionStatus(0, 0, null)));
            refusal.Prepare(refusalRequest);
            using (var form = new ReceiptVoucherForm("ReceiptExternal", true))
            {
                var recovery = new VoucherEditorRecovery(refusal);
                form.AttachReceiptRecovery(recovery);
                // Reaching the throw means no rejection surfaced; only the expected rejection type
                // is swallowed.
                try { recovery.ExecuteAsync().GetAwaiter().GetResult(); throw new Exception("Refusal missing"); }
                catch (VoucherPostRejectedException) { }
                form.ApplyReceiptRecoveryLock();
                // After a rejection, the lock lifts and one correction is allowed.
                Check(form.Controls.Find("receiptVoucherAmount", true)[0].Enabled && refusal.CanCorrectRejected);
                // Correcting through the editor keeps the original request id and uses up the
                // correction, so the lock returns.
                recovery.Prepare(new VoucherPostRequest("ReceiptExternal", DateTime.Today, "تصحيح", "2000", 11m, "ملاحظة", "1000", null, "YER"), null);
                Check(refusal.Pending!.Request.RequestId == refusalRequest.Request.RequestId && !refusal.CanCorrectRejected);
                form.ApplyReceiptRecoveryLock();
                Check(!form.Controls.Find("receiptVoucherAmount", true)[0].Enabled);
            }

            foreach (string payment in new[] { "Cash", "Bank", "Transfer", "Cheque" })
            {
                string hash = (++key).ToString("x64");
                // The form fields are expected to come from these draft inputs, not from the
                // request. The draft amount 10.005 at rate 2.5 gives 25.0125, which is checked
                // below as the local value 25.01.
                var inputs = new VoucherDraftInputs(10.005m, 2.5m, "USD", payment, " ملاحظات أصلية\r\nA&B ", "000127", "بنك عربي 500 mg",
                    payment == "Cheque" ? new DateTime(2026, 10, 7) : null, "قيد التحصيل", "مندوب 01", "");
                var request = VoucherPendingRequest.Restore(new VoucherPostRequest("PaymentExternal", new DateTime(2026, 10, 6), "حساب الطرف", "2000", 25.0125m, inputs.BuildNotes(), "1000", 7, "YER", Guid.NewGuid()), inputs);
                using (var store = new VoucherPendingStore(directory, hash)) store.Save(request);
                // Post throws if it is ever called, proving the restored request resolves only
                // through the status reply.
                var recovery = new VoucherEditorRecovery(new VoucherOperationRecovery(new VoucherPendingStore(directory, hash), () => true,
                    _ => throw new Exception("Unexpected post"), (_, _) => Task.FromResult(new VoucherSubmissionStatus(91, 92, true))));
                using (var receipt = new ReceiptVoucherForm("PaymentExternal", true))
                {
                    receipt.AttachReceiptRecovery(recovery);
                    Check(receipt.Controls.Find("receiptVoucherAmount", true)[0].Text == 10.005m.ToString());
                    Check(receipt.Controls.Find("receiptVoucherExchangeRate", true)[0].Text == 2.5m.ToString());
                    Check(receipt.Controls.Find("receiptVoucherNotes", true)[0].Text == inputs.Notes);
                    Check(receipt.Controls.Find("receiptVoucherChequeNumber", true)[0].Text == "000127" && receipt.Controls.Find("receiptVoucherChequeBank", true)[0].Text == inputs.ChequeBank);
                    // The payment method is read from a private field by reflection.
                    Check(Convert.ToString(typeof(ReceiptVoucherForm).GetField("paymentMethod", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(receipt)) == payment);
                    Check(recovery.Operation.Pending!.HasSameState(request));
                    Check(receipt.Controls.Find("receiptVoucherCurrency", true)[0].Text == "USD" && receipt.Controls.Find("receiptVoucherRepresentative", true)[0].Text == inputs.Representative);
                    Check(receipt.Controls.Find("receiptVoucherChequeStatus", true)[0].Text == inputs.ChequeStatus && receipt.Controls.Find("receiptVoucherPartyName", true)[0].Text == "");
                    Check(receipt.Controls.Find("receiptVoucherLocalValue", true)[0].Text == 25.01m.ToString("0.##"));
                    // Only the cheque case carries a cheque date to compare.
                    if (payment == "Cheque") Check(AntdDateInput.TryRead((DatePicker)receipt.Controls.Find("receiptVoucherChequeDate", true)[0], out DateTime value) && value == inputs.ChequeDate!.Value);
                }
            }
            Console.WriteLine("PASS: " + checks + " voucher editor recovery presentation/lock, six types/two themes, frozen exact retry without posting, same-GUID correction and accepted print identity; mock services, no SQL/native input.");
        }
        finally
        {
            // Global state is restored even when an assertion throws.
            Properties.Setings.Default.ThemeMode = originalTheme;
            SessionContext.Clear();
            // The owner check prevents deleting a directory this run did not create.
            if (Directory.Exists(directory) && File.ReadAllText(Path.Combine(directory, "owner")) == owner) Directory.Delete(directory, true);
        }
    }
}
