/*
 * Reads item rows from dbo.Currencies into SolrorioItemSnapshot objects using parameterized SELECT
 * statements and never writes back. Every public lookup follows the same path: validate and
 * normalize the inputs, get a connection from the injected factory, build the SQL with one of the
 * Configure helpers, open the connection only if it is not already open, then map rows with
 * MapRecord. MapRecord's column ordinals match every item SELECT list in the class. Single-row
 * lookups fetch at most two rows, so a second row is reported as a uniqueness violation rather
 * than one being picked silently. Search and Count share one filter, so a count matches the rows
 * that paging walks through.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    /// <summary>
    /// Physical identity of a source-owned Solrorio item. The source item id is
    /// deliberately not globally unique; replication_code anchors the row to
    /// its tenant/source and cannot be replaced by code or name.
    /// </summary>
    public sealed class SolrorioItemKey
    {
        /// <summary>
        /// Only the replication code is validated: null throws ArgumentNullException, and more than
        /// 200 characters throws ArgumentOutOfRangeException, matching the nvarchar(200) parameter
        /// used when the key is queried. The numeric parts accept any value. MapRecord also goes
        /// through this constructor, so a stored replication code longer than 200 characters makes
        /// the read fail.
        /// </summary>
        public SolrorioItemKey(long serial, long id, int branch, string replicationCode)
        {
            if (replicationCode == null) throw new ArgumentNullException("replicationCode");
            if (replicationCode.Length > 200) throw new ArgumentOutOfRangeException("replicationCode");
            this.Serial = serial;
            this.Id = id;
            this.Branch = branch;
            this.ReplicationCode = replicationCode;
        }

        public long Serial { get; private set; }

        public long Id { get; private set; }

        public int Branch { get; private set; }

        public string ReplicationCode { get; private set; }
    }

    /// <summary>
    /// Raw Solrorio item copy. The repository deliberately performs no translation,
    /// stock reservation or sale writeback.
    /// </summary>
    public sealed class SolrorioItemSnapshot
    {
        /// <summary>
        /// This and the other properties can be set only inside this assembly, and in this class
        /// only MapRecord fills them.
        /// </summary>
        public SolrorioItemKey Key { get; internal set; }

        public string Symbol { get; internal set; }

        public string NameEn { get; internal set; }

        public string Barcode { get; internal set; }

        public int? GroupId { get; internal set; }

        public int? Unit { get; internal set; }

        /// <summary>
        /// Copied as stored from IS_Deleted. Key lookups can return rows where this is true, while
        /// barcode lookups, searches and counts skip those rows.
        /// </summary>
        public bool? IsDeleted { get; internal set; }

        public double? PurchasePrice { get; internal set; }

        public double? SalePrice { get; internal set; }

        public double? Tax { get; internal set; }

        public double? Discount { get; internal set; }

        public double? StockQuantity { get; internal set; }
    }

    /// <summary>
    /// Parameterized, read-only adapter for Solrorio item lookup. It never creates,
    /// updates or reserves items.
    /// </summary>
    public sealed class SolrorioItemReadRepository
    {
        /// <summary>
        /// Called once per query, and each connection it returns is disposed when that query ends.
        /// The factory must therefore hand out a connection that can be disposed after one use, not
        /// a shared one.
        /// </summary>
        private readonly Func<SqlConnection> connectionFactory;

        public SolrorioItemReadRepository(Func<SqlConnection> connectionFactory)
        {
            this.connectionFactory = connectionFactory
                ?? throw new ArgumentNullException("connectionFactory");
        }

        /// <summary>
        /// Returns null when no row matches all four key parts and the snapshot when exactly one
        /// does. It throws InvalidOperationException when the TOP (2) query yields a second row.
        /// </summary>
        public SolrorioItemSnapshot Find(SolrorioItemKey key)
        {
            if (key == null) throw new ArgumentNullException("key");
            using (var connection = connectionFactory())
            {
                // Checked before use so that a faulty factory fails with a clear message instead
                // of a NullReferenceException from CreateCommand.
                if (connection == null) throw new InvalidOperationException("The connection factory returned null.");
                using (var command = connection.CreateCommand())
                {
                    ConfigureCommand(command, key);
                    // A connection the factory has already opened is reused as it is; a closed one
                    // is opened here, after the command is prepared.
                    if (connection.State != System.Data.ConnectionState.Open)
                        connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                            return null;
                        var first = MapRecord(reader);
                        // This second Read can only find a row because the query asks for two;
                        // with TOP (1) a duplicate key would go unnoticed.
                        if (reader.Read())
                            throw new InvalidOperationException("The Solrorio item key is not unique in the target database.");
                        return first;
                    }
                }
            }
        }

        /// <summary>
        /// The barcode is trimmed and validated before any connection is made: null, empty after
        /// trimming, or longer than 50 characters all throw. Deleted rows are excluded and the
        /// query orders by id, but two live matches in the branch still throw.
        /// </summary>
        public SolrorioItemSnapshot FindByBarcode(int branch, string barcode)
        {
            string normalizedBarcode = NormalizeBarcode(barcode);
            using (var connection = connectionFactory())
            {
                if (connection == null) throw new InvalidOperationException("The connection factory returned null.");
                using (var command = connection.CreateCommand())
                {
                    ConfigureBarcodeCommand(command, branch, normalizedBarcode);
                    if (connection.State != System.Data.ConnectionState.Open)
                        connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                            return null;
                        var first = MapRecord(reader);
                        if (reader.Read())
                            throw new InvalidOperationException("The Solrorio barcode is not unique within the branch.");
                        return first;
                    }
                }
            }
        }

        /// <summary>
        /// Async version of FindByBarcode, with the same null, single-row and duplicate outcomes.
        /// Cancellation is checked before the connection is created, passed to every database call,
        /// and checked again after reading, so a late cancellation surfaces as
        /// OperationCanceledException instead of a result.
        /// </summary>
        public async Task<SolrorioItemSnapshot> FindByBarcodeAsync(int branch, string barcode, CancellationToken cancellationToken)
        {
            string normalizedBarcode = NormalizeBarcode(barcode);
            cancellationToken.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            {
                if (connection == null) throw new InvalidOperationException("The connection factory returned null.");
                using (var command = connection.CreateCommand())
                {
                    ConfigureBarcodeCommand(command, branch, normalizedBarcode);
                    if (connection.State != System.Data.ConnectionState.Open)
                        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            // Without this check, a cancellation that arrives after an empty read
                            // would look to the caller like "not found".
                            cancellationToken.ThrowIfCancellationRequested();
                            return null;
                        }
                        var first = MapRecord(reader);
                        if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                            throw new InvalidOperationException("The Solrorio barcode is not unique within the branch.");
                        cancellationToken.ThrowIfCancellationRequested();
                        return first;
                    }
                }
            }
        }

        /// <summary>
        /// Async version of Find: the same null key check, an early cancellation check, then the
        /// same two-row uniqueness test.
        /// </summary>
        public async Task<SolrorioItemSnapshot> FindAsync(SolrorioItemKey key, CancellationToken cancellationToken)
        {
            if (key == null) throw new ArgumentNullException("key");
            cancellationToken.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            {
                if (connection == null) throw new InvalidOperationException("The connection factory returned null.");
                using (var command = connection.CreateCommand())
                {
                    ConfigureCommand(command, key);
                    if (connection.State != System.Data.ConnectionState.Open)
                        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            return null;
                        }
                        var first = MapRecord(reader);
                        if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                            throw new InvalidOperationException("The Solrorio item key is not unique in the target database.");
                        cancellationToken.ThrowIfCancellationRequested();
                        return first;
                    }
                }
            }
        }

        /// <summary>
        /// First-page overload: skip is fixed at 0, so take alone bounds the result, and it must be
        /// between 1 and 200.
        /// </summary>
        public IList<SolrorioItemSnapshot> Search(int branch, string searchText, int? groupId, int? unitId, int take)
        {
            return this.Search(branch, searchText, groupId, unitId, 0, take);
        }

        /// <summary>
        /// Returns one page of non-deleted items in the branch, filtered by optional group and unit
        /// and by a substring match on symbol, name or barcode. Example: skip 40 and take 20 give
        /// the 41st to 60th rows in symbol, id order. An empty or whitespace-only searchText
        /// matches every row that passes the other filters.
        /// </summary>
        public IList<SolrorioItemSnapshot> Search(
            int branch,
            string searchText,
            int? groupId,
            int? unitId,
            int skip,
            int take)
        {
            // Only validates: skip and take are not changed, so once they pass the range checks
            // they reach the SQL exactly as given.
            NormalizePage(skip, take);
            string normalizedSearch = NormalizeSearchText(searchText);
            using (var connection = connectionFactory())
            {
                if (connection == null) throw new InvalidOperationException("The connection factory returned null.");
                using (var command = connection.CreateCommand())
                {
                    ConfigureSearchCommand(command, branch, normalizedSearch, groupId, unitId, skip, take);
                    if (connection.State != System.Data.ConnectionState.Open)
                        connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        return ReadAll(reader);
                    }
                }
            }
        }

        /// <summary>
        /// Async first-page overload; it forwards the call with skip 0.
        /// </summary>
        public Task<IList<SolrorioItemSnapshot>> SearchAsync(
            int branch,
            string searchText,
            int? groupId,
            int? unitId,
            int take,
            CancellationToken cancellationToken)
        {
            return this.SearchAsync(branch, searchText, groupId, unitId, 0, take, cancellationToken);
        }

        /// <summary>
        /// Async version of the paged Search. Arguments are validated before the token is checked,
        /// so bad values throw ArgumentOutOfRangeException even when the token is already
        /// cancelled.
        /// </summary>
        public async Task<IList<SolrorioItemSnapshot>> SearchAsync(
            int branch,
            string searchText,
            int? groupId,
            int? unitId,
            int skip,
            int take,
            CancellationToken cancellationToken)
        {
            NormalizePage(skip, take);
            string normalizedSearch = NormalizeSearchText(searchText);
            cancellationToken.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            {
                if (connection == null) throw new InvalidOperationException("The connection factory returned null.");
                using (var command = connection.CreateCommand())
                {
                    ConfigureSearchCommand(command, branch, normalizedSearch, groupId, unitId, skip, take);
                    if (connection.State != System.Data.ConnectionState.Open)
                        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // ReadAll advances the reader synchronously, so the token is not watched
                        // while rows stream in. It is checked once, after the whole page has been
                        // read.
                        var snapshots = ReadAll(reader);
                        cancellationToken.ThrowIfCancellationRequested();
                        return snapshots;
                    }
                }
            }
        }

        /// <summary>
        /// Counts the rows Search would page through, with no skip or take applied. The SQL
        /// produces COUNT_BIG, and Convert.ToInt32 turns that into an int; it throws
        /// OverflowException above Int32.MaxValue.
        /// </summary>
        public int Count(int branch, string searchText, int? groupId, int? unitId)
        {
            string normalizedSearch = NormalizeSearchText(searchText);
            using (var connection = connectionFactory())
            {
                if (connection == null) throw new InvalidOperationException("The connection factory returned null.");
                using (var command = connection.CreateCommand())
                {
                    ConfigureCountCommand(command, branch, normalizedSearch, groupId, unitId);
                    if (connection.State != System.Data.ConnectionState.Open)
                        connection.Open();
                    return Convert.ToInt32(command.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// Async version of Count; cancellation is checked before connecting and again after the
        /// scalar is read.
        /// </summary>
        public async Task<int> CountAsync(
            int branch,
            string searchText,
            int? groupId,
            int? unitId,
            CancellationToken cancellationToken)
        {
            string normalizedSearch = NormalizeSearchText(searchText);
            cancellationToken.ThrowIfCancellationRequested();
            using (var connection = connectionFactory())
            {
                if (connection == null) throw new InvalidOperationException("The connection factory returned null.");
                using (var command = connection.CreateCommand())
                {
                    ConfigureCountCommand(command, branch, normalizedSearch, groupId, unitId);
                    if (connection.State != System.Data.ConnectionState.Open)
                        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    int count = Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
                    cancellationToken.ThrowIfCancellationRequested();
                    return count;
                }
            }
        }

        /// <summary>
        /// The WHERE clause uses all four key parts because the source id alone is not unique. TOP
        /// (2) is there only so that Find can detect a duplicate. The parameter types mirror the
        /// key: bigint for serial and id, int for branch, and nvarchar(200) for the replication
        /// code.
        /// </summary>
        private static void ConfigureCommand(SqlCommand command, SolrorioItemKey key)
        {
            command.CommandText =
@"SELECT TOP (2) [srl], [id], [branch], [replication_code], [symbol], [nameEN], [barcode],
 [group_id], [unit], [IS_Deleted], [purch_price], [sale_price], [tax], [discount], [qty_balance_final]
FROM [dbo].[Currencies]
WHERE [srl] = @serial AND [id] = @id AND [branch] = @branch AND [replication_code] = @replicationCode;";
            command.Parameters.Add("@serial", System.Data.SqlDbType.BigInt).Value = key.Serial;
            command.Parameters.Add("@id", System.Data.SqlDbType.BigInt).Value = key.Id;
            command.Parameters.Add("@branch", System.Data.SqlDbType.Int).Value = key.Branch;
            command.Parameters.Add("@replicationCode", System.Data.SqlDbType.NVarChar, 200).Value = key.ReplicationCode;
        }

        /// <summary>
        /// The barcode parameter is nvarchar(50), matching the limit NormalizeBarcode enforces.
        /// ISNULL treats a null IS_Deleted as not deleted.
        /// </summary>
        private static void ConfigureBarcodeCommand(SqlCommand command, int branch, string barcode)
        {
            command.CommandText =
@"SELECT TOP (2) [srl], [id], [branch], [replication_code], [symbol], [nameEN], [barcode],
 [group_id], [unit], [IS_Deleted], [purch_price], [sale_price], [tax], [discount], [qty_balance_final]
FROM [dbo].[Currencies]
WHERE [branch] = @branch AND [barcode] = @barcode AND ISNULL([IS_Deleted], 0) = 0
ORDER BY [id];";
            command.Parameters.Add("@branch", System.Data.SqlDbType.Int).Value = branch;
            command.Parameters.Add("@barcode", System.Data.SqlDbType.NVarChar, 50).Value = barcode;
        }

        private static void ConfigureSearchCommand(
            SqlCommand command,
            int branch,
            string searchText,
            int? groupId,
            int? unitId,
            int skip,
            int take)
        {
            command.CommandText =
@"SELECT [srl], [id], [branch], [replication_code], [symbol], [nameEN], [barcode],
 [group_id], [unit], [IS_Deleted], [purch_price], [sale_price], [tax], [discount], [qty_balance_final]
FROM [dbo].[Currencies]
WHERE [branch] = @branch
  AND ISNULL([IS_Deleted], 0) = 0
  AND (@group_id IS NULL OR [group_id] = @group_id)
  AND (@unit IS NULL OR [unit] = @unit)
  AND (@search = N'' OR [symbol] LIKE @pattern ESCAPE '\' OR [nameEN] LIKE @pattern ESCAPE '\' OR [barcode] LIKE @pattern ESCAPE '\')
ORDER BY [symbol], [id]
OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY;";
            command.Parameters.Add("@branch", System.Data.SqlDbType.Int).Value = branch;
            command.Parameters.Add("@take", System.Data.SqlDbType.Int).Value = take;
            command.Parameters.Add("@skip", System.Data.SqlDbType.Int).Value = skip;
            command.Parameters.Add("@group_id", System.Data.SqlDbType.Int).Value = (object)groupId ?? DBNull.Value;
            command.Parameters.Add("@unit", System.Data.SqlDbType.Int).Value = (object)unitId ?? DBNull.Value;
            command.Parameters.Add("@search", System.Data.SqlDbType.NVarChar, 100).Value = searchText;
            // Sized 210 because escaping can double every character of the 100-character maximum,
            // which gives at most 200 characters plus the two wildcards.
            command.Parameters.Add("@pattern", System.Data.SqlDbType.NVarChar, 210).Value = BuildLikePattern(searchText);
        }

        /// <summary>
        /// The WHERE clause here must stay identical to the one in ConfigureSearchCommand;
        /// otherwise Count and Search would disagree about how many rows exist.
        /// </summary>
        private static void ConfigureCountCommand(SqlCommand command, int branch, string searchText, int? groupId, int? unitId)
        {
            command.CommandText =
@"SELECT COUNT_BIG(*)
FROM [dbo].[Currencies]
WHERE [branch] = @branch
  AND ISNULL([IS_Deleted], 0) = 0
  AND (@group_id IS NULL OR [group_id] = @group_id)
  AND (@unit IS NULL OR [unit] = @unit)
  AND (@search = N'' OR [symbol] LIKE @pattern ESCAPE '\' OR [nameEN] LIKE @pattern ESCAPE '\' OR [barcode] LIKE @pattern ESCAPE '\');";
            command.Parameters.Add("@branch", System.Data.SqlDbType.Int).Value = branch;
            command.Parameters.Add("@group_id", System.Data.SqlDbType.Int).Value = (object)groupId ?? DBNull.Value;
            command.Parameters.Add("@unit", System.Data.SqlDbType.Int).Value = (object)unitId ?? DBNull.Value;
            command.Parameters.Add("@search", System.Data.SqlDbType.NVarChar, 100).Value = searchText;
            command.Parameters.Add("@pattern", System.Data.SqlDbType.NVarChar, 210).Value = BuildLikePattern(searchText);
        }

        /// <summary>
        /// Reads until the reader is exhausted; an empty result gives an empty list, never null.
        /// </summary>
        private static IList<SolrorioItemSnapshot> ReadAll(SqlDataReader reader)
        {
            var results = new List<SolrorioItemSnapshot>();
            while (reader.Read()) results.Add(MapRecord(reader));
            return results;
        }

        /// <summary>
        /// Null becomes an empty string, so callers can pass null to mean "no text filter".
        /// Trimming happens before the 100-character check, so "  abc  " is accepted as "abc".
        /// </summary>
        private static string NormalizeSearchText(string searchText)
        {
            string value = (searchText ?? string.Empty).Trim();
            if (value.Length > 100) throw new ArgumentOutOfRangeException("searchText", "Search text must be 100 characters or fewer.");
            return value;
        }

        private static void NormalizePage(int skip, int take)
        {
            if (skip < 0) throw new ArgumentOutOfRangeException("skip", "Page offset cannot be negative.");
            // Take is checked as an inclusive range from 1 to 200; both 0 and 201 throw.
            if (take < 1 || take > 200) throw new ArgumentOutOfRangeException("take", "Page size must be between 1 and 200.");
        }

        /// <summary>
        /// Wraps the term in % wildcards and escapes the four characters LIKE would otherwise treat
        /// as special, using the backslash named in the SQL's ESCAPE '\'. Backslash is replaced
        /// first, so the backslashes added for the other characters are not doubled. Example:
        /// "10%_a" becomes "%10\%\_a%". Empty input returns "%", though the SQL skips the LIKE
        /// tests in that case anyway.
        /// </summary>
        private static string BuildLikePattern(string searchText)
        {
            if (string.IsNullOrEmpty(searchText)) return "%";
            return "%" + searchText.Replace("\\", "\\\\")
                                   .Replace("%", "\\%")
                                   .Replace("_", "\\_")
                                   .Replace("[", "\\[")
                 + "%";
        }


        /// <summary>
        /// Unlike search text, a null barcode throws instead of being treated as empty, and a
        /// barcode that is all whitespace is rejected after trimming.
        /// </summary>
        private static string NormalizeBarcode(string barcode)
        {
            if (barcode == null) throw new ArgumentNullException("barcode");
            string value = barcode.Trim();
            if (value.Length == 0) throw new ArgumentException("Barcode is required.", "barcode");
            if (value.Length > 50) throw new ArgumentOutOfRangeException("barcode", "Barcode must be 50 characters or fewer.");
            return value;
        }

        /// <summary>
        /// Ordinals 0 to 14 follow the column order of the three item SELECT statements, so adding
        /// or reordering a column there needs the same change here. srl, id, branch and
        /// replication_code are read without null checks, so a null in any of them makes the read
        /// throw. Price, tax, discount and quantity are read with GetDouble. Because this takes a
        /// DbDataReader, both the synchronous and the async lookups can share it.
        /// </summary>
        private static SolrorioItemSnapshot MapRecord(DbDataReader reader)
        {
            return new SolrorioItemSnapshot
            {
                Key = new SolrorioItemKey(reader.GetInt64(0), reader.GetInt64(1), reader.GetInt32(2), reader.GetString(3)),
                Symbol = reader.IsDBNull(4) ? null : reader.GetString(4),
                NameEn = reader.IsDBNull(5) ? null : reader.GetString(5),
                Barcode = reader.IsDBNull(6) ? null : reader.GetString(6),
                GroupId = reader.IsDBNull(7) ? null : (int?)reader.GetInt32(7),
                Unit = reader.IsDBNull(8) ? null : (int?)reader.GetInt32(8),
                IsDeleted = reader.IsDBNull(9) ? null : (bool?)reader.GetBoolean(9),
                PurchasePrice = reader.IsDBNull(10) ? null : (double?)reader.GetDouble(10),
                SalePrice = reader.IsDBNull(11) ? null : (double?)reader.GetDouble(11),
                Tax = reader.IsDBNull(12) ? null : (double?)reader.GetDouble(12),
                Discount = reader.IsDBNull(13) ? null : (double?)reader.GetDouble(13),
                StockQuantity = reader.IsDBNull(14) ? null : (double?)reader.GetDouble(14)
            };
        }
    }
}
