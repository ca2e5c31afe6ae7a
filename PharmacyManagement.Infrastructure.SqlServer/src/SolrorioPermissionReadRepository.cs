/*
 * Reads a user's per-form permissions from User_Permissions, joined to Forms for the form names.
 * Two paths exist: the full list of flags, sync or async, and a single yes or no answer for
 * whether the user may search the item form. Each call takes its own connection from the factory,
 * opens it only if it is closed, and disposes it afterwards. NULL flags become 0 inside the SQL,
 * so the mapping code never sees DBNull for them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    /// <summary>
    /// قراءة صلاحيات المستخدم من <c>User_Permissions</c> مع تسمية الشاشة من <c>Forms</c>.
    /// الإضافة والتعديل والحذف أعمدة صريحة ولا تستنتج منها؛ والقيمة الافتراضية للوصول هي false حين
    /// يكون العمود بقيمة NULL.
    /// </summary>
    public sealed class SolrorioPermissionReadRepository
    {
        private readonly Func<SqlConnection> connectionFactory;

        public SolrorioPermissionReadRepository(Func<SqlConnection> connectionFactory)
        {
            this.connectionFactory = connectionFactory
                ?? throw new ArgumentNullException("connectionFactory");
        }

        /// <summary>
        /// userId is not checked here, unlike in HasCatalogSearchAccess. A user with no rows gets
        /// an empty list.
        /// </summary>
        public IList<SolrorioPermissionInfo> List(long userId)
        {
            using (var connection = connectionFactory())
            {
                if (connection == null)
                {
                    throw new InvalidOperationException("The connection factory returned null.");
                }
                using (var command = connection.CreateCommand())
                {
                    ConfigureCommand(command, userId);
                    if (connection.State != ConnectionState.Open) connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        return ReadAll(reader);
                    }
                }
            }
        }

        public async Task<IList<SolrorioPermissionInfo>> ListAsync(
            long userId, CancellationToken cancellationToken)
        {
            // Cancellation is checked before a connection is taken, passed to open and execute,
            // and checked again after all rows are mapped.
            cancellationToken.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            {
                if (connection == null)
                {
                    throw new InvalidOperationException("The connection factory returned null.");
                }
                using (var command = connection.CreateCommand())
                {
                    ConfigureCommand(command, userId);
                    if (connection.State != ConnectionState.Open)
                    {
                        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    }
                    using (var reader = await command
                        .ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var result = ReadAll(reader);
                        cancellationToken.ThrowIfCancellationRequested();
                        return result;
                    }
                }
            }
        }

        /// <summary>
        /// مسار القراءة لا يعدل شيئاً.
        /// </summary>
        public bool HasCatalogSearchAccess(long userId)
        {
            // An id of zero or less returns false without touching the database.
            if (userId <= 0)
            {
                return false;
            }
            using (var connection = connectionFactory())
            {
                if (connection == null)
                {
                    throw new InvalidOperationException("The connection factory returned null.");
                }
                using (var command = connection.CreateCommand())
                {
                    ConfigureCatalogAccessCommand(command, userId);
                    if (connection.State != ConnectionState.Open) connection.Open();
                    // The EXISTS query always yields exactly one row of 0 or 1, so only an
                    // explicit 1 counts as access.
                    return System.Convert.ToInt32(command.ExecuteScalar()) == 1;
                }
            }
        }

        /// <summary>
        /// Both spellings of the form name are listed, so the match does not depend on the
        /// collation of FormName. A NULL IS_Search counts as no access.
        /// </summary>
        private static void ConfigureCatalogAccessCommand(SqlCommand command, long userId)
        {
            command.CommandText =
                "SELECT CASE WHEN EXISTS (\n" +
                "    SELECT 1 FROM [dbo].[User_Permissions] AS p\n" +
                "    JOIN [dbo].[Forms] AS f ON f.[id] = p.[Form_id]\n" +
                "    WHERE p.[user_id] = @userId\n" +
                "      AND f.[FormName] IN (N'frmcurrency', N'frmCurrency')\n" +
                "      AND ISNULL(p.[IS_Search], 0) = 1\n" +
                ") THEN 1 ELSE 0 END;";
            command.Parameters.Add("@userId", SqlDbType.BigInt).Value = userId;
        }

        /// <summary>
        /// The LEFT JOIN keeps permission rows whose form row is missing; their name columns then
        /// come back NULL. Rows are sorted by Form_Seq_Order and then Form_id, and in SQL Server a
        /// NULL order value sorts first.
        /// </summary>
        private static void ConfigureCommand(SqlCommand command, long userId)
        {
            command.CommandText =
                "SELECT p.[Form_id], f.[FormName], f.[name], f.[NameEn],\n" +
                "       ISNULL(p.[IS_New], 0), ISNULL(p.[IS_Save], 0), ISNULL(p.[IS_Delete], 0),\n" +
                "       ISNULL(p.[IS_Search], 0), ISNULL(p.[IS_Print], 0), ISNULL(p.[IS_Update], 0),\n" +
                "       ISNULL(p.[IS_Preview], 0), ISNULL(p.[Visible], 0)\n" +
                "FROM [dbo].[User_Permissions] AS p\n" +
                "LEFT JOIN [dbo].[Forms] AS f ON f.[id] = p.[Form_id]\n" +
                "WHERE p.[user_id] = @userId\n" +
                "ORDER BY f.[Form_Seq_Order], p.[Form_id];";
            command.Parameters.Add("@userId", SqlDbType.BigInt).Value = userId;
        }

        private static IList<SolrorioPermissionInfo> ReadAll(SqlDataReader reader)
        {
            var permissions = new List<SolrorioPermissionInfo>();
            while (reader.Read())
            {
                permissions.Add(Map(reader));
            }
            return permissions;
        }

        /// <summary>
        /// Ordinals must match the SELECT in ConfigureCommand. Columns 4 to 10 are read as
        /// booleans, while Visible is read as an integer, and any nonzero value counts as visible.
        /// </summary>
        private static SolrorioPermissionInfo Map(SqlDataReader reader)
        {
            return new SolrorioPermissionInfo
            {
                FormId = reader.GetInt64(0),
                FormName = reader.IsDBNull(1) ? null : reader.GetString(1),
                Name = reader.IsDBNull(2) ? null : reader.GetString(2),
                NameEn = reader.IsDBNull(3) ? null : reader.GetString(3),
                IsNew = reader.GetBoolean(4),
                IsSave = reader.GetBoolean(5),
                IsDelete = reader.GetBoolean(6),
                IsSearch = reader.GetBoolean(7),
                IsPrint = reader.GetBoolean(8),
                IsUpdate = reader.GetBoolean(9),
                IsPreview = reader.GetBoolean(10),
                IsVisible = reader.GetInt32(11) != 0
            };
        }
    }
}
