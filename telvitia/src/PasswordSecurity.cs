// Password hashing for EmployeeTb1.EmpPassword, and the adapter that gives it to the application's EmployeeService.
// Stored forms (SqlEmployeeRepository reports the two PBKDF2 forms as protected):
//   PBKDF2-SHA256$iterations$salt$hash   current form, base64 salt (16 bytes) and hash (32 bytes), 100000 iterations like the older form
//   PBKDF2$iterations$salt$hash          older form, HMAC-SHA1; verifies and asks for an upgrade
//   anything else                        plain text from old databases; verifies and asks for an upgrade
using System;
using System.Security.Cryptography;
using PharmacyManagement.Application;

namespace telvitia
{
    internal static class PasswordSecurity
    {
        internal const int MinimumPasswordLength = EmployeeService.MinimumPasswordLength;
        private const string CurrentPrefix = "PBKDF2-SHA256$";
        private const string LegacyPrefix = "PBKDF2$";
        private const int Iterations = 100000;
        private const int SaltBytes = 16;
        private const int HashBytes = 32;

        /// <summary>
        /// Rules for a new or changed password, the same as EmployeeService's: required, no space at
        /// either end, at least eight characters. Throws ArgumentException with an Arabic message the
        /// callers show as it is.
        /// </summary>
        internal static void ValidatePasswordInput(string password)
        {
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("كلمة المرور مطلوبة.");
            if (!string.Equals(password, password.Trim(), StringComparison.Ordinal)) throw new ArgumentException("لا يمكن أن تبدأ كلمة المرور أو تنتهي بمسافة.");
            if (password.Length < MinimumPasswordLength)
                throw new ArgumentException(string.Format("يجب ألا تقل كلمة المرور الجديدة عن {0} أحرف.", MinimumPasswordLength));
        }

        /// <summary>Hashes a new or changed password after the input rules.</summary>
        internal static string HashPassword(string password)
        {
            ValidatePasswordInput(password);
            return Hash(password);
        }

        /// <summary>
        /// Re-hashes a password that has just verified against an older stored form. The new-password
        /// rules are not applied, so an old short or space-edged password keeps signing in.
        /// </summary>
        internal static string HashLegacyPasswordForMigration(string password)
        {
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("كلمة المرور مطلوبة.");
            return Hash(password);
        }

        /// <summary>
        /// Checks a password against any stored form. needsUpgrade is true only for a match on an
        /// older form (SHA-1 PBKDF2, fewer iterations, or plain text), so the caller rewrites it.
        /// Has no length floor: old accounts must still sign in.
        /// </summary>
        internal static bool VerifyPassword(string password, string stored, out bool needsUpgrade)
        {
            needsUpgrade = false;
            if (password == null || string.IsNullOrEmpty(stored)) return false;
            bool current = stored.StartsWith(CurrentPrefix, StringComparison.Ordinal);
            if (current || stored.StartsWith(LegacyPrefix, StringComparison.Ordinal))
            {
                string[] parts = stored.Substring(current ? CurrentPrefix.Length : LegacyPrefix.Length).Split('$');
                int iterations;
                if (parts.Length != 3 || !int.TryParse(parts[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out iterations) || iterations <= 0) return false;
                byte[] salt, expected;
                try { salt = Convert.FromBase64String(parts[1]); expected = Convert.FromBase64String(parts[2]); }
                catch (FormatException) { return false; }
                // Rfc2898DeriveBytes refuses salts under 8 bytes; such a value was never written here.
                if (salt.Length < 8 || expected.Length == 0) return false;
                byte[] actual = Derive(password, salt, iterations, expected.Length, current ? HashAlgorithmName.SHA256 : HashAlgorithmName.SHA1);
                if (!FixedTimeEquals(actual, expected)) return false;
                needsUpgrade = !current || iterations < Iterations;
                return true;
            }
            // Plain text left by old databases: compared in fixed time and then migrated by the caller.
            if (!FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(password), System.Text.Encoding.UTF8.GetBytes(stored))) return false;
            needsUpgrade = true;
            return true;
        }

        private static string Hash(string password)
        {
            byte[] salt = new byte[SaltBytes];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(salt);
            byte[] hash = Derive(password, salt, Iterations, HashBytes, HashAlgorithmName.SHA256);
            return CurrentPrefix + Iterations.ToString(System.Globalization.CultureInfo.InvariantCulture) + "$"
                + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
        }

        private static byte[] Derive(string password, byte[] salt, int iterations, int length, HashAlgorithmName algorithm)
        {
            // The string constructor takes the password as UTF-8, which the older stored form used too.
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(password, salt, iterations, algorithm))
                return derive.GetBytes(length);
        }

        private static bool FixedTimeEquals(byte[] left, byte[] right)
        {
            int difference = left.Length ^ right.Length;
            for (int i = 0; i < left.Length && i < right.Length; i++) difference |= left[i] ^ right[i];
            return difference == 0;
        }
    }

    /// <summary>EmployeeService's IPasswordProtector: new and changed passwords are stored in the current form.</summary>
    internal sealed class PasswordProtectorAdapter : IPasswordProtector
    {
        public string Protect(string password)
        {
            return PasswordSecurity.HashPassword(password);
        }
    }
}
