/*
 * Keeps at most one pending purchase-invoice attempt per database source, employee and user in a
 * DPAPI-protected file, so that a save whose outcome is unknown can be checked later instead of
 * posted twice. The coordinator saves the attempt through the store before it issues the invoice.
 * Later calls load that attempt and ask the operation what happened to its request id. The file is
 * deleted only once the posted result matches the displayed one, or the attempt is confirmed
 * abandoned. Every coordinator call checks the captured session again, both before and after each
 * call out to the operation.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace telvitia
{
    /// <summary>
    /// Holds the lock file open for its whole lifetime, so only one store at a time can work on a
    /// given pending file. Every method except Dispose calls Ensure first.
    /// </summary>
    internal sealed class PurchasePendingStore:IDisposable
    {
        /// <summary>
        /// Caps the serialized plaintext at 4 MiB. Load allows 65536 more bytes than this for the
        /// protected file.
        /// </summary>
        private const int MaximumBytes=4194304;
        /// <summary>
        /// The source, employee and trimmed user fixed here are what every loaded or saved attempt
        /// must match in Verify.
        /// </summary>
        private readonly string source,employee,user,path;private readonly byte[] entropy;private FileStream lease;
        internal PurchasePendingStore(string directory,string sourceKey,string employeeId,string userName)
        {
            // The source key must be exactly 64 characters from the uppercase hex set, so
            // lowercase hex is rejected. The user name is limited to 200 characters after
            // trimming.
            if(String.IsNullOrWhiteSpace(directory)||sourceKey==null||sourceKey.Length!=64||sourceKey.Any(c=>!"0123456789ABCDEF".Contains(c.ToString()))||String.IsNullOrWhiteSpace(employeeId)||employeeId.Length>50||String.IsNullOrWhiteSpace(userName)||userName.Trim().Length>200) throw new ArgumentException("سياق استعادة المشتريات غير صالح.");
            source=sourceKey;employee=employeeId;user=userName.Trim();string x;
            // BinaryWriter length-prefixes each string, so the three values cannot run into each
            // other. The user is uppercased so that "Ali" and "ALI" hash to the same 64-character
            // file name.
            using(var m=new MemoryStream()){using(var w=new BinaryWriter(m,Encoding.UTF8,true)){w.Write(source);w.Write(employee);w.Write(user.ToUpperInvariant());}using(var h=SHA256.Create())x=BitConverter.ToString(h.ComputeHash(m.ToArray())).Replace("-","");}
            // The entropy includes the hash, so a protected file can be unprotected only with the
            // same context that wrote it.
            Directory.CreateDirectory(directory);path=Path.Combine(Path.GetFullPath(directory),x+"-Purchase.pending");entropy=Encoding.UTF8.GetBytes("PharmacyPurchasePending/v1/"+x);
            // FileShare.None makes a second store for the same context fail with an IOException
            // while this one is open.
            lease=new FileStream(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        }
        /// <summary>
        /// Dispose sets lease to null, which turns every later call into an
        /// ObjectDisposedException.
        /// </summary>
        private void Ensure(){if(lease==null)throw new ObjectDisposedException("PurchasePendingStore");}
        /// <summary>
        /// The user name is compared case-insensitively, which matches the uppercasing used for the
        /// file-name hash.
        /// </summary>
        private void Verify(PurchaseWriteIntent i){if(i==null||i.SourceFingerprint!=source||i.OwnerEmployeeId!=employee||!String.Equals(i.Owner.UserName,user,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("المحاولة لا تطابق سياق استعادة المشتريات.");}
        internal PurchaseWriteIntent Load()
        {
            Ensure();byte[] p;
            // Reads the whole file in a loop, because one Read may return fewer bytes than asked
            // for. A short read throws rather than leaving zero bytes in the buffer.
            try{using(var f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){if(f.Length<=0||f.Length>MaximumBytes+65536)throw new InvalidDataException("حجم ملف الاستعادة غير صالح.");p=new byte[(int)f.Length];int at=0,n;while(at<p.Length&&(n=f.Read(p,at,p.Length-at))>0)at+=n;if(at!=p.Length)throw new EndOfStreamException();}}
            catch(FileNotFoundException){return null;}
            // Unprotect throws if the file was written by another Windows user or with different
            // entropy.
            byte[] b=ProtectedData.Unprotect(p,entropy,DataProtectionScope.CurrentUser);
            try{
                // Clears the decrypted buffer on every exit path, including the throws below.
                if(b.Length>MaximumBytes)throw new InvalidDataException();
                using(var m=new MemoryStream(b,false))using(var r=new BinaryReader(m,Encoding.UTF8)){
                    string marker=r.ReadString();
                    // All three format versions share the same prefix. v2 adds the expected
                    // currency code, and v3 also adds optional units per line.
                    if(marker!="PharmacyPurchasePending/v1"&&marker!="PharmacyPurchasePending/v2"&&marker!="PharmacyPurchasePending/v3")throw new InvalidDataException();
                    // The request id was written in "N" format, which the Guid string constructor
                    // accepts. The 32-byte fingerprint is stored ahead of the data it covers.
                    var id=new Guid(r.ReadString());string src=r.ReadString(),emp=r.ReadString();var owner=new OperationActor{UserName=r.ReadString(),UserRole=r.ReadString()};byte[] fp=r.ReadBytes(32);if(fp.Length!=32)throw new EndOfStreamException();
                    var dto=new PurchaseInvoiceRequest{DesiredPurchaseId=r.ReadString(),SupplierName=r.ReadString(),EmployeeName=r.ReadString(),ActorRole=r.ReadString(),Notes=r.ReadString(),PurchaseDate=DateTime.FromBinary(r.ReadInt64()),CommercialInventoryExpected=r.ReadBoolean(),ImportSourceSystem=r.ReadString(),ImportSourceInvoiceId=r.ReadString(),ImportDraftId=r.ReadBoolean()?(Guid?)new Guid(r.ReadString()):null,ImportCurrencyCode=r.ReadString(),ImportTaxRatePercent=r.ReadBoolean()?(decimal?)r.ReadDecimal():null,ImportPaymentMethod=r.ReadString()};
                    // Between 1 and 10000 lines are accepted. Save checks only the upper bound.
                    int n=r.ReadInt32();if(n<=0||n>10000)throw new InvalidDataException("عدد بنود الاستعادة غير صالح.");var ls=new System.Collections.Generic.List<PurchaseInvoiceLineRequest>();for(int i=0;i<n;i++)ls.Add(new PurchaseInvoiceLineRequest{LineNumber=r.ReadInt32(),DesiredDetailId=r.ReadString(),MedicineName=r.ReadString(),BuyingPrice=r.ReadInt32(),Quantity=r.ReadInt32(),ProductionDate=DateTime.FromBinary(r.ReadInt64()),ExpiryDate=DateTime.FromBinary(r.ReadInt64()),Gtin=r.ReadString(),BatchNumber=r.ReadString(),SerialNumber=r.ReadString()});
                    if(marker=="PharmacyPurchasePending/v2"||marker=="PharmacyPurchasePending/v3")dto.ExpectedSystemCurrencyCode=r.ReadString();
                    // Unit records come after all lines, one presence flag per line in line order,
                    // so each flag belongs to the line at the same index in ls.
                    if(marker=="PharmacyPurchasePending/v3")foreach(var l in ls)if(r.ReadBoolean())l.Unit=new MedicineUnitSelection(new Guid(r.ReadBytes(16)),r.ReadInt64(),r.ReadString(),r.ReadInt32(),r.ReadDecimal(),r.ReadDecimal(),r.ReadDecimal(),r.ReadString());
                    dto.Lines=ls;
                    // Any bytes left after the last expected field mark the file as corrupt rather
                    // than as a newer format.
                    if(m.Position!=m.Length)throw new InvalidDataException("بيانات زائدة في ملف الاستعادة.");
                    var intent=new PurchaseWriteIntent(id,emp,owner,dto,dto.PurchaseDate,src);
                    Verify(intent);
                    // The stored fingerprint must equal one recomputed from the decoded data, so a
                    // file that decodes but carries altered content is rejected.
                    if(!fp.SequenceEqual(intent.Fingerprint()))throw new InvalidDataException("بصمة الاستعادة غير مطابقة.");
                    return intent;
                }
            }finally{Array.Clear(b,0,b.Length);}
        }
        internal void Save(PurchaseWriteIntent i)
        {
            // Saving the same attempt again does nothing. A different attempt, by request id or
            // fingerprint, cannot replace an existing one, so at most one unresolved attempt
            // exists per context.
            Ensure();Verify(i);var old=Load();if(old!=null){if(old.RequestId!=i.RequestId||!old.Fingerprint().SequenceEqual(i.Fingerprint()))throw new InvalidOperationException("يوجد حفظ مشتريات غير محسوم؛ لا يمكن استبداله بمحاولة أخرى.");return;}
            byte[] protectedBytes;
            // Always writes the v3 layout in the order that Load reads it back. Null import
            // strings are written as empty strings.
            using(var m=new MemoryStream()){using(var w=new BinaryWriter(m,Encoding.UTF8,true))
            {var snapshot=i.Snapshot();var owner=i.Owner;if(snapshot.Lines.Count>10000)throw new InvalidOperationException("عدد بنود الاستعادة أكبر من المسموح.");w.Write("PharmacyPurchasePending/v3");w.Write(i.RequestId.ToString("N"));w.Write(source);w.Write(employee);w.Write(owner.UserName);w.Write(owner.UserRole);w.Write(i.Fingerprint());
                // Nullable values are written as a presence flag followed by the value only when
                // it is present.
                w.Write(snapshot.DesiredPurchaseId);w.Write(snapshot.SupplierName);w.Write(snapshot.EmployeeName);w.Write(snapshot.ActorRole);w.Write(snapshot.Notes);w.Write(snapshot.PurchaseDate.ToBinary());w.Write(snapshot.CommercialInventoryExpected);w.Write(snapshot.ImportSourceSystem??"");w.Write(snapshot.ImportSourceInvoiceId??"");w.Write(snapshot.ImportDraftId.HasValue);if(snapshot.ImportDraftId.HasValue)w.Write(snapshot.ImportDraftId.Value.ToString("N"));w.Write(snapshot.ImportCurrencyCode??"");w.Write(snapshot.ImportTaxRatePercent.HasValue);if(snapshot.ImportTaxRatePercent.HasValue)w.Write(snapshot.ImportTaxRatePercent.Value);w.Write(snapshot.ImportPaymentMethod??"");w.Write(snapshot.Lines.Count);
                foreach(var l in snapshot.Lines){w.Write(l.LineNumber);w.Write(l.DesiredDetailId);w.Write(l.MedicineName);w.Write(l.BuyingPrice);w.Write(l.Quantity);w.Write(l.ProductionDate.ToBinary());w.Write(l.ExpiryDate.ToBinary());w.Write(l.Gtin);w.Write(l.BatchNumber);w.Write(l.SerialNumber);}
                // The currency code and then the unit records are written after all lines,
                // matching the v2 and v3 extensions that Load reads.
                w.Write(snapshot.ExpectedSystemCurrencyCode??"");foreach(var l in snapshot.Lines){w.Write(l.Unit!=null);if(l.Unit!=null){var u=l.Unit;w.Write(u.UnitId.ToByteArray());w.Write(u.CatalogRevision);w.Write(u.Name);w.Write(u.BaseUnitsPerUnit);w.Write(u.EnteredQuantity);w.Write(u.UnitPrice);w.Write(u.CatalogPrice);w.Write(u.CurrencyCode);}}}
                // Checked after serialization, so an oversized attempt never reaches disk.
                if(m.Length>MaximumBytes)throw new InvalidOperationException("بيانات الاستعادة أكبر من المسموح.");
                // The plaintext copy is cleared even if Protect throws.
                var plain=m.ToArray();try{protectedBytes=ProtectedData.Protect(plain,entropy,DataProtectionScope.CurrentUser);}finally{Array.Clear(plain,0,plain.Length);}
            }
            // The temporary file sits in the same directory, so the move below is a rename on the
            // same volume.
            var directory=Path.GetDirectoryName(path);string temp=Path.Combine(directory,Guid.NewGuid().ToString("N")+".tmp");
            try
            {
                // WriteThrough and Flush(true) push the bytes to disk before the rename, so the
                // pending file appears only with its full content.
                using(var f=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){f.Write(protectedBytes,0,protectedBytes.Length);f.Flush(true);}
                // Move throws if the target exists. That target was absent when Load ran above,
                // and the finally block removes the temporary file on any failure.
                File.Move(temp,path);
            }
            finally{if(File.Exists(temp))File.Delete(temp);}
        }
        internal void RemoveVerified(PurchaseWriteIntent intent)
        {
            // A missing file counts as already removed.
            Ensure();Verify(intent);var stored=Load();
            if(stored==null)return;
            // Deletes only the exact attempt that was loaded, so a call carrying stale data cannot
            // delete a different pending attempt.
            if(stored.RequestId!=intent.RequestId||!stored.Fingerprint().SequenceEqual(intent.Fingerprint()))throw new InvalidOperationException("محاولة الاستعادة لا تطابق النتيجة المثبتة.");
            File.Delete(path);
        }
        /// <summary>
        /// Releasing the lease frees the lock file for another store with the same context.
        /// </summary>
        public void Dispose(){if(lease!=null){lease.Dispose();lease=null;}}
    }
    /// <summary>
    /// Runs the purchase write so that a crash or an unknown outcome leaves a recoverable record.
    /// Each public call reloads the pending attempt rather than caching it.
    /// </summary>
    internal sealed class PurchaseWriteRecoveryCoordinator:IDisposable
    {
        private readonly PurchasePendingStore store;private readonly PurchaseInvoiceOperation operation;private readonly string source,employee;
        private readonly PharmacyManagement.Application.OperationActor owner;private readonly long revision;
        internal PurchaseWriteRecoveryCoordinator(string directory):this(directory,new PurchaseInvoiceOperation()) { }
        internal PurchaseWriteRecoveryCoordinator(string directory,PurchaseInvoiceOperation suppliedOperation)
        {
            // The session values are captured once. EnsureCurrent later rejects any call made
            // after they change.
            source=Database.ConnectionString;employee=SessionContext.CurrentEmployeeId;revision=SessionContext.CurrentSessionRevision;
            owner=new PharmacyManagement.Application.OperationActor{UserName=SessionContext.CurrentUser,UserRole=SessionContext.CurrentRole};EnsureCurrent();
            store=new PurchasePendingStore(directory,PurchaseWriteSourceFingerprint.Compute(source),employee,owner.UserName);operation=suppliedOperation??throw new ArgumentNullException(nameof(suppliedOperation));
        }
        /// <summary>
        /// Throws if the user logged out, the session revision moved, the connection or identity
        /// changed, or the Purchases permission is gone.
        /// </summary>
        private void EnsureCurrent(){if(!SessionContext.IsAuthenticated||revision!=SessionContext.CurrentSessionRevision||source!=Database.ConnectionString||employee!=SessionContext.CurrentEmployeeId||!String.Equals(owner.UserName,SessionContext.CurrentUser,StringComparison.OrdinalIgnoreCase)||!String.Equals(owner.UserRole,SessionContext.CurrentRole,StringComparison.OrdinalIgnoreCase)||!PermissionService.CanOpen(AppPermission.Purchases))throw new UnauthorizedAccessException("تغيرت جلسة استعادة المشتريات؛ أعد فتح الشاشة.");}
        internal PurchaseWriteIntent Pending(){EnsureCurrent();return store.Load();}
        /// <summary>
        /// Returns null when nothing is pending. The session is checked again after the
        /// observation, since the session can change while the operation runs.
        /// </summary>
        internal PurchaseReceiptObservation Observe(){EnsureCurrent();var p=store.Load();if(p==null)return null;var r=operation.ObserveIdentified(p);EnsureCurrent();return r;}
        internal async Task<PurchaseReceiptObservation> ObserveAsync(System.Threading.CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();EnsureCurrent();var p=store.Load();if(p==null)return null;
            var result=await operation.ObserveIdentifiedAsync(p,cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();EnsureCurrent();return result;
        }
        internal async Task<PurchaseReceiptObservation> CompleteDisplayedAsync(PurchaseInvoiceResult displayed,System.Threading.CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();EnsureCurrent();var pending=store.Load();if(pending==null)return null;
            var result=await operation.ObserveIdentifiedAsync(pending,cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();EnsureCurrent();
            // Result lines are compared as "number|detailId" keys in order; for example, lines
            // (1,A),(2,B) become "1|A","2|B", and these must equal the displayed sequence exactly.
            // Any difference keeps the file.
            if(result==null||displayed==null||result.Result.PurchaseId!=displayed.PurchaseId||result.Result.TotalAmount!=displayed.TotalAmount||!result.Result.Lines.Select(x=>x.LineNumber+"|"+x.DetailId).SequenceEqual(displayed.Lines.Select(x=>x.LineNumber+"|"+x.DetailId)))throw new InvalidOperationException("لم تثبت نتيجة المحاولة المعروضة؛ احتُفظ بملف الاستعادة.");
            store.RemoveVerified(pending);return result;
        }
        internal PurchaseInvoiceResult Submit(PurchaseInvoiceRequest request)
        {
            EnsureCurrent();var pending=store.Load();
            if(pending!=null){
                // Rebuilds the request with the pending attempt's date, so a resubmission on a
                // later day can still produce the same fingerprint.
                var normalizedPending=PurchaseInvoiceValidation.Normalize(request,pending.Snapshot().PurchaseDate.Date);normalizedPending.PurchaseDate=pending.Snapshot().PurchaseDate;
                var replayFingerprint=new PurchaseWriteIntent(pending.RequestId,employee,owner,normalizedPending,normalizedPending.PurchaseDate,pending.SourceFingerprint).Fingerprint();
                // When an attempt is pending, only a resubmission of identical data is accepted. A
                // new invoice has to wait until the old one is resolved.
                if(!replayFingerprint.SequenceEqual(pending.Fingerprint()))throw new InvalidOperationException("توجد محاولة مشتريات معلقة ببيانات مختلفة؛ تحقق من نتيجتها قبل بدء فاتورة جديدة.");
                var observed=operation.ObserveIdentified(pending);EnsureCurrent();
                // A null observation means the outcome is still unknown. The file is kept and no
                // new request is issued.
                if(observed==null)throw new InvalidOperationException("نتيجة حفظ المشتريات غير محسومة؛ احتُفظ بالمحاولة للتحقق دون إنشاء طلب جديد.");
                if(observed.IsCancelled)throw new InvalidOperationException("تم تنفيذ المحاولة ثم إلغاء فاتورتها.");
                // Returns the posted result but keeps the file. Only CompleteDisplayed or
                // ConfirmAbandon delete it.
                return observed.Result;
            }
            // The permission to post is checked only for new attempts. A replay needs only the
            // Purchases access that EnsureCurrent checks.
            if(!PermissionService.CanExecute(AppOperation.PostPurchaseInvoice))throw new UnauthorizedAccessException("لا تملك صلاحية اعتماد المشتريات.");
            var i=new PurchaseWriteIntent(Guid.NewGuid(),employee,owner,request,DateTime.Now,PurchaseWriteSourceFingerprint.Compute(source));
            // The attempt is saved before the operation is issued, so a failure during the issue
            // leaves a record to observe later.
            store.Save(i);EnsureCurrent();return operation.IssueIdentified(i);
        }
        internal async Task<PurchaseInvoiceResult> SubmitAsync(PurchaseInvoiceRequest request,CancellationToken cancellationToken)
        {
            // Mirrors Submit, adding cancellation checks around the awaited observation and the
            // awaited issue.
            cancellationToken.ThrowIfCancellationRequested();EnsureCurrent();var pending=store.Load();
            if(pending!=null)
            {
                var normalizedPending=PurchaseInvoiceValidation.Normalize(request,pending.Snapshot().PurchaseDate.Date);normalizedPending.PurchaseDate=pending.Snapshot().PurchaseDate;
                var replayFingerprint=new PurchaseWriteIntent(pending.RequestId,employee,owner,normalizedPending,normalizedPending.PurchaseDate,pending.SourceFingerprint).Fingerprint();
                if(!replayFingerprint.SequenceEqual(pending.Fingerprint()))throw new InvalidOperationException("توجد محاولة مشتريات معلقة ببيانات مختلفة؛ تحقق من نتيجتها قبل بدء فاتورة جديدة.");
                var observed=await operation.ObserveIdentifiedAsync(pending,cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();EnsureCurrent();
                if(observed==null)throw new InvalidOperationException("نتيجة حفظ المشتريات غير محسومة؛ احتُفظ بالمحاولة للتحقق دون إنشاء طلب جديد.");
                if(observed.IsCancelled)throw new InvalidOperationException("تم تنفيذ المحاولة ثم إلغاء فاتورتها.");
                return observed.Result;
            }
            if(!PermissionService.CanExecute(AppOperation.PostPurchaseInvoice))throw new UnauthorizedAccessException("لا تملك صلاحية اعتماد المشتريات.");
            var i=new PurchaseWriteIntent(Guid.NewGuid(),employee,owner,request,DateTime.Now,PurchaseWriteSourceFingerprint.Compute(source));
            // If cancellation stops the issue, the saved attempt stays on disk for a later
            // ObserveAsync or SubmitAsync.
            store.Save(i);EnsureCurrent();return await operation.IssueIdentifiedAsync(i,cancellationToken).ConfigureAwait(false);
        }
        internal PurchaseReceiptObservation CompleteDisplayed(PurchaseInvoiceResult displayed)
        {
            EnsureCurrent();var p=store.Load();if(p==null)return null;var result=operation.ObserveIdentified(p);EnsureCurrent();
            // Uses the same comparison as CompleteDisplayedAsync. RemoveVerified runs only after a
            // match.
            if(result==null||displayed==null||result.Result.PurchaseId!=displayed.PurchaseId||result.Result.TotalAmount!=displayed.TotalAmount||!result.Result.Lines.Select(x=>x.LineNumber+"|"+x.DetailId).SequenceEqual(displayed.Lines.Select(x=>x.LineNumber+"|"+x.DetailId)))throw new InvalidOperationException("لم تثبت نتيجة المحاولة المعروضة؛ احتُفظ بملف الاستعادة.");
            store.RemoveVerified(p);return result;
        }
        internal PurchaseReceiptObservation ConfirmAbandon()
        {
            EnsureCurrent();var p=store.Load();if(p==null)return null;
            // If the attempt turns out to have been posted, the posted observation is returned and
            // the file is kept.
            var observed=operation.ObserveIdentified(p);EnsureCurrent();if(observed!=null&&observed.Result!=null)return observed;
            // Only an attempt confirmed as abandoned lets the file be deleted. Any other outcome
            // throws and keeps it.
            var result=operation.AbandonUnposted(p);EnsureCurrent();
            if(result==null||!result.IsAbandoned)throw new InvalidOperationException("لم تثبت حالة إغلاق المحاولة؛ احتُفظ بالملف.");
            store.RemoveVerified(p);return result;
        }
        /// <summary>
        /// Releases the store's lock file. Later store calls then fail in Ensure.
        /// </summary>
        public void Dispose(){store.Dispose();}
    }
}
