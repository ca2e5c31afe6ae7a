/*
 * Checks that a new e-invoice extends the previous one: its counter must be exactly one higher,
 * and its declared previous hash must equal the last document's hash.
 */
using System;
using System.Security.Cryptography;
namespace telvitia
{
    internal static class EInvoiceChainValidator
    {
        public static void ValidateNext(long previousCounter, string previousHash, long nextCounter, string declaredPreviousHash)
        {
            if (nextCounter != previousCounter + 1L)
                throw new InvalidOperationException("عداد الفاتورة الإلكترونية يجب أن يتقدم بمقدار واحد ولا يجوز إرجاعه.");
            // Null and empty hashes count as equal, and the comparison is ordinal, so letter case
            // matters. For example, a previous counter of 41 accepts only 42.
            if (!string.Equals(previousHash ?? string.Empty, declaredPreviousHash ?? string.Empty, StringComparison.Ordinal))
                throw new InvalidOperationException("سلسلة تجزئة الفواتير الإلكترونية غير متصلة.");
        }
    }
}
