/*
 * Throttles logins per account and connection with a growing cooldown after each failure, and the
 * state survives a restart. Each username and connection string pair is hashed to a key. Its state
 * is the failure count and the UTC tick at which the next attempt is allowed. The state is kept in
 * an in-memory cache and written through to a store supplied as load, save and remove delegates,
 * which defaults to a registry key under the current user. The self-test swaps in a dictionary
 * store and rebuilds the throttle from it to imitate a restart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace telvitia
{
    internal sealed class LoginThrottleStore
    {
        private const string RegistryPath = @"Software\TelviTia\LoginThrottle";
        private readonly Func<string, string> load;
        private readonly Action<string, string> save;
        private readonly Action<string> remove;
        /// <summary>
        /// Keys are hex hashes, so case-insensitive comparison only covers hex letter case. After
        /// the first read of a key, this instance serves it from here and does not read the store
        /// again.
        /// </summary>
        private readonly Dictionary<string, State> memory = new Dictionary<string, State>(StringComparer.OrdinalIgnoreCase);
        private readonly object sync = new object();

        internal LoginThrottleStore(Func<string, string> load = null, Action<string, string> save = null, Action<string> remove = null)
        {
            this.load = load ?? ReadRegistry; this.save = save ?? WriteRegistry; this.remove = remove ?? RemoveRegistry;
        }

        /// <summary>
        /// An unknown key has zero ticks, which is the year 1, so the remaining time is negative
        /// and clamps to 0. Partial seconds round up, so 2.1 seconds left reports 3 and only a
        /// fully elapsed cooldown reports 0.
        /// </summary>
        internal bool TryGetCooldown(string userName, string connectionString, out int remainingSeconds)
        {
            string key = Key(userName, connectionString);
            State state = Read(key);
            var remaining = new DateTime(state.NextAttemptUtcTicks, DateTimeKind.Utc) - DateTime.UtcNow;
            remainingSeconds = (int)Math.Ceiling(Math.Max(0, remaining.TotalSeconds));
            return remainingSeconds > 0;
        }

        internal void RegisterFailure(string userName, string connectionString)
        {
            string key = Key(userName, connectionString);
            State state = Read(key);
            // Attempts stop at 30, and the shift exponent stops at 5 so 1 << exponent stays small.
            state.Attempts = Math.Min(30, state.Attempts + 1);
            int exponent = Math.Min(state.Attempts - 1, 5);
            // The delay is 1, 2, 4, 8 and 16 seconds for failures one to five. From the sixth
            // failure on it is 2^5 = 32, capped to 30 seconds.
            state.NextAttemptUtcTicks = DateTime.UtcNow.AddSeconds(Math.Min(30, 1 << exponent)).Ticks;
            Write(key, state);
        }

        /// <summary>
        /// Writes a zeroed state, "0,0", instead of deleting, so a later read finds an open
        /// throttle.
        /// </summary>
        internal void Reset(string userName, string connectionString)
        {
            Write(Key(userName, connectionString), new State());
        }

        internal void ClearForTest(string userName, string connectionString)
        {
            string key = Key(userName, connectionString);
            lock (sync) { memory.Remove(key); try { remove(key); } catch { } }
        }

        /// <summary>
        /// Returns a copy, so callers change nothing until they call Write.
        /// </summary>
        private State Read(string key)
        {
            lock (sync)
            {
                if (memory.TryGetValue(key, out State cached)) return Clone(cached);
                var state = new State();
                try
                {
                    string raw = load(key); string[] values = raw?.Split(',') ?? new string[0];
                    // Anything that is not exactly "attempts,ticks" with attempts from 0 to 30 and
                    // non-negative ticks is ignored as if no record existed. A load that throws
                    // counts the same way.
                    if (values.Length == 2 && int.TryParse(values[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int attempts) && long.TryParse(values[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long until) && attempts >= 0 && attempts <= 30 && until >= 0)
                    { state.Attempts = attempts; state.NextAttemptUtcTicks = until; }
                }
                catch { }
                // Even an empty or failed load is cached, so a broken store is not asked again for
                // this key.
                memory[key] = Clone(state); return state;
            }
        }

        private void Write(string key, State state)
        {
            // The cache is updated before persisting, and save errors are swallowed. If the store
            // fails, this instance still enforces the cooldown, but a restart will not.
            lock (sync) { memory[key] = Clone(state); try { save(key, state.Attempts.ToString(CultureInfo.InvariantCulture) + "," + state.NextAttemptUtcTicks.ToString(CultureInfo.InvariantCulture)); } catch { } }
        }

        private static State Clone(State state) { return new State { Attempts = state.Attempts, NextAttemptUtcTicks = state.NextAttemptUtcTicks }; }
        /// <summary>
        /// The username is trimmed and lower-cased, so " Admin" and "admin" share a throttle, but
        /// the connection string is used as given. The registry value name is 64 uppercase hex
        /// characters, so neither input is stored in readable form.
        /// </summary>
        private static string Key(string userName, string connectionString)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes((userName ?? string.Empty).Trim().ToLowerInvariant() + "\n" + (connectionString ?? string.Empty));
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty);
            }
        }
        /// <summary>
        /// A missing subkey yields null, which Read treats as no record.
        /// </summary>
        private static string ReadRegistry(string key) { using (RegistryKey item = Registry.CurrentUser.OpenSubKey(RegistryPath, false)) return item?.GetValue(key) as string; }
        private static void WriteRegistry(string key, string value) { using (RegistryKey item = Registry.CurrentUser.CreateSubKey(RegistryPath)) item.SetValue(key, value, RegistryValueKind.String); }
        /// <summary>
        /// DeleteValue with false does not throw when the value is absent.
        /// </summary>
        private static void RemoveRegistry(string key) { using (RegistryKey item = Registry.CurrentUser.CreateSubKey(RegistryPath)) item.DeleteValue(key, false); }
        private sealed class State { internal int Attempts; internal long NextAttemptUtcTicks; }
    }

    internal static class LoginThrottleSelfTests
    {
        internal static void Run()
        {
            // A fresh GUID suffix gives this run its own key, so old or parallel runs cannot
            // affect it.
            string run = Guid.NewGuid().ToString("N");
            string user = "qa-user-" + run, db = "qa-connection-" + run;
            var persisted = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Every instance shares the persisted dictionary but starts with an empty cache.
            // Creating a new one therefore behaves like a process restart that reads only the
            // durable state.
            Func<LoginThrottleStore> factory = () => new LoginThrottleStore(key => persisted.TryGetValue(key, out string value) ? value : null, (key, value) => persisted[key] = value, key => persisted.Remove(key));
            LoginThrottleStore store = factory();
            try
            {
                if (store.TryGetCooldown(user, db, out _)) throw new InvalidOperationException("A new login throttle must start open.");
                // Six failures reach the 30-second cap, so right after that the remaining time
                // must be between 25 and 30 seconds.
                for (int i = 0; i < 6; i++) store.RegisterFailure(user, db);
                var restarted = factory();
                if (!restarted.TryGetCooldown(user, db, out int remaining) || remaining < 25 || remaining > 30) throw new InvalidOperationException("Login throttle did not survive a process-equivalent restart.");
                if (restarted.TryGetCooldown(user + "-other", db, out _)) throw new InvalidOperationException("Login throttle leaked to another account.");
                restarted.Reset(user, db);
                if (factory().TryGetCooldown(user, db, out _)) throw new InvalidOperationException("Successful authentication did not clear the durable throttle.");
            }
            finally { store.ClearForTest(user, db); }
            Console.WriteLine("PASS durable login throttle contract: restart persistence, account isolation and successful-login reset; no credentials or SQL.");
        }
    }
}
