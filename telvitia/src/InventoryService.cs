/*
 * Builds SQL Server report tables for medicine stock, lot stock, movements, movement summaries and
 * turnover, with parameterized queries whose column headers are the Arabic labels that callers
 * read by name. Alerts, integrity checks and stock posting are handed to application and
 * infrastructure services, and their results are converted to DataTables. Public entry points get
 * their connection from Database.CreateConnection. The QA variants first check that the database
 * name ends in _qa and then build an integrated-security connection to the named server and
 * database. Shared helpers normalize search text, require a medicine name and turn date ranges
 * into whole-day parameters, while VerifyQaLotStockRollback exercises the lot snapshot inside a
 * transaction that it always rolls back.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace telvitia
{
    /// <summary>
    /// Holds no fields, so calls share no state. Each method either creates and disposes its own
    /// connection or works on a connection, and possibly a transaction, that the caller owns.
    /// </summary>
    internal static class InventoryService
    {
        /// <summary>
        /// Manual stock operations are allowed only when the full commercial mode has not been
        /// requested on this database.
        /// </summary>
        internal static bool IsLegacyManualStockOperationAllowed()
        {
            using SqlConnection connection = Database.CreateConnection();
            // The connection is opened here and passed to CommercialSchemaInstaller with no
            // transaction. The result is negated, so the answer is true only when that check
            // reports full commercial mode as not requested.
            connection.Open();
            return !CommercialSchemaInstaller.IsFullCommercialModeRequested(connection, null);
        }

        /// <summary>
        /// Returns every medicine sorted by name, with a display text made of the name and company
        /// joined by " - " and the current quantity.
        /// </summary>
        public static DataTable GetMedicineLookup()
        {
            using SqlConnection connection = Database.CreateConnection();
            using SqlCommand command = connection.CreateCommand();
            command.CommandText = @"
SELECT MedName,
       MedName + N' - ' + CompName AS DisplayName,
       MedQty
FROM dbo.MedicineTb1
ORDER BY MedName;";
            using SqlDataAdapter adapter = new(command);
            DataTable table = new();
            // Fill opens the closed connection itself and closes it again afterwards, so no
            // explicit Open is needed. The using declarations dispose the adapter, command and
            // connection when the method returns.
            adapter.Fill(table);
            return table;
        }

        /// <summary>
        /// The connection from Database.CreateConnection is handed over still closed and is
        /// disposed when this returns; the private overload runs the query on it.
        /// </summary>
        public static DataTable GetStockSnapshot(string searchText, bool includeZeroQuantity)
        {
            using SqlConnection connection = Database.CreateConnection();
            return GetStockSnapshot(connection, searchText, includeZeroQuantity);
        }

        /// <summary>
        /// Runs the same per-medicine stock query, but against a server and database named by the
        /// caller and with integrated security instead of the application's configured connection.
        /// </summary>
        internal static DataTable GetStockSnapshotQaReadOnly(
            string serverName,
            string databaseName,
            string searchText,
            bool includeZeroQuantity)
        {
            // Read-only QA entry points refuse any database whose trimmed name does not end in
            // "_qa" (case-insensitive), so a test run cannot reach a live database through them.
            if (string.IsNullOrWhiteSpace(databaseName) ||
                !databaseName.Trim().EndsWith("_qa", StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("فحص كشف الجرد مسموح فقط لقاعدة QA.");
            }

            using SqlConnection connection = new(
                Database.BuildSettingsConnectionString(serverName, databaseName, integratedSecurity: true));
            return GetStockSnapshot(connection, searchText, includeZeroQuantity);
        }

        /// <summary>
        /// Shared by the public and QA entry points. It never opens the connection and leaves that
        /// to the adapter's Fill, returning one row per medicine that passes the filters.
        /// </summary>
        private static DataTable GetStockSnapshot(
            SqlConnection connection,
            string searchText,
            bool includeZeroQuantity)
        {
            using SqlCommand command = connection.CreateCommand();
            // The status CASE takes the first match, so zero stock hides expiry and expiry hides
            // low stock. For example, an expired item with 5 units shows as expired, not low. The
            // near-expiry window is 30 days and low stock means 10 or fewer units.
            command.CommandText = @"
SELECT MedName AS [الصنف],
       ISNULL(NULLIF(Barcode, N''), N'-') AS [الباركود],
       CompName AS [الشركة],
       N'الرصيد الرئيسي' AS [الوحدة],
       MedQty AS [الكمية الحالية],
       Bprice AS [سعر التكلفة],
       Sprice AS [سعر البيع التقديري],
       CAST(CAST(MedQty AS DECIMAL(18, 2)) * Bprice AS DECIMAL(18, 2)) AS [قيمة التكلفة],
       CAST(CAST(MedQty AS DECIMAL(18, 2)) * Sprice AS DECIMAL(18, 2)) AS [قيمة البيع],
       ProdDate AS [تاريخ الإنتاج],
       ExpDate AS [تاريخ الانتهاء],
       CASE
           WHEN MedQty <= 0 THEN N'نفد الرصيد'
           WHEN ExpDate < CAST(GETDATE() AS DATE) THEN N'منتهي'
           WHEN ExpDate <= DATEADD(DAY, 30, CAST(GETDATE() AS DATE)) THEN N'قريب الانتهاء'
           WHEN MedQty <= 10 THEN N'مخزون منخفض'
           ELSE N'طبيعي'
       END AS [الحالة]
FROM dbo.MedicineTb1
WHERE (@IncludeZero = 1 OR MedQty > 0)
  AND (
      @Search = N''
      OR MedName LIKE N'%' + @Search + N'%'
      OR ISNULL(Barcode, N'') LIKE N'%' + @Search + N'%'
      OR CompName LIKE N'%' + @Search + N'%'
  )
ORDER BY MedName;";
            // An empty search string matches every row, because the WHERE clause checks @Search =
            // N'' before any LIKE test.
            command.Parameters.Add("@Search", SqlDbType.NVarChar, 200).Value = NormalizeSearch(searchText);
            // With @IncludeZero off, only rows with MedQty above 0 pass, so zero and negative
            // balances drop out and the out-of-stock status cannot appear; with it on, the
            // quantity test is skipped for every row.
            command.Parameters.Add("@IncludeZero", SqlDbType.Bit).Value = includeZeroQuantity;

            using SqlDataAdapter adapter = new(command);
            DataTable table = new();
            // The value columns are computed on the server: the quantity is cast to DECIMAL(18, 2)
            // before it is multiplied by the price, and the product is cast again. For example, 4
            // units at a cost of 2.50 give a cost value of 10.00.
            adapter.Fill(table);
            return table;
        }

        /// <summary>
        /// Public lot snapshot on the application's connection, with no transaction.
        /// </summary>
        public static DataTable GetLotStockSnapshot(string searchText, bool includeZeroQuantity)
        {
            using SqlConnection connection = Database.CreateConnection();
            return GetLotStockSnapshot(connection, searchText, includeZeroQuantity, null);
        }

        /// <summary>
        /// QA lot snapshot: the same _qa name guard as the other QA entry points with its own
        /// message, then the lot query on an integrated-security connection without a transaction.
        /// </summary>
        internal static DataTable GetLotStockSnapshotQaReadOnly(
            string serverName,
            string databaseName,
            string searchText,
            bool includeZeroQuantity)
        {
            if (string.IsNullOrWhiteSpace(databaseName) ||
                !databaseName.Trim().EndsWith("_qa", StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("فحص جرد التشغيلات مسموح فقط لقاعدة QA.");
            }

            using SqlConnection connection = new(
                Database.BuildSettingsConnectionString(serverName, databaseName, integratedSecurity: true));
            return GetLotStockSnapshot(connection, searchText, includeZeroQuantity, null);
        }

        /// <summary>
        /// Checks that the lot table exists, builds the base query, lets SqlUnitLotValuation
        /// rewrite it and fills a table. The optional transaction is attached to every command
        /// here, so the QA check can read its own uncommitted rows.
        /// </summary>
        private static DataTable GetLotStockSnapshot(
            SqlConnection connection,
            string searchText,
            bool includeZeroQuantity,
            SqlTransaction? transaction = null)
        {
            // The QA rollback check passes in a connection that is already open and has an active
            // transaction; opening it again would throw, so the connection is opened only when
            // closed.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            // The lot report needs dbo.InventoryLotsTb; without this check a database lacking the
            // lot schema would fail in the middle of the query with a raw SQL error instead of
            // this message. It runs on the caller's transaction so that it can see uncommitted
            // schema state.
            using (SqlCommand requiredCommand = new(
                "SELECT OBJECT_ID(N'dbo.InventoryLotsTb', N'U')",
                connection,
                transaction))
            {
                // OBJECT_ID yields NULL for a missing table, and ExecuteScalar returns that as
                // DBNull.Value, so DBNull.Value is the only result that raises the schema error.
                if (requiredCommand.ExecuteScalar() == DBNull.Value)
                {
                    throw new InvalidOperationException("كشف التشغيلات يتطلب مخطط الدفعات التجاري.");
                }
            }

            using SqlCommand command = connection.CreateCommand();
            // SqlClient refuses to run a command on a connection with a pending local transaction
            // unless the command is enlisted in it, so the main query takes the same transaction
            // as the probes.
            command.Transaction = transaction;
            command.CommandTimeout = 30;
            // The dispensable quantity counts only lots that are not recalled, have stock left and
            // have not yet expired (expiry today still counts). In every other case it is 0, so
            // this column, not the remaining quantity, is what can be issued.
            command.CommandText = @"
SELECT l.MedName AS [الصنف], m.Barcode AS [الباركود], m.CompName AS [الشركة],
       l.BatchNumber AS [رقم التشغيلة], l.Gtin AS [GTIN], l.SupplierName AS [المورد],
       l.QuantityReceived AS [الكمية المستلمة], l.QuantityRemaining AS [الكمية الحالية],
       CASE WHEN l.IsRecalled = 0 AND l.QuantityRemaining > 0
                 AND l.ExpiryDate >= CAST(GETDATE() AS DATE)
            THEN l.QuantityRemaining ELSE CAST(0 AS DECIMAL(18,3)) END AS [الكمية القابلة للصرف],
       l.UnitCost AS [تكلفة الوحدة], m.Sprice AS [سعر البيع التقديري],
       CAST(l.QuantityRemaining * l.UnitCost AS DECIMAL(18,2)) AS [قيمة التكلفة],
       CAST(l.QuantityRemaining * m.Sprice AS DECIMAL(18,2)) AS [قيمة البيع],
       l.ProductionDate AS [تاريخ الإنتاج], l.ExpiryDate AS [تاريخ الانتهاء],
       CASE
           WHEN l.IsRecalled = 1 THEN N'مسحوبة'
           WHEN l.QuantityRemaining <= 0 THEN N'نفدت'
           WHEN l.ExpiryDate < CAST(GETDATE() AS DATE) THEN N'منتهية'
           WHEN l.ExpiryDate <= DATEADD(DAY, 30, CAST(GETDATE() AS DATE)) THEN N'قريبة الانتهاء'
           ELSE N'متاحة'
       END AS [حالة التشغيلة],
       l.LotId AS [معرف التشغيلة]
FROM dbo.InventoryLotsTb l
INNER JOIN dbo.MedicineTb1 m ON m.MedName = l.MedName
WHERE (@IncludeZero = 1 OR l.QuantityRemaining > 0)
  AND (@Search = N'' OR l.MedName LIKE N'%' + @Search + N'%'
       OR ISNULL(m.Barcode, N'') LIKE N'%' + @Search + N'%'
       OR m.CompName LIKE N'%' + @Search + N'%'
       OR l.BatchNumber LIKE N'%' + @Search + N'%'
       OR ISNULL(l.Gtin, N'') LIKE N'%' + @Search + N'%'
       OR ISNULL(l.SupplierName, N'') LIKE N'%' + @Search + N'%')
ORDER BY l.MedName, l.ExpiryDate, l.BatchNumber, l.LotId;";
            // The existence probe returns 0 or 1 rather than NULL and runs on the same connection
            // and transaction as the other commands.
            using (SqlCommand unitCommand = new(
                "SELECT CASE WHEN OBJECT_ID(N'dbo.UnitLotCostTb',N'U') IS NULL THEN 0 ELSE 1 END",
                connection,
                transaction))
            {
                // The base query is handed to SqlUnitLotValuation.Build together with a flag
                // saying whether dbo.UnitLotCostTb exists, and the returned text replaces it. Any
                // column name that callers or the QA check read must therefore also survive that
                // rewrite.
                command.CommandText = PharmacyManagement.Infrastructure.SqlServer
                    .SqlUnitLotValuation
                    .Build(
                        command.CommandText,
                        Convert.ToInt32(unitCommand.ExecuteScalar()) == 1);
            }
            // Parameters are attached after the text rewrite. The search text is placed inside
            // LIKE '%...%', so a % or _ in it acts as a wildcard, and blank text becomes the empty
            // string that matches every lot.
            command.Parameters.Add("@Search", SqlDbType.NVarChar, 200).Value = NormalizeSearch(searchText);
            command.Parameters.Add("@IncludeZero", SqlDbType.Bit).Value = includeZeroQuantity;
            DataTable table = new();
            using SqlDataAdapter adapter = new(command);
            // Fill finds the connection already open and leaves it open. The public caller's using
            // block closes it, and the QA check keeps using it for further commands in the same
            // transaction.
            adapter.Fill(table);
            return table;
        }

        /// <summary>
        /// Inserts a temporary lot on a _qa database, checks how the lot snapshot reports it as
        /// available, recalled, expired and emptied, then rolls back and confirms that the lot is
        /// gone. All changes share one transaction, so nothing is committed whether the checks pass
        /// or throw.
        /// </summary>
        internal static void VerifyQaLotStockRollback(string serverName, string databaseName)
        {
            if (string.IsNullOrWhiteSpace(databaseName) ||
                !databaseName.Trim().EndsWith("_qa", StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("فحص جرد التشغيلات الكتابي مسموح فقط لقاعدة QA.");
            }

            // The same Guid is the lot key and the source of the batch number, so the final count
            // looks up exactly the row that was inserted.
            Guid lotId = Guid.NewGuid();
            // The batch number is "QA-LOT-" plus the first 12 hex digits of the new Guid, so
            // searching by it should match only the lot inserted here; each later snapshot expects
            // exactly one row (or none) for this reason.
            string batch = "QA-LOT-" + lotId.ToString("N", System.Globalization.CultureInfo.InvariantCulture).Substring(0, 12);
            using (SqlConnection validationConnection = new(
                Database.BuildSettingsConnectionString(serverName, databaseName, integratedSecurity: true)))
            {
                validationConnection.Open();
                using SqlTransaction transaction = validationConnection.BeginTransaction(IsolationLevel.Serializable);
                try
                {
                    string medName;
                    // The first medicine by name is used so that the inserted lot satisfies the
                    // inner join to dbo.MedicineTb1 in the lot query. A lot whose name has no
                    // medicine row would not appear in any snapshot.
                    using (SqlCommand medCommand = new(
                        "SELECT TOP (1) MedName FROM dbo.MedicineTb1 ORDER BY MedName",
                        validationConnection,
                        transaction))
                    {
                        // Convert.ToString turns a null result from an empty medicine table into
                        // an empty string, so that case reaches the error below rather than
                        // failing on null.
                        medName = Convert.ToString(medCommand.ExecuteScalar()) ?? string.Empty;
                    }

                    if (string.IsNullOrWhiteSpace(medName))
                    {
                        throw new InvalidOperationException("قاعدة QA لا تحتوي صنفًا لفحص جرد التشغيلات.");
                    }

                    using (SqlCommand insert = new(@"
INSERT dbo.InventoryLotsTb
    (LotId, MedName, BatchNumber, ExpiryDate, UnitCost, QuantityReceived, QuantityRemaining, IsRecalled)
VALUES (@LotId, @MedName, @Batch, @Expiry, @UnitCost, @Received, @Remaining, 0);",
                        validationConnection,
                        transaction))
                    {
                        insert.Parameters.Add("@LotId", SqlDbType.UniqueIdentifier).Value = lotId;
                        insert.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = medName;
                        insert.Parameters.Add("@Batch", SqlDbType.NVarChar, 100).Value = batch;
                        // Expiry 90 days ahead is past the 30-day near-expiry window, so the first
                        // read must report the lot as available. Receiving 30 with 22.500
                        // remaining makes it a partly used lot.
                        insert.Parameters.Add("@Expiry", SqlDbType.Date).Value = DateTime.Today.AddDays(90);
                        insert.Parameters.Add("@UnitCost", SqlDbType.Decimal).Value = 1.50M;
                        insert.Parameters.Add("@Received", SqlDbType.Decimal).Value = 30.000M;
                        insert.Parameters.Add("@Remaining", SqlDbType.Decimal).Value = 22.500M;
                        insert.ExecuteNonQuery();
                    }

                    // Reads back by batch number with zero-quantity rows excluded, inside the same
                    // transaction as the insert.
                    DataTable available = GetLotStockSnapshot(validationConnection, batch, false, transaction);
                    // With 22.500 remaining at a unit cost of 1.50 the cost value is 33.75, so
                    // this check holds only while the snapshot's cost column keeps that number; a
                    // change in the unit-lot valuation or the rounding shows up here first.
                    if (available.Rows.Count != 1 ||
                        Convert.ToDecimal(available.Rows[0]["الكمية الحالية"]) != 22.500M ||
                        Convert.ToDecimal(available.Rows[0]["الكمية القابلة للصرف"]) != 22.500M ||
                        Convert.ToDecimal(available.Rows[0]["قيمة التكلفة"]) != 33.75M ||
                        Convert.ToString(available.Rows[0]["حالة التشغيلة"]) != "متاحة")
                    {
                        throw new InvalidOperationException("جرد التشغيلة المتاحة غيّر الكمية أو التقريب أو الحالة.");
                    }

                    // Each step flips one condition and rereads the lot, following the order of
                    // the status CASE: recalled outranks every other state, then expired (recall
                    // cleared, expiry set to yesterday), then zero remaining, which is checked
                    // with and without the zero filter.
                    using (SqlCommand recall = new(
                        "UPDATE dbo.InventoryLotsTb SET IsRecalled = 1 WHERE LotId = @LotId",
                        validationConnection,
                        transaction))
                    {
                        recall.Parameters.Add("@LotId", SqlDbType.UniqueIdentifier).Value = lotId;
                        recall.ExecuteNonQuery();
                    }
                    // The recall leaves 22.500 remaining, so the row still passes the non-zero
                    // filter. Only the dispensable column, which must fall to 0, and the status
                    // change.
                    DataTable recalled = GetLotStockSnapshot(validationConnection, batch, false, transaction);
                    if (recalled.Rows.Count != 1 ||
                        Convert.ToDecimal(recalled.Rows[0]["الكمية القابلة للصرف"]) != 0 ||
                        Convert.ToString(recalled.Rows[0]["حالة التشغيلة"]) != "مسحوبة")
                    {
                        throw new InvalidOperationException(
                            "تشغيلة مسحوبة ظهرت ككمية قابلة للصرف.");
                    }

                    // Clearing the recall in the same statement means the expired status is the
                    // one under test, since a recall would otherwise outrank it.
                    using (SqlCommand expire = new(@"
UPDATE dbo.InventoryLotsTb SET IsRecalled = 0, ExpiryDate = @Yesterday WHERE LotId = @LotId",
                        validationConnection,
                        transaction))
                    {
                        expire.Parameters.Add("@LotId", SqlDbType.UniqueIdentifier).Value = lotId;
                        expire.Parameters.Add("@Yesterday", SqlDbType.Date).Value = DateTime.Today.AddDays(-1);
                        expire.ExecuteNonQuery();
                    }
                    // Yesterday is before today's date, so the lot counts as expired even though
                    // 22.500 units remain, and the dispensable quantity must again be 0.
                    DataTable expired = GetLotStockSnapshot(validationConnection, batch, false, transaction);
                    if (expired.Rows.Count != 1 ||
                        Convert.ToDecimal(expired.Rows[0]["الكمية القابلة للصرف"]) != 0 ||
                        Convert.ToString(expired.Rows[0]["حالة التشغيلة"]) != "منتهية")
                    {
                        throw new InvalidOperationException(
                            "تشغيلة منتهية ظهرت ككمية قابلة للصرف.");
                    }

                    // The expiry stays at yesterday while the remaining quantity drops to zero.
                    // The status CASE tests zero remaining before expiry, so the expected status
                    // is the out-of-stock one, not expired.
                    using (SqlCommand zero = new(
                        "UPDATE dbo.InventoryLotsTb SET QuantityRemaining = 0 WHERE LotId = @LotId",
                        validationConnection,
                        transaction))
                    {
                        zero.Parameters.Add("@LotId", SqlDbType.UniqueIdentifier).Value = lotId;
                        zero.ExecuteNonQuery();
                    }
                    // A lot with zero remaining must vanish when includeZeroQuantity is false and
                    // appear with the out-of-stock status when it is true; that one lot tests both
                    // the filter and the status.
                    DataTable notShown = GetLotStockSnapshot(validationConnection, batch, false, transaction);
                    DataTable shown = GetLotStockSnapshot(validationConnection, batch, true, transaction);
                    if (notShown.Rows.Count != 0 || shown.Rows.Count != 1 ||
                        Convert.ToString(shown.Rows[0]["حالة التشغيلة"]) != "نفدت")
                    {
                        throw new InvalidOperationException("فلتر التشغيلات الصفرية أو حالتها غير صحيح.");
                    }
                }
                finally
                {
                    // Rollback runs whether the checks pass or throw. When a check throws, its
                    // exception propagates after the rollback and the count below is skipped.
                    transaction.Rollback();
                }

                using SqlCommand count = new(
                    "SELECT COUNT(*) FROM dbo.InventoryLotsTb WHERE LotId = @LotId",
                    validationConnection);
                // The count runs on the same connection after the transaction has ended, so it
                // sees only committed data; any row for this id means the insert outlived the
                // rollback.
                count.Parameters.Add("@LotId", SqlDbType.UniqueIdentifier).Value = lotId;
                if (Convert.ToInt32(count.ExecuteScalar()) != 0)
                {
                    throw new InvalidOperationException("بقيت تشغيلة QA بعد استعادة المعاملة.");
                }
            }
        }

        /// <summary>
        /// Lists one medicine's movements in the date window, newest first, with MovementId
        /// breaking ties between equal timestamps. Each delta is split into incoming and outgoing
        /// columns, so a delta of -5 shows 0 in, 5 out and -5 net.
        /// </summary>
        public static DataTable GetMedicineMovement(string medicineName, DateTime fromDate, DateTime toDate)
        {
            using SqlConnection connection = Database.CreateConnection();
            using SqlCommand command = connection.CreateCommand();
            // The FROM clause has no alias, so the table name itself is passed to
            // SourceLabelExpression as the column qualifier.
            command.CommandText = @"
SELECT CreatedAt AS [التاريخ],
       MedName AS [الصنف],
       " + SourceLabelExpression("InventoryMovementsTb") + @" AS [نوع الحركة],
       SourceId AS [رقم المستند],
       CASE WHEN QuantityDelta > 0 THEN QuantityDelta ELSE 0 END AS [الوارد],
       CASE WHEN QuantityDelta < 0 THEN ABS(QuantityDelta) ELSE 0 END AS [الصادر],
       QuantityDelta AS [صافي الحركة],
       QuantityBefore AS [الرصيد قبل],
       QuantityAfter AS [الرصيد بعد],
       UnitCost AS [تكلفة الوحدة],
       UnitPrice AS [سعر الوحدة],
       CreatedBy AS [المستخدم],
       Notes AS [ملاحظات]
FROM dbo.InventoryMovementsTb
WHERE MedName = @MedName
  AND CreatedAt >= @FromDate
  AND CreatedAt < DATEADD(DAY, 1, @ToDate)
ORDER BY CreatedAt DESC, MovementId DESC;";
            // RequireMedicineName throws on a blank name before the query is run; a valid name is
            // trimmed.
            command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = RequireMedicineName(medicineName);
            // The window covers whole days from the start of fromDate through the end of toDate,
            // and an inverted range is clamped to the single from-day.
            AddDateParameters(command, fromDate, toDate);

            using SqlDataAdapter adapter = new(command);
            DataTable table = new();
            adapter.Fill(table);
            return table;
        }

        /// <summary>
        /// One row per medicine over the window. The ISNULL wrappers turn the NULL sums of
        /// medicines without matching movements into 0, while the last-movement column stays NULL
        /// for them.
        /// </summary>
        public static DataTable GetMovementSummary(DateTime fromDate, DateTime toDate, string? searchText)
        {
            using SqlConnection connection = Database.CreateConnection();
            using SqlCommand command = connection.CreateCommand();
            // The LEFT JOIN carries the date filter in its ON clause, so medicines with no
            // movement in the window still appear, with zero totals and a movement count of 0.
            command.CommandText = @"
SELECT m.MedName AS [الصنف],
       m.CompName AS [الشركة],
       m.MedQty AS [الرصيد الحالي],
       ISNULL(SUM(CASE WHEN mv.QuantityDelta > 0 THEN mv.QuantityDelta ELSE 0 END), 0) AS [إجمالي الوارد],
       ISNULL(SUM(CASE WHEN mv.QuantityDelta < 0 THEN ABS(mv.QuantityDelta) ELSE 0 END), 0) AS [إجمالي الصادر],
       ISNULL(SUM(mv.QuantityDelta), 0) AS [صافي الحركة],
       COUNT(mv.MovementId) AS [عدد الحركات],
       MAX(mv.CreatedAt) AS [آخر حركة]
FROM dbo.MedicineTb1 m
LEFT JOIN dbo.InventoryMovementsTb mv
    ON mv.MedName = m.MedName
   AND mv.CreatedAt >= @FromDate
   AND mv.CreatedAt < DATEADD(DAY, 1, @ToDate)
WHERE (
      @Search = N''
      OR m.MedName LIKE N'%' + @Search + N'%'
      OR m.CompName LIKE N'%' + @Search + N'%'
      OR ISNULL(m.Barcode, N'') LIKE N'%' + @Search + N'%'
)
GROUP BY m.MedName, m.CompName, m.MedQty
ORDER BY m.MedName;";
            // The search here covers name, company and barcode. A null searchText is accepted and
            // becomes the empty string that matches every medicine.
            command.Parameters.Add("@Search", SqlDbType.NVarChar, 200).Value = NormalizeSearch(searchText);
            AddDateParameters(command, fromDate, toDate);

            using SqlDataAdapter adapter = new(command);
            DataTable table = new();
            adapter.Fill(table);
            return table;
        }

        /// <summary>
        /// Calls ApplicationServices.InventoryAlerts and converts its result with
        /// OperationalReportCatalog.ToDataTable, passing the thresholds and the optional medicine
        /// list on unchanged.
        /// </summary>
        public static DataTable GetInventoryAlerts(
            int lowStockThreshold,
            int expiringWithinDays,
            System.Collections.Generic.IEnumerable<string>? affectedMedicines = null)
        {
            return OperationalReportCatalog.ToDataTable(
                ApplicationServices.InventoryAlerts.GetAlerts(
                    lowStockThreshold,
                    expiringWithinDays,
                    affectedMedicines));
        }

        /// <summary>
        /// Builds its own InventoryAlertReadService over a SqlInventoryAlertRepository instead of
        /// using the application-wide service. The repository's connection factory points at the
        /// named _qa database with integrated security, and null is passed for the medicine list.
        /// </summary>
        internal static DataTable GetInventoryAlertsQaReadOnly(
            string serverName,
            string databaseName,
            int lowStockThreshold,
            int expiringWithinDays)
        {
            if (string.IsNullOrWhiteSpace(databaseName) ||
                !databaseName.Trim().EndsWith("_qa", StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("فحص تنبيهات المخزون مسموح فقط لقاعدة QA.");
            }

            return OperationalReportCatalog.ToDataTable(
                new PharmacyManagement.Application.InventoryAlertReadService(
                    new PharmacyManagement.Infrastructure.SqlServer.SqlInventoryAlertRepository(() =>
                        new SqlConnection(Database.BuildSettingsConnectionString(
                            serverName,
                            databaseName,
                            integratedSecurity: true)))).GetAlerts(
                                lowStockThreshold,
                                expiringWithinDays,
                                null));
        }

        /// <summary>
        /// Checks the inputs, totals each medicine's movements in the window in a CTE, left-joins
        /// every medicine to those totals and then classifies each row.
        /// </summary>
        public static DataTable GetTurnoverReport(DateTime fromDate, DateTime toDate, int idleDays)
        {
            // An inverted range is rejected here. The other reports quietly clamp it in
            // AddDateParameters instead.
            if (fromDate.Date > toDate.Date)
            {
                throw new InvalidOperationException("تاريخ البداية يجب ألا يتجاوز تاريخ النهاية.");
            }

            // idleDays must be between 1 and 3650 before it is negated in DATEADD(DAY, -@IdleDays,
            // GETDATE()).
            if (idleDays < 1 || idleDays > 3650)
            {
                throw new InvalidOperationException("أيام الركود يجب أن تكون بين 1 و3650 يومًا.");
            }

            using SqlConnection connection = Database.CreateConnection();
            using SqlCommand command = connection.CreateCommand();
            // The turnover rate is units issued divided by the average of current stock and
            // current stock plus issued units. For example, 20 issued with 30 on hand gives 20 /
            // ((30+20)/2) = 0.80. When stock plus issued is zero or less, the rate is 0.
            command.CommandText = @"
WITH MovementWindow AS
(
    SELECT MedName,
           SUM(CASE WHEN QuantityDelta > 0 THEN QuantityDelta ELSE 0 END) AS ReceivedQty,
           SUM(CASE WHEN QuantityDelta < 0 THEN ABS(QuantityDelta) ELSE 0 END) AS IssuedQty,
           MAX(CASE WHEN QuantityDelta < 0 THEN CreatedAt ELSE NULL END) AS LastIssueAt,
           MAX(CreatedAt) AS LastMovementAt
    FROM dbo.InventoryMovementsTb
    WHERE CreatedAt >= @FromDate
      AND CreatedAt < DATEADD(DAY, 1, @ToDate)
    GROUP BY MedName
)
SELECT m.MedName AS [الصنف],
       m.CompName AS [الشركة],
       m.MedQty AS [الرصيد الحالي],
       ISNULL(w.ReceivedQty, 0) AS [الوارد خلال الفترة],
       ISNULL(w.IssuedQty, 0) AS [الصادر خلال الفترة],
       ISNULL(w.ReceivedQty, 0) - ISNULL(w.IssuedQty, 0) AS [صافي الحركة],
       CAST(
           CASE
               WHEN (m.MedQty + ISNULL(w.IssuedQty, 0)) <= 0 THEN 0
               ELSE ISNULL(w.IssuedQty, 0) * 1.0 / NULLIF((m.MedQty + ISNULL(w.IssuedQty, 0)) / 2.0, 0)
           END AS DECIMAL(18, 2)
       ) AS [معدل الدوران التقريبي],
       w.LastIssueAt AS [آخر صرف],
       w.LastMovementAt AS [آخر حركة],
       CASE
           WHEN m.MedQty > 0 AND (w.LastIssueAt IS NULL OR w.LastIssueAt < DATEADD(DAY, -@IdleDays, GETDATE())) THEN N'راكد'
           WHEN m.MedQty <= 10 THEN N'منخفض'
           WHEN ISNULL(w.IssuedQty, 0) > 0 THEN N'نشط'
           ELSE N'بدون حركة'
       END AS [التصنيف]
FROM dbo.MedicineTb1 m
LEFT JOIN MovementWindow w ON w.MedName = m.MedName
ORDER BY [التصنيف], m.MedName;";
            // The classification takes the first match. A medicine with stock above 0 and no issue
            // in the window, or whose last issue is older than idleDays before now, is idle;
            // otherwise 10 or fewer units is low, any issue in the window is active, and the rest
            // have no movement. LastIssueAt comes only from the window, so earlier issues do not
            // count. Rows sort by the classification text, then by name.
            command.Parameters.Add("@IdleDays", SqlDbType.Int).Value = idleDays;
            AddDateParameters(command, fromDate, toDate);

            using SqlDataAdapter adapter = new(command);
            DataTable table = new();
            adapter.Fill(table);
            return table;
        }

        /// <summary>
        /// Integrity issues from the application service, converted to a DataTable.
        /// </summary>
        public static DataTable GetMovementIntegrityIssues()
        {
            return OperationalReportCatalog.ToDataTable(
                ApplicationServices.InventoryIntegrity.Load());
        }

        /// <summary>
        /// After the _qa guard, reads integrity issues through the repository on a new
        /// integrated-security connection with no transaction.
        /// </summary>
        internal static DataTable GetQaMovementIntegrityIssuesReadOnly(string serverName, string databaseName)
        {
            if (string.IsNullOrWhiteSpace(databaseName) ||
                !databaseName.Trim().EndsWith("_qa", StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException(
                    "فحص سلامة المخزون المباشر مسموح فقط لقاعدة ينتهي اسمها بـ _qa.");
            }

            using SqlConnection connection = new(
                Database.BuildSettingsConnectionString(serverName, databaseName, integratedSecurity: true));
            return GetMovementIntegrityIssues(connection);
        }

        /// <summary>
        /// Overload for callers that hold no transaction; it forwards null.
        /// </summary>
        internal static DataTable GetMovementIntegrityIssues(SqlConnection connection)
        {
            return GetMovementIntegrityIssues(connection, null);
        }

        /// <summary>
        /// Passes the caller's connection and optional transaction to
        /// SqlInventoryIntegrityReadRepository.Load, so a caller inside a transaction can check its
        /// own uncommitted changes.
        /// </summary>
        internal static DataTable GetMovementIntegrityIssues(
            SqlConnection connection,
            SqlTransaction? transaction)
        {
            return OperationalReportCatalog.ToDataTable(
                PharmacyManagement.Infrastructure.SqlServer.SqlInventoryIntegrityReadRepository
                    .Load(connection, transaction));
        }

        /// <summary>
        /// Returns the on-hand quantity of one medicine, matched by its trimmed name.
        /// </summary>
        public static int GetCurrentQuantity(string medicineName)
        {
            using SqlConnection connection = Database.CreateConnection();
            using SqlCommand command = connection.CreateCommand();
            command.CommandText = "SELECT MedQty FROM dbo.MedicineTb1 WHERE MedName = @MedName";
            command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200).Value = RequireMedicineName(medicineName);
            // Unlike the adapter-based reports, ExecuteScalar needs an open connection, so it is
            // opened explicitly here.
            connection.Open();
            object? value = command.ExecuteScalar();
            // ExecuteScalar returns null when no row matches and DBNull.Value when MedQty is NULL.
            if (value == null || value == DBNull.Value)
            {
                throw new InvalidOperationException("الصنف غير موجود في قاعدة البيانات.");
            }

            // MedQty is read as an int; a missing medicine and a NULL quantity both lead to the
            // same "not found" error.
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// Opening stock, adjustments, receipts and issues all go through PostInventory. Opening
        /// stock carries no amount.
        /// </summary>
        public static void ApplyOpeningStock(string medicineName, int openingQuantity, string notes)
        {
            PostInventory(PharmacyManagement.Application.InventoryPostKind.OpeningStock, medicineName, openingQuantity, null, notes);
        }

        /// <summary>
        /// The counted quantity travels as the request's quantity, with no amount.
        /// </summary>
        public static void ApplyAdjustment(string medicineName, int countedQuantity, string notes)
        {
            PostInventory(PharmacyManagement.Application.InventoryPostKind.Adjustment, medicineName, countedQuantity, null, notes);
        }

        /// <summary>
        /// For receipts the amount slot carries the unit cost; for issues the same slot carries the
        /// unit price.
        /// </summary>
        public static void ApplyManualReceipt(string medicineName, int quantity, decimal? unitCost, string notes)
        {
            PostInventory(PharmacyManagement.Application.InventoryPostKind.Receipt, medicineName, quantity, unitCost, notes);
        }

        public static void ApplyManualIssue(string medicineName, int quantity, decimal? unitPrice, string notes)
        {
            PostInventory(PharmacyManagement.Application.InventoryPostKind.Issue, medicineName, quantity, unitPrice, notes);
        }

        /// <summary>
        /// Builds an InventoryPostRequest and an actor, then hands both to
        /// ApplicationServices.InventoryPosting.Post; nothing is written to the database here
        /// directly.
        /// </summary>
        private static void PostInventory(PharmacyManagement.Application.InventoryPostKind kind,
                                          string medicineName, int quantity,
                                          decimal? amount, string notes)
        {
            // Each post gets a fresh "INV-" plus a 32-digit hex Guid as its source id, so two
            // identical requests are never treated as the same document.
            var request = new PharmacyManagement.Application.InventoryPostRequest(
                kind, "INV-" + Guid.NewGuid().ToString("N"), medicineName, quantity, amount, notes);
            // The user and role are read from SessionContext at call time, so a post is attributed
            // to whoever is current at that moment.
            var actor = new PharmacyManagement.Application.OperationActor
            {
                UserName = SessionContext.CurrentUser, UserRole = SessionContext.CurrentRole
            };
            ApplicationServices.InventoryPosting.Post(request, actor);
        }

        /// <summary>
        /// Pass-through for callers that already hold a connection and transaction. Every argument
        /// reaches SqlInventoryPostRepository.ExecuteStockOperation unchanged, and committing or
        /// rolling back stays with the caller.
        /// </summary>
        internal static void ExecuteStockOperation(
            SqlConnection connection,
            SqlTransaction transaction,
            string sourceType,
            string sourceId,
            string medicineName,
            int? finalQuantity,
            int? quantityDelta,
            decimal? unitCost,
            decimal? unitPrice,
            string? notes,
            string defaultNotes,
            string auditAction,
            string? actorName,
            string? actorRole)
        {
            PharmacyManagement.Infrastructure.SqlServer.SqlInventoryPostRepository
                .ExecuteStockOperation(
                    connection, transaction, sourceType, sourceId, medicineName,
                    finalQuantity, quantityDelta, unitCost, unitPrice, notes,
                    defaultNotes, auditAction, actorName, actorRole);
        }

        private static void AddDateParameters(SqlCommand command, DateTime fromDate, DateTime toDate)
        {
            DateTime effectiveFrom = fromDate.Date;
            DateTime effectiveTo = toDate.Date >= effectiveFrom ? toDate.Date : effectiveFrom;
            command.Parameters.Add("@FromDate", SqlDbType.DateTime).Value = effectiveFrom;
            command.Parameters.Add("@ToDate", SqlDbType.DateTime).Value = effectiveTo;
        }

        /// <summary>
        /// Null or blank input becomes the empty string, which every search WHERE clause treats as
        /// match-all; any other text is trimmed at both ends.
        /// </summary>
        private static string NormalizeSearch(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        /// <summary>
        /// Null or blank names throw before any query is executed; other names are trimmed before
        /// they are used as the MedName parameter.
        /// </summary>
        private static string RequireMedicineName(string? medicineName)
        {
            if (string.IsNullOrWhiteSpace(medicineName))
            {
                throw new InvalidOperationException("اختر الصنف أولاً.");
            }

            return medicineName.Trim();
        }

        /// <summary>
        /// Known source types map to Arabic labels, and any other type is shown as its raw value,
        /// so a new type still appears rather than becoming NULL. The alias is inserted into the
        /// SQL text as it is, so it must be a fixed table name or alias.
        /// </summary>
        private static string SourceLabelExpression(string alias)
        {
            // Only the six listed types are relabelled, by exact string comparison. The returned
            // text is inlined into the caller's SELECT and needs the caller's AS alias after it.
            return @"
CASE " + alias + @".SourceType
    WHEN N'SalesInvoice' THEN N'فاتورة بيع'
    WHEN N'PurchaseInvoice' THEN N'فاتورة شراء'
    WHEN N'OpeningStock' THEN N'مخزون أول المدة'
    WHEN N'StockAdjustment' THEN N'تسوية مخزون'
    WHEN N'StockReceipt' THEN N'توريد مخزني'
    WHEN N'StockIssue' THEN N'صرف مخزني'
    ELSE " + alias + @".SourceType
END";
        }
    }
}
