/*
 * Distinguishes simplified, tax, credit-note and debit-note electronic invoice documents.
 */
namespace telvitia
{
    enum EInvoiceDocumentKind
    {
        SimplifiedB2C = 0,
        TaxB2B = 1,
        CreditNote = 2,
        DebitNote = 3
    }
}
