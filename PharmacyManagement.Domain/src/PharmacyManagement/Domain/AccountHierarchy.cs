/*
 * Walks up the chart-of-accounts parent chain to check that linking an account to a new parent
 * would not form a loop. The walk starts at the proposed parent and follows a code-to-parent map
 * until it reaches a code whose parent is blank. It throws if it meets the account itself, meets a
 * code it has already visited, or finds a code that is missing from the map. A blank parent is
 * accepted without any walk.
 */
using System;
using System.Collections.Generic;

namespace PharmacyManagement.Domain
{
    /// <summary>Pure hierarchy invariants used before updating a chart-of-accounts parent link.</summary>
    public static class AccountHierarchy
    {
        public static void ValidateParent(string code, string parent, IDictionary<string, string> parents)
        {
            if (parents == null) throw new ArgumentNullException("parents");
            if (string.IsNullOrWhiteSpace(code)) throw new InvalidOperationException("رقم الحساب مطلوب.");
            if (string.IsNullOrWhiteSpace(parent)) return;
            // Putting the account's own code in the set first makes meeting it again mean the new
            // parent is the account itself or one of its descendants. Example: with parents {A:"",
            // B:"A", C:"B"}, ValidateParent("A", "C") visits C, then B, then A, and Add fails at
            // A. The set compares codes ignoring case, while the lookup below uses the
            // dictionary's own comparer.
            HashSet<string> walk = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { code.Trim() };
            string current = parent.Trim();
            while (!string.IsNullOrWhiteSpace(current))
            {
                if (!walk.Add(current))
                    throw new InvalidOperationException(
                        "لا يمكن ربط الحساب بنفسه أو بأحد أحفاده؛ الربط يكوّن حلقة في شجرة الحسابات.");
                string next;
                if (!parents.TryGetValue(current, out next))
                    throw new InvalidOperationException("الحساب الأب أو أحد أصوله غير موجود.");
                current = string.IsNullOrWhiteSpace(next) ? null : next.Trim();
            }
        }
    }
}
