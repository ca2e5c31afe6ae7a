/*
 * Desktop entry points that each create a fresh session from ApplicationServices and call its
 * service with that session's actor. The async voucher and account methods create the session on
 * the calling thread and run the synchronous service call on the thread pool. Lookups are
 * projected to DataTables and passed to AcceptCurrent, which returns a table only while the call
 * is not cancelled and the session is still current, and disposes the table otherwise.
 */
namespace telvitia
{
    internal static class VoucherPostingDesktopService
    {
        internal static System.Threading.Tasks.Task<int> PostAsync(
            PharmacyManagement.Application.VoucherPostRequest request)
        {
            // The null check and session creation both run before Task.Run. A null request or a
            // failing session factory therefore throws to the caller directly instead of faulting
            // the returned task.
            if (request == null) throw new System.ArgumentNullException(nameof(request));
            VoucherPostSession session = ApplicationServices.CreateVoucherPostSession();
            return System.Threading.Tasks.Task.Run(() => session.Service.Post(request, session.Actor).VoucherId);
        }

        /// <summary>
        /// Builds the request from separate values. When cash, center and the expected currency
        /// code are not given, their defaults are passed through unchanged.
        /// </summary>
        internal static int Post(string type, System.DateTime date, string party, string account, decimal amount,
            string notes, string cash = "1000", int? center = null, string expectedSystemCurrencyCode = null)
        {
            VoucherPostSession session = ApplicationServices.CreateVoucherPostSession();
            var request = new PharmacyManagement.Application.VoucherPostRequest(type, date, party, account, amount, notes, cash, center, expectedSystemCurrencyCode);
            return session.Service.Post(request, session.Actor).VoucherId;
        }
    }

    internal static class AccountWritingDesktopService
    {
        internal static PharmacyManagement.Application.AccountWriteResult Save(PharmacyManagement.Application.AccountSaveRequest request)
        {
            var session = ApplicationServices.CreateAccountWriteSession();
            return session.Service.Save(request, session.Actor);
        }

        internal static PharmacyManagement.Application.AccountWriteResult Delete(string code)
        {
            var session = ApplicationServices.CreateAccountWriteSession();
            return session.Service.Delete(code, session.Actor);
        }

        internal static System.Threading.Tasks.Task<PharmacyManagement.Application.AccountWriteResult> SaveAsync(
            PharmacyManagement.Application.AccountSaveRequest request)
        {
            // The session is created before Task.Run, so only the Save call itself runs on the
            // pool thread.
            var session = ApplicationServices.CreateAccountWriteSession();
            return System.Threading.Tasks.Task.Run(() => session.Service.Save(request, session.Actor));
        }

        internal static System.Threading.Tasks.Task<PharmacyManagement.Application.AccountWriteResult> DeleteAsync(string code)
        {
            var session = ApplicationServices.CreateAccountWriteSession();
            return System.Threading.Tasks.Task.Run(() => session.Service.Delete(code, session.Actor));
        }
    }

    internal static class AccountingLookupDesktopService
    {
        /// <summary>
        /// Accepts UI DataTable projections only while the call is not cancelled and the captured session is still current.
        /// </summary>
        internal static System.Data.DataTable AcceptCurrent(System.Data.DataTable result,
            System.Func<bool> isCurrent, System.Threading.CancellationToken cancellationToken,
            string deniedMessage)
        {
            // Cancellation is checked before currency, so a cancelled call throws
            // OperationCanceledException even if the session has also changed. Any throw,
            // including one from isCurrent, disposes the table before rethrowing, so the caller
            // never receives a table after a failure. A null result passes through when both
            // checks succeed.
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!isCurrent()) throw new System.UnauthorizedAccessException(deniedMessage);
                return result;
            }
            catch
            {
                result?.Dispose();
                throw;
            }
        }

        internal static System.Data.DataTable LoadAccounts(bool activeOnly)
        {
            var session = ApplicationServices.CreateAccountingReadSession();
            // The table is projected before the check, so a stale session still builds it, and
            // AcceptCurrent then disposes it.
            return AcceptCurrent(
                AccountingLookupTableProjection.Accounts(session.Lookups.LoadAccounts(activeOnly, session.Actor)),
                () => session.IsLookupCurrent, System.Threading.CancellationToken.None,
                "لا تملك صلاحية قراءة خيارات المحاسبة.");
        }

        internal static System.Threading.Tasks.Task<System.Data.DataTable> LoadAccountsAsync(bool activeOnly) =>
            LoadAccountsAsync(activeOnly, System.Threading.CancellationToken.None);

        internal static async System.Threading.Tasks.Task<System.Data.DataTable> LoadAccountsAsync(
            bool activeOnly, System.Threading.CancellationToken cancellationToken)
        {
            var session = ApplicationServices.CreateAccountingReadSession();
            System.Collections.Generic.IReadOnlyList<PharmacyManagement.Application.AccountLookupRow> rows =
                await session.Lookups.LoadAccountsAsync(activeOnly, session.Actor, cancellationToken);
            // Checking right after the await skips projecting rows for a cancelled call.
            // AcceptCurrent checks cancellation again after projection.
            cancellationToken.ThrowIfCancellationRequested();
            return AcceptCurrent(AccountingLookupTableProjection.Accounts(rows),
                () => session.IsLookupCurrent, cancellationToken,
                "لا تملك صلاحية قراءة خيارات المحاسبة.");
        }

        internal static System.Data.DataTable LoadCostCenters()
        {
            var session = ApplicationServices.CreateAccountingReadSession();
            return AcceptCurrent(
                AccountingLookupTableProjection.CostCenters(session.Lookups.LoadCostCenters(session.Actor)),
                () => session.IsLookupCurrent, System.Threading.CancellationToken.None,
                "لا تملك صلاحية قراءة خيارات المحاسبة.");
        }

        internal static async System.Threading.Tasks.Task<System.Data.DataTable> LoadCostCentersAsync(
            System.Threading.CancellationToken cancellationToken)
        {
            var session = ApplicationServices.CreateAccountingReadSession();
            System.Collections.Generic.IReadOnlyList<PharmacyManagement.Application.CostCenterLookupRow> rows =
                await session.Lookups.LoadCostCentersAsync(session.Actor, cancellationToken);
            // This follows the same order as LoadAccountsAsync: a cancellation check before
            // projection, then cancellation and session currency again inside AcceptCurrent.
            cancellationToken.ThrowIfCancellationRequested();
            return AcceptCurrent(AccountingLookupTableProjection.CostCenters(rows),
                () => session.IsLookupCurrent, cancellationToken,
                "لا تملك صلاحية قراءة خيارات المحاسبة.");
        }
    }
}
