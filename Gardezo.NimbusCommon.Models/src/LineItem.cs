/*
 * One priced line with name, description, tax code, quantity, unit price and discount.
 */
namespace Gardezo.NimbusCommon.Models
{
    public class LineItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = null!;
        public string Description { get; set; } = null!;
        public string TaxCode { get; set; } = null!;
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Discount { get; set; }
    }
}
