/*
 * Enumerates payment methods, card processors and credit account standing.
 */
namespace Gardezo.NimbusCommon.Models
{
	public enum PaymentSources
	{
		CreditCard,
		CreditAccount
	}

	public enum CreditCardSource
	{
		Stripe,
		PayEezy
	}

	public enum CreditAccountStatus
	{
		Good,
		Hold,
		Low
	}
}
