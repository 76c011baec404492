/*
 * Per-organization discount amount for one product, keyed by the product id string and linked back
 * to its Organization.
 */
namespace Gardezo.NimbusCommon.Models
{
    public class Discount
    {
        public int Id { get; set; }

        public string ProductId { get; set; } = null!;
        
        public decimal DiscountAmount { get; set; }

        public int OrganizationId { get; set; }
        
        public virtual Organization Organization { get; set; } = null!;
    }
}
