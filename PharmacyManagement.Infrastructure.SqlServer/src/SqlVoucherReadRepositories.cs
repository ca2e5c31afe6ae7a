/*
 * Reads accounting vouchers and accounting reports from SQL Server through ADO.NET, with each
 * repository taking a factory whose SqlConnection it opens, uses for one command and disposes. The
 * document repository loads one voucher by id. The history repository loads a filtered,
 * newest-first voucher list and reuses the document repository's row mapping without the currency
 * column. The report repository picks one of several fixed queries by a report key, binds only the
 * parameters that query uses, and returns column names and types plus raw row values. The async
 * methods turn a SqlException raised after cancellation into an OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    public sealed class SqlVoucherDocumentReadRepository : PharmacyManagement.Application.IVoucherDocumentReadRepository
    {
        /// <summary>
        /// Returns ten columns, and the LEFT JOIN keeps a voucher that has no journal entry, in
        /// which case SystemCurrencyCode (ordinal 9) is NULL.
        /// </summary>
        private const string DocumentSql = "SELECT v.VoucherId, v.VoucherDate, v.VoucherType, v.PartyName, v.AccountCode,\nv.Amount, v.Notes, v.JournalEntryId, v.CreatedBy, j.SystemCurrencyCode\nFROM dbo.AccountingVouchersTb v\nLEFT JOIN dbo.JournalEntriesTb j ON j.JournalEntryId = v.JournalEntryId\nWHERE v.VoucherId = @VoucherId;";
        /// <summary>
        /// Every call disposes the connection it gets, so the factory must hand out a new, unopened
        /// connection each time, because opening one that is already open throws.
        /// </summary>
        private readonly Func<SqlConnection> connectionFactory;
        public SqlVoucherDocumentReadRepository(Func<SqlConnection> connectionFactory) { this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory)); }
        /// <summary>
        /// Returns null when no voucher has the id, otherwise one snapshot that includes the
        /// journal entry's system currency code.
        /// </summary>
        public async System.Threading.Tasks.Task<Application.VoucherDocumentSnapshot> LoadAsync(Application.VoucherDocumentReadRequest request, System.Threading.CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var connection = connectionFactory();
                using var command = connection.CreateCommand();
                command.CommandText = DocumentSql; command.CommandTimeout = 15; command.Parameters.Add("@VoucherId", System.Data.SqlDbType.Int).Value = request.VoucherId;
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                // SingleRow fits the query because VoucherId is matched by equality, so only the
                // first row is read.
                using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, cancellationToken).ConfigureAwait(false);
                if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) return null;
                var snapshot = ReadSnapshot(reader, true);
                // Checked again after reading, so a cancellation that arrives after the data came
                // back still ends in OperationCanceledException rather than a result.
                cancellationToken.ThrowIfCancellationRequested();
                return snapshot;
            }
            catch (SqlException error) when (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException("Voucher document read was canceled.", error, cancellationToken);
            }
        }
        /// <summary>
        /// Synchronous twin of LoadAsync with the same query and null-on-missing result, but it
        /// sets no CommandTimeout, so the SqlCommand default applies.
        /// </summary>
        public Application.VoucherDocumentSnapshot Load(Application.VoucherDocumentReadRequest request) { if (request == null) throw new ArgumentNullException(nameof(request)); using var connection = connectionFactory(); using var command = connection.CreateCommand(); command.CommandText = DocumentSql; command.Parameters.Add("@VoucherId", System.Data.SqlDbType.Int).Value = request.VoucherId; connection.Open(); using var reader = command.ExecuteReader(System.Data.CommandBehavior.SingleRow); return reader.Read() ? ReadSnapshot(reader, true) : null; }
        /// <summary>
        /// Entry point for readers whose query stops at ordinal 8, such as the history query. It
        /// passes false so ordinal 9 is never touched.
        /// </summary>
        internal static Application.VoucherDocumentSnapshot ReadSnapshot(SqlDataReader reader) { return ReadSnapshot(reader, false); }
        /// <summary>
        /// Maps ordinals 0 to 9 in the query's column order. The &amp;&amp; short-circuits, so with
        /// includeSystemCurrency false, IsDBNull(9) is never evaluated and a nine-column reader
        /// works. VoucherId, VoucherDate and Amount are read without a null check, while text
        /// columns go through Text and a NULL JournalEntryId becomes a null int?.
        /// </summary>
        private static Application.VoucherDocumentSnapshot ReadSnapshot(SqlDataReader reader, bool includeSystemCurrency) => new(reader.GetInt32(0), reader.GetDateTime(1), Text(reader, 2), Text(reader, 3), Text(reader, 4), reader.GetDecimal(5), Text(reader, 6), reader.IsDBNull(7) ? (int?)null : reader.GetInt32(7), Text(reader, 8), includeSystemCurrency && !reader.IsDBNull(9) ? reader.GetString(9) : null);
        /// <summary>
        /// Turns a NULL text column into an empty string, so the snapshot's string fields are never
        /// null.
        /// </summary>
        private static string Text(SqlDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);
    }

    public sealed class SqlVoucherHistoryReadRepository : PharmacyManagement.Application.IVoucherHistoryReadRepository
    {
        private const string HistorySql = "SELECT VoucherId, VoucherDate, VoucherType, PartyName, AccountCode,\r\nAmount, Notes, JournalEntryId, CreatedBy FROM dbo.AccountingVouchersTb\r\nWHERE VoucherDate >= @From AND (@End IS NULL OR VoucherDate < @End)\r\nAND (@Type = N'' OR VoucherType = @Type) ORDER BY VoucherDate DESC, VoucherId DESC;";
        private readonly Func<SqlConnection> factory;
        public SqlVoucherHistoryReadRepository(Func<SqlConnection> factory) { this.factory = factory ?? throw new ArgumentNullException(nameof(factory)); }
        /// <summary>
        /// Synchronous history read with no CommandTimeout set. Rows are mapped through the
        /// nine-column ReadSnapshot overload, so SystemCurrencyCode is always null, and no match
        /// returns an empty list rather than null.
        /// </summary>
        public IReadOnlyList<Application.VoucherDocumentSnapshot> Load(Application.VoucherHistoryReadRequest request)
        { if (request == null) throw new ArgumentNullException(nameof(request)); var list = new List<Application.VoucherDocumentSnapshot>(); using var c = factory(); using var cmd = c.CreateCommand(); cmd.CommandText = HistorySql; cmd.Parameters.Add("@From", System.Data.SqlDbType.DateTime2).Value = request.From; cmd.Parameters.Add("@End", System.Data.SqlDbType.DateTime2).Value = (object)request.ExclusiveEnd ?? DBNull.Value; cmd.Parameters.Add("@Type", System.Data.SqlDbType.NVarChar, 50).Value = request.Type; c.Open(); using var r = cmd.ExecuteReader(); while (r.Read()) list.Add(SqlVoucherDocumentReadRepository.ReadSnapshot(r)); return list.AsReadOnly(); }
        /// <summary>
        /// Async form of the history read with a 15-second timeout. It applies the same
        /// cancellation handling as the document read, including the recheck after the last row.
        /// </summary>
        public async System.Threading.Tasks.Task<IReadOnlyList<Application.VoucherDocumentSnapshot>> LoadAsync(Application.VoucherHistoryReadRequest request, System.Threading.CancellationToken cancellationToken)
        { if(request==null)throw new ArgumentNullException(nameof(request));cancellationToken.ThrowIfCancellationRequested();var rows=new List<Application.VoucherDocumentSnapshot>();try{using var c=factory();using var cmd=c.CreateCommand();cmd.CommandText=HistorySql;cmd.CommandTimeout=15;cmd.Parameters.Add("@From",System.Data.SqlDbType.DateTime2).Value=request.From;cmd.Parameters.Add("@End",System.Data.SqlDbType.DateTime2).Value=(object)request.ExclusiveEnd??DBNull.Value;cmd.Parameters.Add("@Type",System.Data.SqlDbType.NVarChar,50).Value=request.Type;await c.OpenAsync(cancellationToken).ConfigureAwait(false);using var r=await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);while(await r.ReadAsync(cancellationToken).ConfigureAwait(false))rows.Add(SqlVoucherDocumentReadRepository.ReadSnapshot(r));cancellationToken.ThrowIfCancellationRequested();return rows.AsReadOnly();}catch(SqlException error) when(cancellationToken.IsCancellationRequested){throw new OperationCanceledException("Voucher history read was canceled.",error,cancellationToken);} }
    }

    public sealed class SqlAccountingReportsReadRepository : PharmacyManagement.Application.IAccountingReportsReadRepository
    {
        /// <summary>
        /// The three account codes are trimmed and length-checked once in the constructor and then
        /// bound as NVarChar(20) parameters.
        /// </summary>
        private readonly Func<SqlConnection> connectionFactory; private readonly string inventoryAccount,inputTaxAccount,outputTaxAccount;
        private const string TrialBalanceSql = "\r\nSELECT a.AccountCode AS [رقم الحساب], a.AccountName AS [اسم الحساب],\r\n       ISNULL(SUM(l.Debit), 0) AS [مدين], ISNULL(SUM(l.Credit), 0) AS [دائن],\r\n       ISNULL(SUM(l.Debit - l.Credit), 0) AS [الرصيد]\r\nFROM dbo.AccountsTb a\r\nLEFT JOIN (\r\n    SELECT l.AccountCode, l.Debit, l.Credit\r\n    FROM dbo.JournalEntryLinesTb l\r\n    INNER JOIN dbo.JournalEntriesTb e ON e.JournalEntryId = l.JournalEntryId\r\n    WHERE e.EntryDate < DATEADD(DAY, 1, @ToDate)\r\n) l ON l.AccountCode = a.AccountCode\r\nGROUP BY a.AccountCode, a.AccountName\r\nORDER BY a.AccountCode";
        private const string AccountSystemSql = "\r\nWITH AccountTotals AS\r\n(\r\n    SELECT\r\n        a.AccountCode,\r\n        a.AccountName,\r\n        a.AccountType,\r\n        SUM(CASE WHEN @IncludeOpening = 1 AND e.EntryDate < @FromDate AND ISNULL(e.SourceType, N'') = N'OpeningEntry' THEN l.Debit ELSE 0 END) AS OpeningDebitRaw,\r\n        SUM(CASE WHEN @IncludeOpening = 1 AND e.EntryDate < @FromDate AND ISNULL(e.SourceType, N'') = N'OpeningEntry' THEN l.Credit ELSE 0 END) AS OpeningCreditRaw,\r\n        SUM(CASE WHEN e.EntryDate < @FromDate AND ISNULL(e.SourceType, N'') <> N'OpeningEntry' THEN l.Debit ELSE 0 END) AS PreviousDebitRaw,\r\n        SUM(CASE WHEN e.EntryDate < @FromDate AND ISNULL(e.SourceType, N'') <> N'OpeningEntry' THEN l.Credit ELSE 0 END) AS PreviousCreditRaw,\r\n        SUM(CASE WHEN e.EntryDate >= @FromDate AND e.EntryDate < DATEADD(DAY, 1, @ToDate) THEN l.Debit ELSE 0 END) AS MovementDebit,\r\n        SUM(CASE WHEN e.EntryDate >= @FromDate AND e.EntryDate < DATEADD(DAY, 1, @ToDate) THEN l.Credit ELSE 0 END) AS MovementCredit\r\n    FROM dbo.AccountsTb a\r\n    LEFT JOIN dbo.JournalEntryLinesTb l ON l.AccountCode = a.AccountCode\r\n    LEFT JOIN dbo.JournalEntriesTb e ON e.JournalEntryId = l.JournalEntryId AND e.EntryDate < DATEADD(DAY, 1, @ToDate)\r\n    WHERE (@ExcludeInventory = 0 OR a.AccountCode <> @InventoryAccount)\r\n      AND (@ProfitLossOnly = 0 OR a.AccountType IN (N'Revenue', N'Expense'))\r\n    GROUP BY a.AccountCode, a.AccountName, a.AccountType\r\n),\r\nBalances AS\r\n(\r\n    SELECT *,\r\n        OpeningDebitRaw - OpeningCreditRaw AS OpeningNet,\r\n        PreviousDebitRaw - PreviousCreditRaw AS PreviousNet,\r\n        OpeningDebitRaw - OpeningCreditRaw + PreviousDebitRaw - PreviousCreditRaw + MovementDebit - MovementCredit AS BalanceNet\r\n    FROM AccountTotals\r\n)\r\nSELECT\r\n    AccountCode AS [رقم الحساب],\r\n    AccountName AS [الحساب],\r\n    CASE WHEN OpeningNet > 0 THEN OpeningNet ELSE 0 END AS [الرصيد الافتتاحي مدين],\r\n    CASE WHEN OpeningNet < 0 THEN ABS(OpeningNet) ELSE 0 END AS [الرصيد الافتتاحي دائن],\r\n    CASE WHEN PreviousNet > 0 THEN PreviousNet ELSE 0 END AS [الرصيد السابق مدين],\r\n    CASE WHEN PreviousNet < 0 THEN ABS(PreviousNet) ELSE 0 END AS [الرصيد السابق دائن],\r\n    MovementDebit AS [حركة الحساب مدين],\r\n    MovementCredit AS [حركة الحساب دائن],\r\n    CASE WHEN BalanceNet > 0 THEN BalanceNet ELSE 0 END AS [رصيد الحساب مدين],\r\n    CASE WHEN BalanceNet < 0 THEN ABS(BalanceNet) ELSE 0 END AS [رصيد الحساب دائن]\r\nFROM Balances\r\nWHERE OpeningDebitRaw <> 0 OR OpeningCreditRaw <> 0 OR PreviousDebitRaw <> 0 OR PreviousCreditRaw <> 0 OR MovementDebit <> 0 OR MovementCredit <> 0\r\nORDER BY AccountCode";
        /// <summary>
        /// The net is credit minus debit, the opposite sign of the other reports. The INNER JOINs
        /// mean a tax account with no lines in the range produces no row.
        /// </summary>
        private const string TaxSql = "\r\nSELECT a.AccountName AS [الحساب], SUM(l.Debit) AS [مدين], SUM(l.Credit) AS [دائن],\r\n       SUM(l.Credit - l.Debit) AS [صافي الضريبة]\r\nFROM dbo.JournalEntryLinesTb l\r\nINNER JOIN dbo.AccountsTb a ON a.AccountCode = l.AccountCode\r\nINNER JOIN dbo.JournalEntriesTb e ON e.JournalEntryId = l.JournalEntryId\r\nWHERE l.AccountCode IN (@InputTax, @OutputTax)\r\n  AND e.EntryDate >= @FromDate AND e.EntryDate < DATEADD(DAY, 1, @ToDate)\r\nGROUP BY a.AccountName\r\nORDER BY a.AccountName";
        private const string CostCentersSql = "\r\nSELECT\r\n    ISNULL(c.CostCenterName, N'بدون مركز تكلفة') AS [مركز التكلفة],\r\n    a.AccountCode AS [رقم الحساب],\r\n    a.AccountName AS [الحساب],\r\n    SUM(ISNULL(l.Debit, 0)) AS [مدين],\r\n    SUM(ISNULL(l.Credit, 0)) AS [دائن],\r\n    SUM(ISNULL(l.Debit, 0) - ISNULL(l.Credit, 0)) AS [الصافي],\r\n    COUNT(l.JournalEntryLineId) AS [عدد الحركات]\r\nFROM dbo.JournalEntryLinesTb l\r\nINNER JOIN dbo.JournalEntriesTb e ON e.JournalEntryId = l.JournalEntryId\r\nINNER JOIN dbo.AccountsTb a ON a.AccountCode = l.AccountCode\r\nLEFT JOIN dbo.CostCentersTb c ON c.CostCenterId = l.CostCenterId\r\nWHERE e.EntryDate >= @FromDate\r\n  AND e.EntryDate < DATEADD(DAY, 1, @ToDate)\r\n  AND (@CostCenterId IS NULL OR l.CostCenterId = @CostCenterId)\r\nGROUP BY ISNULL(c.CostCenterName, N'بدون مركز تكلفة'), a.AccountCode, a.AccountName\r\nHAVING SUM(ISNULL(l.Debit, 0)) <> 0 OR SUM(ISNULL(l.Credit, 0)) <> 0\r\nORDER BY ISNULL(c.CostCenterName, N'بدون مركز تكلفة'), a.AccountCode";
        /// <summary>
        /// A NULL SourceType becomes Manual and, like any unlisted type, takes the ELSE label. The
        /// description uses the line text unless it is NULL or empty, then the entry text, then an
        /// empty string. Newest entries come first, with lines in id order inside each entry.
        /// </summary>
        private const string GeneralJournalSql = "\r\nSELECT\r\n    e.JournalEntryId AS [المستند],\r\n    ISNULL(e.SourceId, N'') AS [رقم المرجع],\r\n    a.AccountCode AS [رقم الحساب],\r\n    a.AccountName AS [اسم الحساب],\r\n    CASE ISNULL(e.SourceType, N'Manual')\r\n        WHEN N'PurchaseInvoice' THEN N'مشتريات'\r\n        WHEN N'SalesInvoice' THEN N'مبيعات'\r\n        WHEN N'OpeningEntry' THEN N'قيد افتتاحي'\r\n        WHEN N'Voucher' THEN N'سندات'\r\n        ELSE N'قيد يومي'\r\n    END AS [نوع العملية],\r\n    COALESCE(NULLIF(l.LineDescription, N''), e.Description, N'') AS [البيان],\r\n    l.Debit AS [مدين],\r\n    l.Credit AS [دائن],\r\n    ISNULL(c.CostCenterName, N'') AS [مركز التكلفة]\r\nFROM dbo.JournalEntryLinesTb l\r\nINNER JOIN dbo.JournalEntriesTb e ON e.JournalEntryId = l.JournalEntryId\r\nINNER JOIN dbo.AccountsTb a ON a.AccountCode = l.AccountCode\r\nLEFT JOIN dbo.CostCentersTb c ON c.CostCenterId = l.CostCenterId\r\nWHERE e.EntryDate >= @FromDate\r\n  AND e.EntryDate < DATEADD(DAY, 1, @ToDate)\r\nORDER BY e.JournalEntryId DESC, l.JournalEntryLineId";
        /// <summary>
        /// Throws ArgumentNullException for a missing factory and ArgumentException from
        /// AccountCode for any bad account code, before any query runs.
        /// </summary>
        public SqlAccountingReportsReadRepository(Func<SqlConnection> connectionFactory, string inventoryAccount, string inputTaxAccount, string outputTaxAccount) { this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory)); this.inventoryAccount = AccountCode(inventoryAccount); this.inputTaxAccount = AccountCode(inputTaxAccount); this.outputTaxAccount = AccountCode(outputTaxAccount); }
        /// <summary>
        /// Rejects null, blank, or trimmed values longer than 20 characters, matching the
        /// NVarChar(20) parameter size, and stores the trimmed text.
        /// </summary>
        private static string AccountCode(string value) { if (string.IsNullOrWhiteSpace(value) || value.Trim().Length > 20) throw new ArgumentException("Invalid accounting report account code."); return value.Trim(); }
        private SqlCommand BuildCommand(SqlConnection connection, Application.AccountingReportReadRequest request)
        { var command = connection.CreateCommand(); command.CommandTimeout = 30; switch(request.ReportKey){case "Tax":command.CommandText=TaxSql;break;case "CostCenters":command.CommandText=CostCentersSql;break;case "GeneralJournal":command.CommandText=GeneralJournalSql;break;case "TrialBalance":command.CommandText=TrialBalanceSql;break;case "ProfitLoss":case "BalanceSheet":command.CommandText=AccountSystemSql;break;default:command.Dispose();throw new ArgumentException("Unsupported accounting report."); } command.Parameters.Add("@ToDate",System.Data.SqlDbType.DateTime).Value=request.ToDate;if(request.ReportKey!="TrialBalance")command.Parameters.Add("@FromDate",System.Data.SqlDbType.DateTime).Value=request.FromDate;if(request.ReportKey=="Tax"){command.Parameters.Add("@InputTax",System.Data.SqlDbType.NVarChar,20).Value=inputTaxAccount;command.Parameters.Add("@OutputTax",System.Data.SqlDbType.NVarChar,20).Value=outputTaxAccount;}if(request.ReportKey=="CostCenters")command.Parameters.Add("@CostCenterId",System.Data.SqlDbType.Int).Value=(object)request.CostCenterId??DBNull.Value;if(request.ReportKey=="ProfitLoss"||request.ReportKey=="BalanceSheet"){var by=request.ReportKey=="ProfitLoss";command.Parameters.Add("@IncludeOpening",System.Data.SqlDbType.Bit).Value=request.IncludePreviousBalance;command.Parameters.Add("@ExcludeInventory",System.Data.SqlDbType.Bit).Value=by&&request.ExcludeInventoryValue;command.Parameters.Add("@ProfitLossOnly",System.Data.SqlDbType.Bit).Value=by;command.Parameters.Add("@InventoryAccount",System.Data.SqlDbType.NVarChar,20).Value=inventoryAccount;}return command; }
        /// <summary>
        /// Column names come from the SQL aliases and types from the reader, so the result mirrors
        /// whichever query ran. GetValues leaves DBNull.Value in each NULL cell. A null connection
        /// from the factory raises InvalidOperationException, and the same
        /// cancel-to-OperationCanceledException handling as the voucher reads applies.
        /// </summary>
        public async System.Threading.Tasks.Task<Application.OperationalReportResult> LoadAsync(Application.AccountingReportReadRequest request,System.Threading.CancellationToken cancellationToken){ if(request==null)throw new ArgumentNullException(nameof(request)); cancellationToken.ThrowIfCancellationRequested(); try { using var connection=connectionFactory() ?? throw new InvalidOperationException("Report connection was not supplied."); using var command=BuildCommand(connection,request); await connection.OpenAsync(cancellationToken).ConfigureAwait(false); using var reader=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false); var columns=new List<Application.OperationalReportColumn>(); for(var i=0;i<reader.FieldCount;i++)columns.Add(new Application.OperationalReportColumn(reader.GetName(i),reader.GetFieldType(i))); var rows=new List<object[]>(); while(await reader.ReadAsync(cancellationToken).ConfigureAwait(false)){var values=new object[reader.FieldCount];reader.GetValues(values);rows.Add(values);} cancellationToken.ThrowIfCancellationRequested();return new Application.OperationalReportResult(columns,rows); } catch(SqlException error) when(cancellationToken.IsCancellationRequested){throw new OperationCanceledException("Accounting report read was canceled.",error,cancellationToken);} }
    }
}
