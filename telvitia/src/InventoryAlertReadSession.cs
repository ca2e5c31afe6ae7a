/*
 * Wraps an inventory-alert read service so that each alert load is bound to the user and database
 * context that were current when the session was created. The caller supplies the service, the
 * acting user and a predicate that reports whether that context still holds. Each load checks
 * cancellation and the predicate before it calls the service and again after it returns, so a
 * result is only handed back if nothing changed while the read was in flight.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;

namespace telvitia
{
    internal sealed class InventoryAlertReadSession
    {
        private readonly IInventoryAlertSessionReadService service;
        private readonly OperationActor actor;
        /// <summary>
        /// Predicate supplied by the creator of the session; a false result means the user, profile
        /// or database has changed since the session was made, and the session then refuses to
        /// start or finish a read.
        /// </summary>
        private readonly Func<bool> contextMatches;

        internal InventoryAlertReadSession(
            IInventoryAlertSessionReadService service,
            OperationActor actor,
            Func<bool> contextMatches)
        {
            this.service = service ?? throw new ArgumentNullException("service");
            this.actor = actor ?? throw new ArgumentNullException("actor");
            this.contextMatches = contextMatches ?? throw new ArgumentNullException("contextMatches");
        }

        /// <summary>
        /// Callers can also run this check themselves, for example just before showing a result
        /// that came from this session.
        /// </summary>
        internal void EnsureContext()
        {
            if (!contextMatches())
            {
                // Do not complete an alert refresh after a logout, profile or database transition interleaves the read.
                throw new InvalidOperationException("تغير المستخدم أو اتصال قاعدة البيانات؛ أعد فتح شاشة التنبيهات.");
            }
        }

        internal async Task<OperationalReportResult> LoadAsync(
            int lowStockThreshold,
            int expiringWithinDays,
            CancellationToken cancellation)
        {
            // Forwards null as the affected-medicines argument, so the request is built with no
            // medicine list.
            return await LoadAsync(lowStockThreshold, expiringWithinDays, null, cancellation).ConfigureAwait(false);
        }

        internal async Task<OperationalReportResult> LoadAsync(
            int lowStockThreshold,
            int expiringWithinDays,
            IEnumerable<string> affectedMedicines,
            CancellationToken cancellation)
        {
            // Cancellation is checked before the context, so a cancelled call ends with
            // OperationCanceledException and not with the context error.
            cancellation.ThrowIfCancellationRequested();
            EnsureContext();
            InventoryAlertRequest request = new InventoryAlertRequest(
                lowStockThreshold,
                expiringWithinDays,
                affectedMedicines);
            // The service receives a fresh OperationActor that copies only UserName and UserRole,
            // not the session's stored actor instance.
            OperationalReportResult result = await service.GetAlertsAsync(
                request,
                new OperationActor
                {
                    UserName = actor.UserName,
                    UserRole = actor.UserRole
                },
                cancellation).ConfigureAwait(false);
            // A result that arrives after cancellation is thrown away as
            // OperationCanceledException instead of being returned.
            cancellation.ThrowIfCancellationRequested();
            // Do not publish warning results after the context has moved to another user or operational database.
            EnsureContext();
            return result;
        }
    }
}
