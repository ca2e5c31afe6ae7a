/*
 * Turns a SQL Server connection string into an uppercase hex SHA-256 fingerprint of the server,
 * the database and the identity used to reach them. It throws when the server name or the database
 * name is blank.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Data.SqlClient;

namespace telvitia
{
    internal static class PurchaseWriteSourceFingerprint
    {
        internal static string Compute(string connectionString)
        {
            var builder = new SqlConnectionStringBuilder(connectionString);

            if (string.IsNullOrWhiteSpace(builder.DataSource) || string.IsNullOrWhiteSpace(builder.InitialCatalog))
                throw new InvalidOperationException("مصدر قاعدة المشتريات غير محدد.");

            using (var stream = new MemoryStream())
            {
                // BinaryWriter length-prefixes each string, so adjacent fields cannot merge into
                // the same bytes. The password is not written.
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    writer.Write("PharmacyManagement.PurchaseSource.v1");
                    writer.Write(builder.DataSource);
                    writer.Write(builder.InitialCatalog);
                    writer.Write(builder.IntegratedSecurity);
                    writer.Write(builder.UserID);
                    // Under integrated security, the current Windows account name is added as
                    // well.
                    if (builder.IntegratedSecurity)
                        using (var identity = WindowsIdentity.GetCurrent())
                            writer.Write(identity.Name);
                }

                using (var sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(stream.ToArray())).Replace("-", "");
            }
        }
    }
}
