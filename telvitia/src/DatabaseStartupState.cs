namespace telvitia
{
    /// <summary>
    /// Non-sensitive aggregate facts used to recognize a touched but empty
    /// installation. Every number is an aggregate count; no patient, person,
    /// payment, invoice, or secret value is represented here.
    /// </summary>
    internal sealed class DatabaseStartupState
    {
        public long MedicineCount { get; private set; }
        public long CompanyCount { get; private set; }
        public long PurchaseCount { get; private set; }
        public long SaleLineCount { get; private set; }

        /// <summary>
        /// True only when all four counts are zero; any single record, even one sale line, marks
        /// the installation as used.
        /// </summary>
        public bool IsNewInstallation
        {
            get { return MedicineCount == 0 && CompanyCount == 0 && PurchaseCount == 0 && SaleLineCount == 0; }
        }

        /// <summary>
        /// Counts are stored as given, with no range checks, so a negative count also defeats
        /// IsNewInstallation.
        /// </summary>
        public DatabaseStartupState(long medicineCount, long companyCount, long purchaseCount, long saleLineCount)
        {
            MedicineCount = medicineCount;
            CompanyCount = companyCount;
            PurchaseCount = purchaseCount;
            SaleLineCount = saleLineCount;
        }
    }
}
