/*
 * Keeps at most one pending sale attempt on disk for each source, employee and user, so an
 * interrupted sale can be recovered. The constructor derives a file name and ProtectedData entropy
 * from a SHA-256 digest of that identity, and holds an exclusive lock file for the store's
 * lifetime. Save encodes an intent into a versioned binary record, protects it for the current
 * Windows user and writes it through a temporary file. Load reverses this and checks the record
 * against the store's identity, and RemoveVerified deletes the file only when the stored attempt
 * matches the caller's. Load, Save and RemoveVerified fail once Dispose has released the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;
namespace telvitia {
    internal sealed class SalesPendingStore : IDisposable {
        /// <summary>
        /// Caps the plaintext record at 4 MiB. Decode applies the same cap, and Load allows 64 KiB
        /// more for the protected form.
        /// </summary>
        const int MaximumBytes = 4 * 1024 * 1024;
        readonly string path;
        readonly string source;
        readonly string employee;
        readonly string user;
        /// <summary>
        /// Entropy passed to ProtectedData, tied to the identity digest, so a file protected for
        /// one identity cannot be unprotected under another.
        /// </summary>
        readonly byte[] entropy;
        /// <summary>
        /// Handle on the lock file, opened with FileShare.None; while it is open, no other store
        /// for the same identity can be constructed. It is null after Dispose.
        /// </summary>
        FileStream lease;
        internal SalesPendingStore(string directory,string sourceFingerprint,string employeeId,string userName){
            // The fingerprint must be exactly 64 upper-case hexadecimal characters, so lower-case
            // letters are rejected. The user name is trimmed before its 200-character limit is
            // checked, and the trimmed form is what gets stored and compared.
            if(string.IsNullOrWhiteSpace(directory)||sourceFingerprint==null||sourceFingerprint.Length!=64||sourceFingerprint.Any(c=>!"0123456789ABCDEF".Contains(c.ToString()))||string.IsNullOrWhiteSpace(employeeId)||employeeId.Length>50||string.IsNullOrWhiteSpace(userName)||userName.Trim().Length>200) throw new ArgumentException("سياق استرجاع البيع غير صالح.");
            source=sourceFingerprint;employee=employeeId;user=userName.Trim();
            // The digest covers source, employee and upper-cased user, so user names that differ
            // only in case map to the same file. The hex is upper case without dashes, which gives
            // a 64-character name prefix.
            string digest;using(var ms=new MemoryStream()){using(var w=new BinaryWriter(ms,Encoding.UTF8,true)){w.Write(source);w.Write(employee);w.Write(user.ToUpperInvariant());}using(var h=SHA256.Create()) digest=BitConverter.ToString(h.ComputeHash(ms.ToArray())).Replace("-","");}
            Directory.CreateDirectory(directory);path=Path.Combine(Path.GetFullPath(directory),digest+"-Sales.pending");entropy=Encoding.UTF8.GetBytes("PharmacySalesPending/v1/"+digest);
            // Exclusive lease stays held until disposal; file names never contain identifiable business data.
            lease=new FileStream(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        }
        internal string FilePath{get{return path;}}
        void Ensure(){if(lease==null)throw new ObjectDisposedException("SalesPendingStore");}
        /// <summary>
        /// Rejects a null intent and any intent whose source, employee or user differs from this
        /// store. The user comparison ignores case, which matches the upper-casing in the digest.
        /// </summary>
        void Verify(SalesWriteIntent i){if(i==null||i.SourceFingerprint!=source||i.OwnerEmployeeId!=employee||!string.Equals(i.Owner.UserName,user,StringComparison.OrdinalIgnoreCase))throw new UnauthorizedAccessException("ملف المحاولة يخص مصدرًا أو منفّذًا آخر.");}
        /// <summary>
        /// Writes a nullable string as a presence flag, followed by the string only when it is
        /// present; the reader below mirrors this.
        /// </summary>
        static void Text(BinaryWriter w,string s){w.Write(s!=null);if(s!=null)w.Write(s);}
        static string Text(BinaryReader r){return r.ReadBoolean()?r.ReadString():null;}
        /// <summary>
        /// The field order here is the file format. Decode reads the same fields in the same order,
        /// so any change must be made in both.
        /// </summary>
        static byte[] Encode(SalesWriteIntent i){using(var ms=new MemoryStream()){using(var w=new BinaryWriter(ms,Encoding.UTF8,true)){
            w.Write("PharmacySalesPending/v1");w.Write(i.RequestId.ToByteArray());w.Write(i.SourceFingerprint);w.Write(i.OwnerEmployeeId);
            var owner=i.Owner;w.Write(owner.UserName);w.Write(owner.UserRole);w.Write(i.CommercialExpected);
            // The intent's fingerprint is stored with the data so that Decode can recompute it and
            // detect a record that no longer matches.
            byte[] fp=i.Fingerprint();w.Write(fp);SalesInvoiceIssueRequest r=i.Snapshot();
            Text(w,r.ImportSourceSystem);Text(w,r.ImportSourceInvoiceId);w.Write(r.ImportDraftId.HasValue);
            if(r.ImportDraftId.HasValue)w.Write(r.ImportDraftId.Value.ToByteArray());Text(w,r.ImportCurrencyCode);Text(w,r.ExpectedCurrencyCode);
            w.Write(r.ImportTaxRatePercent.HasValue);if(r.ImportTaxRatePercent.HasValue)w.Write(r.ImportTaxRatePercent.Value);
            Text(w,r.ImportPriceTaxMode);Text(w,r.CustomerId);Text(w,r.CustomerName);Text(w,r.PhoneNumber);Text(w,r.CustomerAddress);
            Text(w,r.EmployeeName);Text(w,r.CashierEmployeeId);Text(w,r.Notes);w.Write(r.InvoiceDate.ToBinary());
            w.Write(r.DisplayedGrossTotal);w.Write(r.DisplayedNetTotal);w.Write(r.DiscountPercent);w.Write(r.UseCustomerCredit);Text(w,r.CreditCustomerId);
            w.Write(r.Lines.Count);foreach(SalesInvoiceLineRequest l in r.Lines){Text(w,l.MedicineName);w.Write(l.Quantity);w.Write(l.DisplayedSellingPrice);w.Write(l.Unit!=null);
             if(l.Unit!=null){MedicineUnitSelection u=l.Unit;w.Write(u.UnitId.ToByteArray());w.Write(u.CatalogRevision);Text(w,u.Name);w.Write(u.BaseUnitsPerUnit);w.Write(u.EnteredQuantity);w.Write(u.UnitPrice);w.Write(u.CatalogPrice);Text(w,u.CurrencyCode);}}
            w.Flush();}
            // The size check runs after serialization, so an oversized intent throws before
            // anything is protected or written.
            if(ms.Length>MaximumBytes)throw new InvalidDataException("حجم محاولة البيع أكبر من الحد المسموح.");return ms.ToArray();}}
        /// <summary>
        /// BinaryReader.ReadBytes returns fewer bytes at end of stream; this turns a short read
        /// into an error.
        /// </summary>
        static byte[] Exact(BinaryReader r,int n){var b=r.ReadBytes(n);if(b.Length!=n)throw new EndOfStreamException();return b;}
        static SalesWriteIntent Decode(byte[] clear){
            if(clear.Length==0||clear.Length>MaximumBytes)throw new InvalidDataException("حجم ملف المحاولة غير صالح.");
            using(var ms=new MemoryStream(clear,false)) using(var r=new BinaryReader(ms)){
                // The leading tag must equal the one Encode writes; any other value throws, and
                // nothing here deletes the file.
                if(r.ReadString()!="PharmacySalesPending/v1")throw new InvalidDataException("إصدار ملف المحاولة غير مدعوم؛ احتُفظ به للتحقق.");
                var id=new Guid(Exact(r,16));var source=r.ReadString();var employee=r.ReadString();
                var owner=new OperationActor{UserName=r.ReadString(),UserRole=r.ReadString()};var commercialExpected=r.ReadBoolean();
                var fp=Exact(r,32);var req=new SalesInvoiceIssueRequest{ImportSourceSystem=Text(r),ImportSourceInvoiceId=Text(r),ImportDraftId=r.ReadBoolean()?(Guid?)new Guid(Exact(r,16)):null,
                    ImportCurrencyCode=Text(r),ExpectedCurrencyCode=Text(r),ImportTaxRatePercent=r.ReadBoolean()?(decimal?)r.ReadDecimal():null,ImportPriceTaxMode=Text(r),
                    CustomerId=Text(r),CustomerName=Text(r),PhoneNumber=Text(r),CustomerAddress=Text(r),EmployeeName=Text(r),CashierEmployeeId=Text(r),Notes=Text(r),
                    InvoiceDate=DateTime.FromBinary(r.ReadInt64()),DisplayedGrossTotal=r.ReadDecimal(),DisplayedNetTotal=r.ReadDecimal(),DiscountPercent=r.ReadDecimal(),UseCustomerCredit=r.ReadBoolean(),CreditCustomerId=Text(r)};
                // Accepts between 1 and 10000 lines, so a zero or negative count from damaged data
                // is rejected.
                int count=r.ReadInt32();if(count<1||count>10000)throw new InvalidDataException("عدد بنود ملف المحاولة غير صالح.");var lines=new List<SalesInvoiceLineRequest>();
                for(int i=0;i<count;i++){var l=new SalesInvoiceLineRequest{MedicineName=Text(r),Quantity=r.ReadInt32(),DisplayedSellingPrice=r.ReadInt32()};
                    if(r.ReadBoolean())l.Unit=new MedicineUnitSelection(new Guid(Exact(r,16)),r.ReadInt64(),Text(r),r.ReadInt32(),r.ReadDecimal(),r.ReadDecimal(),r.ReadDecimal(),Text(r));
                    lines.Add(l);}
                req.Lines=lines;var intent=new SalesWriteIntent(id,employee,owner,req,source,commercialExpected);
                // Trailing bytes, or a stored fingerprint that differs from one recomputed from
                // the decoded fields, reject the record.
                if(ms.Position!=ms.Length||!fp.SequenceEqual(intent.Fingerprint()))throw new InvalidDataException("بصمة ملف محاولة البيع غير متطابقة.");return intent;
            }
        }
        /// <summary>
        /// A missing file means there is no pending attempt, so this returns null. The file is read
        /// fully into memory in a loop, because Read may return fewer bytes than requested.
        /// </summary>
        internal SalesWriteIntent Load(){Ensure();byte[] file;try{using(var fs=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){if(fs.Length<1||fs.Length>MaximumBytes+64*1024)throw new InvalidDataException("حجم ملف استرجاع البيع غير صالح.");file=new byte[(int)fs.Length];int read=0,x;while(read<file.Length&&(x=fs.Read(file,read,file.Length-read))>0)read+=x;if(read!=file.Length)throw new EndOfStreamException();}}catch(FileNotFoundException){return null;}
            // The plaintext buffer is zeroed in finally, whether decoding and the identity check
            // succeed or throw.
            byte[] clear=ProtectedData.Unprotect(file,entropy,DataProtectionScope.CurrentUser);try{var i=Decode(clear);Verify(i);return i;}finally{Array.Clear(clear,0,clear.Length);}}
        /// <summary>
        /// Saving the same attempt again is harmless: a stored attempt with an identical request id
        /// and fingerprint returns without writing, while any other stored attempt blocks the save.
        /// </summary>
        internal void Save(SalesWriteIntent intent){Ensure();Verify(intent);var existing=Load();
            if(existing!=null){if(existing.RequestId==intent.RequestId&&existing.Fingerprint().SequenceEqual(intent.Fingerprint()))return;throw new InvalidOperationException("توجد محاولة بيع معلقة؛ تحقق منها قبل بدء محاولة أخرى.");}
            byte[] clear=Encode(intent),cipher;try{cipher=ProtectedData.Protect(clear,entropy,DataProtectionScope.CurrentUser);}finally{Array.Clear(clear,0,clear.Length);}
            // The record goes to a uniquely named temporary file in the same directory, is flushed
            // to disk, and is then moved into place, so the pending file only appears complete. If
            // the move fails, the temporary file is deleted.
            var temp=Path.Combine(Path.GetDirectoryName(path),".sales-"+Guid.NewGuid().ToString("N")+".tmp");try{using(var fs=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){fs.Write(cipher,0,cipher.Length);fs.Flush(true);}File.Move(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);}}
        /// <summary>
        /// Deletes only when the stored attempt has the same request id and fingerprint. A missing
        /// or different file throws and is left in place.
        /// </summary>
        internal void RemoveVerified(SalesWriteIntent verified){Ensure();Verify(verified);var current=Load();if(current==null||current.RequestId!=verified.RequestId||!current.Fingerprint().SequenceEqual(verified.Fingerprint()))throw new InvalidOperationException("لم تثبت هوية المحاولة؛ احتُفظ بملف الاسترجاع.");File.Delete(path);}
        /// <summary>
        /// Clearing the field first makes repeated Dispose calls harmless and makes Ensure fail
        /// afterwards.
        /// </summary>
        public void Dispose(){var f=lease;lease=null;if(f!=null)f.Dispose();}
    }
}
