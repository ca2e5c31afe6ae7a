/*
 * Holds the issuing business's details for printing invoices and loads them through a repository
 * after an access check. Load checks the actor, takes a copy of it, checks for cancellation around
 * the await, and checks access again with the copy before returning.
 */
using System;

namespace PharmacyManagement.Application
{
    public sealed class InvoiceIssuerProfile
    {
        /// <summary>
        /// Every null argument becomes an empty string, so readers of the profile never see a null
        /// field.
        /// </summary>
        public InvoiceIssuerProfile(string nameAr, string nameEn, string registration, string mobile, string phone, string taxNumber, string address, string website, string logoPath)
        { NameAr = nameAr ?? string.Empty; NameEn = nameEn ?? string.Empty; CommercialRegistration = registration ?? string.Empty; Mobile = mobile ?? string.Empty; Phone = phone ?? string.Empty; TaxNumber = taxNumber ?? string.Empty; Address = address ?? string.Empty; Website = website ?? string.Empty; LogoPath = logoPath ?? string.Empty; }
        public string NameAr { get; }
        public string NameEn { get; }
        public string CommercialRegistration { get; }
        public string Mobile { get; }
        public string Phone { get; }
        public string TaxNumber { get; }
        public string Address { get; }
        public string Website { get; }
        public string LogoPath { get; }
    }

    public sealed class InvoiceIssuerReadService
    {
        private readonly IInvoiceIssuerReadRepository repository;
        private readonly Func<OperationActor, bool> authorized;
        public InvoiceIssuerReadService(IInvoiceIssuerReadRepository repository, Func<OperationActor, bool> authorized)
        { this.repository = repository ?? throw new ArgumentNullException(nameof(repository)); this.authorized = authorized ?? throw new ArgumentNullException(nameof(authorized)); }
        public async System.Threading.Tasks.Task<InvoiceIssuerProfile> LoadAsync(OperationActor actor, System.Threading.CancellationToken cancellationToken)
        {
            Require(actor);
            var captured = new OperationActor { UserName = actor.UserName, UserRole = actor.UserRole };
            cancellationToken.ThrowIfCancellationRequested();
            // The repository result is returned unchanged; a null result is passed through to the
            // caller.
            var result = await repository.LoadAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            Require(captured);
            return result;
        }
        /// <summary>
        /// The actor and both of its identity fields must be present, and the delegate must then
        /// allow it.
        /// </summary>
        private void Require(OperationActor actor) { if (actor == null || string.IsNullOrWhiteSpace(actor.UserName) || string.IsNullOrWhiteSpace(actor.UserRole) || !authorized(actor)) throw new UnauthorizedAccessException("لا تملك صلاحية قراءة بيانات المنشأة لطباعة الفاتورة."); }
    }
}
