/*
 * Builds the QR payload as Base64 of concatenated TLV records. Seller name, VAT number, UTC
 * timestamp, total and VAT amount go under tags 1 to 5, in that order. Each record is one tag
 * byte, one length byte and the UTF-8 value.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
namespace telvitia
{
    internal static class ZatcaTlvQrEncoder
    {
        public static string Encode(string sellerName, string vatNumber, DateTime issueDateUtc, decimal total, decimal vat)
        {
            using (var stream = new MemoryStream())
            {
                Add(stream, 1, sellerName);
                Add(stream, 2, vatNumber);
                // The timestamp has seconds precision and a literal Z after conversion to UTC; an
                // Unspecified-kind time is treated as local.
                Add(stream, 3, issueDateUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
                Add(stream, 4, total.ToString("0.00", CultureInfo.InvariantCulture));
                Add(stream, 5, vat.ToString("0.00", CultureInfo.InvariantCulture));
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// The length fits in a single byte, so values over 255 UTF-8 bytes throw. A null value
        /// becomes an empty record, for example tag 1 followed by length 0.
        /// </summary>
        private static void Add(Stream stream, int tag, string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            if (bytes.Length > 255)
                throw new InvalidOperationException("حقل QR أطول من حد TLV المدعوم.");
            stream.WriteByte((byte)tag);
            stream.WriteByte((byte)bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
