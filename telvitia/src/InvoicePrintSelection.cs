/*
 * Lets the user choose invoice print options after loading the issuer profile, then ties those
 * options to a liveness check that print handlers consult. ChooseAsync opens a read session and
 * links owner disposal and session changes to cancelling the load. It then shows the options
 * dialog and, on success, hands the release of the subscriptions, token source and session to the
 * returned selection. On any other exit, its finally block runs that release itself. The Guard
 * overloads cancel printing once CanUse turns false, and Dispose releases everything and raises
 * Disposed.
 */
using PharmacyManagement.Application;
using System;
using System.Drawing.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace telvitia;

internal sealed class InvoicePrintSelection : IDisposable
{
    internal readonly InvoicePrintIdentity Identity;
    private readonly Func<bool> current;
    private readonly Action cleanup;
    private int disposed;
    /// <summary>
    /// Latch set by CanUse so that a failed context check stays failed, even if current() would
    /// later return true again.
    /// </summary>
    private int revoked;

    internal event Action Disposed;

    internal InvoicePrintSelection(ReportPrintOptions selected, Func<bool> current, Action cleanup = null)
    {
        this.current = current ?? throw new ArgumentNullException(nameof(current));
        this.cleanup = cleanup;
        Identity = new InvoicePrintIdentity(selected);
    }

    internal bool CanUse
    {
        get
        {
            if (Volatile.Read(ref disposed) != 0 || Volatile.Read(ref revoked) != 0) return false;
            var result = ReportPreviewLifetime.ContextCurrent(current);
            // Recording the failure makes it sticky: a context that becomes current again cannot
            // re-enable printing for this selection.
            if (!result) Interlocked.Exchange(ref revoked, 1);
            return result;
        }
    }

    internal static async Task<InvoicePrintSelection> ChooseAsync(Form owner, bool purchase,
        Func<bool> documentCurrent)
    {
        if (owner is null || documentCurrent is null) throw new ArgumentNullException();
        if (!documentCurrent()) return null;

        var session = InvoiceIssuerReadSessionFactory.Create(purchase);
        var cancellation = new CancellationTokenSource();
        // Set only once the returned selection owns cleanup; until then the finally block must
        // release everything itself.
        var transferred = false;
        Func<bool> current = () => !owner.IsDisposed && !owner.Disposing && session.IsCurrent && documentCurrent();
        // Cancel is wrapped so that a call arriving after the token source was disposed is
        // ignored.
        Action cancel = () => { try { cancellation.Cancel(); } catch (ObjectDisposedException) { } };
        EventHandler disposed = (_, _) => cancel();
        EventHandler changed = (_, _) => cancel();
        owner.Disposed += disposed;
        SessionContext.SessionChanged += changed;
        Action cleanup = () =>
        {
            owner.Disposed -= disposed;
            SessionContext.SessionChanged -= changed;
            cancel();
            cancellation.Dispose();
            session.Dispose();
        };
        try
        {
            if (!current()) return null;
            InvoiceIssuerProfile committed = null;
            // A cancelled or unauthorized load abandons the choice, while any other failure is
            // logged and the dialog opens with a null profile.
            try { committed = await session.LoadAsync(cancellation.Token); }
            catch (OperationCanceledException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (Exception ex) { AppDiagnostics.Log("InvoiceIssuerRead", ex); }
            // Rechecked after the await because the owner, session or document may have changed
            // while loading.
            if (!current()) return null;
            var profile = committed is null ? null : new PharmacyProfile
            {
                NameAr = committed.NameAr,
                NameEn = committed.NameEn,
                CommercialRegNo = committed.CommercialRegistration,
                Mobile = committed.Mobile,
                Phone = committed.Phone,
                TaxNo = committed.TaxNumber,
                Address = committed.Address,
                Website = committed.Website,
                LogoPath = committed.LogoPath
            };
            // The choice is dropped if the dialog is declined or the context stopped being current
            // while it was open.
            if (!ReportPrintOptionsDialog.TryChoose(owner, profile, InvoiceHeaderDefaultsStore.Load(purchase),
                    out var selected, UiDirection.IsLeftToRight, current, true) || !current())
                return null;
            var result = new InvoicePrintSelection(selected, current, cleanup);
            transferred = true;
            return result;
        }
        finally { if (!transferred) cleanup(); }
    }

    internal bool Guard(PrintEventArgs args)
    {
        if (CanUse) return true;
        args.Cancel = true;
        return false;
    }

    internal bool Guard(PrintPageEventArgs args)
    {
        if (CanUse) return true;
        args.Cancel = true;
        // HasMorePages is cleared as well so the page loop ends instead of asking for another
        // page.
        args.HasMorePages = false;
        return false;
    }

    public void Dispose()
    {
        // The exchange makes the first call the only one that releases resources; the nested
        // finally runs cleanup even if Identity.Dispose throws, and raises Disposed even if
        // cleanup throws.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        try
        {
            Identity.Dispose();
        }
        finally
        {
            try { cleanup?.Invoke(); } finally { Disposed?.Invoke(); }
        }
    }
}
