/*
 * Maps free-text role labels onto four canonical roles, and derives a SHA-256 stamp from an
 * employee's id, user name, password hash and role. Labels can be in English or Arabic and in any
 * letter case. GetKind, IsKnown, IsManager and Normalize all go through TryGetKind, so trimming
 * and alias lookup happen in one place. Compute hashes Normalize's output rather than the raw
 * role, so two spellings of the same role give the same stamp. Editing the id, user name, hash or
 * resolved role changes the hashed text. Matches compares two stamps ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace PharmacyManagement.Domain
{
    /// <summary>
    /// Canonical business roles for employee-role assignment.
    /// Every accepted label is normalized; unknown or blank values map to no known role.
    /// </summary>
    public static class EmployeeRoles
    {
        public const string Manager = "Manager";
        public const string Accountant = "Accountant";
        public const string Inventory = "Inventory";
        public const string Cashier = "Cashier";

        /// <summary>
        /// The keys are case-insensitive, but surrounding spaces are not removed at lookup time,
        /// which is why TryGetKind trims before reading this table. Each alias resolves to exactly
        /// one kind.
        /// </summary>
        private static readonly Dictionary<string, EmployeeRoleKind> Aliases =
            new Dictionary<string, EmployeeRoleKind>(StringComparer.OrdinalIgnoreCase)
            {
                { Manager, EmployeeRoleKind.Manager }, { "Admin", EmployeeRoleKind.Manager },
                { "Administrator", EmployeeRoleKind.Manager }, { "مدير", EmployeeRoleKind.Manager },
                { "مسؤول", EmployeeRoleKind.Manager }, { "ادمن", EmployeeRoleKind.Manager },

                { Accountant, EmployeeRoleKind.Accountant }, { "Accounting", EmployeeRoleKind.Accountant },
                { "محاسب", EmployeeRoleKind.Accountant }, { "محاسبة", EmployeeRoleKind.Accountant },

                { Inventory, EmployeeRoleKind.Inventory }, { "Stock", EmployeeRoleKind.Inventory },
                { "Warehouse", EmployeeRoleKind.Inventory }, { "مخزون", EmployeeRoleKind.Inventory },
                { "مستودع", EmployeeRoleKind.Inventory },

                { Cashier, EmployeeRoleKind.Cashier }, { "Pharmacist", EmployeeRoleKind.Cashier },
                { "Sales", EmployeeRoleKind.Cashier }, { "كاشير", EmployeeRoleKind.Cashier },
                { "صيدلي", EmployeeRoleKind.Cashier }, { "مبيعات", EmployeeRoleKind.Cashier }
            };

        public static EmployeeRoleKind GetKind(string role)
        {
            EmployeeRoleKind kind;
            return TryGetKind(role, out kind) ? kind : EmployeeRoleKind.Unknown;
        }

        public static bool TryGetKind(string role, out EmployeeRoleKind kind)
        {
            // For blank or null input the method returns false before TryGetValue runs, so kind
            // stays Unknown.
            kind = EmployeeRoleKind.Unknown;
            string normalized = (role ?? string.Empty).Trim();
            // Example: "  admin " trims to "admin", which matches the "Admin" key regardless of
            // case and yields Manager. "Driver" is not a key, so the method returns false.
            return normalized.Length > 0 && Aliases.TryGetValue(normalized, out kind);
        }

        public static bool IsKnown(string role) { return GetKind(role) != EmployeeRoleKind.Unknown; }
        public static bool IsManager(string role) { return GetKind(role) == EmployeeRoleKind.Manager; }

        /// <summary>Returns the canonical persisted label for a known role; never guesses a role.</summary>
        public static string Normalize(string role)
        {
            EmployeeRoleKind kind = GetKind(role);
            switch (kind)
            {
                case EmployeeRoleKind.Manager: return Manager;
                case EmployeeRoleKind.Accountant: return Accountant;
                case EmployeeRoleKind.Inventory: return Inventory;
                case EmployeeRoleKind.Cashier: return Cashier;
                // Unrecognised labels are returned trimmed but not mapped, so " Driver " gives
                // "Driver" and null gives an empty string.
                default: return (role ?? string.Empty).Trim();
            }
        }
    }

    /// <summary>
    /// Version tag derived from the employee id, user name, password hash and role;
    /// it changes whenever any of them is edited.
    /// </summary>
    public static class EmployeeSecurityStamp
    {
        public static string Compute(string employeeId, string userName, string passwordHash,
            string role)
        {
            // The newline separators keep field boundaries distinct, so id "1" with user "23"
            // hashes differently from id "12" with user "3". The password hash is used untrimmed,
            // unlike the id and user name, so any whitespace in it changes the stamp.
            string material = (employeeId ?? string.Empty).Trim() + "\n" +
                (userName ?? string.Empty).Trim() + "\n" +
                (passwordHash ?? string.Empty) + "\n" +
                EmployeeRoles.Normalize(role);
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(material));
                // BitConverter writes uppercase hex byte pairs separated by dashes. Removing the
                // dashes leaves 64 hex characters for the 32-byte SHA-256 digest.
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }

        public static bool Matches(string expected, string actual)
        {
            // A blank expected stamp never matches anything, not even a blank actual stamp. A null
            // actual stamp is compared as an empty string.
            return !string.IsNullOrWhiteSpace(expected) &&
                string.Equals(expected, actual ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }
    }
}
