/*
 * Records one payment against an account: the payment source, type and status strings, time,
 * amount, freight, currency, line items and tax. The nullable fields hold card details and
 * processor response values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Gardezo.NimbusCommon.Models
{
	public class Transaction
	{
		public int Id { get; set; }
		/// <summary>
		/// The PaymentSources enum distinguishes card payments from credit account payments.
		/// </summary>
		public PaymentSources PaymentSource { get; set; }
		public string Type { get; set; }
		public string Status { get; set; }
		public DateTime Time { get; set; }
		public decimal Amount { get; set; }
		public decimal Freight { get; set; }
		public string Currency { get; set; }
		public List<LineItem> LineItems { get; set; }
		/// <summary>
		/// Single tax record, the other end of Tax.TransactionId.
		/// </summary>
		public Tax Tax { get; set; }
		public string? CardBrand { get; set; }
		public string? CardHolder { get; set; }
		public string? CardNumber { get; set; }
		public string? CardExpiry { get; set; }
		/// <summary>
		/// Processor reference and response values, all optional.
		/// </summary>
		public string? TransactionTag { get; set; }
		public string? AuthorizationNum { get; set; }
		public string? ReferenceNum { get; set; }
		public string? ETGResponse { get; set; }
		public string? BankResponse { get; set; }
		public string? AVSResult { get; set; }
		public string? CVV2Result { get; set; }

		/// <summary>
		/// Required key; the Account navigation is nullable so it can be left unloaded.
		/// </summary>
		public int AccountId { get; set; }
		public virtual Account? Account { get; set; }
	}
}
