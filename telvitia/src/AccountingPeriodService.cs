/*
 * Manages accounting periods stored in a SQL Server table. It lists the periods for display,
 * creates open periods whose dates may not overlap any existing period, and closes an open period
 * only when a readiness check reports no outstanding items. Each public write captures the session
 * and connection string after a permission check, then does its work in a serializable
 * transaction. The commit runs inside SessionCommitGate.Commit with a predicate that rechecks
 * those captured values. The overloads that take a connection and transaction hold the validation
 * and SQL, so a caller's own transaction can use them.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using PharmacyManagement.Infrastructure.SqlServer;
namespace telvitia
{
    internal static class AccountingPeriodService
    {
        /// <summary>
        /// Returns the newest periods first. The status 'Open' maps to one caption and every other
        /// status maps to the closed caption. A NULL ClosedBy or Notes comes back as an empty
        /// string.
        /// </summary>
        internal static DataTable GetPeriods() { using (var c = Database.CreateConnection()) { using (var cmd = c.CreateCommand()) { cmd.CommandText = "SELECT PeriodId AS [معرف الفترة],StartDate AS [من],EndDate AS [إلى],CASE Status WHEN N'Open' THEN N'مفتوحة' ELSE N'مقفلة' END AS [الحالة],ClosedAtUtc AS [وقت الإقفال],ISNULL(ClosedBy,N'') AS [أقفلها],ISNULL(Notes,N'') AS [ملاحظات] FROM dbo.AccountingPeriodsTb ORDER BY StartDate DESC;"; DataTable t = new DataTable(); new SqlDataAdapter(cmd).Fill(t); return t; } } }
        /// <summary>
        /// The context is captured before the connection opens, so the gate predicate compares
        /// against the state that the permission check saw. The commit happens only inside the
        /// gate. If the gate or the commit throws, the rollback is attempted and any rollback error
        /// is discarded, so the original exception is the one that propagates.
        /// </summary>
        internal static Guid CreateOpen(DateTime startDate, DateTime endDate, string notes) { Func<bool> freshnessPredicate; string connectionString; freshnessPredicate = CaptureWriteContext(out connectionString); using (SqlConnection c = new SqlConnection(connectionString)) { c.Open(); using (SqlTransaction t = c.BeginTransaction(IsolationLevel.Serializable)) { try { Guid id = CreateOpen(c, t, startDate, endDate, notes); using (SessionCommitGate.Commit(freshnessPredicate)) { t.Commit(); } return id; } catch { try { t.Rollback(); } catch { } throw; } } } }
        /// <summary>
        /// Dates are compared and stored without time, so a period may start and end on the same
        /// day. The notes limit is checked after trimming, matching the NVarChar(500) parameter.
        /// Blank notes are stored as NULL. The insert fails with error 51000 when the periods table
        /// does not exist, and with 51001 when the dates overlap an existing open or closed period.
        /// </summary>
        internal static Guid CreateOpen(SqlConnection c, SqlTransaction t, DateTime startDate, DateTime endDate, string notes) { EnsureManager(); if (endDate.Date < startDate.Date) { throw new InvalidOperationException("تاريخ نهاية الفترة يجب ألا يسبق بدايتها."); } if ((notes ?? string.Empty).Trim().Length > 500) { throw new InvalidOperationException("ملاحظات الفترة أطول من الحد المسموح."); } Guid id = Guid.NewGuid(); using (SqlCommand cmd = new SqlCommand("IF OBJECT_ID(N'dbo.AccountingPeriodsTb',N'U') IS NULL THROW 51000,N'ترحيل الفترات المحاسبية غير مثبت.',1;\nIF EXISTS(SELECT 1 FROM dbo.AccountingPeriodsTb WITH(UPDLOCK,HOLDLOCK) WHERE StartDate<=@End AND EndDate>=@Start) THROW 51001,N'تتداخل تواريخ الفترة مع فترة محاسبية قائمة.',1;\nINSERT dbo.AccountingPeriodsTb(PeriodId,StartDate,EndDate,Status,ClosedAtUtc,ClosedBy,Notes) VALUES(@Id,@Start,@End,N'Open',NULL,NULL,@Notes);", c, t)) { cmd.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = id; cmd.Parameters.Add("@Start", SqlDbType.Date).Value = startDate.Date; cmd.Parameters.Add("@End", SqlDbType.Date).Value = endDate.Date; cmd.Parameters.Add("@Notes", SqlDbType.NVarChar, 500).Value = string.IsNullOrWhiteSpace(notes) ? (object)DBNull.Value : notes.Trim(); cmd.ExecuteNonQuery(); } return id; }
        /// <summary>
        /// Uses the same capture, transaction and gate sequence as the creating wrapper. Nothing is
        /// returned because Close either succeeds or throws.
        /// </summary>
        internal static void Close(Guid periodId, string notes) { Func<bool> freshnessPredicate; string connectionString; freshnessPredicate = CaptureWriteContext(out connectionString); using (SqlConnection c = new SqlConnection(connectionString)) { c.Open(); using (SqlTransaction t = c.BeginTransaction(IsolationLevel.Serializable)) { try { Close(c, t, periodId, notes); using (SessionCommitGate.Commit(freshnessPredicate)) { t.Commit(); } } catch { try { t.Rollback(); } catch { } throw; } } } }
        /// <summary>
        /// The revision and connection string are read before EnsureManager and read again after
        /// it, so a session or database switch during the check throws instead of passing. For
        /// example, if revision 7 is captured and a sign-in raises it to 8 before commit, the
        /// returned predicate yields false. The predicate also re-asks permission through
        /// CanExecuteFresh.
        /// </summary>
        internal static Func<bool> CaptureWriteContext(out string connectionString) { long revision = SessionContext.CurrentSessionRevision; string source = Database.ConnectionString; EnsureManager(); if (SessionContext.CurrentSessionRevision != revision || !string.Equals(Database.ConnectionString, source, StringComparison.Ordinal)) throw new UnauthorizedAccessException("تغيرت الجلسة أو قاعدة البيانات قبل إدارة الفترة المحاسبية."); connectionString = source; return () => SessionContext.CurrentSessionRevision == revision && string.Equals(Database.ConnectionString, source, StringComparison.Ordinal) && PermissionService.CanExecuteFresh(AppOperation.ManageAccountingPeriods); }
        /// <summary>
        /// UPDLOCK,HOLDLOCK keeps the period row stable from the read until the update. The
        /// readiness counts are summed across all rows. For example, counts of 2 and 0 total 2,
        /// which blocks the close. Blank trimmed notes become NULL through NULLIF, so the existing
        /// notes are kept. The Status='Open' guard plus the single-row check turns a concurrent
        /// close into an error.
        /// </summary>
        internal static void Close(SqlConnection c, SqlTransaction t, Guid periodId, string notes) { EnsureManager(); if (periodId == Guid.Empty) throw new InvalidOperationException("حدد فترة مفتوحة أولاً."); if ((notes ?? string.Empty).Trim().Length > 500) throw new InvalidOperationException("ملاحظات الإقفال أطول من الحد المسموح."); DateTime start; DateTime end; using (SqlCommand g = new SqlCommand("SELECT StartDate,EndDate,Status FROM dbo.AccountingPeriodsTb WITH(UPDLOCK,HOLDLOCK) WHERE PeriodId=@Id;", c, t)) { g.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = periodId; using (SqlDataReader r = g.ExecuteReader()) { if (!r.Read()) throw new InvalidOperationException("الفترة المحاسبية غير موجودة."); if (!string.Equals(r.GetString(2), "Open", StringComparison.Ordinal)) throw new InvalidOperationException("الفترة مقفلة مسبقاً."); start = r.GetDateTime(0); end = r.GetDateTime(1); } } DataTable readiness = AccountingService.GetPeriodCloseReadiness(c, t, start, end); int warnings = 0; foreach (DataRow row in readiness.Rows) warnings += Convert.ToInt32(row["عدد الملاحظات"]); if (warnings != 0) throw new InvalidOperationException("لا يمكن إقفال الفترة قبل معالجة ملاحظات فحص الجاهزية: " + warnings + "."); using (SqlCommand u = new SqlCommand("UPDATE dbo.AccountingPeriodsTb SET Status=N'Closed',ClosedAtUtc=SYSUTCDATETIME(),ClosedBy=@By,Notes=COALESCE(NULLIF(@Notes,N''),Notes) WHERE PeriodId=@Id AND Status=N'Open';", c, t)) { u.Parameters.Add("@Id", SqlDbType.UniqueIdentifier).Value = periodId; u.Parameters.Add("@By", SqlDbType.NVarChar, 200).Value = SessionContext.CurrentUser; u.Parameters.Add("@Notes", SqlDbType.NVarChar, 500).Value = (notes ?? string.Empty).Trim(); if (u.ExecuteNonQuery() != 1) throw new InvalidOperationException("تعذر إقفال الفترة بسبب تغيير متزامن."); } }
        /// <summary>
        /// The permission check comes first and throws UnauthorizedAccessException. A missing
        /// sign-in or a blank user name throws InvalidOperationException instead.
        /// </summary>
        private static void EnsureManager() { if (!PermissionService.CanExecute(AppOperation.ManageAccountingPeriods)) throw new UnauthorizedAccessException("إدارة الفترات المحاسبية تتطلب صلاحية مستقلة."); if (!SessionContext.IsAuthenticated || string.IsNullOrWhiteSpace(SessionContext.CurrentUser)) throw new InvalidOperationException("يجب تسجيل الدخول لإدارة الفترات المحاسبية."); }
    }
}
