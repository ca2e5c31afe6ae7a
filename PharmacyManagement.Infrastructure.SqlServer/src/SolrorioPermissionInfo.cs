/*
 * Holds one row of permission data for a form: its identifiers and display names, plus one boolean
 * for each of the actions new, save, delete, search, print, update and preview, and one for
 * visibility. The setters are internal, so only code in this assembly can fill it.
 */
using System.Data.SqlClient;

namespace PharmacyManagement.Infrastructure.SqlServer
{
    /// <summary>
    /// Non-secret Solrorio permission projection.
    /// </summary>
    public sealed class SolrorioPermissionInfo
    {
        public long FormId { get; internal set; }

        public string FormName { get; internal set; }

        public string Name { get; internal set; }

        public string NameEn { get; internal set; }

        public bool IsNew { get; internal set; }

        public bool IsSave { get; internal set; }

        public bool IsDelete { get; internal set; }

        public bool IsSearch { get; internal set; }

        public bool IsPrint { get; internal set; }

        public bool IsUpdate { get; internal set; }

        public bool IsPreview { get; internal set; }

        public bool IsVisible { get; internal set; }
    }
}
