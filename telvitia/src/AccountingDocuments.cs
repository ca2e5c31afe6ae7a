/*
 * Holds read-side session objects for journal documents, journal editor lookups, and accounting
 * lookups with history. Each object bundles a service, the acting operator and a check supplied by
 * the caller. Callers read the fields directly and use the IsCurrent properties before relying on
 * the session. The check runs again on each read, so its answer can change during the object's
 * life.
 */
using PharmacyManagement.Application;
using System;

namespace telvitia
{
    internal sealed class JournalDocumentReadSession
    {
        internal readonly IJournalDocumentReadService Service;
        internal readonly OperationActor Actor;
        private readonly Func<bool> current;

        internal JournalDocumentReadSession(
            IJournalDocumentReadService service,
            OperationActor actor,
            Func<bool> current)
        {
            Service = service;
            Actor = actor;
            this.current = current;
        }

        /// <summary>
        /// A null check delegate counts as not current, so a session built without one always
        /// reports false. Otherwise the delegate's own answer is returned, and it is not cached.
        /// </summary>
        internal bool IsCurrent
        {
            get { return current != null && current(); }
        }
    }

    internal sealed class JournalEditorReadSession
    {
        internal readonly IJournalEditorLookupReadService Service;
        internal readonly OperationActor Actor;
        private readonly Func<bool> current;

        internal JournalEditorReadSession(
            IJournalEditorLookupReadService service,
            OperationActor actor,
            Func<bool> current)
        {
            Service = service;
            Actor = actor;
            this.current = current;
        }

        internal bool IsCurrent
        {
            get { return current != null && current(); }
        }
    }

    internal sealed class AccountingReadSession
    {
        internal readonly IAccountingLookupReadService Lookups;
        internal readonly IJournalHistoryReadService History;
        internal readonly OperationActor Actor;
        /// <summary>
        /// Lookups and history carry separate checks, so one half of the session can go stale while
        /// the other stays current.
        /// </summary>
        private readonly Func<bool> lookupsCurrent;
        private readonly Func<bool> historyCurrent;

        internal AccountingReadSession(
            IAccountingLookupReadService lookups,
            IJournalHistoryReadService history,
            OperationActor actor,
            Func<bool> lookupsCurrent,
            Func<bool> historyCurrent)
        {
            Lookups = lookups;
            History = history;
            Actor = actor;
            this.lookupsCurrent = lookupsCurrent;
            this.historyCurrent = historyCurrent;
        }

        internal bool IsLookupCurrent
        {
            get { return lookupsCurrent != null && lookupsCurrent(); }
        }

        internal bool IsHistoryCurrent
        {
            get { return historyCurrent != null && historyCurrent(); }
        }
    }
}
