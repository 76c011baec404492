/*
 * Saved payment card for an account, holding only the brand, the last four digits, the expiry, the
 * holder details and the processor token. Each card points back to its owning Account through
 * AccountId.
 */
namespace Gardezo.NimbusCommon.Models
{
    public class CreditCard
    {
        public int Id { get; set; }

        public string Brand { get; set; } = null!;

        /// <summary>
        /// Token returned by Stripe API
        /// </summary>
        public string? Token { get; set; }
        public string Last4 { get; set; } = null!;
        public int ExpirationYear { get; set; }
        public int ExpirationMonth { get; set; }
        public string? CardHolder { get; set; }
        public string? Email { get; set; }

        public Address? Address { get; set; }

        public int AccountId { get; set; }
        public virtual Account Account { get; set; } = null!;
    }
}
