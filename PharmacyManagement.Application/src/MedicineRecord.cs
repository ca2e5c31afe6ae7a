/*
 * A plain data holder for a medicine's name, barcode, whole-number prices, quantity, production
 * and expiry dates, and company name; it does no validation.
 */
using System;
using PharmacyManagement.Domain;

namespace PharmacyManagement.Application;

public sealed class MedicineRecord
{
    public string? MedName { get; set; }
    public string? Barcode { get; set; }
    public int BuyingPrice { get; set; }
    public int SellingPrice { get; set; }
    public int Quantity { get; set; }
    public DateTime ProductionDate { get; set; }
    public DateTime ExpiryDate { get; set; }
    public string? CompanyName { get; set; }
}
