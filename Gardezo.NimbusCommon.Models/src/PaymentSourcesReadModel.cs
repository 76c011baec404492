/*
 * Holds one dated snapshot of customer counts broken down by payment source (purchase order,
 * PayEezy card, Stripe card), with a total count alongside.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Gardezo.NimbusCommon.Models
{
	public class PaymentSourcesReadModel
	{
		public int Id { get; set; }
		public DateTime Date { get; set; }
		public int PurchaseOrderCustomerCount { get; set; }
		public int PayEezyCreditCardCustomerCount { get; set; }
		public int StripeCreditCardCustomerCount { get; set; }
		public int TotalCustomerCount { get; set; }
	}
}
