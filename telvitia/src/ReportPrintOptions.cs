/*
 * Holds the settings for printing a report: page orientation, density, and which company identity
 * details appear. Each detail is a show flag paired with its text or logo path, and
 * HasVisibleIdentity tells whether any of them would actually print. The strings start empty
 * rather than null.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace telvitia
{
    internal sealed class ReportPrintOptions
    {
        internal ReportPageOrientation Orientation { get; set; }
        internal ReportDensity Density { get; set; }
        internal bool ShowCompanyName { get; set; }
        internal bool ShowTaxNumber { get; set; }
        internal bool ShowCommercialRegistration { get; set; }
        internal bool ShowMobile { get; set; }
        internal bool ShowAddress { get; set; }
        internal bool ShowWebsite { get; set; }
        internal bool ShowLogo { get; set; }
        internal string CompanyName { get; set; } = string.Empty;
        internal string TaxNumber { get; set; } = string.Empty;
        internal string CommercialRegistration { get; set; } = string.Empty;
        internal string Mobile { get; set; } = string.Empty;
        internal string Address { get; set; } = string.Empty;
        internal string Website { get; set; } = string.Empty;
        internal string LogoPath { get; set; } = string.Empty;

        /// <summary>
        /// MemberwiseClone makes a shallow copy. Strings are immutable and the flags are values, so
        /// changing a string or flag on the copy leaves the original untouched.
        /// </summary>
        internal ReportPrintOptions Copy() { return (ReportPrintOptions)MemberwiseClone(); }
        /// <summary>
        /// True when at least one detail is both switched on and non-blank. With ShowLogo on,
        /// LogoPath empty and every other flag off, it is false; whether the logo file exists is
        /// not checked.
        /// </summary>
        internal bool HasVisibleIdentity
        {
            get
            {
                return (ShowCompanyName && !string.IsNullOrWhiteSpace(CompanyName))
                    || (ShowTaxNumber && !string.IsNullOrWhiteSpace(TaxNumber))
                    || (ShowCommercialRegistration && !string.IsNullOrWhiteSpace(CommercialRegistration))
                    || (ShowMobile && !string.IsNullOrWhiteSpace(Mobile))
                    || (ShowAddress && !string.IsNullOrWhiteSpace(Address))
                    || (ShowWebsite && !string.IsNullOrWhiteSpace(Website))
                    || (ShowLogo && !string.IsNullOrWhiteSpace(LogoPath));
            }
        }
    }
}
