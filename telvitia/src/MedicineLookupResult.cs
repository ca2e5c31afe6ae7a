/*
 * Holds a medicine name and company name together as one read-only lookup result.
 */
namespace telvitia;

internal sealed class MedicineLookupResult
{
    internal MedicineLookupResult(string medicineName, string companyName)
    {
        MedicineName = medicineName;
        CompanyName = companyName;
    }

    internal string MedicineName { get; }
    internal string CompanyName { get; }
}
