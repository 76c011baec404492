/*
 * Holds the tax figures calculated for one transaction: amounts, rate, freight handling and where
 * the tax figure came from.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Gardezo.NimbusCommon.Models
{
	public class Tax
	{
		public int Id { get; set; }
		public decimal TotalAmount { get; set; }
		public decimal TaxableAmount { get; set; }
		public decimal TaxToCollect { get; set; }
		public string TaxSource { get; set; }
		public decimal Rate { get; set; }
		public decimal FreightAmount { get; set; }
		public bool FreightTaxable { get; set; }

		/// <summary>
		/// Required foreign key, so each tax row belongs to one transaction; Transaction points
		/// back to it through its Tax property.
		/// </summary>
		public int TransactionId { get; set; }
		public Transaction Transaction { get; set; }
	}
}
