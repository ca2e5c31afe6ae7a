/*
 * Loads and saves the pharmacy profile through Database, and writes an audit entry after a save.
 */
using PharmacyManagement.Infrastructure.SqlServer;

namespace telvitia
{
    /// <summary>
    /// Workstation composition for pharmacy profile behavior.
    /// </summary>
    internal static class PharmacyProfileService
    {
        internal static PharmacyProfile Load()
        {
            return Database.GetPharmacyProfile();
        }

        internal static void Save(PharmacyProfile profile)
        {
            Database.SavePharmacyProfile(profile);
        }

        /// <summary>
        /// Saves first and then reads back through Load, so the caller gets the profile as it comes
        /// back from the database after the save, not the object it passed in.
        /// </summary>
        internal static PharmacyProfile SaveAndReload(PharmacyProfile profile)
        {
            Save(profile);
            return Load();
        }

        internal static void RecordSavedAudit(PharmacyProfile profile)
        {
            // A null profile or null fields become empty strings, so the audit entry is still
            // written.
            string name = profile == null ? string.Empty : (profile.NameAr ?? string.Empty).Trim();
            string phone = profile == null ? string.Empty : (profile.Phone ?? string.Empty).Trim();
            Database.WriteAudit("PharmacyProfileSaved", "Settings", $"تم حفظ بيانات الصيدلية: {name}، الهاتف: {phone}.");
        }
    }
}
