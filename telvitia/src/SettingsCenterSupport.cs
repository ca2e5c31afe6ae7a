/*
 * Plain data holders for the settings screens: one currency row, the pharmacy's bilingual identity
 * and contact fields, and the result of checking a chosen database's table count and schema
 * version. The first two are filled through setters and start with every string property empty.
 * The validation result is set once through its constructor and cannot be changed afterwards.
 */
using System.Data.SqlClient;
using System.Windows.Forms;
using PharmacyManagement.Domain;
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    /// <summary>
    /// Its strings start empty rather than null, so readers see null only if a caller assigns it.
    /// </summary>
    internal sealed class CurrencyInfo
    {
        public int CurrencyId { get; set; }
        public string CountryNameAr { get; set; } = string.Empty;
        public string CurrencyNameAr { get; set; } = string.Empty;
        public string CurrencyCode { get; set; } = string.Empty;
        public string CurrencySymbol { get; set; } = string.Empty;
        public bool IsSystemCurrency { get; set; }
    }

    /// <summary>
    /// Each field is a separate settable string that defaults to empty, so a partially loaded
    /// profile still gives empty text rather than null.
    /// </summary>
    internal sealed class PharmacyProfile
    {
        public string NameAr
        {
            get;
            set;
        } = string.Empty;

        public string NameEn
        {
            get;
            set;
        } = string.Empty;

        public string ActivityAr
        {
            get;
            set;
        } = string.Empty;

        public string ActivityEn
        {
            get;
            set;
        } = string.Empty;

        public string CommercialRegNo
        {
            get;
            set;
        } = string.Empty;

        public string LicenseNo
        {
            get;
            set;
        } = string.Empty;

        public string Mobile
        {
            get;
            set;
        } = string.Empty;

        public string Phone
        {
            get;
            set;
        } = string.Empty;

        public string TaxNo
        {
            get;
            set;
        } = string.Empty;

        public string Address
        {
            get;
            set;
        } = string.Empty;

        public string InvoiceNotes
        {
            get;
            set;
        } = string.Empty;

        public string HeaderFooter
        {
            get;
            set;
        } = string.Empty;

        public string Fax
        {
            get;
            set;
        } = string.Empty;

        public string PoBox
        {
            get;
            set;
        } = string.Empty;

        public string Email
        {
            get;
            set;
        } = string.Empty;

        public string Website
        {
            get;
            set;
        } = string.Empty;

        public string LogoPath
        {
            get;
            set;
        } = string.Empty;
    }

    /// <summary>Result of checking the database a user selects in Settings.</summary>
    internal sealed class DatabaseSchemaValidationResult
    {
        /// <summary>Captures the check result for one operator-selected database.</summary>
        public DatabaseSchemaValidationResult(
            string databaseName, int tableCount, int versionNo)
        {
            // A null name is stored as empty. The table count and version number are kept as
            // given, with no range checks.
            DatabaseName = databaseName ?? string.Empty;
            TableCount = tableCount;
            VersionNo = versionNo;
        }

        /// <summary>Provides the normalized SQL Server database name being evaluated.</summary>
        public string DatabaseName { get; private set; }

        /// <summary>Provides the number of tables in the selected database.</summary>
        public int TableCount { get; private set; }

        /// <summary>Provides the installed schema version.</summary>
        public int VersionNo { get; private set; }
    }
}
