/*
 * Decides which of two database schemas a connection points at, and serves read-only item-catalog
 * and inventory queries over the Solrorio tables, scoped to one branch per call.
 * DatabaseCatalogKindDetector runs a single metadata query and turns its two flags into a
 * DatabaseCatalogKind. SolrorioItemCatalogReadProvider calls four read repositories and maps their
 * rows into the application's catalog types, with an optional branch predicate applied before each
 * branch-scoped read. SolrorioInventoryInsightRepository runs parameterized queries against
 * dbo.Currencies for low stock, near expiry and stock value. Each method in the detector and the
 * insight repository takes its own connection from the factory, opens it only if it is not open
 * yet, and disposes it before returning.
 */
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
    /// يكتشف مخطط الاتصال قبل تثبيت إحدى طبقتَي الأدوية أو أوراكس. الاشتراط على مجموعات
    /// العلامات الجدولية يمنع أن قاعدة ذات علامة جزئية تُفهم على أنها من النوع الآخر.
    /// قراءة بيانات التعريف فقط: فحص وجود الجداول عبر OBJECT_ID لا يقرأ أي صف.
    /// </summary>
    public sealed class DatabaseCatalogKindDetector
    {
        /// <summary>
        /// Called once per Detect or DetectAsync call, and the using block disposes whatever it
        /// returns, so every call needs a connection it may close.
        /// </summary>
        private readonly Func<SqlConnection> connectionFactory;

        public DatabaseCatalogKindDetector(Func<SqlConnection> connectionFactory)
        {
            this.connectionFactory = connectionFactory
                ?? throw new ArgumentNullException("connectionFactory");
        }

        public DatabaseCatalogKind Detect()
        {
            // A using block over a null reference does not throw, which is why the null check can
            // sit inside it.
            using (var connection = connectionFactory())
            {
                if (connection == null)
                {
                    throw new InvalidOperationException("The connection factory returned null.");
                }
                using (var command = connection.CreateCommand())
                {
                    ConfigureCommand(command);
                    // Opening is skipped when the factory hands back an already open connection,
                    // so both closed and open connections work.
                    if (connection.State != ConnectionState.Open) connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        // The query has no FROM clause, so SQL Server returns exactly one row;
                        // this check turns any other outcome into a clear error.
                        if (!reader.Read())
                        {
                            throw new InvalidOperationException(
                                "The catalog fingerprint returned no row.");
                        }
                        // Column 0 is 1 only if both pharmacy tables exist, and column 1 is 1 only
                        // if all five Solrorio tables exist.
                        return Classify(reader.GetInt32(0) == 1, reader.GetInt32(1) == 1);
                    }
                }
            }
        }

        /// <summary>
        /// Same steps as Detect, but the token is checked before a connection is made, passed to
        /// open, execute and read, and checked once more after classifying.
        /// </summary>
        public async Task<DatabaseCatalogKind> DetectAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            {
                if (connection == null)
                {
                    throw new InvalidOperationException("The connection factory returned null.");
                }
                using (var command = connection.CreateCommand())
                {
                    ConfigureCommand(command);
                    if (connection.State != ConnectionState.Open)
                    {
                        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    }
                    using (var reader = await command
                        .ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            throw new InvalidOperationException(
                                "The catalog fingerprint returned no row.");
                        }
                        var result = Classify(reader.GetInt32(0) == 1, reader.GetInt32(1) == 1);
                        // A cancellation that arrives while the row is being read wins over the
                        // result, which is then discarded.
                        cancellationToken.ThrowIfCancellationRequested();
                        return result;
                    }
                }
            }
        }

        /// <summary>
        /// Sets only the command text, with no parameters, since every table name is fixed.
        /// OBJECT_ID with type N'U' matches only user tables in dbo, so a view or other object with
        /// the same name does not count. Column 1 needs all five tables, so a database that has
        /// four of them yields 0 there.
        /// </summary>
        private static void ConfigureCommand(SqlCommand command)
        {
            command.CommandText =
                "SELECT\n" +
                "    CASE WHEN OBJECT_ID(N'dbo.MedicineTb1', N'U') IS NOT NULL\n" +
                "          AND OBJECT_ID(N'dbo.BillsTb1', N'U') IS NOT NULL THEN 1 ELSE 0 END,\n" +
                "    CASE WHEN OBJECT_ID(N'dbo.Currencies', N'U') IS NOT NULL\n" +
                "          AND OBJECT_ID(N'dbo.Inv', N'U') IS NOT NULL\n" +
                "          AND OBJECT_ID(N'dbo.Inv_Sub', N'U') IS NOT NULL\n" +
                "          AND OBJECT_ID(N'dbo.Branches', N'U') IS NOT NULL\n" +
                "          AND OBJECT_ID(N'dbo.Units', N'U') IS NOT NULL THEN 1 ELSE 0 END;";
        }

        /// <summary>
        /// Needs no connection. Worked cases: (true, true) gives Ambiguous, (true, false) gives
        /// Pharmacy, (false, true) gives SolrorioLite, and (false, false) gives Unknown. Both
        /// marker sets together are never treated as either kind.
        /// </summary>
        internal static DatabaseCatalogKind Classify(bool hasPharmacyMarkers, bool hasSolrorioMarkers)
        {
            if (hasPharmacyMarkers && hasSolrorioMarkers)
            {
                return DatabaseCatalogKind.Ambiguous;
            }
            if (hasPharmacyMarkers)
            {
                return DatabaseCatalogKind.Pharmacy;
            }
            return hasSolrorioMarkers ? DatabaseCatalogKind.SolrorioLite : DatabaseCatalogKind.Unknown;
        }
    }

    /// <summary>
    /// يفي بعقد قراءة كتالوج الأصناف فوق مستودعات أوراكس. لا توجد كتابة/إنشاء/تعديل/حذف هنا.
    /// </summary>
    public sealed class SolrorioItemCatalogReadProvider : IItemCatalogReadProvider
    {
        private readonly SolrorioBranchReadRepository branches;
        private readonly SolrorioGroupReadRepository groups;
        private readonly SolrorioUnitReadRepository units;
        private readonly SolrorioItemReadRepository items;
        /// <summary>
        /// Optional branch predicate; null means every branch is allowed. ListBranchesAsync uses it
        /// as a filter, and the other branch-scoped methods use it as a guard that throws.
        /// </summary>
        private readonly Func<int, bool> branchAllowed;

        /// <summary>
        /// All four repositories share the same connection factory. A missing branchAllowed leaves
        /// reads unrestricted by branch.
        /// </summary>
        public SolrorioItemCatalogReadProvider(
            Func<SqlConnection> connectionFactory, Func<int, bool> branchAllowed = null)
        {
            if (connectionFactory == null) throw new ArgumentNullException("connectionFactory");
            this.branchAllowed = branchAllowed;
            branches = new SolrorioBranchReadRepository(connectionFactory);
            groups = new SolrorioGroupReadRepository(connectionFactory);
            units = new SolrorioUnitReadRepository(connectionFactory);
            items = new SolrorioItemReadRepository(connectionFactory);
        }

        /// <summary>
        /// Branches the predicate rejects are left out instead of causing an error, so the list
        /// shows only readable branches. A null IsDefault maps to false and a null IsActive maps to
        /// true.
        /// </summary>
        public async Task<IReadOnlyList<ItemCatalogBranch>> ListBranchesAsync(
            CancellationToken cancellationToken)
        {
            var rows = await branches.ListAsync(cancellationToken).ConfigureAwait(false);
            // rows.Count is an upper bound on the capacity, because filtering can only drop rows.
            var result = new List<ItemCatalogBranch>(rows.Count);
            foreach (var row in rows)
            {
                // The predicate is tested against the row's Branch number, not its Id, matching
                // the branch argument the other methods pass to EnsureBranchAllowed.
                if (branchAllowed != null && !branchAllowed(row.Branch))
                {
                    continue;
                }
                result.Add(new ItemCatalogBranch(
                    row.Id, row.Name, row.ReplicationCode, row.Branch,
                    row.IsDefault.GetValueOrDefault(), row.IsActive.GetValueOrDefault(true)));
            }
            return result;
        }

        /// <summary>
        /// The branch check runs before any query, so a rejected branch never reaches the database.
        /// </summary>
        public async Task<IReadOnlyList<ItemCatalogGroup>> ListGroupsAsync(
            int branch, CancellationToken cancellationToken)
        {
            EnsureBranchAllowed(branch);
            var rows = await groups.ListAsync(branch, cancellationToken).ConfigureAwait(false);
            var result = new List<ItemCatalogGroup>(rows.Count);
            foreach (var row in rows)
            {
                result.Add(new ItemCatalogGroup(row.Id, row.Name, row.NameEn, row.ParentId));
            }
            return result;
        }

        /// <summary>
        /// Unlike ListBranchesAsync, a null IsActive maps to false here, so a unit with no flag
        /// appears inactive.
        /// </summary>
        public async Task<IReadOnlyList<ItemCatalogUnit>> ListUnitsAsync(
            int branch, CancellationToken cancellationToken)
        {
            EnsureBranchAllowed(branch);
            var rows = await units.ListAsync(branch, cancellationToken).ConfigureAwait(false);
            var result = new List<ItemCatalogUnit>(rows.Count);
            foreach (var row in rows)
            {
                result.Add(new ItemCatalogUnit(
                    row.Id, row.Name, row.IsDefault.GetValueOrDefault(),
                    row.IsActive.GetValueOrDefault()));
            }
            return result;
        }

        /// <summary>
        /// The application key is copied part for part (Serial, Id, Branch, ReplicationCode) into a
        /// SolrorioItemKey. A lookup that finds nothing comes back as null through Map.
        /// </summary>
        public async Task<ItemCatalogItem> FindByKeyAsync(
            ItemCatalogKey key, CancellationToken cancellationToken)
        {
            if (key == null) throw new ArgumentNullException("key");
            EnsureBranchAllowed(key.Branch);
            var snapshot = await items.FindAsync(
                new SolrorioItemKey(key.Serial, key.Id, key.Branch, key.ReplicationCode),
                cancellationToken).ConfigureAwait(false);
            return Map(snapshot);
        }

        /// <summary>
        /// The barcode is passed on as given, and a missing item maps to null.
        /// </summary>
        public async Task<ItemCatalogItem> FindByBarcodeAsync(
            int branch, string barcode, CancellationToken cancellationToken)
        {
            EnsureBranchAllowed(branch);
            var snapshot = await items.FindByBarcodeAsync(
                branch, barcode, cancellationToken).ConfigureAwait(false);
            return Map(snapshot);
        }

        /// <summary>
        /// A request without GroupId or UnitId passes null for that filter. Skip and Take are
        /// passed through unchanged.
        /// </summary>
        public async Task<IReadOnlyList<ItemCatalogItem>> SearchAsync(
            ItemCatalogSearchRequest request, CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException("request");
            EnsureBranchAllowed(request.Branch);
            var rows = await items.SearchAsync(
                request.Branch, request.SearchText,
                request.GroupId.HasValue ? (int?)request.GroupId.Value : null,
                request.UnitId.HasValue ? (int?)request.UnitId.Value : null,
                request.Skip, request.Take, cancellationToken).ConfigureAwait(false);
            var result = new List<ItemCatalogItem>(rows.Count);
            foreach (var row in rows)
            {
                var mapped = Map(row);
                // Map returns null only for a null snapshot; such entries are dropped so the
                // result holds no nulls.
                if (mapped != null) result.Add(mapped);
            }
            return result;
        }

        /// <summary>
        /// Passes the same branch, text, group and unit arguments as SearchAsync but not Skip and
        /// Take.
        /// </summary>
        public async Task<int> CountAsync(
            ItemCatalogSearchRequest request, CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException("request");
            EnsureBranchAllowed(request.Branch);
            return await items.CountAsync(
                request.Branch, request.SearchText,
                request.GroupId.HasValue ? (int?)request.GroupId.Value : null,
                request.UnitId.HasValue ? (int?)request.UnitId.Value : null,
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Every branch-scoped method calls this before its query. With no predicate configured, it
        /// never throws.
        /// </summary>
        private void EnsureBranchAllowed(int branch)
        {
            if (branchAllowed != null && !branchAllowed(branch))
            {
                throw new UnauthorizedAccessException("ليس لديك صلاحية قراءة هذا الفرع.");
            }
        }

        /// <summary>
        /// Null in, null out. Group and unit ids are widened to long?, and the key is rebuilt as an
        /// ItemCatalogKey from the snapshot's four key parts.
        /// </summary>
        private static ItemCatalogItem Map(SolrorioItemSnapshot snapshot)
        {
            if (snapshot == null) return null;
            return new ItemCatalogItem(
                new ItemCatalogKey(snapshot.Key.Serial, snapshot.Key.Id,
                    snapshot.Key.Branch, snapshot.Key.ReplicationCode),
                snapshot.Symbol,
                snapshot.NameEn,
                snapshot.Barcode,
                snapshot.GroupId.HasValue ? (long?)snapshot.GroupId.Value : null,
                snapshot.Unit.HasValue ? (long?)snapshot.Unit.Value : null,
                snapshot.IsDeleted,
                snapshot.PurchasePrice,
                snapshot.SalePrice,
                snapshot.Tax,
                snapshot.Discount,
                snapshot.StockQuantity);
        }
    }

    /// <summary>
    /// قراءة تجميعية من جدول الأصناف الموحد نفسه (لا جداول رصيد مشتقة منفصلة في هذه الطبقة).
    /// مجال القراءة محصور في الفرع لحماية بيانات الفروع الأخرى (قيمة المخزون المالية تحديداً).
    /// </summary>
    public sealed class SolrorioInventoryInsightRepository
    {
        private readonly Func<SqlConnection> connectionFactory;

        public SolrorioInventoryInsightRepository(Func<SqlConnection> connectionFactory)
        {
            this.connectionFactory = connectionFactory
                ?? throw new ArgumentNullException("connectionFactory");
        }

        public IList<LowStockItem> ListLowStock(LowStockRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            using (var connection = connectionFactory())
            {
                if (connection == null)
                {
                    throw new InvalidOperationException("The connection factory returned null.");
                }
                using (var command = connection.CreateCommand())
                {
                    ConfigureLowStockCommand(command, request.Branch, request.Take);
                    if (connection.State != ConnectionState.Open) connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        return ReadLowStock(reader);
                    }
                }
            }
        }

        public async Task<IList<LowStockItem>> ListLowStockAsync(
            LowStockRequest request, CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException("request");
            // Checked before a connection is taken, so an already cancelled call costs no
            // connection.
            cancellationToken.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            {
                if (connection == null)
                {
                    throw new InvalidOperationException("The connection factory returned null.");
                }
                using (var command = connection.CreateCommand())
                {
                    ConfigureLowStockCommand(command, request.Branch, request.Take);
                    if (connection.State != ConnectionState.Open)
                    {
                        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    }
                    using (var reader = await command
                        .ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // Rows are read synchronously from the async reader; the token is checked
                        // again once they are all in memory.
                        var rows = ReadLowStock(reader);
                        cancellationToken.ThrowIfCancellationRequested();
                        return rows;
                    }
                }
            }
        }

        /// <summary>
        /// Both date bounds and Take come from the request without checks here; filtering and
        /// ordering live in ConfigureNearExpiryCommand.
        /// </summary>
        public async Task<IList<NearExpiryItem>> ListNearExpiryAsync(
            NearExpiryRequest request, CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException("request");
            cancellationToken.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            {
                if (connection == null)
                {
                    throw new InvalidOperationException("The connection factory returned null.");
                }
                using (var command = connection.CreateCommand())
                {
                    ConfigureNearExpiryCommand(
                        command, request.Branch, request.From, request.To, request.Take);
                    if (connection.State != ConnectionState.Open)
                    {
                        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    }
                    using (var reader = await command
                        .ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var rows = ReadNearExpiry(reader);
                        cancellationToken.ThrowIfCancellationRequested();
                        return rows;
                    }
                }
            }
        }

        /// <summary>
        /// An aggregate with no GROUP BY always returns one row even when the branch has no items,
        /// and the ISNULL wrappers then give zeros. The no-row check only turns an unexpected empty
        /// result into a clear error.
        /// </summary>
        public async Task<InventoryValueSummary> ReadValueAsync(
            int branch, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            {
                if (connection == null)
                {
                    throw new InvalidOperationException("The connection factory returned null.");
                }
                using (var command = connection.CreateCommand())
                {
                    ConfigureValueCommand(command, branch);
                    if (connection.State != ConnectionState.Open)
                    {
                        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    }
                    using (var reader = await command
                        .ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            throw new InvalidOperationException(
                                "The inventory value aggregate returned no row.");
                        }
                        // Column 0 comes back from COUNT_BIG as a 64-bit value, and
                        // Convert.ToInt32 throws OverflowException above int.MaxValue. Worked
                        // case: balances 5, 0, -2 and NULL give a count of 4, positive 1, zero 2
                        // (NULL counts as 0), negative 1, and a total quantity of 3.
                        var summary = new InventoryValueSummary(
                            branch,
                            Convert.ToInt32(reader.GetInt64(0)),
                            Convert.ToInt32(reader.GetInt32(1)),
                            Convert.ToInt32(reader.GetInt32(2)),
                            Convert.ToInt32(reader.GetInt32(3)),
                            reader.GetDouble(4),
                            reader.GetDouble(5),
                            reader.GetDouble(6));
                        cancellationToken.ThrowIfCancellationRequested();
                        return summary;
                    }
                }
            }
        }

        /// <summary>
        /// Lists undeleted items of the branch whose limit is positive and whose balance (NULL read
        /// as 0) is at or below it. Items with a zero or NULL limit never appear. Ordering by
        /// balance minus limit puts the largest shortfall first: balance 2 with limit 10 (-8) sorts
        /// before balance 9 with limit 10 (-1). Symbol and id break ties.
        /// </summary>
        private static void ConfigureLowStockCommand(SqlCommand command, int branch, int take)
        {
            command.CommandText =
                "SELECT TOP (@take) [id], [branch], [symbol], [nameEN], [barcode], [group_id], [unit],\n" +
                "       ISNULL([qty_balance_final], 0), ISNULL([limit], 0), [purch_price], [sale_price]\n" +
                "FROM [dbo].[Currencies]\n" +
                "WHERE [branch] = @branch\n" +
                "  AND ISNULL([IS_Deleted], 0) = 0\n" +
                "  AND ISNULL([limit], 0) > 0\n" +
                "  AND ISNULL([qty_balance_final], 0) <= [limit]\n" +
                "ORDER BY (ISNULL([qty_balance_final], 0) - [limit]), [symbol], [id];";
            command.Parameters.Add("@branch", SqlDbType.Int).Value = branch;
            command.Parameters.Add("@take", SqlDbType.Int).Value = take;
        }

        /// <summary>
        /// Both bounds are inclusive, and only undeleted items with a positive balance are kept. A
        /// NULL expiry never matches. The earliest expiry comes first, with symbol and id as
        /// tie-breakers.
        /// </summary>
        private static void ConfigureNearExpiryCommand(
            SqlCommand command, int branch, DateTime from, DateTime to, int take)
        {
            command.CommandText =
                "SELECT TOP (@take) [id], [branch], [symbol], [nameEN], [barcode],\n" +
                "       ISNULL([qty_balance_final], 0), [expiry_date], [purch_price]\n" +
                "FROM [dbo].[Currencies]\n" +
                "WHERE [branch] = @branch\n" +
                "  AND ISNULL([IS_Deleted], 0) = 0\n" +
                "  AND [expiry_date] IS NOT NULL\n" +
                "  AND [expiry_date] >= @from\n" +
                "  AND [expiry_date] <= @to\n" +
                "  AND ISNULL([qty_balance_final], 0) > 0\n" +
                "ORDER BY [expiry_date], [symbol], [id];";
            command.Parameters.Add("@branch", SqlDbType.Int).Value = branch;
            // Date drops the time of day from both bounds before they are sent as SQL date values.
            command.Parameters.Add("@from", SqlDbType.Date).Value = from.Date;
            command.Parameters.Add("@to", SqlDbType.Date).Value = to.Date;
            command.Parameters.Add("@take", SqlDbType.Int).Value = take;
        }

        /// <summary>
        /// Counts all undeleted rows of the branch, splits them by the sign of the balance, and
        /// sums quantity, quantity times purchase price and quantity times sale price, with NULL
        /// prices treated as 0.
        /// </summary>
        private static void ConfigureValueCommand(SqlCommand command, int branch)
        {
            command.CommandText =
                "SELECT COUNT_BIG(*),\n" +
                "       ISNULL(SUM(CASE WHEN ISNULL([qty_balance_final], 0) > 0 THEN 1 ELSE 0 END), 0),\n" +
                "       ISNULL(SUM(CASE WHEN ISNULL([qty_balance_final], 0) = 0 THEN 1 ELSE 0 END), 0),\n" +
                "       ISNULL(SUM(CASE WHEN ISNULL([qty_balance_final], 0) < 0 THEN 1 ELSE 0 END), 0),\n" +
                "       ISNULL(SUM(ISNULL([qty_balance_final], 0)), 0),\n" +
                "       ISNULL(SUM(ISNULL([qty_balance_final], 0) * ISNULL([purch_price], 0)), 0),\n" +
                "       ISNULL(SUM(ISNULL([qty_balance_final], 0) * ISNULL([sale_price], 0)), 0)\n" +
                "FROM [dbo].[Currencies]\n" +
                "WHERE [branch] = @branch\n" +
                "  AND ISNULL([IS_Deleted], 0) = 0;";
            command.Parameters.Add("@branch", SqlDbType.Int).Value = branch;
        }

        private static IList<LowStockItem> ReadLowStock(SqlDataReader reader)
        {
            var rows = new List<LowStockItem>();
            while (reader.Read())
            {
                var balance = Convert.ToDouble(reader.GetValue(7));
                var limit = Convert.ToDouble(reader.GetValue(8));
                // The shortfall is limit minus balance, floored at zero: limit 10 with balance 4
                // gives 6, balance -3 with limit 5 gives 8, and balance 10 with limit 10 gives 0.
                rows.Add(new LowStockItem(
                    reader.GetInt64(0),
                    reader.GetInt32(1),
                    reader.IsDBNull(2) ? null : reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    reader.IsDBNull(5) ? (long?)null : (long?)reader.GetInt32(5),
                    reader.IsDBNull(6) ? (long?)null : (long?)reader.GetInt32(6),
                    balance,
                    limit,
                    Math.Max(0d, limit - balance),
                    reader.IsDBNull(9) ? (double?)null : Convert.ToDouble(reader.GetValue(9)),
                    reader.IsDBNull(10) ? (double?)null : Convert.ToDouble(reader.GetValue(10))));
            }
            return rows;
        }

        private static IList<NearExpiryItem> ReadNearExpiry(SqlDataReader reader)
        {
            var rows = new List<NearExpiryItem>();
            // Today is taken once from the local clock, so every row in one call is measured
            // against the same date.
            var today = DateTime.Today;
            while (reader.Read())
            {
                // The WHERE clause already excludes NULL expiries, but the null case is still
                // handled. Days left is the expiry date minus today: an expiry ten days ahead at
                // any hour gives 10, and an expiry earlier than today gives a negative number.
                DateTime? expiry = reader.IsDBNull(6) ? (DateTime?)null : reader.GetDateTime(6);
                rows.Add(new NearExpiryItem(
                    reader.GetInt64(0),
                    reader.GetInt32(1),
                    reader.IsDBNull(2) ? null : reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    Convert.ToDouble(reader.GetValue(5)),
                    expiry,
                    expiry.HasValue ? (int?)(expiry.Value.Date - today).Days : null,
                    reader.IsDBNull(7) ? (double?)null : Convert.ToDouble(reader.GetValue(7))));
            }
            return rows;
        }
    }
}
