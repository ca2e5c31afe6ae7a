/*
 * Declares two read-side result types. The first is a ledger result that pairs a DataTable of rows
 * with opening, period debit, period credit and ending balances; it rejects a null table and
 * stores the four balances unchanged. The second is a four-value enum for classifying a database
 * catalog.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using PharmacyManagement.Application;
using PharmacyManagement.Domain;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    public sealed class GeneralLedgerTableRead
    {
        public GeneralLedgerTableRead(DataTable table, decimal previousBalance,
            decimal periodDebit, decimal periodCredit, decimal endingBalance)
        {
            if (table == null) throw new ArgumentNullException("table");
            Table = table;
            PreviousBalance = previousBalance;
            PeriodDebit = periodDebit;
            PeriodCredit = periodCredit;
            EndingBalance = endingBalance;
        }

        public DataTable Table { get; }
        public decimal PreviousBalance { get; }
        public decimal PeriodDebit { get; }
        public decimal PeriodCredit { get; }
        public decimal EndingBalance { get; }
    }

    public enum DatabaseCatalogKind
    {
        Unknown,
        Pharmacy,
        SolrorioLite,
        Ambiguous
    }
}
