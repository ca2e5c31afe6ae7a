/*
 * Two read sessions bind inventory report services to the user and database context captured at
 * creation. Each is built from a service, an actor and a context predicate, and throws
 * InvalidOperationException whenever that predicate returns false. Every load checks cancellation
 * and context before calling the service and again after it returns, so a result produced under a
 * changed context or after cancellation is never returned. The report session sends both of its
 * report kinds through one private loader to apply those checks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>
    /// Session for the inventory integrity check; each load passes the service a new actor copied
    /// from the stored one.
    /// </summary>
    internal sealed class InventoryIntegrityReadSession
    {
        private readonly IInventoryIntegritySessionReadService service;
        private readonly OperationActor actor;
        private readonly Func<bool> contextMatches;

        internal InventoryIntegrityReadSession(
            IInventoryIntegritySessionReadService service,
            OperationActor actor,
            Func<bool> contextMatches)
        {
            this.service = service ?? throw new ArgumentNullException("service");
            this.actor = actor ?? throw new ArgumentNullException("actor");
            this.contextMatches = contextMatches ?? throw new ArgumentNullException("contextMatches");
        }

        internal void EnsureContext()
        {
            // Throwing instead of returning keeps a half-finished check from being shown as a real
            // result.
            if (!contextMatches())
            {
                // Do not complete a user-initiated check as a false result when logout/profile switch/database switch erases the snapshot context during the read.
                throw new InvalidOperationException("تغير المستخدم أو اتصال قاعدة البيانات؛ أعد فتح فحص مطابقة المخزون.");
            }
        }

        internal async Task<OperationalReportResult> LoadAsync(CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            EnsureContext();
            // Only UserName and UserRole are copied into the actor sent to the service.
            OperationalReportResult result = await service.LoadAsync(new OperationActor
            {
                UserName = actor.UserName,
                UserRole = actor.UserRole
            }, cancellation).ConfigureAwait(false);
            // Checking again after the await discards a result that arrives once cancellation or a
            // context switch has happened.
            cancellation.ThrowIfCancellationRequested();
            EnsureContext();
            return result;
        }
    }

    /// <summary>
    /// Unlike the other sessions, this one passes its stored actor instance straight to the service
    /// without copying it.
    /// </summary>
    internal sealed class InventoryOperationalReportReadSession
    {
        private readonly IInventoryOperationalReportReadService service;
        private readonly OperationActor actor;
        private readonly Func<bool> contextMatches;

        internal InventoryOperationalReportReadSession(
            IInventoryOperationalReportReadService service,
            OperationActor actor,
            Func<bool> contextMatches)
        {
            this.service = service ?? throw new ArgumentNullException("service");
            this.actor = actor ?? throw new ArgumentNullException("actor");
            this.contextMatches = contextMatches ?? throw new ArgumentNullException("contextMatches");
        }

        internal void EnsureContext()
        {
            if (!contextMatches())
            {
                throw new InvalidOperationException("تغير المستخدم أو اتصال قاعدة البيانات؛ أعد فتح تقرير المخزون.");
            }
        }

        /// <summary>
        /// The lambda captures the request and the actor; the private loader supplies the token and
        /// wraps the call in the context checks.
        /// </summary>
        internal Task<OperationalReportResult> LoadMovementSummaryAsync(
            InventoryMovementSummaryRequest request,
            CancellationToken cancellation)
        {
            return LoadAsync(
                token => service.LoadMovementSummaryAsync(request, actor, token),
                cancellation);
        }

        internal Task<OperationalReportResult> LoadTurnoverAsync(
            InventoryTurnoverRequest request,
            CancellationToken cancellation)
        {
            return LoadAsync(
                token => service.LoadTurnoverAsync(request, actor, token),
                cancellation);
        }

        /// <summary>
        /// Order matters: cancellation, context, the load itself, then cancellation and context
        /// again. A change at any point ends the call with an exception instead of a result.
        /// </summary>
        private async Task<OperationalReportResult> LoadAsync(
            Func<CancellationToken, Task<OperationalReportResult>> load,
            CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            EnsureContext();
            // The delegate receives the caller's own token, so cancelling the form's source also
            // cancels the service call.
            OperationalReportResult result = await load(cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            EnsureContext();
            return result;
        }
    }
}
