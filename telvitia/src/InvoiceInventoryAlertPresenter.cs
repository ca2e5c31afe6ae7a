/*
 * Shows a one-line inventory and expiry summary for a just-saved invoice on a status label. It
 * marks the label as pending, loads alerts for the distinct medicine names in the grid, counts the
 * alert kinds and writes either a summary or a failure message with a support code. Each label
 * keeps a token for its newest refresh in a weak table. A refresh that has been overtaken,
 * cancelled by the form closing or the label being disposed, or that sees the label text changed
 * since it wrote the pending message exits without writing.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia
{
    internal static class InvoiceInventoryAlertPresenter
    {
        /// <summary>
        /// ConditionalWeakTable keys on the label without keeping it alive, so a disposed and
        /// collected label drops its entry. Current holds the token object of the refresh that may
        /// still write to that label.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Label, RefreshState> refreshStates = new System.Runtime.CompilerServices.ConditionalWeakTable<Label, RefreshState>();

        /// <summary>
        /// The templates are Arabic. In English mode they pass through the catalog before
        /// formatting, so a translation must keep the same {n} placeholders as the Arabic text.
        /// </summary>
        internal static string FormatStatus(string template, bool english, params object[] values)
        {
            string display = english ? UiLanguageCatalog.Translate(template) : template;
            return string.Format(CultureInfo.CurrentCulture, display, values);
        }

        /// <summary>
        /// Starts the refresh without awaiting it, so control returns at its first await. Errors
        /// are handled inside RefreshAsync's own catch.
        /// </summary>
        internal static void Refresh(Label status, DataGridView lines, string reference, Func<bool> isCurrentInvoice)
        {
            RefreshAsync(status, lines, reference, isCurrentInvoice);
        }

        internal static async Task RefreshAsync(Label status, DataGridView lines, string reference, Func<bool> isCurrentInvoice, InventoryAlertReadSession suppliedSession = null)
        {
            // English mode means the owning form is left-to-right. With no label or no form this
            // is false, so the Arabic text is used.
            bool english = status?.FindForm()?.RightToLeft == RightToLeft.No;
            // Built before the guard so the same string can later be compared with status.Text. If
            // the text differs, another writer has taken the label.
            string pending = FormatStatus("تم الحفظ {0} — جارٍ فحص المخزون والصلاحية…", english, reference);
            if (status == null || status.IsDisposed || !status.IsHandleCreated || lines == null || lines.IsDisposed) return;
            var state = refreshStates.GetValue(status, _ => new RefreshState());
            object request = new object();
            // Replacing the token makes any earlier refresh still running on this label fail its
            // ownership checks, so only the newest refresh writes.
            state.Current = request;
            using (var cancellation = new CancellationTokenSource())
            {
                InventoryAlertReadSession session = null;
                Form owner = status.FindForm();
                FormClosedEventHandler cancelOnClose = (sender, args) => cancellation.Cancel();
                EventHandler cancelOnDispose = (sender, args) => cancellation.Cancel();
                if (owner != null) owner.FormClosed += cancelOnClose;
                status.Disposed += cancelOnDispose;
                try
                {
                    string[] invoiceItems = lines.Rows.Cast<DataGridViewRow>()
                        .Where(row => !row.IsNewRow).Select(row => Convert.ToString(row.Cells["MedName"].Value))
                        .Distinct(StringComparer.Ordinal).ToArray();
                    UiTheme.SetStatus(status, pending, true);
                    // Ownership is checked again after writing the pending text and before
                    // creating a session or loading data.
                    if (state.Current != request) return;
                    session = suppliedSession ?? ApplicationServices.CreateInvoiceInventoryAlertReadSession();
                    var dataView = InventoryStockPresentation.ToTable(await session.LoadAsync(10, 30, invoiceItems, cancellation.Token));
                    using (var data = dataView)
                    {
                        session.EnsureContext();
                        // After the await the label may be gone, another refresh may own it, the
                        // user may have moved to another invoice, or something else may have
                        // written a status. Any of these ends the refresh silently.
                        if (state.Current != request || status.IsDisposed || !status.IsHandleCreated || !isCurrentInvoice() || status.Text != pending) return;
                        int expired = 0, soon = 0, low = 0;
                        // Alert kinds are matched exactly. A row of any other kind adds to the row
                        // total but to none of the three counters. For example, two low-stock rows
                        // and one expired row show low 2, soon 0, expired 1.
                        foreach (DataRow row in data.Rows)
                        {
                            string kind = Convert.ToString(row["نوع التنبيه"]);
                            if (kind == "منتهي") expired++;
                            else if (kind == "قريب الانتهاء") soon++;
                            else if (kind == "مخزون منخفض") low++;
                        }
                        string result = data.Rows.Count == 0
                            ? FormatStatus("تم الحفظ — لا تنبيهات لأصناف الفاتورة.", english)
                            : FormatStatus("تم الحفظ — مخزون منخفض: {0}، قريب الانتهاء: {1}، منتهي: {2}. التفاصيل في تنبيهات المخزون.", english, low, soon, expired);
                        UiTheme.SetStatus(status, result, data.Rows.Count == 0);
                    }
                }
                catch (Exception exception)
                {
                    // A cancelled or overtaken refresh reports nothing.
                    if (exception is OperationCanceledException || state.Current != request) return;
                    if (session != null)
                    {
                        // No trusted snapshot while detached means stay silent, not guess.
                        try { session.EnsureContext(); }
                        catch (InvalidOperationException) { return; }
                    }
                    string id = AppDiagnostics.Log("InvoiceInventoryAlerts", exception);
                    // Uses the same guards as the success path, but the error is logged and the
                    // support id is created even when the message is not shown.
                    if (!status.IsDisposed && status.IsHandleCreated && status.Text == pending && isCurrentInvoice())
                        UiTheme.SetStatus(status, FormatStatus("تم حفظ الفاتورة؛ تعذر تحديث تنبيهات المخزون. رمز الدعم: {0}", english, id), false);
                }
                finally
                {
                    // The handlers are detached before the token source is disposed, so a later
                    // close or dispose cannot cancel a disposed source.
                    if (owner != null) owner.FormClosed -= cancelOnClose;
                    status.Disposed -= cancelOnDispose;
                    // Cancellation is not completion unless this version still owns the label.
                    if (state.Current == request) state.Current = null;
                }
            }
        }

        private sealed class RefreshState { internal object Current; }
    }
}
