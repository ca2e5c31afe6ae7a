/*
 * A plain data holder for a sales customer's identity, contact details and total spending, with no
 * behaviour.
 */
namespace PharmacyManagement.Application
{
    public sealed class SalesCustomer
    {
        public string CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string PhoneNumber { get; set; }
        public string Address { get; set; }
        public decimal TotalSpent { get; set; }
    }
}
