/*
 * Reads and saves sales customers behind two permission delegates, one for reading and one for
 * managing. Reads normalize the actor, check permission synchronously, fetch, check permission
 * again and return a copied list. Create and Update normalize and validate the customer first,
 * then the actor, then check the manage permission, and only then call the repository. Normalize
 * supplies the shared trim-and-length rule.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Application
{
    public sealed class SalesCustomerService : ISalesCustomerService
    {
        private readonly ISalesCustomerRepository repository;
        private readonly Func<OperationActor, bool> canManageCustomers;
        private readonly Func<OperationActor, bool> canReadCustomers;
        public SalesCustomerService(ISalesCustomerRepository repository, Func<OperationActor, bool> canManageCustomers, Func<OperationActor, bool> canReadCustomers = null)
        {
            this.repository = repository ?? throw new ArgumentNullException("repository");
            this.canManageCustomers = canManageCustomers ?? throw new ArgumentNullException("canManageCustomers");
            // With no read delegate, reading is allowed exactly when managing is.
            this.canReadCustomers = canReadCustomers ?? canManageCustomers;
        }

        public Task<IReadOnlyList<SalesCustomer>> GetAllAsync(OperationActor actor, CancellationToken cancellationToken)
        {
            // A null actor or null fields become empty strings after trimming, and the next check
            // rejects those.
            OperationActor trusted = new OperationActor { UserName = (actor?.UserName ?? string.Empty).Trim(), UserRole = (actor?.UserRole ?? string.Empty).Trim() };
            if (!(trusted.UserName.Length != 0 && trusted.UserRole.Length != 0) || !canReadCustomers(trusted))
                throw new UnauthorizedAccessException("لا تملك صلاحية قراءة قائمة العملاء.");
            cancellationToken.ThrowIfCancellationRequested();
            // GetAllAsync itself is not async, so permission and cancellation failures throw at
            // the call rather than inside the returned task.
            return ReadAuthorizedCustomersAsync(trusted, cancellationToken);
        }

        private async Task<IReadOnlyList<SalesCustomer>> ReadAuthorizedCustomersAsync(OperationActor actor, CancellationToken cancellationToken)
        {
            IReadOnlyList<SalesCustomer> rows = await repository.GetAllAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // Permission is asked again after the fetch, so a right withdrawn during the read
            // stops the rows from being returned.
            if (!canReadCustomers(actor)) throw new UnauthorizedAccessException("تغيرت صلاحية قراءة العملاء أثناء الطلب.");
            if (rows == null) throw new InvalidOperationException("لم يرجع مصدر العملاء نتيجة.");
            // Copied into a new list, so the caller holds a list separate from the one the
            // repository returned.
            return new List<SalesCustomer>(rows).AsReadOnly();
        }

        public string Create(SalesCustomer customer, OperationActor actor)
        {
            // Validation runs before the permission check, so bad input is reported even to a
            // caller without rights.
            SalesCustomer trusted = NormalizeForSave(customer, requireId: false);
            OperationActor trustedActor = NormalizeActor(actor);
            EnsureCanManage(trustedActor);
            return repository.Create(trusted, trustedActor);
        }

        public bool Update(SalesCustomer customer, OperationActor actor)
        {
            SalesCustomer trusted = NormalizeForSave(customer, requireId: true);
            OperationActor trustedActor = NormalizeActor(actor);
            EnsureCanManage(trustedActor);
            return repository.Update(trusted, trustedActor);
        }

        private void EnsureCanManage(OperationActor actor)
        {
            if (!canManageCustomers(actor))
                throw new UnauthorizedAccessException("لا تملك صلاحية إدارة بيانات العملاء.");
        }

        private static SalesCustomer NormalizeForSave(SalesCustomer value, bool requireId)
        {
            if (value == null) throw new ArgumentNullException("value");
            string id = Normalize(value.CustomerId, 50, "رقم العميل");
            string name = Normalize(value.CustomerName, 200, "اسم العميل");
            string phone = Normalize(value.PhoneNumber, 50, "رقم الهاتف");
            string address = Normalize(value.Address, 300, "العنوان");
            if (requireId && id.Length == 0) throw new InvalidOperationException("رقم العميل مطلوب للتعديل.");
            if (name.Length == 0) throw new InvalidOperationException("اسم العميل مطلوب.");
            if (phone.Length == 0) throw new InvalidOperationException("رقم الهاتف مطلوب.");
            // A reserved phone value is refused on both create and update.
            if (string.Equals(phone, "000000000", StringComparison.Ordinal))
                throw new InvalidOperationException("هذا الرقم محجوز لسجل العميل العام.");
            // Id "0" is refused for create as well as update, so a new customer cannot take it.
            if (string.Equals(id, "0", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("لا يمكن تعديل سجل العميل العام.");
            // A new object carries the trimmed values. The address may be empty but not longer
            // than 300 characters.
            return new SalesCustomer { CustomerId = id, CustomerName = name, PhoneNumber = phone, Address = address };
        }

        private static OperationActor NormalizeActor(OperationActor actor)
        {
            return new OperationActor
            {
                UserName = Normalize(string.IsNullOrWhiteSpace(actor?.UserName) ? "Unknown" : actor.UserName, 200, "اسم المستخدم"),
                UserRole = Normalize(string.IsNullOrWhiteSpace(actor?.UserRole) ? "Unknown" : actor.UserRole, 50, "الدور")
            };
        }

        private static string Normalize(string value, int maximumLength, string fieldName)
        {
            // Null becomes empty, and values are trimmed before measuring. So a 5-character name
            // padded with many spaces still passes a 200 limit.
            string trimmed = (value ?? string.Empty).Trim();
            if (trimmed.Length > maximumLength)
                throw new InvalidOperationException(fieldName + " يتجاوز الحد المسموح (" + maximumLength + ").");
            return trimmed;
        }
    }
}
