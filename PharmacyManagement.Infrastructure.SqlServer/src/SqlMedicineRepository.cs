/*
 * Reads and changes the medicine catalogue in SQL Server, and writes an audit row alongside each
 * change. Read methods get a fresh connection from the factory, run one ordered query and turn
 * each row into a MedicineRecord through Map. Create, Update, Delete and the catalogue import each
 * run inside one serializable transaction. Inside it they lock and check name and barcode
 * uniqueness, write the medicine row, write the audit row and commit, handing the acting user to
 * the optional commit gate. Create, Update and Delete also check the commercial mode setting
 * first. Any failure rolls the whole transaction back, so a written medicine row commits only
 * together with its audit row.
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
    /// The synchronous Create, Update and Delete block on their async versions. GetAll,
    /// GetCompanyNames, IsBarcodeAvailable and ImportNewCore issue their own synchronous ADO.NET
    /// calls, though the import's checks block on async helpers.
    /// </summary>
    public sealed class SqlMedicineRepository : IMedicineRepository, IMedicineCatalogImportRepository
    {
        /// <summary>
        /// GetAll and GetAllAsync both use this query. Map reads these columns by name, so adding
        /// or renaming a column here means changing Map too. Ordering by MedName gives callers an
        /// alphabetical list.
        /// </summary>
        private const string DirectorySql = @"SELECT MedName, Barcode, Bprice, Sprice, MedQty, ProdDate, ExpDate, CompName
FROM dbo.MedicineTb1
ORDER BY MedName;";

        /// <summary>
        /// Returns only the name column, in the same order as DirectorySql.
        /// </summary>
        private const string DirectoryNamesSql = @"SELECT MedName
FROM dbo.MedicineTb1
ORDER BY MedName;";

        /// <summary>
        /// DISTINCT collapses repeated company rows. The NULLIF(LTRIM(RTRIM(...))) test drops NULL
        /// names and names made only of spaces, so a name like '   ' never appears as an option.
        /// </summary>
        private const string CompanyOptionsSql = @"SELECT DISTINCT CompName
FROM dbo.CompanyTb1
WHERE NULLIF(LTRIM(RTRIM(CompName)), N'') IS NOT NULL
ORDER BY CompName;";

        /// <summary>
        /// Every method calls this once and disposes the connection it gets. The factory must
        /// therefore return a new connection that is not yet open, because each method opens it
        /// itself.
        /// </summary>
        private readonly Func<SqlConnection> connectionFactory;
        /// <summary>
        /// This gate may be null; the ?.Invoke calls then yield null and commits proceed with no
        /// gate. ImportNewCore holds the returned object in a using block around Commit and
        /// disposes it right after.
        /// </summary>
        private readonly Func<OperationActor, IDisposable> commitGate;

        /// <summary>
        /// Only the connection factory is required. Leaving out the gate is allowed and is stored
        /// as null.
        /// </summary>
        public SqlMedicineRepository(
            Func<SqlConnection> connectionFactory,
            Func<OperationActor, IDisposable> commitGate = null)
        {
            this.connectionFactory = connectionFactory ??
                throw new ArgumentNullException("connectionFactory");
            this.commitGate = commitGate;
        }

        /// <summary>
        /// Reads every row into memory before the connection closes. An empty table gives an empty
        /// list, not null.
        /// </summary>
        public IReadOnlyList<MedicineRecord> GetAll()
        {
            List<MedicineRecord> medicines = new List<MedicineRecord>();

            using (SqlConnection connection = this.connectionFactory())
            using (SqlCommand command = connection.CreateCommand())
            {
                command.CommandText = DirectorySql;
                connection.Open();

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        medicines.Add(Map(reader));
                    }
                }
            }

            return medicines;
        }

        /// <summary>
        /// Blocking counterpart of GetCompanyNamesAsync. Names come back as stored: the query
        /// filters out blank names but does not trim the rest.
        /// </summary>
        public IReadOnlyList<string> GetCompanyNames()
        {
            List<string> companies = new List<string>();

            using (SqlConnection connection = this.connectionFactory())
            using (SqlCommand command = connection.CreateCommand())
            {
                command.CommandText = CompanyOptionsSql;
                connection.Open();

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        companies.Add(Convert.ToString(reader[0]));
                    }
                }
            }

            return companies;
        }

        /// <summary>
        /// The token is passed to open, execute and every read. Cancelling stops the load at the
        /// next await, and the exception replaces the partial list.
        /// </summary>
        public async Task<IReadOnlyList<MedicineRecord>> GetAllAsync(
            CancellationToken cancellationToken)
        {
            List<MedicineRecord> medicines = new List<MedicineRecord>();
            using (SqlConnection connection = this.connectionFactory())
            using (SqlCommand command = connection.CreateCommand())
            {
                command.CommandText = DirectorySql;
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                using (SqlDataReader reader = await command
                    .ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                {
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        medicines.Add(Map(reader));
                    }
                }
            }
            return medicines;
        }

        /// <summary>
        /// Names come back in the same alphabetical order as the full directory query.
        /// </summary>
        public async Task<IReadOnlyList<string>> GetNamesAsync(
            CancellationToken cancellationToken)
        {
            List<string> names = new List<string>();
            using (SqlConnection connection = this.connectionFactory())
            using (SqlCommand command = connection.CreateCommand())
            {
                command.CommandText = DirectoryNamesSql;
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                using (SqlDataReader reader = await command
                    .ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                {
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        names.Add(Convert.ToString(reader[0]));
                    }
                }
            }
            return names;
        }

        /// <summary>
        /// The SQL equality filter narrows the rows first. Each mapped row is then compared again,
        /// ordinally and ignoring case, and the first row that passes is returned. With no passing
        /// row the result is null. A request for 'aspirin' can only match an 'Aspirin' row if the
        /// database comparison already let that row through, because rows the WHERE clause excludes
        /// are never read here.
        /// </summary>
        public async Task<MedicineRecord> FindByNameAsync(
            string medicineName,
            CancellationToken cancellationToken)
        {
            const string sql = @"SELECT MedName, Barcode, Bprice, Sprice, MedQty, ProdDate, ExpDate, CompName
FROM dbo.MedicineTb1
WHERE MedName=@MedicineName
ORDER BY MedName;";

            using (SqlConnection connection = this.connectionFactory())
            using (SqlCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                // The length of 200 matches every other MedName parameter in this class.
                command.Parameters.Add("@MedicineName", SqlDbType.NVarChar, 200)
                    .Value = medicineName;
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                using (SqlDataReader reader = await command
                    .ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                {
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        MedicineRecord medicine = Map(reader);
                        if (string.Equals(medicine.MedName, medicineName,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            return medicine;
                        }
                    }
                }
            }
            return null;
        }

        public async Task<IReadOnlyList<string>> GetCompanyNamesAsync(
            CancellationToken cancellationToken)
        {
            List<string> companies = new List<string>();
            using (SqlConnection connection = this.connectionFactory())
            using (SqlCommand command = connection.CreateCommand())
            {
                command.CommandText = CompanyOptionsSql;
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                using (SqlDataReader reader = await command
                    .ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                {
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        companies.Add(Convert.ToString(reader[0]));
                    }
                }
            }
            return companies;
        }

        /// <summary>
        /// A null or blank barcode counts as available without a query. AddBarcode would store it
        /// as NULL, and NULL never equals another row's barcode in the WHERE clause.
        /// </summary>
        public bool IsBarcodeAvailable(string barcode, string excludedMedicineName)
        {
            if (string.IsNullOrWhiteSpace(barcode))
            {
                return true;
            }

            using (SqlConnection connection = this.connectionFactory())
            using (SqlCommand command = connection.CreateCommand())
            {
                // This read runs outside a transaction and takes no locks, so the answer can
                // change before a later write. CreateAsync and UpdateAsync repeat the check under
                // locks inside their own transaction.
                command.CommandText = @"SELECT COUNT(1)
FROM dbo.MedicineTb1
WHERE Barcode=@Barcode AND MedName<>@ExcludedMedicineName;";
                AddBarcode(command, barcode);
                // A null or blank excluded name becomes an empty string, so the <> test always has
                // a value. Trimming lets ' Aspirin ' exclude the 'Aspirin' row. For example, if
                // barcode '123' is held only by 'Aspirin', excluding 'Aspirin' gives a count of 0
                // and the result is true; excluding nothing gives a count of 1 and the result is
                // false.
                command.Parameters.Add("@ExcludedMedicineName", SqlDbType.NVarChar, 200)
                    .Value = string.IsNullOrWhiteSpace(excludedMedicineName)
                        ? string.Empty
                        : excludedMedicineName.Trim();
                connection.Open();
                // The result is true only when no other row holds this barcode.
                return Convert.ToInt32(command.ExecuteScalar()) == 0;
            }
        }

        public async Task<bool> IsBarcodeAvailableAsync(
            string barcode,
            string excludedMedicineName,
            CancellationToken cancellationToken)
        {
            const string sql = @"SELECT COUNT(1)
FROM dbo.MedicineTb1
WHERE Barcode=@Barcode AND MedName<>@ExcludedMedicineName;";

            // The token is checked first, so an already cancelled call throws even when the
            // barcode is blank and no query would run.
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(barcode)) return true;
            using (SqlConnection connection = this.connectionFactory())
            using (SqlCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                AddBarcode(command, barcode);
                command.Parameters.Add("@ExcludedMedicineName", SqlDbType.NVarChar, 200)
                    .Value = string.IsNullOrWhiteSpace(excludedMedicineName)
                        ? string.Empty
                        : excludedMedicineName.Trim();
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                return Convert.ToInt32(await command
                    .ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) == 0;
            }
        }

        /// <summary>
        /// GetAwaiter().GetResult() blocks the caller and rethrows the task's exception as is, not
        /// wrapped in a new AggregateException.
        /// </summary>
        public void Create(MedicineRecord medicine, OperationActor actor)
        {
            this.CreateAsync(medicine, actor).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Inserts one medicine with its audit row, or throws and leaves nothing behind. A
        /// duplicate name, a barcode held by another medicine, or FullCommercial mode each throw
        /// InvalidOperationException before the insert runs.
        /// </summary>
        public async Task CreateAsync(MedicineRecord medicine, OperationActor actor)
        {
            const string insertSql = @"INSERT INTO dbo.MedicineTb1
(MedName, Barcode, Bprice, Sprice, MedQty, ProdDate, ExpDate, CompName)
VALUES (@MedName, @Barcode, @BuyingPrice, @SellingPrice, @Quantity, @ProductionDate, @ExpiryDate, @CompanyName);";

            using (SqlConnection connection = this.connectionFactory())
            {
                // None of the write methods take a CancellationToken, so this open and the later
                // commands cannot be cancelled by the caller.
                await connection.OpenAsync().ConfigureAwait(false);
                // Serializable isolation plus the UPDLOCK, HOLDLOCK hints in the checks keep every
                // checked range locked until commit or rollback. Two concurrent creates of the
                // same name therefore cannot both pass the name check.
                using (SqlTransaction transaction = await SqlTransactionBoundaryDispatcher
                    .BeginAsync(connection, IsolationLevel.Serializable).ConfigureAwait(false))
                {
                try
                {
                    // The mode check comes first, so in FullCommercial mode the create fails
                    // before any medicine rows are locked or written.
                    await EnsureLegacyAggregateMutationAllowedAsync(connection, transaction)
                        .ConfigureAwait(false);
                    await EnsureNameAvailableAsync(
                        connection, transaction, medicine.MedName).ConfigureAwait(false);
                    // Passing the new name as the excluded name means only other medicines'
                    // barcodes count. A blank barcode skips this check and is stored as NULL.
                    await EnsureBarcodeAvailableAsync(
                        connection, transaction, medicine.Barcode, medicine.MedName)
                        .ConfigureAwait(false);

                    // A command on a connection with a pending local transaction must be given
                    // that transaction, or ADO.NET refuses to execute it.
                    using (SqlCommand command = new SqlCommand(insertSql, connection, transaction))
                    {
                        Bind(command, medicine);
                        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }

                    // The audit row is written in the same transaction, so a failure here also
                    // undoes the insert. Its details combine the medicine name, quantity and
                    // company, and the actor must be non-null because its fields are read here.
                    await InsertAuditAsync(
                        connection,
                        transaction,
                        actor,
                        "MedicineCreated",
                        "تمت إضافة دواء: " + medicine.MedName + "، الكمية: " +
                        medicine.Quantity + "، الشركة: " + medicine.CompanyName + ".")
                        .ConfigureAwait(false);
                    // The commit gate goes to the dispatcher as a callback that receives the
                    // acting user, together with the transaction to commit.
                    await SqlTransactionBoundaryDispatcher.CommitAsync(
                        transaction, () => this.commitGate?.Invoke(actor))
                        .ConfigureAwait(false);
                }
                catch (Exception operationFailure)
                {
                    try
                    {
                        await SqlTransactionBoundaryDispatcher.RollbackAsync(transaction)
                            .ConfigureAwait(false);
                    }
                    catch (Exception rollbackFailure)
                    {
                        // If the rollback itself fails, both errors are wrapped in one
                        // AggregateException so the original failure is not lost.
                        throw new AggregateException(
                            "SQL operation failed and rollback could not be confirmed.",
                            operationFailure,
                            rollbackFailure);
                    }
                    // A bare throw rethrows the original exception with its stack trace once the
                    // rollback has succeeded.
                    throw;
                }
                }
            }
        }

        public MedicineCatalogImportResult ImportNew(
            IReadOnlyList<MedicineRecord> medicines,
            OperationActor actor)
        {
            return this.ImportNewCore(medicines, actor, false);
        }

        /// <summary>
        /// Runs the same import but always rolls it back at the end, returning the counts it would
        /// have produced. It is allowed only on a database whose name ends with '_qa'.
        /// </summary>
        public MedicineCatalogImportResult VerifyQaImportRollback(
            IReadOnlyList<MedicineRecord> medicines,
            OperationActor actor)
        {
            return this.ImportNewCore(medicines, actor, true);
        }

        /// <summary>
        /// The whole batch is all or nothing. Each item is checked for zero quantity and a known
        /// company, skipped if its name already exists, otherwise barcode-checked, inserted and
        /// audited. For example, items A, B, A with zero quantities and known companies on an empty
        /// table give Created 2 and SkippedExisting 1. An item with quantity 5 anywhere in the list
        /// aborts everything.
        /// </summary>
        private MedicineCatalogImportResult ImportNewCore(
            IReadOnlyList<MedicineRecord> medicines,
            OperationActor actor,
            bool rollBackForQa)
        {
            // A null or empty list is rejected before any connection is opened.
            if (medicines == null || medicines.Count == 0)
                throw new ArgumentException("لا توجد أصناف للاستيراد.", "medicines");
            const string insertSql = @"INSERT INTO dbo.MedicineTb1
(MedName, Barcode, Bprice, Sprice, MedQty, ProdDate, ExpDate, CompName)
VALUES (@MedName, @Barcode, @BuyingPrice, @SellingPrice, @Quantity, @ProductionDate, @ExpiryDate, @CompanyName);";

            using (SqlConnection connection = this.connectionFactory())
            {
                connection.Open();
                // Database is only meaningful once the connection is open, so this check follows
                // Open. The match is ordinal and ignores case, so 'Pharmacy_QA' passes and
                // 'Pharmacy_qa2' fails.
                if (rollBackForQa && !connection.Database.EndsWith("_qa", StringComparison.OrdinalIgnoreCase))
                    throw new System.UnauthorizedAccessException("فحص الاستيراد مع الاستعادة متاح لقاعدة QA فقط.");
                // Unlike CreateAsync, the transaction starts directly on the connection,
                // everything runs synchronously, and the commercial mode setting is not checked.
                using (SqlTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        MedicineCatalogImportResult result = new MedicineCatalogImportResult();
                        foreach (MedicineRecord medicine in medicines)
                        {
                            // This check runs before the existence check, so even an item that
                            // would be skipped aborts the batch if its quantity is not zero.
                            if (medicine.Quantity != 0)
                                throw new InvalidOperationException(
                                    "تعريف الصنف المستورد يجب أن يبدأ برصيد صفر.");
                            // The company must already be registered. The locking lookup keeps
                            // that company row from being changed or removed by others until this
                            // transaction ends.
                            if (!CompanyExists(connection, transaction, medicine.CompanyName))
                                throw new InvalidOperationException(
                                    "الشركة المصنعة غير مسجلة: " + medicine.CompanyName);
                            // An existing name is counted as skipped, not updated. The lookup sees
                            // rows inserted earlier in this same transaction, so a name repeated
                            // within the batch is created once and skipped after that.
                            if (MedicineExists(connection, transaction, medicine.MedName))
                            {
                                result.SkippedExisting++;
                                continue;
                            }

                            // This check also sees this transaction's earlier inserts. Two new
                            // items sharing a barcode in one batch therefore throw and roll back
                            // the whole import.
                            EnsureBarcodeAvailable(
                                connection,
                                transaction,
                                medicine.Barcode,
                                medicine.MedName);
                            using (SqlCommand command = new SqlCommand(
                                insertSql,
                                connection,
                                transaction))
                            {
                                Bind(command, medicine);
                                command.ExecuteNonQuery();
                            }
                            // Each created item gets one audit row; skipped items get none.
                            InsertAudit(
                                connection,
                                transaction,
                                actor,
                                "MedicineCatalogImported",
                                "استيراد تعريف صنف برصيد صفر: " + medicine.MedName + ".");
                            // The counters are final only after the loop completes; an exception
                            // mid-loop discards the result object.
                            result.Created++;
                        }

                        // In QA mode the rollback discards every insert and audit row, yet the
                        // counts are still returned. Otherwise the gate's object, if any, stays
                        // alive across Commit; a null from the gate is allowed by using.
                        if (rollBackForQa) transaction.Rollback();
                        else using (this.commitGate?.Invoke(actor))
                            transaction.Commit();
                        return result;
                    }
                    catch
                    {
                        // Any failure, including one during Commit, undoes everything done so far
                        // before the exception is rethrown.
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Matches on exact equality under the column's collation and holds the lock until the
        /// caller's transaction ends.
        /// </summary>
        private static bool CompanyExists(
            SqlConnection connection,
            SqlTransaction transaction,
            string companyName)
        {
            const string sql = @"SELECT COUNT(1) FROM dbo.CompanyTb1 WITH (UPDLOCK, HOLDLOCK)
WHERE CompName=@CompanyName;";
            using (SqlCommand command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add("@CompanyName", SqlDbType.NVarChar, 200)
                    .Value = companyName;
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// Blocks the caller on UpdateAsync and returns its result.
        /// </summary>
        public bool Update(MedicineRecord medicine, OperationActor actor)
        {
            return this.UpdateAsync(medicine, actor).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns true only when a row named MedName was changed. MedName only identifies the row
        /// and is never rewritten. FullCommercial mode, or taking another medicine's barcode,
        /// throws instead.
        /// </summary>
        public async Task<bool> UpdateAsync(MedicineRecord medicine, OperationActor actor)
        {
            // MedQty is not in the SET list, so an update never changes stock, whatever Quantity
            // the record carries.
            const string updateSql = @"UPDATE dbo.MedicineTb1
SET Barcode=@Barcode, Bprice=@BuyingPrice, Sprice=@SellingPrice,
    ProdDate=@ProductionDate, ExpDate=@ExpiryDate, CompName=@CompanyName
WHERE MedName=@MedName;";

            using (SqlConnection connection = this.connectionFactory())
            {
                await connection.OpenAsync().ConfigureAwait(false);
                using (SqlTransaction transaction = await SqlTransactionBoundaryDispatcher
                    .BeginAsync(connection, IsolationLevel.Serializable).ConfigureAwait(false))
                {
                try
                {
                    await EnsureLegacyAggregateMutationAllowedAsync(connection, transaction)
                        .ConfigureAwait(false);
                    // When the name does not exist, the transaction is committed to end it and
                    // release the check locks. Nothing was written, and the method returns false.
                    if (!await MedicineExistsAsync(
                        connection, transaction, medicine.MedName).ConfigureAwait(false))
                    {
                        await SqlTransactionBoundaryDispatcher.CommitAsync(
                            transaction, () => this.commitGate?.Invoke(actor))
                            .ConfigureAwait(false);
                        return false;
                    }
                    // Excluding the medicine's own name lets it keep its current barcode; taking a
                    // barcode held by another medicine throws.
                    await EnsureBarcodeAvailableAsync(
                        connection, transaction, medicine.Barcode, medicine.MedName)
                        .ConfigureAwait(false);

                    int affected;
                    using (SqlCommand command = new SqlCommand(updateSql, connection, transaction))
                    {
                        Bind(command, medicine);
                        affected = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }

                    // The audit row is written only when a row changed. Its text marks the
                    // quantity as unchanged because this statement leaves MedQty alone.
                    if (affected > 0)
                    {
                        await InsertAuditAsync(
                            connection,
                            transaction,
                            actor,
                            "MedicineUpdated",
                            "تم تعديل دواء: " + medicine.MedName + "، الكمية: [unchanged]، الشركة: " +
                            medicine.CompanyName + ".").ConfigureAwait(false);
                    }

                    await SqlTransactionBoundaryDispatcher.CommitAsync(
                        transaction, () => this.commitGate?.Invoke(actor))
                        .ConfigureAwait(false);
                    return affected > 0;
                }
                catch (Exception operationFailure)
                {
                    try
                    {
                        await SqlTransactionBoundaryDispatcher.RollbackAsync(transaction)
                            .ConfigureAwait(false);
                    }
                    catch (Exception rollbackFailure)
                    {
                        throw new AggregateException(
                            "SQL operation failed and rollback could not be confirmed.",
                            operationFailure,
                            rollbackFailure);
                    }
                    throw;
                }
                }
            }
        }

        public bool Delete(string medicineName, OperationActor actor)
        {
            return this.DeleteAsync(medicineName, actor).GetAwaiter().GetResult();
        }

        /// <summary>
        /// There is no existence check: the delete matches the exact name. It returns false when no
        /// row was removed, and the empty transaction is still committed. The audit row is written
        /// only when a row was deleted.
        /// </summary>
        public async Task<bool> DeleteAsync(string medicineName, OperationActor actor)
        {
            using (SqlConnection connection = this.connectionFactory())
            {
                await connection.OpenAsync().ConfigureAwait(false);
                using (SqlTransaction transaction = await SqlTransactionBoundaryDispatcher
                    .BeginAsync(connection, IsolationLevel.Serializable).ConfigureAwait(false))
                {
                try
                {
                    await EnsureLegacyAggregateMutationAllowedAsync(connection, transaction)
                        .ConfigureAwait(false);
                    int affected;
                    using (SqlCommand command = new SqlCommand(
                        "DELETE FROM dbo.MedicineTb1 WHERE MedName=@MedName;",
                        connection,
                        transaction))
                    {
                        command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200)
                            .Value = medicineName;
                        affected = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }

                    if (affected > 0)
                    {
                        await InsertAuditAsync(
                            connection,
                            transaction,
                            actor,
                            "MedicineDeleted",
                            "تم حذف دواء: " + medicineName + ".").ConfigureAwait(false);
                    }

                    await SqlTransactionBoundaryDispatcher.CommitAsync(
                        transaction, () => this.commitGate?.Invoke(actor))
                        .ConfigureAwait(false);
                    return affected > 0;
                }
                catch (Exception operationFailure)
                {
                    try
                    {
                        await SqlTransactionBoundaryDispatcher.RollbackAsync(transaction)
                            .ConfigureAwait(false);
                    }
                    catch (Exception rollbackFailure)
                    {
                        throw new AggregateException(
                            "SQL operation failed and rollback could not be confirmed.",
                            operationFailure,
                            rollbackFailure);
                    }
                    throw;
                }
                }
            }
        }

        private static void EnsureNameAvailable(
            SqlConnection connection,
            SqlTransaction transaction,
            string medicineName)
        {
            EnsureNameAvailableAsync(connection, transaction, medicineName)
                .GetAwaiter().GetResult();
        }

        /// <summary>
        /// The UPDLOCK, HOLDLOCK hints keep the key range for this name locked until the
        /// transaction ends. No other transaction can insert the same name between this check and
        /// the caller's insert. The method throws when any row already has the name.
        /// </summary>
        private static async Task EnsureNameAvailableAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            string medicineName)
        {
            const string sql = @"SELECT COUNT(1)
FROM dbo.MedicineTb1 WITH (UPDLOCK, HOLDLOCK)
WHERE MedName=@MedName;";

            using (SqlCommand command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200)
                    .Value = medicineName;
                if (Convert.ToInt32(
                    await command.ExecuteScalarAsync().ConfigureAwait(false)) > 0)
                {
                    throw new InvalidOperationException("يوجد دواء بالاسم نفسه.");
                }
            }
        }

        private static bool MedicineExists(
            SqlConnection connection,
            SqlTransaction transaction,
            string medicineName)
        {
            return MedicineExistsAsync(connection, transaction, medicineName)
                .GetAwaiter().GetResult();
        }

        /// <summary>
        /// Runs the same locking query as EnsureNameAvailableAsync but returns the answer instead
        /// of throwing. UpdateAsync and the import use it to decide whether to update, skip or
        /// stop.
        /// </summary>
        private static async Task<bool> MedicineExistsAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            string medicineName)
        {
            const string sql = @"SELECT COUNT(1)
FROM dbo.MedicineTb1 WITH (UPDLOCK, HOLDLOCK)
WHERE MedName=@MedName;";

            using (SqlCommand command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200)
                    .Value = medicineName;
                return Convert.ToInt32(
                    await command.ExecuteScalarAsync().ConfigureAwait(false)) > 0;
            }
        }

        private static void EnsureBarcodeAvailable(
            SqlConnection connection,
            SqlTransaction transaction,
            string barcode,
            string excludedMedicineName)
        {
            EnsureBarcodeAvailableAsync(
                    connection,
                    transaction,
                    barcode,
                    excludedMedicineName)
                .GetAwaiter().GetResult();
        }

        /// <summary>
        /// A blank barcode returns at once: it will be stored as NULL, which never equals another
        /// barcode. The excluded name is compared with &lt;&gt; exactly as passed, without the
        /// trimming IsBarcodeAvailable applies.
        /// </summary>
        private static async Task EnsureBarcodeAvailableAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            string barcode,
            string excludedMedicineName)
        {
            if (string.IsNullOrWhiteSpace(barcode))
            {
                return;
            }

            const string sql = @"SELECT COUNT(1)
FROM dbo.MedicineTb1 WITH (UPDLOCK, HOLDLOCK)
WHERE Barcode=@Barcode AND MedName<>@ExcludedMedicineName;";

            using (SqlCommand command = new SqlCommand(sql, connection, transaction))
            {
                // AddBarcode trims the value, so ' 123 ' is checked as '123', the same form Bind
                // stores.
                AddBarcode(command, barcode);
                command.Parameters.Add("@ExcludedMedicineName", SqlDbType.NVarChar, 200)
                    .Value = excludedMedicineName;
                if (Convert.ToInt32(
                    await command.ExecuteScalarAsync().ConfigureAwait(false)) > 0)
                {
                    throw new InvalidOperationException("الباركود مستخدم لدواء آخر.");
                }
            }
        }

        private static void EnsureLegacyAggregateMutationAllowed(
            SqlConnection connection,
            SqlTransaction transaction)
        {
            EnsureLegacyAggregateMutationAllowedAsync(connection, transaction)
                .GetAwaiter().GetResult();
        }

        /// <summary>
        /// The query yields a BIT. If the settings table does not exist the result is 0 and changes
        /// are allowed. If a Mode row holds FullCommercial the method throws
        /// InvalidOperationException. The lock on the settings rows keeps the mode from changing
        /// until the caller's transaction ends.
        /// </summary>
        private static async Task EnsureLegacyAggregateMutationAllowedAsync(
            SqlConnection connection,
            SqlTransaction transaction)
        {
            const string sql = @"IF OBJECT_ID('dbo.CommercialOperationalSettingsTb', 'U') IS NULL
    SELECT CAST(0 AS BIT)
ELSE
    SELECT CAST(CASE WHEN EXISTS (
        SELECT 1 FROM dbo.CommercialOperationalSettingsTb WITH (UPDLOCK, HOLDLOCK)
        WHERE SettingKey=N'Mode' AND SettingValue=N'FullCommercial') THEN 1 ELSE 0 END AS BIT);";
            using (SqlCommand command = new SqlCommand(sql, connection, transaction))
            {
                // Convert.ToBoolean turns the BIT result into a bool; true means FullCommercial
                // mode is set.
                if (Convert.ToBoolean(await command.ExecuteScalarAsync().ConfigureAwait(false)))
                    throw new InvalidOperationException(
                        "وضع البيع التجاري مطلوب؛ لا يمكن تعديل الرصيد المجمع من شاشة الأدوية. استخدم عملية دفعات موثقة حتى تبقى كمية الصنف متطابقة مع التشغيلات.");
            }
        }

        /// <summary>
        /// The parameter names here are shared by the insert and update statements, so renaming one
        /// means changing both SQL texts. Prices and quantity are sent as Int and dates as
        /// DateTime.
        /// </summary>
        private static void Bind(SqlCommand command, MedicineRecord medicine)
        {
            command.Parameters.Add("@MedName", SqlDbType.NVarChar, 200)
                .Value = medicine.MedName;
            AddBarcode(command, medicine.Barcode);
            command.Parameters.Add("@BuyingPrice", SqlDbType.Int)
                .Value = medicine.BuyingPrice;
            command.Parameters.Add("@SellingPrice", SqlDbType.Int)
                .Value = medicine.SellingPrice;
            command.Parameters.Add("@Quantity", SqlDbType.Int)
                .Value = medicine.Quantity;
            command.Parameters.Add("@ProductionDate", SqlDbType.DateTime)
                .Value = medicine.ProductionDate;
            command.Parameters.Add("@ExpiryDate", SqlDbType.DateTime)
                .Value = medicine.ExpiryDate;
            command.Parameters.Add("@CompanyName", SqlDbType.NVarChar, 200)
                .Value = medicine.CompanyName;
        }

        /// <summary>
        /// A null or blank barcode is sent as DBNull; any other value is trimmed. The size of 100
        /// matches every barcode parameter in this class.
        /// </summary>
        private static void AddBarcode(SqlCommand command, string barcode)
        {
            command.Parameters.Add("@Barcode", SqlDbType.NVarChar, 100).Value =
                string.IsNullOrWhiteSpace(barcode) ? (object)DBNull.Value : barcode.Trim();
        }

        private static void InsertAudit(
            SqlConnection connection,
            SqlTransaction transaction,
            OperationActor actor,
            string action,
            string details)
        {
            InsertAuditAsync(connection, transaction, actor, action, details)
                .GetAwaiter().GetResult();
        }

        /// <summary>
        /// The row joins the caller's transaction, so it commits or rolls back with the data
        /// change. EntityName is always 'Medicine'. The actor must be non-null because its UserName
        /// and UserRole are read.
        /// </summary>
        private static async Task InsertAuditAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            OperationActor actor,
            string action,
            string details)
        {
            const string sql = @"INSERT INTO dbo.AuditLogTb
(UserName, UserRole, ActionName, EntityName, Details)
VALUES (@UserName, @UserRole, @ActionName, N'Medicine', @Details);";

            using (SqlCommand command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add("@UserName", SqlDbType.NVarChar, 200)
                    .Value = actor.UserName;
                command.Parameters.Add("@UserRole", SqlDbType.NVarChar, 50)
                    .Value = actor.UserRole;
                command.Parameters.Add("@ActionName", SqlDbType.NVarChar, 100)
                    .Value = action;
                command.Parameters.Add("@Details", SqlDbType.NVarChar, 1000)
                    .Value = details;
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reads columns by name, so it works with any query that returns these eight columns. NULL
        /// dates become DateTime.MinValue, and NULL text becomes an empty string through
        /// Convert.ToString. A NULL price or quantity makes Convert.ToInt32 throw
        /// InvalidCastException.
        /// </summary>
        private static MedicineRecord Map(SqlDataReader reader)
        {
            return new MedicineRecord
            {
                MedName = Convert.ToString(reader["MedName"]),
                Barcode = Convert.ToString(reader["Barcode"]),
                BuyingPrice = Convert.ToInt32(reader["Bprice"]),
                SellingPrice = Convert.ToInt32(reader["Sprice"]),
                Quantity = Convert.ToInt32(reader["MedQty"]),
                ProductionDate = reader["ProdDate"] == DBNull.Value
                    ? DateTime.MinValue
                    : Convert.ToDateTime(reader["ProdDate"]),
                ExpiryDate = reader["ExpDate"] == DBNull.Value
                    ? DateTime.MinValue
                    : Convert.ToDateTime(reader["ExpDate"]),
                CompanyName = Convert.ToString(reader["CompName"])
            };
        }
    }
}
