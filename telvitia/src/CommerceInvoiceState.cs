/*
 * Builds the status line shown on the commerce invoice forms and keeps a label in sync with it by
 * polling a state delegate on a short timer; the owning form's disposal stops that timer.
 */
using System;
using System.Linq;
using System.Drawing.Printing;
using System.Windows.Forms;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia;

/// <summary>
/// Invoice status text for the commerce forms, kept current from the form's
/// own state.
/// </summary>
internal static class CommerceInvoiceState
{
    /// <summary>
    /// Picks one status by fixed precedence: preview, then saving, unresolved, cancelled, saved,
    /// and finally draft. So a preview that is also marked saved still reads as preview. Only the
    /// saved text carries a {0} slot for reference.
    /// </summary>
    internal static string Describe(bool english, bool preview, bool saving,
        bool cancelled, bool unresolved, bool saved, string reference)
    {
        string text = preview ? "معاينة فقط — لم تُحفظ فاتورة"
            : saving ? "جارٍ الحفظ…"
            : unresolved ? "نتيجة الحفظ غير محسومة — أعد الفتح للتحقق"
            : cancelled ? "ملغاة"
            : saved ? "محفوظة — {0}"
            : "مسودة — Enter لإضافة الصنف المحدد";
        return UiLanguageCatalog.Format(english, text, reference);
    }

    internal static Action Attach(Form owner, Label label, Func<string> state)
    {
        // Shared by the timer tick, the first fill and the returned action. It skips work once the
        // form or label is disposed, so a late tick cannot touch a dead control.
        EventHandler refresh = (_, _) =>
        {
            if (owner.IsDisposed || owner.Disposing || label.IsDisposed)
                return;
            string text = state();
            // Text is assigned only when it differs, so the 150 ms poll does not reset an
            // unchanged label on every tick.
            if (label.Text != text) label.Text = text;
            label.AccessibleDescription = text;
        };
        // Polling every 150 ms lets the label follow any state the delegate reads, without the
        // form raising change events.
        var timer = new Timer { Interval = 150 };
        timer.Tick += refresh;
        timer.Start();
        // The timer is not owned by the form's controls, so it is stopped and disposed here when
        // the form goes away.
        owner.Disposed += (_, _) =>
        {
            timer.Stop();
            timer.Dispose();
        };
        // Filling once immediately keeps the label from staying blank until the first tick.
        refresh(owner, EventArgs.Empty);
        // Updates the text and repaints the label at once.
        return () => { refresh(owner, EventArgs.Empty); if (!label.IsDisposed) label.Refresh(); };
    }
}
