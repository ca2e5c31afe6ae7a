/*
 * Validates account save and delete commands for an actor, then passes a normalized request and a
 * copy of the actor to the repository. Snapshot authorizes the caller and copies its trimmed name
 * and role. Each request field is then trimmed and length-checked, and the account type is mapped
 * to its canonical spelling. The copied actor is authorized again right before the repository
 * call. Accepted requires the repository to return a result that echoes the same account code.
 */
using System;

namespace PharmacyManagement.Application
{
    /// <summary>A narrow account save command.</summary>
    public sealed class AccountSaveRequest
    {
        public AccountSaveRequest(string code, string name, string type, string parentCode, bool active)
        { Code = code; Name = name; Type = type; ParentCode = parentCode; IsActive = active; }
        public string Code { get; }
        public string Name { get; }
        public string Type { get; }
        public string ParentCode { get; }
        public bool IsActive { get; }
    }

    /// <summary>A complete account write outcome.</summary>
    public sealed class AccountWriteResult
    {
        public AccountWriteResult(string code, bool changed) { Code = code; Changed = changed; }
        public string Code { get; }
        public bool Changed { get; }
    }

    /// <summary>Owns actor validation and gives infrastructure one captured command snapshot.</summary>
    public sealed class AccountWriteService : IAccountWriteService
    {
        /// <summary>
        /// Receives the normalized request and the copied actor; it is never called before both
        /// authorization checks pass.
        /// </summary>
        private readonly IAccountWriteRepository repository;
        /// <summary>
        /// Extra permission predicate, consulted after the name and role presence checks.
        /// </summary>
        private readonly Func<OperationActor, bool> canManage;

        public AccountWriteService(IAccountWriteRepository repository, Func<OperationActor, bool> canManage)
        {
            this.repository = repository ?? throw new ArgumentNullException("repository");
            this.canManage = canManage ?? throw new ArgumentNullException("canManage");
        }

        /// <summary>
        /// Throws UnauthorizedAccessException for a null actor, a blank name or role, or a false
        /// predicate; the predicate is only evaluated when both strings are present.
        /// </summary>
        private void Authorize(OperationActor actor)
        {
            if (actor == null || String.IsNullOrWhiteSpace(actor.UserName) ||
                String.IsNullOrWhiteSpace(actor.UserRole) || !canManage(actor))
                throw new UnauthorizedAccessException("لا تملك صلاحية إدارة شجرة الحسابات.");
        }

        /// <summary>
        /// Null or whitespace-only input becomes null, otherwise it is trimmed, and the length
        /// limit applies to the trimmed text. With max 20, "  A1  " returns "A1", and "   " returns
        /// null, or throws if required.
        /// </summary>
        private static string Text(string value, int max, string field, bool required = false)
        {
            string text = String.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (required && text == null) throw new InvalidOperationException(field + " مطلوب.");
            if (text != null && text.Length > max) throw new InvalidOperationException(field + " يتجاوز الحد المسموح.");
            return text;
        }

        /// <summary>
        /// The repository receives a new object, so later changes to the caller's actor object
        /// don't reach the write.
        /// </summary>
        private OperationActor Snapshot(OperationActor actor)
        {
            Authorize(actor);
            return new OperationActor { UserName = Text(actor.UserName, 200, "المستخدم", true),
                UserRole = Text(actor.UserRole, 50, "الدور", true) };
        }

        /// <summary>
        /// The code comparison ignores case, so a result code "a100" is accepted for a request code
        /// "A100"; a null result or any other code throws.
        /// </summary>
        private static AccountWriteResult Accepted(AccountWriteResult result, string code)
        {
            if (result == null || !String.Equals(result.Code, code, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("لم تُعد عملية الحساب نتيجة صحيحة.");
            return result;
        }

        public AccountWriteResult Save(AccountSaveRequest request, OperationActor actor)
        {
            OperationActor captured = Snapshot(actor);
            if (request == null) throw new ArgumentNullException("request");
            string code = Text(request.Code, 20, "رقم الحساب", true);
            string name = Text(request.Name, 200, "اسم الحساب", true);
            string parent = Text(request.ParentCode, 20, "الحساب الأب");
            // Compared after trimming and ignoring case; a missing parent is null and never equals
            // the required, non-null code.
            if (String.Equals(code, parent, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("لا يمكن ربط الحساب بنفسه.");
            // A missing type defaults to Asset, and a matching input such as "expense" is stored
            // as "Expense"; anything outside the five names throws.
            string rawType = Text(request.Type, 50, "نوع الحساب") ?? "Asset", type = null;
            foreach (string accepted in new[] { "Asset", "Liability", "Equity", "Revenue", "Expense" })
                if (String.Equals(rawType, accepted, StringComparison.OrdinalIgnoreCase)) { type = accepted; break; }
            if (type == null) throw new InvalidOperationException("نوع الحساب غير مدعوم.");
            var normalized = new AccountSaveRequest(code, name, type, parent, request.IsActive);
            // Re-runs the predicate on the copied actor immediately before the write, after all
            // validation has finished.
            Authorize(captured);
            AccountWriteResult result = Accepted(repository.Save(normalized, captured), code);
            // Save treats an unchanged result as a failure, while Delete returns an unchanged
            // result as it is.
            if (!result.Changed) throw new InvalidOperationException("لم يُعتمد حفظ الحساب.");
            return result;
        }

        /// <summary>
        /// Follows the same order as Save: authorize and copy the actor, validate the code,
        /// authorize again, call the repository, then check the echoed code.
        /// </summary>
        public AccountWriteResult Delete(string code, OperationActor actor)
        {
            OperationActor captured = Snapshot(actor);
            code = Text(code, 20, "رقم الحساب", true);
            Authorize(captured);
            return Accepted(repository.Delete(code, captured), code);
        }
    }
}
