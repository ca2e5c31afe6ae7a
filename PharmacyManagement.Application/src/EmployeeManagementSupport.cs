/*
 * Manages employee accounts for a verified manager: listing, creating, updating and deleting, with
 * password protection applied before anything reaches the repository. Every public method first
 * authorizes through EmployeeAdministrationAuthorization.RequireManager, reports refusals to the
 * optional onDenied callback, and only then checks input. Normalize turns an EmployeeInput into an
 * EmployeeMutation. It trims and length-checks the text, range-checks age and salary, and has the
 * domain EmployeeRoles normalize and check the role. The password is required on create and
 * optional on update, and when present it goes through IPasswordProtector.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using PharmacyManagement.Domain;

namespace PharmacyManagement.Application
{
    public sealed class EmployeeRecord
    {
        public string EmployeeId { get; set; }
        public string UserName { get; set; }
        public int Salary { get; set; }
        public int Age { get; set; }
        public string Phone { get; set; }
        public string Role { get; set; }
        public string PasswordStatus { get; set; }
    }

    public sealed class EmployeeInput
    {
        public string EmployeeId { get; set; }
        public string UserName { get; set; }
        public int Salary { get; set; }
        public int Age { get; set; }
        public string Phone { get; set; }
        public string Role { get; set; }
        /// <summary>
        /// Hidden from bound grids; Normalize validates and protects this plain text and never
        /// passes it to the repository as is.
        /// </summary>
        [Browsable(false)] public string NewPassword { get; set; }
    }

    public sealed class EmployeeMutation
    {
        public string EmployeeId { get; set; }
        public string UserName { get; set; }
        public int Salary { get; set; }
        public int Age { get; set; }
        public string Phone { get; set; }
        public string Role { get; set; }
        /// <summary>
        /// The result of IPasswordProtector.Protect, or empty when UpdatePassword is false.
        /// </summary>
        public string ProtectedPassword { get; set; }
        /// <summary>
        /// False only on an update where NewPassword was null or empty.
        /// </summary>
        public bool UpdatePassword { get; set; }
    }

    public sealed class EmployeeService : IEmployeeService
    {
        /// <summary>
        /// Counted in UTF-16 characters, as string.Length counts them.
        /// </summary>
        public const int MinimumPasswordLength = 8;
        private readonly IEmployeeRepository repository;
        private readonly IPasswordProtector passwordProtector;
        private readonly Func<OperationActor, bool> canManage;
        private readonly Action<OperationActor, string> onDenied;

        public EmployeeService(IEmployeeRepository repository, IPasswordProtector passwordProtector,
                               Func<OperationActor, bool> canManage, Action<OperationActor, string> onDenied = null)
        {
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
            this.passwordProtector = passwordProtector ?? throw new ArgumentNullException(nameof(passwordProtector));
            this.canManage = canManage ?? throw new ArgumentNullException(nameof(canManage));
            this.onDenied = onDenied;
        }

        public IReadOnlyList<EmployeeRecord> GetAll(OperationActor actor)
        {
            RequiredActor(actor); return repository.GetAll();
        }

        public void Create(EmployeeInput employee, OperationActor actor)
        {
            // Authorization runs before Normalize, so an unauthorized caller is refused before any
            // input is inspected or any password is protected.
            OperationActor verifiedActor = RequiredActor(actor); repository.Create(Normalize(employee, requirePassword: true), verifiedActor);
        }

        public string Update(EmployeeInput employee, OperationActor actor)
        {
            OperationActor verifiedActor = RequiredActor(actor); return repository.Update(Normalize(employee, requirePassword: false), verifiedActor);
        }

        public string Delete(string employeeId, OperationActor actor)
        {
            OperationActor verifiedActor = RequiredActor(actor); return repository.Delete(Required(employeeId, 50, "رقم الموظف"), verifiedActor);
        }

        private EmployeeMutation Normalize(EmployeeInput input, bool requirePassword)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            // Not trimmed: ValidatePassword rejects leading or trailing spaces rather than
            // silently removing them.
            string password = input.NewPassword ?? string.Empty;
            bool providedPassword = password.Length > 0;
            // On create, an empty password fails here. On update, an empty one skips both
            // validation and protection.
            if (requirePassword || providedPassword) ValidatePassword(password);
            // Age must be 1 through 150 inclusive, and salary 0 or more.
            if (input.Age <= 0 || input.Age > 150) throw new InvalidOperationException("عمر الموظف يجب أن يكون بين 1 و150 سنة.");
            if (input.Salary < 0) throw new InvalidOperationException("راتب الموظف لا يمكن أن يكون سالبًا.");
            // The domain normalizes the trimmed role text first, then IsKnown must accept the
            // normalized form.
            string role = PharmacyManagement.Domain.EmployeeRoles.Normalize(Required(input.Role, 50, "صلاحية الموظف"));
            if (!PharmacyManagement.Domain.EmployeeRoles.IsKnown(role)) throw new InvalidOperationException("صلاحية الموظف غير مدعومة.");
            // Initializer fields evaluate in order, so a missing employee ID is reported before a
            // missing user name or phone. All of these run after the password, age, salary and
            // role checks.
            return new EmployeeMutation
            {
                EmployeeId = Required(input.EmployeeId, 50, "رقم الموظف"),
                UserName = Required(input.UserName, 200, "اسم المستخدم"),
                Salary = input.Salary, Age = input.Age,
                Phone = Required(input.Phone, 50, "رقم الهاتف"), Role = role,
                UpdatePassword = requirePassword || providedPassword,
                ProtectedPassword = (requirePassword || providedPassword) ? passwordProtector.Protect(password) : string.Empty
            };
        }

        /// <summary>
        /// Example: "  secret99" fails on its leading spaces and "abc12" fails the 8-character
        /// minimum. "pass word1" passes because inner spaces are allowed.
        /// </summary>
        private static void ValidatePassword(string password)
        {
            if (password == null || password.Length == 0) throw new InvalidOperationException("كلمة المرور مطلوبة.");
            if (!string.Equals(password, password.Trim(), StringComparison.Ordinal)) throw new InvalidOperationException("لا يمكن أن تبدأ كلمة المرور أو تنتهي بمسافة.");
            if (password.Length < MinimumPasswordLength) throw new InvalidOperationException("يجب ألا تقل كلمة المرور عن " + MinimumPasswordLength + " أحرف.");
        }

        private static bool IsSupportedRole(string role)
            => PharmacyManagement.Domain.EmployeeRoles.IsKnown(role);

        private static string Required(string value, int maximum, string field)
        {
            string trimmed = (value ?? string.Empty).Trim();
            if (trimmed.Length == 0) throw new InvalidOperationException(field + " مطلوب.");
            if (trimmed.Length > maximum) throw new InvalidOperationException(field + " يتجاوز الحد المسموح.");
            return trimmed;
        }

        /// <summary>
        /// A denial is reported as ManageEmployees before the original exception is rethrown.
        /// </summary>
        private OperationActor RequiredActor(OperationActor actor)
        {
            try
            {
                return EmployeeAdministrationAuthorization.RequireManager(
                    actor, canManage, "إدارة الموظفين متاحة للمدير المسجل فقط.");
            }
            catch (UnauthorizedAccessException)
            {
                AuditDenied(actor, "ManageEmployees");
                throw;
            }
        }

        private void AuditDenied(OperationActor actor, string operation)
        {
            try { onDenied?.Invoke(actor, operation); }
            catch { /* فشل مخزن التدقيق لا يجوز أن يبدل حظر الوصول إلى السماح. */ }
        }
    }

    /// <summary>
    /// The shared manager check used by both employee and permission administration.
    /// </summary>
    internal static class EmployeeAdministrationAuthorization
    {
        /// <summary>
        /// Requires a non-blank name of at most 200 characters, a role accepted by
        /// EmployeeRoles.IsManager, and agreement from canManage. canManage sees a trimmed copy,
        /// not the caller's object. The returned actor is another fresh trimmed copy, so later
        /// changes to the caller's object do not reach the repository.
        /// </summary>
        internal static OperationActor RequireManager(
            OperationActor actor,
            Func<OperationActor, bool> canManage,
            string message)
        {
            string userName = (actor?.UserName ?? string.Empty).Trim();
            string role = (actor?.UserRole ?? string.Empty).Trim();
            if (userName.Length == 0 || userName.Length > 200 || !IsManagerRole(role) ||
                !canManage(new OperationActor { UserName = userName, UserRole = role }))
                throw new UnauthorizedAccessException(message);
            return new OperationActor { UserName = userName, UserRole = role };
        }

        private static bool IsManagerRole(string role) =>
            PharmacyManagement.Domain.EmployeeRoles.IsManager(role);
    }
}
