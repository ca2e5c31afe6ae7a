/*
 * Reads one day's operations across four document kinds, and the lines of a single document.
 * Access for a kind needs a listed kind, a captured actor with both name and role, isCurrent
 * returning true, and canRead approving that actor and kind. The repository receives a Require
 * callback for checks during the read. Every await is followed by another check, so a session that
 * changed while waiting throws instead of returning rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace PharmacyManagement.Application
{
    public sealed class DailyOperationsReadService
    {
        /// <summary>
        /// Sets the order in which LoadAsync queries kinds, and is also the allow-list that Allowed
        /// matches kind names against.
        /// </summary>
        private static readonly string[] Kinds =
            { "Sale", "CommercialSale", "Purchase", "Voucher" };
        private readonly IDailyOperationsReadRepository repository;
        private readonly OperationActor actor;
        private readonly Func<OperationActor, string, bool> canRead;
        private readonly Func<bool> isCurrent;
        public DailyOperationsReadService(IDailyOperationsReadRepository repository,
            OperationActor actor, Func<OperationActor, string, bool> canRead,
            Func<bool> isCurrent)
        {
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
            // Only name and role are copied into a new actor, so later edits to the caller's
            // object do not affect the checks. A null actor stays null and makes every Allowed
            // call false.
            this.actor = actor == null ? null : new OperationActor
            {
                UserName = actor.UserName,
                UserRole = actor.UserRole
            };
            this.canRead = canRead ?? throw new ArgumentNullException(nameof(canRead));
            this.isCurrent = isCurrent ?? throw new ArgumentNullException(nameof(isCurrent));
        }
        private bool Allowed(string kind)
        {
            return Kinds.Contains(kind) && actor != null
                && !string.IsNullOrWhiteSpace(actor.UserName)
                && !string.IsNullOrWhiteSpace(actor.UserRole)
                && isCurrent() && canRead(actor, kind);
        }
        private void Require(string kind)
        {
            if (!Allowed(kind)) throw new UnauthorizedAccessException("تغيرت الجلسة أو صلاحية قراءة المستند.");
        }
        public async Task<IReadOnlyList<DailyOperationRecord>> LoadAsync(
            DateTime day, System.Threading.CancellationToken token)
        {
            // Only the date part is used. Days below the lower bound are rejected, and so is the
            // day of DateTime.MaxValue.
            if (day.Date < new DateTime(1753, 1, 1)
                || day.Date == DateTime.MaxValue.Date)
                throw new ArgumentOutOfRangeException(nameof(day));
            token.ThrowIfCancellationRequested();
            if (!isCurrent()) throw new UnauthorizedAccessException("تغيرت جلسة سجل العمليات.");
            var rows = new List<DailyOperationRecord>();
            foreach (string kind in Kinds)
            {
                token.ThrowIfCancellationRequested();
                // A kind the actor may not read is skipped rather than failing the load, so the
                // result holds only rows of permitted kinds.
                if (!Allowed(kind)) continue;
                var result = await repository.LoadAsync(kind, day.Date,
                    () => Require(kind), token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                Require(kind);
                rows.AddRange(result);
            }
            token.ThrowIfCancellationRequested();
            // The final check fails the whole call if the session is no longer current or any
            // returned row has a Kind the actor may not read.
            if (!isCurrent() || rows.Any(row => !Allowed(row.Kind)))
                throw new UnauthorizedAccessException("تغيرت جلسة سجل العمليات.");
            return new ReadOnlyCollection<DailyOperationRecord>(rows
                .OrderByDescending(row => row.Date)
                .ThenBy(row => row.Kind).ThenBy(row => row.Reference)
                .ToList());
        }
        public async Task<DailyOperationDocument> ReadLinesAsync(string kind,
            string reference, System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Access is checked before the reference is validated, so a caller without permission
            // gets UnauthorizedAccessException even for a malformed reference.
            Require(kind);
            if (string.IsNullOrWhiteSpace(reference) || reference.Length > 50)
                throw new ArgumentException("مرجع المستند غير صالح.", nameof(reference));
            var result = await repository.ReadLinesAsync(kind, reference,
                () => Require(kind), token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            Require(kind);
            return result;
        }
    }
}
