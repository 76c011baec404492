namespace Gardezo.NimbusCommon.Models
{
    /// <summary>
    /// FullCost is the price before any Discount for the same ProductId is applied.
    /// </summary>
    public class Cost
    {
        public int Id { get; set; }
        public string? ProductId { get; set; }

        /// <summary>
        /// Full cost without discount
        /// </summary>
        public decimal FullCost { get; set; }
    }
}
