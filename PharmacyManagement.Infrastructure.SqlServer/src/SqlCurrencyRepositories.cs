// Currency settings (dbo.CurrencySettingsTb): reads of the currency list and the system currency,
// and audited writes that keep exactly one system currency.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using PharmacyManagement.Application;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    /// <summary>
    /// Each call opens its own connection. Both queries return the same six columns in the same
    /// order, so one Map serves them all.
    /// </summary>
    public sealed class SqlCurrencyReadRepository : ICurrencyReadRepository
    {
        /// <summary>
        /// The symbol is read through ISNULL so that Map can call GetString on it, and a stored
        /// NULL comes back as an empty string.
        /// </summary>
        private const string Columns = "SELECT CurrencyId, CountryNameAr, CurrencyNameAr, CurrencyCode, ISNULL(CurrencySymbol, N'') AS CurrencySymbol, IsSystemCurrency FROM dbo.CurrencySettingsTb";
        // TOP (2) lets a second system row be seen, so a broken setting is reported instead of
        // one of the two being picked.
        private const string SystemQuery = "SELECT TOP (2) CurrencyId, CountryNameAr, CurrencyNameAr, CurrencyCode, ISNULL(CurrencySymbol, N'') AS CurrencySymbol, IsSystemCurrency FROM dbo.CurrencySettingsTb WHERE IsSystemCurrency = 1 ORDER BY CurrencyId;";
        private readonly Func<SqlConnection> connectionFactory;
        public SqlCurrencyReadRepository(Func<SqlConnection> connectionFactory) { this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory)); }

        public IReadOnlyList<CurrencyRecord> GetAll()
        {
            var items = new List<CurrencyRecord>();
            using (var connection = connectionFactory())
            using (var command = new SqlCommand(Columns + " ORDER BY IsSystemCurrency DESC, CountryNameAr, CurrencyId;", connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader()) while (reader.Read()) items.Add(Map(reader));
            }
            return items.AsReadOnly();
        }

        /// <summary>Null when no system currency is set; CurrencyReadService turns that into an empty record.</summary>
        public CurrencyRecord GetSystemCurrency()
        {
            using (var connection = connectionFactory())
            using (var command = new SqlCommand(SystemQuery, connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    var items = new List<CurrencyRecord>();
                    while (reader.Read()) items.Add(Map(reader));
                    // Single gives null for no rows, the record for one row, and throws for two
                    // rows.
                    return Single(items);
                }
            }
        }

        /// <summary>
        /// Same query and Single rule as GetSystemCurrency, with cancellation passed to the open,
        /// the execute and each row read.
        /// </summary>
        public async Task<CurrencyRecord> GetSystemCurrencyAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            using (var command = new SqlCommand(SystemQuery, connection))
            {
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                {
                    var items = new List<CurrencyRecord>();
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) items.Add(Map(reader));
                    return Single(items);
                }
            }
        }

        /// <summary>
        /// For example, zero system rows return null and one returns that record. Two rows, the
        /// most TOP (2) can give, throw CurrencySnapshotUnavailableException instead of picking
        /// one.
        /// </summary>
        private static CurrencyRecord Single(List<CurrencyRecord> items)
        {
            if (items.Count > 1) throw new CurrencySnapshotUnavailableException();
            return items.Count == 0 ? null : items[0];
        }

        /// <summary>
        /// Reads by position, so the column order in Columns and SystemQuery must stay as they are
        /// now.
        /// </summary>
        private static CurrencyRecord Map(SqlDataReader reader)
        {
            return new CurrencyRecord
            {
                CurrencyId = reader.GetInt32(0), CountryNameAr = reader.GetString(1), CurrencyNameAr = reader.GetString(2),
                CurrencyCode = reader.GetString(3), CurrencySymbol = reader.GetString(4), IsSystemCurrency = reader.GetBoolean(5)
            };
        }
    }

    /// <summary>
    /// Every write runs through Write: a serializable transaction, the step, an audit row in
    /// dbo.AuditLogTb, then the optional gated commit. Any failure rolls back all of it.
    /// </summary>
    public sealed class SqlCurrencyWriteRepository : ICurrencyWriteRepository
    {
        private readonly Func<SqlConnection> connectionFactory;
        /// <summary>Optional; held around Commit only, as in the other write repositories.</summary>
        private readonly Func<OperationActor, IDisposable> commitGate;
        public SqlCurrencyWriteRepository(Func<SqlConnection> connectionFactory, Func<OperationActor, IDisposable> commitGate = null)
        { this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory)); this.commitGate = commitGate; }

        /// <summary>
        /// A CurrencyId of 0 inserts a new row; any other id updates that row.
        /// </summary>
        public void Save(CurrencyRecord currency, OperationActor actor)
        {
            if (currency == null) throw new ArgumentNullException(nameof(currency));
            // Clearing the old flag first lets the insert or update below set the new one without
            // two system rows existing when RequireOneSystemCurrency counts them.
            Write(actor, (connection, transaction) =>
            {
                // A new system currency takes the flag from the old one in the same transaction.
                if (currency.IsSystemCurrency) Execute(connection, transaction, "UPDATE dbo.CurrencySettingsTb SET IsSystemCurrency = 0 WHERE IsSystemCurrency = 1 AND CurrencyId <> @Id;", currency.CurrencyId);
                // On update the system flag is only ever set, never cleared, so saving the system
                // currency unticked cannot leave the database with no system currency; the flag
                // moves through SetSystemCurrency.
                string sql = currency.CurrencyId == 0
                    ? "INSERT dbo.CurrencySettingsTb (CountryNameAr, CurrencyNameAr, CurrencyCode, CurrencySymbol, IsSystemCurrency) VALUES (@Country, @Name, @Code, @Symbol, @IsSystem);"
                    : "UPDATE dbo.CurrencySettingsTb SET CountryNameAr = @Country, CurrencyNameAr = @Name, CurrencyCode = @Code, CurrencySymbol = @Symbol, IsSystemCurrency = CASE WHEN @IsSystem = 1 THEN 1 ELSE IsSystemCurrency END WHERE CurrencyId = @Id;";
                using (var command = new SqlCommand(sql, connection, transaction))
                {
                    command.Parameters.Add("@Id", SqlDbType.Int).Value = currency.CurrencyId;
                    command.Parameters.Add("@Country", SqlDbType.NVarChar, 100).Value = currency.CountryNameAr;
                    command.Parameters.Add("@Name", SqlDbType.NVarChar, 100).Value = currency.CurrencyNameAr;
                    command.Parameters.Add("@Code", SqlDbType.NVarChar, 10).Value = currency.CurrencyCode;
                    // An empty symbol is stored as NULL, which the read queries turn back into an
                    // empty string.
                    command.Parameters.Add("@Symbol", SqlDbType.NVarChar, 20).Value = string.IsNullOrEmpty(currency.CurrencySymbol) ? (object)DBNull.Value : currency.CurrencySymbol;
                    command.Parameters.Add("@IsSystem", SqlDbType.Bit).Value = currency.IsSystemCurrency;
                    // An insert affects one row. An update that affects none means the id no
                    // longer exists, and it is reported as a missing currency. Duplicate-key
                    // errors (2601 for a unique index, 2627 for a unique constraint) become a user
                    // message, with the SQL error kept as the inner exception.
                    try { if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("العملة غير موجودة أو حُذفت؛ أعد تحميل القائمة."); }
                    catch (SqlException exception) when (exception.Number == 2601 || exception.Number == 2627)
                    { throw new InvalidOperationException("رمز العملة مستخدم لعملة أخرى.", exception); }
                }
                // The count must be exactly 1 after the change. For example, the first currency
                // inserted into an empty table without the system flag leaves a count of 0, so it
                // throws and the insert is rolled back.
                RequireOneSystemCurrency(connection, transaction);
                // The id chooses both the audit action name and the prefix of the Arabic detail
                // text.
                return (currency.CurrencyId == 0 ? "CurrencyCreated" : "CurrencyUpdated", (currency.CurrencyId == 0 ? "إضافة عملة: " : "تعديل عملة: ") + currency.CurrencyCode + " - " + currency.CurrencyNameAr + ".");
            });
        }

        public void Delete(int currencyId, OperationActor actor)
        {
            Write(actor, (connection, transaction) =>
            {
                // UPDLOCK with HOLDLOCK keeps the row locked until the transaction ends, so its
                // system flag cannot change between this check and the delete. A missing id throws
                // here.
                string code = LockCurrency(connection, transaction, currencyId, out bool isSystem);
                if (isSystem) throw new InvalidOperationException("لا يمكن حذف عملة النظام؛ اختر عملة نظام أخرى أولًا.");
                Execute(connection, transaction, "DELETE dbo.CurrencySettingsTb WHERE CurrencyId = @Id;", currencyId);
                return ("CurrencyDeleted", "حذف عملة: " + code + ".");
            });
        }

        public void SetSystemCurrency(int currencyId, OperationActor actor)
        {
            Write(actor, (connection, transaction) =>
            {
                // Locking first makes a missing id throw here. The UPDATE below touches every row,
                // so on an unknown id it would otherwise clear all the flags and set none.
                string code = LockCurrency(connection, transaction, currencyId, out _);
                // One statement over every row sets the flag on the chosen currency and clears it
                // on all the others.
                Execute(connection, transaction, "UPDATE dbo.CurrencySettingsTb SET IsSystemCurrency = CASE WHEN CurrencyId = @Id THEN 1 ELSE 0 END;", currencyId);
                return ("SystemCurrencyChanged", "تعيين عملة النظام: " + code + ".");
            });
        }

        /// <summary>
        /// Runs one serializable transaction; the step returns the audit action and details, which
        /// are written before the gated commit.
        /// </summary>
        private void Write(OperationActor actor, Func<SqlConnection, SqlTransaction, (string Action, string Details)> step)
        {
            // The actor is checked before a connection is opened, because the audit row needs its
            // user name and role.
            if (actor == null) throw new ArgumentNullException(nameof(actor));
            using (var connection = connectionFactory())
            {
                connection.Open();
                // Serializable isolation keeps rows the step has read or counted, such as
                // RequireOneSystemCurrency's count, from changing until commit.
                using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    // A failed rollback is swallowed so that the original exception is the one
                    // rethrown to the caller.
                    try
                    {
                        // The step runs first. If it throws, no audit row is written and the
                        // transaction is rolled back.
                        var audit = step(connection, transaction);
                        using (var command = new SqlCommand("INSERT dbo.AuditLogTb (UserName, UserRole, ActionName, EntityName, Details) VALUES (@User, @Role, @Action, N'Currency', @Details);", connection, transaction))
                        {
                            command.Parameters.Add("@User", SqlDbType.NVarChar, 200).Value = actor.UserName;
                            command.Parameters.Add("@Role", SqlDbType.NVarChar, 50).Value = actor.UserRole;
                            command.Parameters.Add("@Action", SqlDbType.NVarChar, 100).Value = audit.Action;
                            command.Parameters.Add("@Details", SqlDbType.NVarChar, 1000).Value = audit.Details;
                            command.ExecuteNonQuery();
                        }
                        // With no gate the using statement gets null, which is allowed. Otherwise
                        // the gate is taken just before Commit and released just after.
                        using (commitGate?.Invoke(actor)) transaction.Commit();
                    }
                    catch { try { transaction.Rollback(); } catch { } throw; }
                }
            }
        }

        private static string LockCurrency(SqlConnection connection, SqlTransaction transaction, int currencyId, out bool isSystem)
        {
            using (var command = new SqlCommand("SELECT CurrencyCode, IsSystemCurrency FROM dbo.CurrencySettingsTb WITH (UPDLOCK, HOLDLOCK) WHERE CurrencyId = @Id;", connection, transaction))
            {
                command.Parameters.Add("@Id", SqlDbType.Int).Value = currencyId;
                using (var reader = command.ExecuteReader())
                {
                    // A missing row gives the same message as Save's zero-row update, so the user
                    // is told to reload the list either way.
                    if (!reader.Read()) throw new InvalidOperationException("العملة غير موجودة أو حُذفت؛ أعد تحميل القائمة.");
                    isSystem = reader.GetBoolean(1);
                    return reader.GetString(0);
                }
            }
        }

        /// <summary>
        /// Runs inside the caller's transaction, so it counts the changes that transaction has not
        /// yet committed.
        /// </summary>
        private static void RequireOneSystemCurrency(SqlConnection connection, SqlTransaction transaction)
        {
            using (var command = new SqlCommand("SELECT COUNT(*) FROM dbo.CurrencySettingsTb WHERE IsSystemCurrency = 1;", connection, transaction))
                if (Convert.ToInt32(command.ExecuteScalar()) != 1) throw new InvalidOperationException("يجب تحديد عملة نظام واحدة.");
        }

        /// <summary>
        /// The affected row count is not checked here; callers that need a row to exist lock it
        /// first with LockCurrency.
        /// </summary>
        private static void Execute(SqlConnection connection, SqlTransaction transaction, string sql, int currencyId)
        {
            using (var command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add("@Id", SqlDbType.Int).Value = currencyId;
                command.ExecuteNonQuery();
            }
        }
    }
}
