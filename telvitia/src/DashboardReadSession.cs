using System;
using System.Windows.Forms;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// Tracks one visible MainForm instance so asynchronous dashboard results
    /// cannot enter a later logical login/logout screen generation.
    /// </summary>
    internal sealed class DashboardReadSession
    {
        /// <summary>
        /// The delegate is evaluated on every read of IsCurrent, so a stale session reports false
        /// once the screen generation moves on.
        /// </summary>
        private readonly Func<bool> current;

        internal IDashboardReadService Service { get; }

        internal IDashboardFinancialReadService Financial { get; }

        internal ICurrencyReadService Currency { get; }

        internal bool IsCurrent
        {
            // Not cached, so callers should check it after each awaited read before touching the
            // form.
            get { return current(); }
        }

        internal DashboardReadSession(
            IDashboardReadService service,
            ICurrencyReadService currency,
            Func<bool> current,
            IDashboardFinancialReadService financial)
        {
            Service = service;
            Currency = currency;
            this.current = current;
            Financial = financial;
        }
    }
}
