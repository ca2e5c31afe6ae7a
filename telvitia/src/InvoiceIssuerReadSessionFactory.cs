/*
 * Builds an InvoiceIssuerReadSession for sales or purchases from a snapshot of the signed-in
 * context and a repository bound to that snapshot's connection string. The context function itself
 * is also handed to the session together with the first snapshot.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace telvitia
{
    static class InvoiceIssuerReadSessionFactory
    {
        internal static InvoiceIssuerReadSession Create(bool purchase, Func<string> connectionProvider = null)
        {
            Func<string> connection = connectionProvider ?? (() => Database.ConnectionString);
            Func<InvoiceIssuerReadContext> context = () =>
            {
                // The revision is read first and compared again after the other values are read. A
                // revision change while the snapshot is built therefore gives false for the
                // authentication flag. purchase selects the Purchases permission; otherwise Sales
                // is checked.
                var revision = SessionContext.CurrentSessionRevision;
                return new InvoiceIssuerReadContext(revision, SessionContext.CurrentUser, SessionContext.CurrentRole,
                    SessionContext.CurrentEmployeeId, connection(),
                    SessionContext.IsAuthenticated && revision == SessionContext.CurrentSessionRevision,
                    PermissionService.CanOpen(purchase ? AppPermission.Purchases : AppPermission.Sales));
            };
            return Create(current => new PharmacyManagement.Infrastructure.SqlServer.SqlInvoiceIssuerReadRepository(() => new System.Data.SqlClient.SqlConnection(current)), context);
        }
        internal static InvoiceIssuerReadSession Create(Func<string, PharmacyManagement.Application.IInvoiceIssuerReadRepository> repositoryFactory, Func<InvoiceIssuerReadContext> context)
        {
            if (repositoryFactory == null || context == null) { throw new ArgumentNullException(); }
            // The context is called once here; a null snapshot throws, and the repository is built
            // from this first snapshot's connection string.
            var first = context() ?? throw new UnauthorizedAccessException("تعذر تثبيت سياق قراءة المنشأة.");
            return new InvoiceIssuerReadSession(repositoryFactory(first.Connection), context, first);
        }
    }
}
