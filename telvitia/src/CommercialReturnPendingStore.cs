/*
 * Keeps at most one pending commercial sales return request per source, owner and invoice in a
 * file encrypted for the current Windows user, so an interrupted return can be recovered later. A
 * validated attempt holds a private deep copy of the request. The store serializes the attempt to
 * a versioned binary layout, protects it with DPAPI and writes it through a temporary file.
 * Loading reverses these steps, rebuilds the attempt (re-running all its validation) and checks it
 * against the store's context. A lock file held open from construction until Dispose stops a
 * second store for the same key from opening.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace telvitia
{
    /// <summary>
    /// Every rule is enforced once in the constructor, and the request is kept as a private deep
    /// copy, so later changes by the caller cannot bypass validation.
    /// </summary>
    internal sealed class CommercialReturnPendingAttempt
    {
        internal readonly string Source, Owner, Role; internal readonly DateTime BusinessDateUtc;
        private readonly CommercialSalesReturnRequest request;
        internal CommercialReturnPendingAttempt(string source, string owner, string role, DateTime date, CommercialSalesReturnRequest value){
            // Source must be exactly 64 hex characters in either case. The date must have Kind
            // Utc, IssuedBy must equal owner ignoring case, the refund method must be one of the
            // RefundMethods codes, and there must be 1 to 2000 lines. Any breach throws
            // InvalidDataException, which also rejects decoded files that break these rules.
            if(source==null || !Regex.IsMatch(source,@"\A[A-Fa-f0-9]{64}\z") || string.IsNullOrWhiteSpace(owner) || owner.Length>200 || string.IsNullOrWhiteSpace(role) || role.Length>100 || date.Kind!=DateTimeKind.Utc || value==null || value.OriginalInvoiceId==Guid.Empty || string.IsNullOrWhiteSpace(value.RequestId) || value.RequestId.Length>100 || !string.Equals(value.IssuedBy,owner,StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(value.ReturnReason) || value.ReturnReason.Length>500 || (value.Notes??"").Length>1000 || !CommercialReturnPresentation.RefundMethods.Any(x=>x.Code==value.RefundMethod) || value.Lines==null || value.Lines.Count==0 || value.Lines.Count>2000)throw new InvalidDataException("بيانات استعادة المرتجع غير صالحة.");
            // Allocation ids are collected across the whole request, so a duplicate lot in two
            // different lines is rejected and the total lot count is capped at 10000.
            var allocations=new HashSet<Guid>();var lines=new HashSet<Guid>();
            foreach(var line in value.Lines){
                // A line either has a positive BaseQuantity with Quantity exactly 0, or no
                // BaseQuantity and a positive Quantity. Quantity may have at most three decimals:
                // 1.2345 rounds to 1.235, which differs, so the line fails, while 1.250 passes.
                if(line==null || line.OriginalLineId==Guid.Empty || !lines.Add(line.OriginalLineId) || (line.BaseQuantity.HasValue ? line.BaseQuantity.Value<=0 || line.Quantity!=0m : line.Quantity<=0m) || decimal.Round(line.Quantity,3)!=line.Quantity || line.Lots==null || line.Lots.Count==0)throw new InvalidDataException("سطور استعادة المرتجع غير صالحة.");
                // Enum.IsDefined matters because Decode casts a raw Int32 to the disposition
                // without checking it.
                foreach(var lot in line.Lots){ if(lot==null || lot.OriginalSaleAllocationId==Guid.Empty || !allocations.Add(lot.OriginalSaleAllocationId) || allocations.Count>10000 || lot.Quantity<=0m || decimal.Round(lot.Quantity,3)!=lot.Quantity || !Enum.IsDefined(typeof(CommercialReturnDisposition),lot.Disposition))throw new InvalidDataException("دفعات استعادة المرتجع غير صالحة.");}
            }
            // Source is stored in upper case so the store can compare it ordinally whatever case
            // the caller used.
            Source=source.ToUpperInvariant();Owner=owner;Role=role;BusinessDateUtc=date;request=Copy(value);
        }
        /// <summary>
        /// Each call returns a fresh copy, so callers can never reach the stored instance.
        /// </summary>
        internal CommercialSalesReturnRequest Snapshot(){return Copy(request);}
        private static CommercialSalesReturnRequest Copy(CommercialSalesReturnRequest value){
            // New line and lot objects and new arrays are built; only the immutable strings are
            // shared.
            return new CommercialSalesReturnRequest{OriginalInvoiceId=value.OriginalInvoiceId,RequestId=value.RequestId,RefundMethod=value.RefundMethod,ReturnReason=value.ReturnReason,IssuedBy=value.IssuedBy,Notes=value.Notes,Lines=value.Lines.Select(line=>new CommercialSalesReturnRequestLine{OriginalLineId=line.OriginalLineId,Quantity=line.Quantity,BaseQuantity=line.BaseQuantity,Lots=line.Lots.Select(lot=>new CommercialReturnLotRequest{OriginalSaleAllocationId=lot.OriginalSaleAllocationId,Quantity=lot.Quantity,Disposition=lot.Disposition}).ToArray()}).ToArray()};
        }
    }

    internal sealed class CommercialReturnPendingStore:IDisposable
    {
        /// <summary>
        /// The 4 MiB cap applies to the plaintext; Load allows an extra 64 KiB for the DPAPI
        /// envelope.
        /// </summary>
        private const int MaximumBytes=4194304;
        /// <summary>
        /// The lease keeps the lock file open exclusively; a null lease marks the store as
        /// disposed.
        /// </summary>
        private readonly string source,owner,role,path;private readonly Guid invoice;private readonly byte[] entropy;private FileStream lease;
        internal string FilePath{get{return path;}}
        internal CommercialReturnPendingStore(string directory,string source,string owner,string role,Guid invoice){
            if(string.IsNullOrWhiteSpace(directory) || source==null || !Regex.IsMatch(source,@"\A[A-Fa-f0-9]{64}\z") || string.IsNullOrWhiteSpace(owner) || owner.Length>200 || string.IsNullOrWhiteSpace(role) || invoice==Guid.Empty)throw new ArgumentException("سياق استعادة المرتجع غير صالح.");
            this.source=source.ToUpperInvariant();this.owner=owner;this.role=role;this.invoice=invoice;
            // The SHA-256 input is the upper-case source, the upper-case owner and the invoice in
            // "D" form, separated by newlines. The result is 64 upper-case hex characters, and
            // owner casing does not change the file name. Role is not part of the name, so another
            // role for the same owner and invoice maps to the same file and fails Verify on load.
            string digest;using(var sha=SHA256.Create())digest=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(this.source+"\n"+owner.ToUpperInvariant()+"\n"+invoice.ToString("D")))).Replace("-","");
            // Entropy is tied to the digest, so a protected file renamed to another key fails to
            // unprotect. FileShare.None on the lock makes any second open of the same key throw
            // while this store is alive.
            Directory.CreateDirectory(directory);path=Path.Combine(Path.GetFullPath(directory),digest+"-CommercialReturn.pending");entropy=Encoding.UTF8.GetBytes("PharmacyCommercialReturnPending/v1/"+digest);lease=new FileStream(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        }
        private void Ensure(){if(lease==null)throw new ObjectDisposedException("CommercialReturnPendingStore");}
        /// <summary>
        /// Owner is compared ignoring case, but source and role are compared ordinally.
        /// </summary>
        private void Verify(CommercialReturnPendingAttempt attempt){if(attempt==null || attempt.Source!=source || !string.Equals(attempt.Owner,owner,StringComparison.OrdinalIgnoreCase) || attempt.Role!=role || attempt.Snapshot().OriginalInvoiceId!=invoice)throw new InvalidDataException("ملف المرتجع لا يطابق المستخدم أو قاعدة التشغيل أو الفاتورة.");}
        /// <summary>
        /// A presence flag precedes the string so that a null Notes value round-trips as null
        /// rather than as empty text.
        /// </summary>
        private static void Text(BinaryWriter writer,string value){writer.Write(value!=null);if(value!=null)writer.Write(value);}
        private static string Text(BinaryReader reader){if(!reader.ReadBoolean())return null;return reader.ReadString();}
        /// <summary>
        /// ReadBytes returns a shorter array at end of stream instead of throwing, so the length
        /// check here enforces the exact count.
        /// </summary>
        private static byte[] Exact(BinaryReader reader,int count){var bytes=reader.ReadBytes(count);if(bytes.Length!=count)throw new EndOfStreamException();return bytes;}
        /// <summary>
        /// The field order must match Decode exactly. Validation guarantees the strings written
        /// without a flag are non-null, and encoding is deterministic, so equal attempts give equal
        /// bytes.
        /// </summary>
        private static byte[] Encode(CommercialReturnPendingAttempt attempt){
            using(var stream=new MemoryStream()){using(var writer=new BinaryWriter(stream,Encoding.UTF8,true)){
                // ToBinary keeps the DateTimeKind, so the UTC check still passes when the file is
                // reloaded.
                writer.Write("PharmacyCommercialReturnPending/v1");writer.Write(attempt.Source);writer.Write(attempt.Owner);writer.Write(attempt.Role);writer.Write(attempt.BusinessDateUtc.ToBinary());
                var value=attempt.Snapshot();writer.Write(value.OriginalInvoiceId.ToByteArray());writer.Write(value.RequestId);writer.Write(value.RefundMethod);writer.Write(value.ReturnReason);writer.Write(value.IssuedBy);Text(writer,value.Notes);writer.Write(value.Lines.Count);
                foreach(var line in value.Lines){writer.Write(line.OriginalLineId.ToByteArray());writer.Write(line.Quantity);writer.Write(line.BaseQuantity.HasValue);if(line.BaseQuantity.HasValue)writer.Write(line.BaseQuantity.Value);writer.Write(line.Lots.Count);foreach(var lot in line.Lots){writer.Write(lot.OriginalSaleAllocationId.ToByteArray());writer.Write(lot.Quantity);writer.Write((int)lot.Disposition);}}
                writer.Flush();
                if(stream.Length>MaximumBytes)throw new InvalidDataException("حجم ملف استعادة المرتجع أكبر من المسموح.");
                return stream.ToArray();
            }}
        }
        /// <summary>
        /// Counts are range-checked before their loops run, and the running lotCount limits the
        /// total lots to 10000, so a corrupt count cannot drive huge allocations.
        /// </summary>
        private static CommercialReturnPendingAttempt Decode(byte[] bytes){
            using(var stream=new MemoryStream(bytes,false))using(var reader=new BinaryReader(stream,Encoding.UTF8)){
                if(reader.ReadString()!="PharmacyCommercialReturnPending/v1")throw new InvalidDataException("إصدار استعادة المرتجع غير مدعوم.");
                string sourceValue=reader.ReadString(),ownerValue=reader.ReadString(),roleValue=reader.ReadString();var date=DateTime.FromBinary(reader.ReadInt64());
                var value=new CommercialSalesReturnRequest{OriginalInvoiceId=new Guid(Exact(reader,16)),RequestId=reader.ReadString(),RefundMethod=reader.ReadString(),ReturnReason=reader.ReadString(),IssuedBy=reader.ReadString(),Notes=Text(reader)};
                int lineCount=reader.ReadInt32();if(lineCount<1 || lineCount>2000)throw new InvalidDataException("عدد سطور الاستعادة غير صالح.");
                var lines=new List<CommercialSalesReturnRequestLine>();int lotCount=0;
                for(int i=0;i<lineCount;i++){
                    var line=new CommercialSalesReturnRequestLine{OriginalLineId=new Guid(Exact(reader,16)),Quantity=reader.ReadDecimal(),BaseQuantity=reader.ReadBoolean()?reader.ReadInt32():(int?)null};int count=reader.ReadInt32();
                    if(count<1 || count>10000-lotCount)throw new InvalidDataException("عدد دفعات الاستعادة غير صالح.");lotCount+=count;var lots=new List<CommercialReturnLotRequest>();
                    for(int j=0;j<count;j++)lots.Add(new CommercialReturnLotRequest{OriginalSaleAllocationId=new Guid(Exact(reader,16)),Quantity=reader.ReadDecimal(),Disposition=(CommercialReturnDisposition)reader.ReadInt32()});
                    line.Lots=lots;lines.Add(line);
                }
                // Trailing bytes after the last lot are treated as corruption, not ignored.
                value.Lines=lines;if(stream.Position!=stream.Length)throw new InvalidDataException("بيانات إضافية في ملف استعادة المرتجع.");
                return new CommercialReturnPendingAttempt(sourceValue,ownerValue,roleValue,date,value);
            }
        }
        /// <summary>
        /// Returns null only when no file exists. A bad size, short read, failed unprotect, decode
        /// error or context mismatch throws instead.
        /// </summary>
        internal CommercialReturnPendingAttempt Load(){
            Ensure();byte[] protectedBytes;
            // Read may return fewer bytes than requested, so the loop continues until the buffer
            // is full or the stream ends.
            try{using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){if(stream.Length<1 || stream.Length>MaximumBytes+65536L)throw new InvalidDataException("حجم ملف استعادة المرتجع غير صالح.");protectedBytes=new byte[(int)stream.Length];int offset=0,read;while(offset<protectedBytes.Length && (read=stream.Read(protectedBytes,offset,protectedBytes.Length-offset))>0)offset+=read;if(offset!=protectedBytes.Length)throw new EndOfStreamException();}}
            catch(FileNotFoundException){return null;}
            byte[] plain=ProtectedData.Unprotect(protectedBytes,entropy,DataProtectionScope.CurrentUser);
            // The decrypted plaintext is cleared whether decoding succeeds or fails.
            try{if(plain.Length==0 || plain.Length>MaximumBytes)throw new InvalidDataException("بيانات الاستعادة أكبر من المسموح.");var attempt=Decode(plain);Verify(attempt);return attempt;}
            finally{Array.Clear(plain,0,plain.Length);}
        }
        /// <summary>
        /// Save is idempotent: a byte-identical existing request returns without writing, and a
        /// different one throws, so a pending request is never replaced.
        /// </summary>
        internal void Save(CommercialReturnPendingAttempt attempt){
            Ensure();Verify(attempt);byte[] plain=Encode(attempt);
            try{
                var existing=Load();
                if(existing!=null){if(!Encode(existing).SequenceEqual(plain))throw new InvalidOperationException("يوجد طلب مرتجع معلق؛ لا يمكن استبداله بطلب آخر.");return;}
                // The temporary file sits in the same directory as the target, so the move stays
                // within one volume.
                byte[] protectedBytes=ProtectedData.Protect(plain,entropy,DataProtectionScope.CurrentUser);string temporary=Path.Combine(Path.GetDirectoryName(path),Guid.NewGuid().ToString("N")+".tmp");
                // Write-through and Flush(true) persist the data before the move. File.Move
                // without overwrite fails if the target appeared meanwhile, so a partly written
                // file never occupies the path.
                try{using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){stream.Write(protectedBytes,0,protectedBytes.Length);stream.Flush(true);}File.Move(temporary,path);}
                finally{if(File.Exists(temporary))File.Delete(temporary);}
            }finally{Array.Clear(plain,0,plain.Length);}
        }
        internal void RemoveVerified(CommercialReturnPendingAttempt attempt,CommercialSalesReturnResult result){
            // The result must carry non-empty ids and a positive invoice number; otherwise the
            // file is kept.
            Ensure();Verify(attempt);if(result==null || result.ReturnId==Guid.Empty || result.ReturnInvoiceId==Guid.Empty || result.ReturnInvoiceNumber<=0)throw new InvalidOperationException("لم تُثبت نتيجة المرتجع؛ احتُفظ بطلب الاستعادة.");
            // Deletion requires the saved bytes to equal the given attempt. A missing file also
            // throws, so a second call cannot succeed silently.
            var existing=Load();if(existing==null || !Encode(existing).SequenceEqual(Encode(attempt)))throw new InvalidOperationException("نتيجة المرتجع لا تطابق الطلب المحفوظ.");File.Delete(path);
        }
        internal void RemoveConfirmedNotCommitted(CommercialReturnPendingAttempt attempt,CommercialReturnNotCommittedException proof){
            // The proof must name the same upper-case source, original invoice and request id as
            // the attempt before the file may go.
            Ensure();Verify(attempt);var value=attempt.Snapshot();if(proof==null || proof.SourceIdentity!=source || proof.InvoiceId!=value.OriginalInvoiceId || proof.RequestId!=value.RequestId)throw new InvalidOperationException("لم يثبت تراجع محاولة المرتجع.");
            var existing=Load();if(existing==null || !Encode(existing).SequenceEqual(Encode(attempt)))throw new InvalidOperationException("إثبات التراجع لا يطابق طلب الاستعادة.");File.Delete(path);
        }
        /// <summary>
        /// Calling Dispose again is harmless. It releases the lock but deletes neither the lock
        /// file nor the pending file.
        /// </summary>
        public void Dispose(){var value=lease;lease=null;if(value==null)return;value.Dispose();}
    }
}
