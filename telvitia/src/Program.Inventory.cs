/*
 * Binds stock reads and postings to the user and database context captured with a session, and
 * keeps at most one unconfirmed inventory request per context and posting kind on local disk so an
 * unanswered posting can be sent again unchanged. InventoryPostingSession runs a supplied context
 * predicate around each read and before each post, and hands the service a fresh copy of the
 * captured actor every time. InventoryPendingStore holds an exclusive lock file for its whole
 * lifetime. It writes the request as XML sealed with a SHA-256 digest through a temporary file,
 * reads it back under strict structure checks, and deletes it in Resolve only when the SourceId
 * matches. Load, Save and Resolve all need the lock, so they must run before Dispose.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using PharmacyManagement.Domain;
using PharmacyManagement.Application;

namespace telvitia
{
    /// <summary>Continues an exact unconfirmed stock posting without accepting a new request.</summary>
    internal sealed class InventoryPostingSession
    {
        private readonly IInventoryPostService service;
        /// <summary>
        /// May be null. Only the two load methods use it, and they throw InvalidOperationException
        /// when it is missing.
        /// </summary>
        private readonly IInventoryOperationReadService reads;
        private readonly OperationActor actor;
        /// <summary>
        /// Evaluated on every check; once it returns false, every call throws before or after it
        /// reaches a service.
        /// </summary>
        private readonly Func<bool> contextMatches;

        /// <summary>
        /// Builds a session with no read service, so it can post, but LoadMedicinesAsync and
        /// LoadSnapshotAsync throw.
        /// </summary>
        internal InventoryPostingSession(IInventoryPostService service, OperationActor actor, Func<bool> contextMatches, string contextKey = null)
            : this(service, actor, contextMatches, contextKey, null) { }

        internal InventoryPostingSession(
            IInventoryPostService service,
            OperationActor actor,
            Func<bool> contextMatches,
            string contextKey,
            IInventoryOperationReadService reads)
        {
            ContextKey = contextKey;
            this.reads = reads;
            this.service = service ?? throw new ArgumentNullException(nameof(service));
            if (actor == null) throw new ArgumentNullException(nameof(actor));
            // Copies the name and role so later changes to the caller's actor object cannot change
            // who this session reads or posts as.
            this.actor = new OperationActor { UserName = actor.UserName, UserRole = actor.UserRole };
            this.contextMatches = contextMatches ?? throw new ArgumentNullException(nameof(contextMatches));
        }

        internal string ContextKey { get; }

        /// <summary>
        /// Throws InvalidOperationException when the predicate reports a changed user or
        /// connection, so a pending result is never followed by a new attempt under another
        /// context.
        /// </summary>
        internal void EnsureContext()
        {
            if (!contextMatches()) throw new InvalidOperationException("تغير المستخدم أو اتصال قاعدة البيانات؛ أعد السياق الأصلي لتأكيد نتيجة الحركة السابقة. لم تُرسل محاولة جديدة.");
        }

        /// <summary>
        /// Same predicate as EnsureContext, with a message for read failures.
        /// </summary>
        private void EnsureReadContext()
        {
            if (!contextMatches()) throw new InvalidOperationException("تغير سياق قراءة المخزون؛ أعد فتح النافذة لعرض بيانات القاعدة الحالية.");
        }

        internal async Task<IReadOnlyList<InventoryMedicineLookupRow>> LoadMedicinesAsync(CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            // Checked before the read and again after the await, so a result fetched while the
            // context changed is discarded by throwing instead of being returned.
            EnsureReadContext();
            if (reads == null) throw new InvalidOperationException("قراءات نافذة المخزون غير مهيأة.");
            // Each call passes a new actor copy, so the read service never holds the session's own
            // instance.
            var result = await reads.LoadMedicinesAsync(
                new OperationActor { UserName = actor.UserName, UserRole = actor.UserRole },
                cancellation).ConfigureAwait(false);
            EnsureReadContext();
            return result;
        }

        internal async Task<InventoryOperationReadSnapshot> LoadSnapshotAsync(
            InventoryOperationReadRequest request,
            CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            EnsureReadContext();
            if (reads == null) throw new InvalidOperationException("قراءات نافذة المخزون غير مهيأة.");
            var result = await reads.LoadSnapshotAsync(
                request,
                new OperationActor { UserName = actor.UserName, UserRole = actor.UserRole },
                cancellation).ConfigureAwait(false);
            EnsureReadContext();
            return result;
        }

        /// <summary>
        /// The null and context checks run on the calling thread, so they throw synchronously. The
        /// blocking service.Post then runs on the thread pool behind a second context check.
        /// </summary>
        internal Task<InventoryPostResult> PostAsync(InventoryPostRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            EnsureContext();
            return Task.Run(() =>
            {
                // The caller validates immediately before awaiting, but await
                // continuations are not guaranteed to resume on the captured
                // synchronous context. Keep this as a second defence.
                EnsureContext();
                return service.Post(request, new OperationActor { UserName = actor.UserName, UserRole = actor.UserRole });
            });
        }
    }

    internal static class InventoryPostingDesktopService
    {
        /// <summary>
        /// Each call asks ApplicationServices for a new session, so PostAsync here posts each
        /// request through a session created just for it.
        /// </summary>
        internal static InventoryPostingSession CaptureSession() => ApplicationServices.CreateInventoryPostingSession();
        internal static Task<InventoryPostResult> PostAsync(InventoryPostRequest request) => CaptureSession().PostAsync(request);
    }

    /// <summary>Persists at most one fully validated inventory request only while its posting window is open.</summary>
    internal sealed class InventoryPendingStore : IDisposable
    {
        private readonly string contextKey;
        private readonly InventoryPostKind kind;
        private readonly string recordPath;
        private FileStream lease;

        internal string ContextKey => contextKey;
        internal InventoryPostKind Kind => kind;

        /// <summary>
        /// Hashes the connection string as given, plus the user name, role and employee id, each
        /// trimmed and lower-cased, with null treated as empty. BinaryWriter length-prefixes each
        /// string, so user "a" with role "bc" hashes differently from "ab" with "c".
        /// </summary>
        internal static string CreateContextKey(string connectionString, string userName, string role, string employeeId)
        {
            using (var material = new MemoryStream())
            {
                using (var sha = SHA256.Create())
                {
                    using (var writer = new BinaryWriter(material, Encoding.UTF8, true))
                    {
                        // Not normalised: a connection string that differs only in casing or
                        // spacing gives a different key.
                        writer.Write(connectionString ?? string.Empty);
                        foreach (var part in new[] { userName, role, employeeId })
                            writer.Write((part ?? string.Empty).Trim().ToLowerInvariant());
                    }
                    // BitConverter yields pairs such as "AB-CD"; removing the dashes and
                    // lower-casing gives the 64-character form the constructor's regex demands.
                    return BitConverter.ToString(sha.ComputeHash(material.ToArray())).Replace("-", string.Empty).ToLowerInvariant();
                }
            }
        }

        internal InventoryPendingStore(string directory, string contextKey, InventoryPostKind kind)
        {
            if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("مسار الاستعادة مطلوب.", nameof(directory));
            // Only the shape produced by CreateContextKey is accepted, which also keeps path
            // separators out of the file name built below.
            if (contextKey == null || !Regex.IsMatch(contextKey, "^[a-f0-9]{64}$"))
                throw new ArgumentException("هوية سياق الاستعادة غير صالحة.", nameof(contextKey));
            // IsDefined rejects integers cast to the enum that have no named member.
            if (!Enum.IsDefined(typeof(InventoryPostKind), kind))
                throw new ArgumentException("نوع الحركة غير صالح.", nameof(kind));
            this.contextKey = contextKey;
            this.kind = kind;
            Directory.CreateDirectory(directory);
            // The name is key, dash, numeric kind, ".xml"; a kind value of 2 gives "<key>-2.xml",
            // so each context and kind pair gets its own record.
            recordPath = Path.Combine(
                Path.GetFullPath(directory),
                contextKey + "-" + ((int)kind).ToString(CultureInfo.InvariantCulture) + ".xml");
            // Opened with FileShare.None and held until Dispose. A second store for the same
            // context and kind, in this or another process, gets an IOException here.
            lease = new FileStream(recordPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        private void EnsureLease()
        {
            if (lease == null) throw new ObjectDisposedException(nameof(InventoryPendingStore));
        }

        internal InventoryPostRequest Load()
        {
            EnsureLease();
            FileStream file;
            try
            {
                file = new FileStream(recordPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (FileNotFoundException)
            {
                // A missing record means nothing is pending; the caller receives null.
                return null;
            }

            using (file)
            {
                // This record is a bounded local receipt, not an inventory or audit store.
                if (file.Length > 32768L)
                    throw new InvalidDataException("ملف طلب المخزون يتجاوز الحجم المسموح؛ لم يرسل طلب.");
                // Prohibiting DTDs and setting no resolver stops the file from pulling in entities
                // or external content.
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 32768L
                };
                using (var reader = XmlReader.Create(file, settings))
                {
                    var root = XDocument.Load(reader).Root;
                    if (root == null || root.Name != "InventoryPending" || (string)root.Attribute("version") != "1" ||
                        (string)root.Attribute("context") != contextKey ||
                        (string)root.Attribute("kind") != ((int)kind).ToString(CultureInfo.InvariantCulture))
                        throw new InvalidDataException("ملف استعادة الحركة لا يطابق سياقها.");
                    // Exactly four attributes rejects any extra one. The digest is recomputed
                    // without the sha256 attribute, so any edited field fails to match.
                    if (root.Attributes().Count() != 4 || (string)root.Attribute("sha256") != Digest(root))
                        throw new InvalidDataException("بصمة ملف طلب المخزون غير مطابقة؛ لم يرسل طلب.");
                    // Every field must appear exactly once as a plain text element with no
                    // children or attributes, and no other elements are allowed.
                    var names = new[] { "SourceId", "Medicine", "Quantity", "UnitAmount", "Notes" };
                    if (root.Elements().Count() != names.Length) throw new InvalidDataException("بنية ملف الحركة غير صالحة.");
                    foreach (var name in names)
                    {
                        if (root.Elements(name).Count() != 1) throw new InvalidDataException("حقل استعادة الحركة مفقود أو مكرر.");
                        var item = root.Element(name);
                        if (item.HasElements || item.HasAttributes) throw new InvalidDataException("بنية حقل استعادة الحركة غير صالحة.");
                    }
                    // NumberStyles.Integer allows a sign and surrounding whitespace but no decimal
                    // point, so "5" parses and "5.0" throws.
                    if (!int.TryParse((string)root.Element("Quantity"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var quantity))
                        throw new InvalidDataException("كمية الحركة المستعادة غير صالحة.");
                    decimal? unitAmount = null;
                    var unitText = (string)root.Element("UnitAmount");
                    // An empty UnitAmount means no amount (null), which is how Save writes a
                    // missing value.
                    if (!string.IsNullOrEmpty(unitText))
                    {
                        // Group separators and exponents are refused: "12.50" parses, while
                        // "1,250" and "1e3" throw.
                        if (!decimal.TryParse(
                            unitText,
                            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                            CultureInfo.InvariantCulture,
                            out var parsed))
                            throw new InvalidDataException("مبلغ الحركة المستعادة غير صالح.");
                        unitAmount = parsed;
                    }
                    // Goes through the same PrepareRequest step as Save, so stored and new
                    // requests are compared in the same prepared form.
                    return InventoryPostService.PrepareRequest(new InventoryPostRequest(
                        kind,
                        (string)root.Element("SourceId"),
                        (string)root.Element("Medicine"),
                        quantity,
                        unitAmount,
                        (string)root.Element("Notes")));
                }
            }
        }

        /// <summary>
        /// Normalises the request and refuses another kind. When a record already exists, it
        /// accepts only the identical request and returns without writing; otherwise it writes a
        /// new record.
        /// </summary>
        internal void Save(InventoryPostRequest request)
        {
            EnsureLease();
            request = InventoryPostService.PrepareRequest(request);
            if (request.Kind != kind) throw new InvalidOperationException("نوع الطلب لا يطابق نافذة الاستعادة.");
            var pending = Load();
            if (pending != null)
            {
                // Resending a lost database response intentionally uses the
                // same reference. Any edited or different request is not
                // allowed to overwrite unresolved recovery.
                if (pending.SourceId != request.SourceId || !pending.HasSameContent(request))
                    throw new InvalidOperationException("يوجد طلب غير مؤكد؛ لا يمكن استبداله بحركة أخرى.");
                return;
            }
            var root = new XElement("InventoryPending",
                new XAttribute("version", "1"),
                new XAttribute("context", contextKey),
                new XAttribute("kind", ((int)kind).ToString(CultureInfo.InvariantCulture)),
                new XElement("SourceId", request.SourceId),
                new XElement("Medicine", request.MedicineName),
                new XElement("Quantity", request.Quantity.ToString(CultureInfo.InvariantCulture)),
                new XElement("UnitAmount", request.UnitAmount.HasValue ? request.UnitAmount.Value.ToString(CultureInfo.InvariantCulture) : string.Empty),
                new XElement("Notes", request.Notes));
            // The digest is taken before the attribute exists, and Digest strips that attribute
            // anyway, so Load recomputes the same value.
            root.SetAttributeValue("sha256", Digest(root));
            // A unique temporary name keeps concurrent or leftover writes from colliding.
            var temporary = recordPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    WriteXml(root, file);
                    // Flush(true) pushes the bytes to disk before the record appears under its
                    // final name.
                    file.Flush(true);
                }
                // File.Move does not overwrite, so it throws if a record appeared at the final
                // path meanwhile.
                File.Move(temporary, recordPath);
            }
            finally
            {
                // Cleans up after any failure; after a successful move the temporary file no
                // longer exists.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Writes UTF-8 without a BOM and leaves the stream open for the caller to flush or copy.
        /// Entitize turns line breaks in text, such as multi-line notes, into character references
        /// so they reload unchanged.
        /// </summary>
        private static void WriteXml(XElement root, Stream stream)
        {
            var settings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                CloseOutput = false,
                NewLineHandling = NewLineHandling.Entitize
            };
            using (var writer = XmlWriter.Create(stream, settings))
                new XDocument(root).Save(writer);
        }

        private static string Digest(XElement root)
        {
            // Works on a copy so removing the sha256 attribute never alters the caller's element.
            var copy = new XElement(root);
            copy.Attribute("sha256")?.Remove();
            using (var material = new MemoryStream())
            using (var sha = SHA256.Create())
            {
                WriteXml(copy, material);
                return BitConverter.ToString(sha.ComputeHash(material.ToArray())).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Does nothing when no record exists. A different sourceId throws and leaves the record in
        /// place; only a matching result deletes it.
        /// </summary>
        internal void Resolve(string sourceId)
        {
            EnsureLease();
            var pending = Load();
            if (pending == null) return;
            if (pending.SourceId != sourceId) throw new InvalidOperationException("مرجع نتيجة الحركة لا يطابق الطلب المحفوظ.");
            File.Delete(recordPath);
        }

        /// <summary>
        /// Releases the lock; later Load, Save or Resolve calls throw ObjectDisposedException, and
        /// a repeated Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (lease != null)
            {
                lease.Dispose();
                lease = null;
            }
        }
    }
}
