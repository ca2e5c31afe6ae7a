/*
 * Wraps synchronous SqlTransaction begin, commit and rollback calls in Task.Run, so async callers
 * can await them on a thread-pool thread; an exception from a call surfaces when its task is
 * awaited.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    internal static class SqlTransactionBoundaryDispatcher
    {
        internal static Task<T> DispatchAsync<T>(Func<T> action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            return Task.Run(action);
        }

        internal static Task DispatchAsync(Action action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            return Task.Run(action);
        }

        internal static Task<SqlTransaction> BeginAsync(SqlConnection connection, IsolationLevel isolation)
        {
            return DispatchAsync(() => connection.BeginTransaction(isolation));
        }

        internal static Task CommitAsync(SqlTransaction transaction)
        {
            return DispatchAsync(() => transaction.Commit());
        }

        /// <summary>
        /// When a factory is given, the gate object it returns is created just before commit and
        /// disposed right after, even if commit throws; a null factory or a null gate simply
        /// commits.
        /// </summary>
        internal static Task CommitAsync(SqlTransaction transaction, Func<IDisposable> commitGate)
        {
            return DispatchAsync(() =>
            {
                using (commitGate?.Invoke())
                {
                    transaction.Commit();
                }
            });
        }

        internal static Task RollbackAsync(SqlTransaction transaction)
        {
            return DispatchAsync(() => transaction.Rollback());
        }
    }
}
