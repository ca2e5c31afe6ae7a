/*
 * Lists return-lot allocations still held in quarantine and records decisions that either release
 * part of that quantity back to stock or dispose of it against a journal entry. The remaining
 * quarantine for an allocation is always its allocated quantity minus the sum of its rows in
 * QuarantineResolutionEventsTb, so each decision is stored as one event row and nothing is
 * overwritten. The outer Resolve opens a serializable transaction, runs the inner Resolve, then
 * commits inside SessionCommitGate.Commit with IsWriteContextCurrent as its check. The inner
 * Resolve validates the request and caller, replays duplicates by RequestId and fingerprint, locks
 * and reads the allocation, moves stock or posts the journal, and inserts the event last.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Data.SqlClient;
using System.Globalization;

namespace telvitia
{
    internal static class QuarantineResolutionService
    {
        /// <summary>
        /// Returns one row per quarantined allocation whose remaining quantity is above zero, with
        /// Arabic display aliases as column names. The LEFT JOIN with ISNULL counts allocations
        /// without events as resolved 0. For example, allocated 10 with events 3 and 2 shows
        /// resolved 5 and remaining 5, while events summing to 10 drop the row through HAVING. Rows
        /// come ordered by lot expiry, then medicine name.
        /// </summary>
        internal static DataTable LoadOpenAllocations()
        {
            using (SqlConnection con=Database.CreateConnection()) using (SqlCommand cmd=con.CreateCommand())
            {
                cmd.CommandText=
                    "SELECT a.ReturnLotAllocationId AS [معرف التخصيص],i.InvoiceNumber AS [الإشعار],sl.MedName AS [الصنف],"
                    +"lot.BatchNumber AS [الدفعة],lot.ExpiryDate AS [الصلاحية],lot.IsRecalled AS [مستدعاة],a.Quantity AS [المحجور],"
                    +"ISNULL(SUM(e.Quantity),0) AS [المعالج],a.Quantity-ISNULL(SUM(e.Quantity),0) AS [المتبقي],"
                    +"a.UnitCost AS [تكلفة الوحدة]\nFROM dbo.CommercialReturnLotAllocationsTb a\n"
                    +"JOIN dbo.CommercialReturnLinesTb rl ON rl.ReturnLineId=a.ReturnLineId "
                    +"JOIN dbo.CommercialReturnHeadersTb h ON h.ReturnId=rl.ReturnId\n"
                    +"JOIN dbo.SalesInvoicesTb i ON i.InvoiceId=h.ReturnInvoiceId "
                    +"JOIN dbo.SalesInvoiceLinesTb sl ON sl.LineId=rl.ReturnInvoiceLineId\n"
                    +"JOIN dbo.InventoryLotsTb lot ON lot.LotId=a.LotId "
                    +"LEFT JOIN dbo.QuarantineResolutionEventsTb e ON e.ReturnLotAllocationId=a.ReturnLotAllocationId\n"
                    +"WHERE a.Disposition=N'Quarantine'\n"
                    +"GROUP BY a.ReturnLotAllocationId,i.InvoiceNumber,sl.MedName,lot.BatchNumber,lot.ExpiryDate,"
                    +"lot.IsRecalled,a.Quantity,a.UnitCost\n"
                    +"HAVING a.Quantity-ISNULL(SUM(e.Quantity),0)>0 ORDER BY lot.ExpiryDate,sl.MedName;";
                con.Open();
                DataTable table=new DataTable();
                using (SqlDataAdapter adapter=new SqlDataAdapter(cmd)) adapter.Fill(table);
                return table;
            }
        }

        internal static QuarantineResolutionResult Resolve(QuarantineResolutionRequest request,DateTime businessDateUtc)
        {
            // The revision and connection string are captured before any work so the commit check
            // can compare them with the session state at commit time.
            long revision=SessionContext.CurrentSessionRevision;
            string source=Database.ConnectionString;
            using (SqlConnection connection=new SqlConnection(source))
            {
                connection.Open();
                // Serializable isolation keeps the locks taken by the UPDLOCK,HOLDLOCK reads until
                // commit or rollback, so the remaining-quantity check in the inner Resolve still
                // holds when the event row is written.
                using (var transaction=connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        QuarantineResolutionResult result=Resolve(connection,transaction,request,businessDateUtc);
                        // The commit runs within the scope returned by SessionCommitGate.Commit,
                        // which is handed IsWriteContextCurrent bound to the captured revision,
                        // connection string and decider.
                        using (SessionCommitGate.Commit(()=>IsWriteContextCurrent(revision,source,request.DecidedBy)))
                            transaction.Commit();
                        return result;
                    }
                    catch
                    {
                        // A failing rollback is swallowed so the exception that caused it is the
                        // one rethrown.
                        try {transaction.Rollback();} catch {}
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// True only when the session revision is unchanged, the session is still authenticated,
        /// the connection string matches exactly, the actor equals the current user ignoring case,
        /// and the permission passes CanExecuteFresh.
        /// </summary>
        internal static bool IsWriteContextCurrent(long revision,string source,string actor)
        {
            return SessionContext.CurrentSessionRevision==revision
                && SessionContext.IsAuthenticated
                && string.Equals(source,Database.ConnectionString,StringComparison.Ordinal)
                && string.Equals(actor,SessionContext.CurrentUser,StringComparison.OrdinalIgnoreCase)
                && PermissionService.CanExecuteFresh(AppOperation.ResolveCommercialReturnQuarantine);
        }

        /// <summary>
        /// Works inside a caller's connection and transaction and never commits or rolls back
        /// itself, so all its writes stand or fall with that transaction.
        /// </summary>
        internal static QuarantineResolutionResult Resolve(SqlConnection connection,SqlTransaction transaction,QuarantineResolutionRequest request,DateTime businessDateUtc)
        {
            Validate(request);
            if (!PermissionService.CanExecute(AppOperation.ResolveCommercialReturnQuarantine))
                throw new UnauthorizedAccessException("لا تملك صلاحية اتخاذ قرار في مخزون الحجر.");
            if (!string.Equals(request.DecidedBy,SessionContext.CurrentUser,StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("يجب أن يطابق منفذ قرار الحجر المستخدم المسجل في الجلسة.");
            CommercialAccountingPeriodPolicy.EnsureBusinessDateOpen(connection,transaction,businessDateUtc);
            // The fingerprint covers allocation, type, quantity, reason and decider, but neither
            // RequestId nor the business date, so a replay on another open date still matches its
            // first submission.
            string fingerprint=Fingerprint(request);
            QuarantineResolutionResult duplicate=FindDuplicate(connection,transaction,request.RequestId,fingerprint);
            if (duplicate!=null)
            {
                /* repeated submit returns the original outcome only after it has
                   passed the same permission, session, actor, fingerprint and
                   period gates as a first submission. */
                return duplicate;
            }
            Source source=LoadSource(connection,transaction,request.ReturnLotAllocationId);
            // Example: quarantined 10 with 7 already resolved accepts a request of 3 (10 is not
            // above 10) and rejects 4 (11 is above 10).
            if (source.Resolved+request.Quantity>source.Quarantined) throw new InvalidOperationException("كمية قرار الحجر تتجاوز الرصيد المحجور المتبقي.");
            // An expiry date equal to the business date already counts as expired here. Only
            // Release is blocked; disposal of a recalled or expired lot goes ahead.
            if (request.ResolutionType==QuarantineResolutionType.Release && (source.IsRecalled || source.ExpiryDate.Date<=businessDateUtc.Date))
                throw new InvalidOperationException("لا يمكن الإفراج عن دفعة منتهية أو مستدعاة؛ اختر الإتلاف.");

            Guid eventId=Guid.NewGuid();
            // For example, quantity 3 at unit cost 1.25 gives 3.75 before rounding by
            // InvoiceTotalsCalculator.Round.
            decimal cost=InvoiceTotalsCalculator.Round(request.Quantity*source.UnitCost);
            int? journalId=null;

            // Release leaves journalId null, and a disposal whose cost is zero posts no journal
            // and reaches the insert with a null journal id.
            if (request.ResolutionType==QuarantineResolutionType.Release)
            {
                ReleaseToStock(connection,transaction,source,request.Quantity,eventId,request.DecidedBy,businessDateUtc);
            }
            else if (cost>0m)
            {
                // The entry debits account 5000 and credits account 1200 by the same cost, keyed
                // by the new event id as its source reference.
                journalId=AccountingService.CreateJournalEntry(
                    connection,transaction,businessDateUtc,
                    "QuarantineDisposition",eventId.ToString("D"),
                    "إتلاف كمية من الحجر: "+request.Reason.Trim(),request.DecidedBy,
                    new List<JournalLineInput>
                    {
                        new JournalLineInput{AccountCode="5000",Debit=cost,Description="خسارة إتلاف مخزون محجور"},
                        new JournalLineInput{AccountCode="1200",Credit=cost,Description="استبعاد قيمة مخزون محجور"}
                    });
            }
            // Rejects a disposal with positive cost that ended up without a journal id.
            if (request.ResolutionType==QuarantineResolutionType.Dispose && cost>0m && !journalId.HasValue)
                throw new InvalidOperationException("لا يمكن اعتماد إتلاف حجر دون قيد محاسبي.");
            // The event row is inserted after the stock or journal writes; from then on its
            // quantity counts in later remaining-quantity sums and its RequestId is found by
            // FindDuplicate.
            InsertEvent(connection,transaction,eventId,request,fingerprint,source.UnitCost,cost,journalId,businessDateUtc);
            return new QuarantineResolutionResult{EventId=eventId,Quantity=request.Quantity,CostAmount=cost,JournalEntryId=journalId};
        }

        /// <summary>
        /// Quantity must be a positive whole number: 2.5 fails the Truncate comparison and 0 fails
        /// the sign check. The trimmed length limits of 100, 500 and 200 match the sizes of the
        /// NVarChar parameters in InsertEvent, and a null request is rejected before Fingerprint
        /// reads its fields.
        /// </summary>
        private static void Validate(QuarantineResolutionRequest request)
        {
            if (request==null || request.ReturnLotAllocationId==Guid.Empty || string.IsNullOrWhiteSpace(request.RequestId)
                || request.RequestId.Trim().Length>100 || request.Quantity<=0m || request.Quantity!=decimal.Truncate(request.Quantity)
                || string.IsNullOrWhiteSpace(request.Reason) || request.Reason.Trim().Length>500
                || string.IsNullOrWhiteSpace(request.DecidedBy) || request.DecidedBy.Trim().Length>200)
                throw new InvalidOperationException("طلب قرار الحجر غير مكتمل أو غير صالح.");
        }
        /// <summary>
        /// The lookup takes UPDLOCK,HOLDLOCK on RequestId, so a second transaction using the same
        /// RequestId waits until this one ends. A stored fingerprint that differs throws; a match
        /// returns the stored event values marked IsDuplicate, and only the first row read is used.
        /// </summary>
        private static QuarantineResolutionResult FindDuplicate(SqlConnection c,SqlTransaction t,string requestId,string fingerprint)
        {
            using (SqlCommand cmd=new SqlCommand("SELECT EventId,Quantity,CostAmount,JournalEntryId,RequestFingerprint FROM dbo.QuarantineResolutionEventsTb WITH(UPDLOCK,HOLDLOCK) WHERE RequestId=@RequestId;",c,t))
            {
                cmd.Parameters.Add("@RequestId",SqlDbType.NVarChar,100).Value=requestId.Trim();
                using (SqlDataReader r=cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;
                    if (!string.Equals(r.GetString(4),fingerprint,StringComparison.Ordinal)) throw new InvalidOperationException("استُخدم معرف قرار الحجر سابقاً بمحتوى مختلف.");
                    return new QuarantineResolutionResult{EventId=r.GetGuid(0),Quantity=r.GetDecimal(1),CostAmount=r.GetDecimal(2),JournalEntryId=r.IsDBNull(3)?null:(int?)r.GetInt32(3),IsDuplicate=true};
                }
            }
        }

        /// <summary>
        /// Locks the allocation, its lot and its existing events, and sums event quantities into
        /// Resolved. Allocations whose disposition is not Quarantine read as missing and throw.
        /// </summary>
        private static Source LoadSource(SqlConnection c,SqlTransaction t,Guid id)
        {
            using (SqlCommand cmd=new SqlCommand(
                "SELECT a.ReturnLotAllocationId,a.LotId,a.Quantity,a.UnitCost,l.MedName,l.ExpiryDate,l.IsRecalled,ISNULL(SUM(e.Quantity),0)\n"
                +"FROM dbo.CommercialReturnLotAllocationsTb a WITH(UPDLOCK,HOLDLOCK)\n"
                +"JOIN dbo.InventoryLotsTb l WITH(UPDLOCK,HOLDLOCK) ON l.LotId=a.LotId\n"
                +"LEFT JOIN dbo.QuarantineResolutionEventsTb e WITH(UPDLOCK,HOLDLOCK) ON e.ReturnLotAllocationId=a.ReturnLotAllocationId\n"
                +"WHERE a.ReturnLotAllocationId=@Id AND a.Disposition=N'Quarantine'\n"
                +"GROUP BY a.ReturnLotAllocationId,a.LotId,a.Quantity,a.UnitCost,l.MedName,l.ExpiryDate,l.IsRecalled;",c,t))
            {
                cmd.Parameters.Add("@Id",SqlDbType.UniqueIdentifier).Value=id;
                using (SqlDataReader r=cmd.ExecuteReader())
                {
                    if (!r.Read()) throw new InvalidOperationException("تخصيص الحجر غير موجود أو ليس في حالة حجر.");
                    return new Source
                    {
                        AllocationId=r.GetGuid(0),LotId=r.GetGuid(1),Quarantined=r.GetDecimal(2),
                        UnitCost=r.GetDecimal(3),MedicineName=r.GetString(4),ExpiryDate=r.GetDateTime(5),
                        IsRecalled=r.GetBoolean(6),Resolved=r.GetDecimal(7)
                    };
                }
            }
        }

        /// <summary>
        /// Reads the aggregate quantity first, raises the lot, raises MedicineTb1.MedQty, then
        /// records the movement from before to before plus quantity. For example, before 40 and
        /// quantity 5 records 40 to 45.
        /// </summary>
        private static void ReleaseToStock(SqlConnection c,SqlTransaction t,Source source,decimal quantity,Guid eventId,string user,DateTime when)
        {
            int before=InventoryMovementService.GetCurrentQuantity(c,t,source.MedicineName);
            // The WHERE clause rechecks recall and expiry (expiry must be strictly after the date)
            // and refuses to push QuantityRemaining above QuantityReceived. Any of these yields
            // zero affected rows, and that throws.
            using (SqlCommand lot=new SqlCommand(
                "UPDATE dbo.InventoryLotsTb SET QuantityRemaining=QuantityRemaining+@Quantity WHERE LotId=@LotId AND IsRecalled=0 AND ExpiryDate>@Today AND QuantityRemaining+@Quantity<=QuantityReceived;",c,t))
            {
                lot.Parameters.Add("@LotId",SqlDbType.UniqueIdentifier).Value=source.LotId;
                AddDecimal(lot,"@Quantity",quantity);
                lot.Parameters.Add("@Today",SqlDbType.Date).Value=when.Date;
                if (lot.ExecuteNonQuery()!=1) throw new InvalidOperationException("تعذر الإفراج عن الدفعة؛ قد تكون منتهية أو مستدعاة أو تجاوزت الكمية المستلمة.");
            }
            using (SqlCommand med=new SqlCommand("UPDATE dbo.MedicineTb1 SET MedQty=MedQty+@Quantity WHERE MedName=@MedName;",c,t))
            {
                // Convert.ToInt32 gets a whole number here because Validate rejects fractional
                // quantities.
                med.Parameters.Add("@Quantity",SqlDbType.Int).Value=Convert.ToInt32(quantity);
                med.Parameters.Add("@MedName",SqlDbType.NVarChar,200).Value=source.MedicineName;
                // Any affected count other than one, including zero for an unmatched name, throws
                // and the transaction is rolled back.
                if (med.ExecuteNonQuery()!=1) throw new InvalidOperationException("تعذر تحديث الرصيد المجمع بعد الإفراج من الحجر.");
            }
            InventoryMovementService.Record(c,t,source.MedicineName,Convert.ToInt32(quantity),before,before+Convert.ToInt32(quantity),"QuarantineRelease",eventId.ToString("D"),source.UnitCost,null,"إفراج معتمد من الحجر",user,when);
        }

        private static void InsertEvent(SqlConnection c,SqlTransaction t,Guid eventId,QuarantineResolutionRequest request,string fingerprint,decimal unitCost,decimal cost,int? journalId,DateTime when)
        {
            using (SqlCommand cmd=new SqlCommand(
                "INSERT dbo.QuarantineResolutionEventsTb(EventId,RequestId,RequestFingerprint,ReturnLotAllocationId,ResolutionType,Quantity,UnitCost,CostAmount,Reason,DecidedAtUtc,DecidedBy,JournalEntryId)\n"
                +"VALUES(@EventId,@RequestId,@Fingerprint,@AllocationId,@Type,@Quantity,@UnitCost,@Cost,@Reason,@At,@By,@Journal);",c,t))
            {
                cmd.Parameters.Add("@EventId",SqlDbType.UniqueIdentifier).Value=eventId;
                cmd.Parameters.Add("@RequestId",SqlDbType.NVarChar,100).Value=request.RequestId.Trim();
                cmd.Parameters.Add("@Fingerprint",SqlDbType.Char,64).Value=fingerprint;
                cmd.Parameters.Add("@AllocationId",SqlDbType.UniqueIdentifier).Value=request.ReturnLotAllocationId;
                cmd.Parameters.Add("@Type",SqlDbType.NVarChar,20).Value=request.ResolutionType.ToString();
                // Quantity is stored with scale 3, while unit cost and cost use the default scale
                // of 2.
                AddDecimal(cmd,"@Quantity",request.Quantity,3); AddDecimal(cmd,"@UnitCost",unitCost); AddDecimal(cmd,"@Cost",cost);
                cmd.Parameters.Add("@Reason",SqlDbType.NVarChar,500).Value=request.Reason.Trim();
                // A Utc DateTime passes through ToUniversalTime unchanged, while one of Kind Local
                // or Unspecified is converted from local time.
                cmd.Parameters.Add("@At",SqlDbType.DateTime2).Value=when.ToUniversalTime();
                cmd.Parameters.Add("@By",SqlDbType.NVarChar,200).Value=request.DecidedBy.Trim();
                cmd.Parameters.Add("@Journal",SqlDbType.Int).Value=journalId.HasValue?(object)journalId.Value:DBNull.Value;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Hashes the pipe-joined fields with SHA-256 as UTF-8 and removes the dashes from
        /// BitConverter's hex, giving 64 uppercase hex characters to fit the Char(64) column. The
        /// format 0.### with invariant culture writes 5 and 5.000 alike as 5, so equal quantities
        /// give the same fingerprint.
        /// </summary>
        private static string Fingerprint(QuarantineResolutionRequest request)
        {
            using (SHA256 sha=SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                    request.ReturnLotAllocationId.ToString("D")+"|"+request.ResolutionType.ToString()+"|"
                    +request.Quantity.ToString("0.###",CultureInfo.InvariantCulture)+"|"+request.Reason.Trim()+"|"+request.DecidedBy.Trim())))
                    .Replace("-",string.Empty);
        }
        /// <summary>
        /// Adds a Decimal parameter with precision 18 and the given scale, 2 unless stated.
        /// </summary>
        private static void AddDecimal(SqlCommand cmd,string name,decimal value,byte scale=2){var p=cmd.Parameters.Add(name,SqlDbType.Decimal);p.Precision=18;p.Scale=scale;p.Value=value;}
        /// <summary>
        /// Holds one locked allocation row as read by LoadSource, with Resolved as its summed event
        /// quantity.
        /// </summary>
        private sealed class Source {public Guid AllocationId,LotId;public decimal Quarantined,UnitCost,Resolved;public string MedicineName;public DateTime ExpiryDate;public bool IsRecalled;}
    }
}
