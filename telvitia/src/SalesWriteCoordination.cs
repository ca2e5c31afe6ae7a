/*
 * Holds the pieces shared by a sales write: an execution context pairing a non-blank source with a
 * non-negative revision, an exception carrying the request id of an attempt closed without commit,
 * a mutable record of a receipt's result and flags, and a source fingerprint. The fingerprint
 * hashes the identifying parts of a SQL Server connection string.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using PharmacyManagement.Application;

namespace telvitia
{
    internal sealed class SalesWriteExecutionContext
    {
        internal string Source { get; }
        internal long Revision { get; }
        internal SalesWriteExecutionContext(string source, long revision)
        {
            // Revision zero is accepted; only negative revisions or a blank source throw.
            if (string.IsNullOrWhiteSpace(source) || revision < 0)
                throw new ArgumentException("سياق تنفيذ البيع غير صالح.");
            Source = source;
            Revision = revision;
        }
    }

    internal sealed class SalesAttemptAbandonedException : InvalidOperationException
    {
        internal Guid RequestId { get; }
        internal SalesAttemptAbandonedException(Guid id) : base("أُغلقت محاولة البيع دون اعتماد؛ لا يمكن إعادة إرسالها.") { RequestId = id; }
    }

    internal sealed class SalesReceiptObservation
    {
        internal SalesInvoiceIssueResult Result { get; set; }
        internal bool IsCancelled { get; set; }
        internal bool IsAbandoned { get; set; }
        internal Guid RequestId { get; set; }
    }

    internal static class SalesWriteSourceFingerprint
    {
        internal static string Compute(string source)
        {
            // A malformed connection string makes the builder throw before the check below.
            var builder = new SqlConnectionStringBuilder(source);
            if (string.IsNullOrWhiteSpace(builder.DataSource) || string.IsNullOrWhiteSpace(builder.InitialCatalog))
                throw new InvalidOperationException("مصدر محاولة البيع غير محدد.");
            using (var payload = new MemoryStream())
            {
                // leaveOpen lets the stream survive the writer's disposal, which flushes every
                // field before ToArray reads the bytes.
                using (var writer = new BinaryWriter(payload, Encoding.UTF8, leaveOpen: true))
                {
                    // Each string is written length-prefixed, so adjacent fields cannot run
                    // together.
                    writer.Write("PharmacyManagement.SalesSource.v1");
                    writer.Write(builder.DataSource);
                    writer.Write(builder.InitialCatalog);
                    writer.Write(builder.IntegratedSecurity);
                    writer.Write(builder.UserID);
                    // Under integrated security the current Windows account name is included, so
                    // different accounts on the same server and database get different
                    // fingerprints.
                    if (builder.IntegratedSecurity) using (var identity = WindowsIdentity.GetCurrent()) writer.Write(identity.Name);
                }
                using (var sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(payload.ToArray())).Replace("-", string.Empty);
            }
        }
    }
}
