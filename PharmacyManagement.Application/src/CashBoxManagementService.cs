/*
 * Lets a verified manager list cash boxes and save them in batches, where each box may be bound to
 * at most one cashier. SaveBatch checks every row and normalizes it into a CashBoxRecord. It
 * tracks IDs, codes and employee IDs in sets, so the repository is called only after the whole
 * batch has passed. RequireManager demands both a recognized manager role name and the injected
 * canManage check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PharmacyManagement.Application
{
    public sealed class CashBoxRecord
    {
        public Guid CashBoxId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public string EmployeeId { get; set; }
        public string EmployeeName { get; set; }
    }

    public sealed class CashBoxInput
    {
        /// <summary>
        /// Guid.Empty marks a new box, and SaveBatch assigns it a fresh ID.
        /// </summary>
        public Guid CashBoxId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Optional: blank or whitespace means no cashier, and it must be blank when IsActive is
        /// false.
        /// </summary>
        public string EmployeeId { get; set; }
    }

    public sealed class CashBoxService : ICashBoxService
    {
        private readonly ICashBoxRepository repository;
        private readonly Func<OperationActor, bool> canManage;

        public CashBoxService(ICashBoxRepository repository, Func<OperationActor, bool> canManage)
        {
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
            this.canManage = canManage ?? throw new ArgumentNullException(nameof(canManage));
        }

        /// <summary>
        /// The actor is only checked here; the repository read itself receives no actor.
        /// </summary>
        public IReadOnlyList<CashBoxRecord> GetAll(OperationActor actor)
        {
            RequireManager(actor);
            return repository.GetAll();
        }

        public IReadOnlyList<Guid> SaveBatch(IEnumerable<CashBoxInput> input, OperationActor actor)
        {
            OperationActor verified = RequireManager(actor);
            if (input == null) throw new ArgumentNullException(nameof(input));
            CashBoxInput[] rows = input.ToArray();
            // Limits the batch to 1 through 500 rows before any row is inspected.
            if (rows.Length == 0 || rows.Length > 500)
                throw new InvalidOperationException("اختر من 1 إلى 500 صندوق في الدفعة.");
            List<CashBoxRecord> normalized = new List<CashBoxRecord>(rows.Length);
            HashSet<Guid> ids = new HashSet<Guid>();
            HashSet<string> codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> employees = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (CashBoxInput row in rows)
            {
                if (row == null) throw new InvalidOperationException("يوجد صف صندوق فارغ.");
                // Uppercased before the character test, so lower-case ASCII letters pass. Example:
                // "ab-1" becomes "AB-1", while "a b" fails on the space and non-ASCII letters
                // still fail.
                string code = Required(row.Code, 30, "رمز الصندوق").ToUpperInvariant();
                if (code.Any(c => (c < 'A' || c > 'Z') && (c < '0' || c > '9') && c != '-' && c != '_'))
                    throw new InvalidOperationException("رمز الصندوق يقبل الحروف الإنجليزية والأرقام و - و _ فقط.");
                string name = Required(row.Name, 100, "اسم الصندوق");
                if (name.Any(char.IsControl)) throw new InvalidOperationException("اسم الصندوق يحتوي رمز تحكم غير صالح.");
                string employeeId = (row.EmployeeId ?? string.Empty).Trim();
                if (employeeId.Length > 50) throw new InvalidOperationException("رقم الكاشير يتجاوز الحد المسموح.");
                if (!row.IsActive && employeeId.Length != 0)
                    throw new InvalidOperationException("لا يمكن إسناد كاشير إلى صندوق غير نشط.");
                // A new ID is generated for each such row before the duplicate test, so two new
                // rows never clash on ID but can still clash on code.
                Guid id = row.CashBoxId == Guid.Empty ? Guid.NewGuid() : row.CashBoxId;
                // Duplicates are checked within this batch only, with codes and cashier IDs
                // compared ignoring case. Blank cashier IDs are skipped, so many boxes may have no
                // cashier.
                if (!ids.Add(id) || !codes.Add(code) ||
                    (employeeId.Length != 0 && !employees.Add(employeeId)))
                    throw new InvalidOperationException("تتكرر هوية صندوق أو رمزه أو رقم كاشير في الدفعة.");
                normalized.Add(new CashBoxRecord
                {
                    CashBoxId = id, Code = code, Name = name,
                    IsActive = row.IsActive, EmployeeId = employeeId
                });
            }
            // Reached only when every row has passed, so one invalid row keeps the whole batch
            // from the repository.
            repository.SaveBatch(normalized, verified);
            // IDs come back in input order, including the ones generated above, so callers can
            // match them to their rows.
            return normalized.Select(item => item.CashBoxId).ToArray();
        }

        private OperationActor RequireManager(OperationActor actor)
        {
            string userName = (actor?.UserName ?? string.Empty).Trim();
            string role = (actor?.UserRole ?? string.Empty).Trim();
            // The role must equal one of the fixed names, with the English names ignoring case and
            // the Arabic ones matched exactly, and canManage must also agree. canManage receives
            // the untrimmed original actor.
            if (userName.Length == 0 || userName.Length > 200 || !IsManagerRole(role) || !canManage(actor))
                throw new UnauthorizedAccessException("إدارة صناديق النقد متاحة للمدير المسجل فقط.");
            return new OperationActor { UserName = userName, UserRole = role };
        }

        private static bool IsManagerRole(string role)
            => string.Equals(role, "Manager", StringComparison.OrdinalIgnoreCase)
            || string.Equals(role, "Admin", StringComparison.OrdinalIgnoreCase)
            || string.Equals(role, "Administrator", StringComparison.OrdinalIgnoreCase)
            || string.Equals(role, "مدير", StringComparison.Ordinal)
            || string.Equals(role, "مسؤول", StringComparison.Ordinal)
            || string.Equals(role, "ادمن", StringComparison.Ordinal);
        /// <summary>
        /// Trims before measuring, and one message covers both the empty and the too-long case.
        /// </summary>
        private static string Required(string value, int maximum, string field)
        {
            string text = (value ?? string.Empty).Trim();
            if (text.Length == 0 || text.Length > maximum)
                throw new InvalidOperationException(field + " مطلوب وبحد أقصى " + maximum + " رمز.");
            return text;
        }
    }
}
